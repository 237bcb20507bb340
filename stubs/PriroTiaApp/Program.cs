// Stand-in for the PriroTia app, which can't be had: a console front to AppServer. Lines typed on
// standard input become effect requests, and whatever the mod sends is printed as it arrives.
using System;
using Newtonsoft.Json.Linq;

namespace PriroTia.App
{
	/// <summary>The console program: `&lt;code&gt; [viewer name]` sends a request, `quit` ends.</summary>
	public static class Program
	{
		private const string QUIT = "quit";

		public static void Main()
		{
			using AppServer server = new AppServer();
			server.ModConnected    += () => Console.WriteLine("mod connected");
			server.ModDisconnected += () => Console.WriteLine("mod disconnected");
			server.MessageReceived += json => Console.WriteLine(Describe(json));
			server.Start();
			Console.WriteLine($"PriroTia app stand-in listening on ws://127.0.0.1:{AppServer.PORT}/");

			string line;
			// End of input counts as quit, so the program can be fed from a pipe.
			while ((line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0)
					continue;
				if (line == QUIT)
					break;

				// The viewer name is the rest of the line, so it may contain spaces.
				int space = line.IndexOf(' ');
				string code   = space < 0 ? line : line.Substring(0, space);
				string viewer = space < 0 ? null : line.Substring(space + 1).Trim();

				uint id = server.Send(code, viewer);
				Console.WriteLine(id == 0 ? "no mod connected" : $"sent #{id} {code}");
			}
		}

		/// <summary>One message from the mod in a readable form: a game update or an answer.</summary>
		private static string Describe(string json)
		{
			JObject message = JObject.Parse(json);
			string text = (string)message["message"];
			string tail = string.IsNullOrEmpty(text) ? "" : " " + text;

			if ((string)message["type"] == "gameUpdate")
				return $"game state {message["state"]}{tail}";

			long? timeRemaining = (long?)message["timeRemaining"];
			string timeLeft = timeRemaining == null ? "" : $" time left {timeRemaining} ms";
			return $"answer #{message["id"]} {message["status"]}{tail}{timeLeft}";
		}
	}
}
