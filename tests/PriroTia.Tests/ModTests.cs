using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PriroTia.Tests
{
	/// <summary>The mod's own jobs: start-up, settings, the link, state reports, overlay, shutdown, scheduling.</summary>
	public class ModTests
	{
		[Fact]
		public void StartupLoadsEveryEffect()
		{
			// A post made while the settings are still being read is queued all the same.
			using var s = new Session("", false, text =>
			{
				// The hook fires inside the mod's start-up, so the post happens before any frame
				// has run.
				if (text.Contains("Loaded settings overrides")) ScreenNotifier.Post("Posted during start-up");
			});
			Assert.Equal(30, s.Mod.EffectLoader.Effects.Count);
			Assert.Contains("[PriroTia] PriroTia initialized with 30 effects.", s.Log);
			// Queued posts reach ScreenMessages only when a frame runs.
			s.Host.Frame();
			Assert.Contains("Posted during start-up", ScreenMessages.Posted);
		}

		[Fact]
		public void SettingsFileOverridesDefaults()
		{
			using var s = new Session("ShowActiveEffects = true\nMessageDuration = 0.2\nOverlayPosition = bottomright // corner\n", false);
			var top = s.Mod.Settings;
			Assert.True(top.ShowActiveEffects.Value);
			// The file asked for 0.2 and gets 1; with 30 reading as 10 below, the duration is held
			// between 1 and 10.
			Assert.Equal(1f, top.MessageDuration.Value);
			Assert.Equal(ModConfig.OverlayCorner.BottomRight, top.OverlayPosition.Value);

			// A PriroTia node wins over the top level; a bad value keeps its default.
			File.WriteAllText(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "PriroTia", "settings.cfg"),
			                  "ShowActiveEffects = true\nPriroTia\n{\n\tMessageDuration = 30\n\tReconnectHotkey = NoSuchKey\n\tDiagnosticsHotkey = f7\n}\n");
			// A new ModConfig rereads the file just written, found under the ApplicationRootPath
			// the Session set.
			var node = new ModConfig();
			// The top-level true is ignored once a PriroTia node is present.
			Assert.False(node.ShowActiveEffects.Value);
			Assert.Equal(10f, node.MessageDuration.Value);
			// An unknown key name leaves the default F9, and the lowercase f7 below still parses.
			Assert.Equal(KeyCode.F9, node.ReconnectHotkey.Value);
			Assert.Equal(KeyCode.F7, node.DiagnosticsHotkey.Value);
		}

		[Fact]
		public void LinkCarriesRequestsAnswersAndStateReports()
		{
			using var s = new Session();
			// Frames with no game time, so no heartbeat: the report comes from the connect.
			Assert.Equal("PLAYING", (string)s.Next(m => (string)m["type"] == "gameUpdate", 0f)["state"]);
			s.Expect("Success", "bailout");
			Assert.Contains("PriroTia connected", ScreenMessages.Posted);
			Assert.Contains("Alice sent Bailout Package", ScreenMessages.Posted);
		}

		[Fact]
		public void ModFindsTheAppByItsProcess()
		{
			var app = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PriroTiaApp"))
			                        {
				                        RedirectStandardInput = true, RedirectStandardOutput = true
			                        });
			try
			{
				// Not told to always connect: the app's process is what sends the mod to the link.
				using var s = new Session("", false);
				s.Until(() => s.Mod.ClientConnected);
				Assert.True(s.Mod.Client.PriroTiaClientFound);
			}
			finally
			{
				// Killed in finally so a failed assert leaves no process behind.
				app.Kill();
				app.WaitForExit();
			}
		}

		[Fact]
		public void ReconnectIsRefusedWithoutTheApp()
		{
			using var s = new Session("", false);
			s.Press("F9");
			Assert.False(s.Mod.Client.RequestReconnect());
			Assert.Contains("PriroTia client not found - is the app running?", ScreenMessages.Posted);
		}

		[Fact]
		public void ReconnectHotkeyHasACooldown()
		{
			using var s = new Session();
			s.Press("F9");
			s.Press("F9");
			// Two quick presses give one message: the second falls inside the cooldown.
			Assert.Single(ScreenMessages.Posted, "PriroTia is already connected.");
		}

		[Fact]
		public void DroppedLinkStopsEffectsAndReconnects()
		{
			using var s = new Session(Session.ALWAYS_CONNECT + "ShowConnectionIndicator = True\n");
			s.Start("lowgravity", 30000);
			// The app side closes the link while the effect is still running.
			s.App.DropClient();
			s.Until(() => !s.Mod.ClientConnected);
			// One more frame lets the disconnect message and overlay text show.
			s.Host.Frame();
			// Mun Gravity had set 0.16; a dropped link puts it back to 1.
			Assert.Equal(1.0, PhysicsGlobals.GraviticForceMultiplier);
			Assert.Contains("PriroTia disconnected", ScreenMessages.Posted);
			Assert.Contains("PriroTia: disconnected", s.Host.OverlayText);

			s.Press("F9");
			Assert.Contains("Reconnecting to PriroTia...", ScreenMessages.Posted);
			s.Until(() => s.Mod.ClientConnected);
		}

		[Fact]
		public void GameStateIsReportedOnChangeAndHeartbeat()
		{
			using var s = new Session();
			// Report drains older gameUpdate messages first, so each state must come from its own
			// command.
			s.Report("scene spacecenter", "OTHER");
			s.Report("scene loading", "LOADING");
			s.Report("scene flight", "PLAYING");
			s.Report("pause", "PAUSED");
			// Unchanged, so this one is the 5 s heartbeat.
			s.Report("show", "PAUSED", 0.1f);
		}

		[Fact]
		public void OverlayShowsStatusAndRunningEffects()
		{
			using var s = new Session(Session.ALWAYS_CONNECT + "ShowConnectionIndicator = True\nShowActiveEffects = True\n");
			s.Start("lowgravity", 30000);
			s.Host.Frame();
			Assert.Contains("PriroTia: connected", s.Host.OverlayText);
			var effect = Assert.Single(s.Host.OverlayText, l => l.StartsWith("Mun Gravity: "));
			// [13..^1] drops the 13-character "Mun Gravity: " prefix and the last character,
			// leaving a count that must be 1 to 30 for a 30000 ms effect.
			Assert.InRange(int.Parse(effect[13..^1]), 1, 30);
		}

		[Fact]
		public void OverlaySaysConnectingWhileTheAppIsFoundButNotListening()
		{
			// Any process whose name holds PriroTia counts as the app; this one never listens.
			var sleeper = Path.Combine(Directory.CreateTempSubdirectory().FullName, "PriroTiaSleep");
			// The copy's name holds PriroTia, so the mod finds it though it never opens the port.
			File.Copy("/bin/sleep", sleeper);
			var app = Process.Start(sleeper, "60");
			try
			{
				using var s = new Session("ShowConnectionIndicator = True\n", false);
				s.Until(() => s.Host.OverlayText.Contains("PriroTia: connecting..."));
			}
			finally
			{
				app.Kill();
				app.WaitForExit();
			}
		}

		[Fact]
		public void OverlayModesCycle()
		{
			using var s = new Session("", false);
			s.Host.Frame();
			// The indicator is off by default, so Normal mode draws nothing.
			Assert.Empty(s.Host.OverlayText);

			s.Press("F8");
			Assert.Equal(new[] { "PriroTia: no session", "app found: no", "FLIGHT | CAREER | vessel: Kerbal X" }, s.Host.OverlayText);
			s.Press("F8");
			Assert.Empty(s.Host.OverlayText);
			// Normal comes back on the third press, so the cycle has three modes.
			s.Press("F8");
			Assert.Contains("[PriroTia] PriroTia overlay: Normal.", s.Log);
		}

		[Fact]
		public void ShutdownStopsEffectsAndRestoresTime()
		{
			using var s = new Session();
			s.Start("reversegravity", 15000);
			// Time is slowed before quitting to show shutdown restores it.
			Time.timeScale = 0.5f;
			s.Host.Quit();
			Assert.Equal(1.0, PhysicsGlobals.GraviticForceMultiplier);
			Assert.Equal(1f, Time.timeScale);
			Assert.Contains("The game is shutting down.", s.App.WaitFor(m => m.Contains("Finished"), TimeSpan.FromSeconds(5)));
		}

		[Fact]
		public void TimedEffectRunsAnnouncedAndFinishes()
		{
			using var s = new Session();
			var answer = s.Start("lowgravity", 30000);
			Assert.Equal(0.16, PhysicsGlobals.GraviticForceMultiplier, 6);
			Assert.Contains("Alice sent Mun Gravity", ScreenMessages.Posted);
			// Finish runs 300 frames of 0.1 s for 30000 ms, then waits for Finished.
			s.Finish(answer);
			Assert.Equal(1.0, PhysicsGlobals.GraviticForceMultiplier);
		}

		[Fact]
		public void RequestsPassTheGatesInOrder()
		{
			using var s = new Session();
			// An unknown code is refused before any mode or scene check.
			s.Expect("Unavailable", "nosuchcode");
			s.Do("mode sandbox");
			Assert.Equal("Funds only exist in Career mode.", s.Expect("Unavailable", "fundingcut"));
			s.Expect("Unavailable", "bailout");
			Assert.Equal("Science only exists in Career and Science modes.", s.Expect("Unavailable", "researchgrant"));
			s.Do("mode science");
			s.Expect("Success", "researchgrant");
			s.Do("scene spacecenter");
			// Outside flight or the editor, filltanks gets Retry, not Unavailable.
			Assert.Equal("The streamer isn't flying or in the editor right now.", s.Expect("Retry", "filltanks"));
			// Only a recruit may join from the space center.
			s.Expect("Success", "recruitviewer");
		}

		[Fact]
		public void ConflictingEffectsWaitEitherWay()
		{
			using var s = new Session();
			var jeb = s.Start("jebtakescontrol", 15000);
			// rcsdance names jebtakescontrol; jebtakescontrol names itself.
			s.Expect("Retry", "rcsdance");
			s.Expect("Retry", "jebtakescontrol");
			// An effect with no conflict still starts while jebtakescontrol runs.
			s.Expect("Success", "filltanks");
			s.Finish(jeb);

			// Reversing the order shows the conflict also blocks jebtakescontrol while rcsdance
			// runs.
			s.Start("rcsdance", 10000);
			Assert.Equal("RCS Tap Dance is still running.", s.Expect("Retry", "jebtakescontrol"));
		}
	}
}
