// Stand-in for KSP's game assembly (Assembly-CSharp.dll): ConfigNode, read from KSP's cfg text
// (the format of every file under GameData) so the mod's settings.cfg is really parsed.
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
///     A named node of `key = value` lines and child nodes. Load returns an unnamed root holding
///     the file's top-level values and nodes.
/// </summary>
public class ConfigNode
{
	private readonly List<KeyValuePair<string, string>> m_values = new List<KeyValuePair<string, string>>();
	private readonly List<ConfigNode> m_nodes = new List<ConfigNode>();

	public string name;

	public ConfigNode(string name = "") => this.name = name;

	/// <summary>The first child node of that name, or null.</summary>
	public ConfigNode GetNode(string name) => m_nodes.FirstOrDefault(n => n.name == name);

	/// <summary>The first value of that key, or null.</summary>
	public string GetValue(string name) => m_values.Where(v => v.Key == name).Select(v => v.Value).FirstOrDefault();

	/// <summary>
	///     Reads a cfg file: `key = value` (the value is the rest of the line), `NAME {` or `NAME`
	///     then `{` on the next line, `}`, `//` comments and blank lines. Null when there is no file.
	/// </summary>
	public static ConfigNode Load(string path)
	{
		if (!File.Exists(path))
			return null;

		var root = new ConfigNode();
		var open = new Stack<ConfigNode>();
		open.Push(root);
		// A bare word waits here in case the next line opens it with `{`.
		string pendingName = null;

		foreach (var raw in File.ReadAllLines(path))
		{
			var comment = raw.IndexOf("//");
			var line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
			while (line.Length > 0)
			{
				var equals = line.IndexOf('=');
				var brace = line.IndexOfAny(new[] { '{', '}' });
				if (equals >= 0 && (brace < 0 || equals < brace))
				{
					open.Peek().m_values.Add(new KeyValuePair<string, string>(
						line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
					pendingName = null;
					break;
				}
				if (brace < 0)
				{
					pendingName = line;
					break;
				}
				if (line[brace] == '{')
				{
					var before = line.Substring(0, brace).Trim();
					var node = new ConfigNode(before.Length > 0 ? before : pendingName ?? "");
					open.Peek().m_nodes.Add(node);
					open.Push(node);
				}
				// A stray `}` at the top level is ignored rather than closing the root.
				else if (open.Count > 1)
				{
					open.Pop();
				}
				pendingName = null;
				line = line.Substring(brace + 1).Trim();
			}
		}
		return root;
	}
}
