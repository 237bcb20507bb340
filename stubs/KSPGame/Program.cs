// Stand-in for the KSP program: the game's main loop, about 30 frames a second in real time, with
// the player's actions read as commands from standard input between frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace PriroTia.Host
{
	/// <summary>Builds the world, loads the mod and runs frames until quit.</summary>
	public static class Program
	{
		public static int Main()
		{
			World.Build();
			var host = new Host(typeof(PriroTiaMod).Assembly);
			Console.WriteLine("KSPGame stand-in running; " + Host.USAGE);

			// Reading blocks, so it has its own thread; the main loop must keep its frames coming.
			var commands = new ConcurrentQueue<string>();
			new Thread(() =>
			{
				string line;
				while ((line = Console.ReadLine()) != null)
					commands.Enqueue(line);
				// End of input means quit, so the program can be fed from a pipe.
				commands.Enqueue("quit");
			}) { IsBackground = true, Name = "stdin" }.Start();

			var clock = Stopwatch.StartNew();
			var lastFrame = 0.0;
			var frames = 0L;
			while (true)
			{
				while (commands.TryDequeue(out var command))
				{
					if (!host.Execute(command, Console.Out))
					{
						host.Quit();
						return 0;
					}
				}

				// Each frame gets the real time since the last one, as Unity's frame clock does.
				var now = clock.Elapsed.TotalSeconds;
				host.Frame((float)(now - lastFrame));
				lastFrame = now;

				// Paced to a schedule rather than a fixed sleep, so slow frames don't add up to drift.
				frames++;
				var wait = frames * Host.FRAME_SECONDS - clock.Elapsed.TotalSeconds;
				if (wait > 0)
					Thread.Sleep(TimeSpan.FromSeconds(wait));
			}
		}
	}
}
