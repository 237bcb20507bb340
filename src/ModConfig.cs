using System.Globalization;
using System.IO;
using UnityEngine;

namespace PriroTia
{
	public class ModConfig
	{
		public sealed class Setting<T>
		{
			public T Value { get; set; }

			public Setting(T value) => Value = value;
		}

		public enum OverlayCorner
		{
			TopLeft,
			TopRight,
			BottomLeft,
			BottomRight
		}

		public Setting<bool> ShowInGameMessages { get; } = new Setting<bool>(true);
		public Setting<bool> PostToMessageSystem { get; } = new Setting<bool>(true);
		public Setting<bool> ShowConnectionIndicator { get; } = new Setting<bool>(false);
		public Setting<bool> ShowViewerNames { get; } = new Setting<bool>(true);
		public Setting<bool> AnnounceViewerSpawns { get; } = new Setting<bool>(true);
		public Setting<bool> ShowActiveEffects { get; } = new Setting<bool>(false);
		// How long a screen message stays, in seconds. Clamped to [1, 10] on load.
		public Setting<float> MessageDuration { get; } = new Setting<float>(3f);
		public Setting<OverlayCorner> OverlayPosition { get; } = new Setting<OverlayCorner>(OverlayCorner.TopLeft);
		public Setting<KeyCode> ReconnectHotkey { get; } = new Setting<KeyCode>(KeyCode.F9);
		public Setting<KeyCode> DiagnosticsHotkey { get; } = new Setting<KeyCode>(KeyCode.F8);

		/// <summary>
		/// Always attempt to connect to the websocket server regardless of whether or not the polling attempt found the PriroTia application.
		/// </summary>
		public Setting<bool> AlwaysAttemptConnection { get; } = new Setting<bool>(false);

		/// <summary>
		/// Runs during construction, so overrides are in place before Overlay and the other parts
		/// read them.
		/// </summary>
		public ModConfig() =>
			// KSP 1 has no mod config surface, so overrides come from
			// GameData/PriroTia/settings.cfg. Absent file simply means defaults.
			LoadOverrides();

		// Keys and values are KSP config names ("Enum.TryParse target" style), e.g.:
		//     ShowInGameMessages = False
		//     AlwaysAttemptConnection = True
		//     OverlayPosition = BottomLeft
		//     ReconnectHotkey = F7
		// Unknown keys and bad values are ignored and leave the default in place.
		private void LoadOverrides()
		{
			try
			{
				var path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "PriroTia", "settings.cfg");
				if (!File.Exists(path)) return;

				var file = ConfigNode.Load(path);
				if (file == null) return;

				// Settings may sit inside a PriroTia node or at the top level of the file. The
				// node wins when it exists.
				var node = file.GetNode("PriroTia") ?? file;

				Apply(node, nameof(ShowInGameMessages), ShowInGameMessages);
				Apply(node, nameof(PostToMessageSystem), PostToMessageSystem);
				Apply(node, nameof(ShowConnectionIndicator), ShowConnectionIndicator);
				Apply(node, nameof(ShowViewerNames), ShowViewerNames);
				Apply(node, nameof(AnnounceViewerSpawns), AnnounceViewerSpawns);
				Apply(node, nameof(ShowActiveEffects), ShowActiveEffects);
				Apply(node, nameof(MessageDuration), MessageDuration);
				Apply(node, nameof(OverlayPosition), OverlayPosition);
				Apply(node, nameof(ReconnectHotkey), ReconnectHotkey);
				Apply(node, nameof(DiagnosticsHotkey), DiagnosticsHotkey);
				// Each setting needs its own line here. An exception from one Apply skips the
				// rest, but values already applied are kept.
				Apply(node, nameof(AlwaysAttemptConnection), AlwaysAttemptConnection);

				PriroTiaMod.Instance?.Logger.LogInfo($"Loaded settings overrides from {path}");
			}
			catch (System.Exception e)
			{
				PriroTiaMod.Instance?.Logger.LogWarning(
					$"Could not read GameData/PriroTia/settings.cfg - defaults apply: {e.Message}");
			}
		}

		/// <summary>
		/// These non-generic overloads must stay. Without them, bool and float would bind to
		/// Apply&lt;T&gt;, where Enum.TryParse throws for non-enum types.
		/// </summary>
		private static void Apply(ConfigNode node, string key, Setting<bool> setting)
		{
			var raw = node.GetValue(key);
			// Accepts "True" or "false" in any case, but not "1" or "yes".
			if (raw != null && bool.TryParse(raw, out var parsed)) setting.Value = parsed;
		}

		private static void Apply(ConfigNode node, string key, Setting<float> setting)
		{
			var raw = node.GetValue(key);
			// Parsed with the invariant culture, so "2.5" works on any system locale and "2,5" is
			// ignored. Clamp examples: 0.2 becomes 1, and 30 becomes 10.
			if (raw != null
			    && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
				setting.Value = Mathf.Clamp(parsed, 1f, 10f);
		}

		private static void Apply<T>(ConfigNode node, string key, Setting<T> setting) where T : struct
		{
			var raw = node.GetValue(key);
			// Case-insensitive. Enum.TryParse also accepts numeric strings.
			if (raw != null && System.Enum.TryParse<T>(raw, true, out var parsed)) setting.Value = parsed;
		}
	}
}
