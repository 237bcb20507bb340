using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using PriroTia.App;
using PriroTia.Host;
using UnityEngine;
using Xunit;
using KspHost = PriroTia.Host.Host;

// The stand-ins' game state is static and shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroTia.Tests
{
	/// <summary>
	///     A fresh KSPGame world with the mod started in it as KSPGame starts it, and an app stand-in on the
	///     mod's port when the test links them.
	/// </summary>
	public sealed class Session : IDisposable
	{
		public const string ALWAYS_CONNECT = "AlwaysAttemptConnection = True\n";

		public readonly World     World = World.Build();
		public readonly AppServer App   = new AppServer();
		public readonly KspHost   Host;
		// Filled from the link thread as well as the frames.
		public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

		/// <param name="onLog">Also hears each log line, from the mod's start-up on.</param>
		public Session(string settings = ALWAYS_CONNECT, bool connect = true, Action<string> onLog = null)
		{
			var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "GameData", "PriroTia");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "settings.cfg"), settings);
			KSPUtil.ApplicationRootPath = Path.GetDirectoryName(Path.GetDirectoryName(folder));
			Application.logMessageReceived = (text, _, _) =>
			{
				Log.Enqueue(text);
				onLog?.Invoke(text);
			};

			if (connect) App.Start();
			Host = new KspHost(typeof(PriroTiaMod).Assembly);
			if (!connect) return;
			// The link's first look happens before Awake is done; waking it saves its retry wait.
			Mod.Client.RequestReconnect();
			Until(() => Mod.ClientConnected && App.Connected);
		}

		public PriroTiaMod Mod => (PriroTiaMod)Host.Addons[0];

		/// <summary>Runs frames of the given length until the condition holds, for at most 15 s.</summary>
		public void Until(Func<bool> done, float seconds = KspHost.FRAME_SECONDS)
		{
			var deadline = DateTime.UtcNow.AddSeconds(15);
			while (!done())
			{
				Assert.True(DateTime.UtcNow < deadline, "timed out");
				Host.Frame(seconds);
				// Real time for the link to carry messages, so waiting doesn't race game time ahead.
				Thread.Sleep(10);
			}
		}

		public void Do(string command) => Host.Execute(command, TextWriter.Null);

		public void Press(string key)
		{
			Do("key " + key);
			Host.Frame();
		}

		/// <summary>The next message from the mod that matches, running frames while it waits.</summary>
		public JObject Next(Func<JObject, bool> match, float seconds = KspHost.FRAME_SECONDS)
		{
			string json = null;
			Until(() => (json = App.WaitFor(m => match(JObject.Parse(m)), TimeSpan.Zero)) != null, seconds);
			return JObject.Parse(json);
		}

		/// <summary>Runs the host command and waits for the mod to report the state, older reports dropped.</summary>
		public void Report(string command, string state, float seconds = KspHost.FRAME_SECONDS)
		{
			while (App.WaitFor(m => m.Contains("gameUpdate"), TimeSpan.Zero) != null)
			{
			}

			Do(command);
			Next(m => (string)m["type"] == "gameUpdate" && (string)m["state"] == state, seconds);
		}

		/// <summary>Sends a request as the app does and returns the mod's first answer to it.</summary>
		public JObject Request(string code, string viewer = "Alice")
		{
			var id = App.Send(code, viewer);
			Assert.NotEqual(0u, id);
			var answer = Next(m => (uint?)m["id"] == id);
			// Screen messages queued while the request ran show in the next frame.
			Host.Frame();
			return answer;
		}

		/// <summary>Asserts the answer's status and returns the answer's message.</summary>
		public string Expect(string status, string code, string viewer = "Alice")
		{
			var answer = Request(code, viewer);
			Assert.Equal(status, (string)answer["status"]);
			return (string)answer["message"];
		}

		/// <summary>Starts a timed effect, checks it runs for its duration, and returns its answer.</summary>
		public JObject Start(string code, long milliseconds)
		{
			var answer = Request(code);
			Assert.Equal("Success", (string)answer["status"]);
			Assert.Equal(milliseconds, (long)answer["timeRemaining"]);
			return answer;
		}

		/// <summary>Runs a timed effect's whole duration in tenth-of-a-second frames and waits for its end.</summary>
		public void Finish(JObject answer)
		{
			for (var left = (long)answer["timeRemaining"]; left > 0; left -= 100)
				Host.Frame(0.1f);
			Next(m => (uint?)m["id"] == (uint)answer["id"] && (string)m["status"] == "Finished");
		}

		public void Dispose()
		{
			Host.Quit();
			App.Dispose();
		}
	}
}
