// Stand-in for the KSP program: KSP's part in running a mod. It creates the [KSPAddon] classes,
// sends them their frame and application messages, and takes the commands a player's actions
// would have been.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using KSP.UI.Screens;
using UnityEngine;

namespace PriroTia.Host
{
	/// <summary>KSP's part: creates the [KSPAddon] classes and runs their frames.</summary>
	public class Host
	{
		public const float FRAME_SECONDS = 1f / 30f;
		public const string USAGE = "commands: scene flight|editor|spacecenter|loading|mainmenu, "
		                            + "mode career|science|sandbox, pause, resume, focus on|off, key <KeyCode>, show, quit";

		private static readonly Dictionary<string, GameScenes> SCENES = new Dictionary<string, GameScenes>
		{
			["flight"] = GameScenes.FLIGHT, ["editor"] = GameScenes.EDITOR, ["spacecenter"] = GameScenes.SPACECENTER,
			["loading"] = GameScenes.LOADING, ["mainmenu"] = GameScenes.MAINMENU
		};

		private static readonly Dictionary<string, Game.Modes> MODES = new Dictionary<string, Game.Modes>
		{
			["career"] = Game.Modes.CAREER, ["science"] = Game.Modes.SCIENCE_SANDBOX, ["sandbox"] = Game.Modes.SANDBOX
		};

		private readonly List<MonoBehaviour> m_addons = new List<MonoBehaviour>();
		private List<string> m_overlayText = new List<string>();

		/// <summary>Adds each [KSPAddon] class of the assembly to a new game object; Awake runs then.</summary>
		public Host(Assembly modAssembly)
		{
			var addComponent = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent));
			var types = modAssembly.GetTypes()
				.Where(t => t.GetCustomAttribute<KSPAddon>() != null && typeof(MonoBehaviour).IsAssignableFrom(t));
			foreach (var type in types)
			{
				try
				{
					var addon = addComponent.MakeGenericMethod(type).Invoke(new GameObject(type.Name), null);
					m_addons.Add((MonoBehaviour)addon);
				}
				catch (TargetInvocationException e) when (e.InnerException != null)
				{
					// Awake's own exception, not the reflection wrapper.
					ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				}
			}
		}

		public IReadOnlyList<MonoBehaviour> Addons => m_addons;

		/// <summary>The GUI text of the last frame.</summary>
		public IReadOnlyList<string> OverlayText => m_overlayText;

		/// <summary>One frame: Update, then OnGUI; keys pressed before it count for it only.</summary>
		public void Frame(float seconds = FRAME_SECONDS)
		{
			Time.unscaledDeltaTime = seconds;
			Time.deltaTime = seconds * Time.timeScale;
			Send("Update", null, true);
			GUI.FrameText.Clear();
			Send("OnGUI", null, true);
			m_overlayText = GUI.FrameText.ToList();
			Input.KeysDown.Clear();
		}

		/// <summary>Runs one command; false for quit.</summary>
		public bool Execute(string command, TextWriter output)
		{
			var words = (command ?? "").Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			var verb = words.Length > 0 ? words[0] : "";
			var arg = words.Length > 1 ? words[1] : "";
			switch (verb)
			{
				case "":
					return true;
				case "quit":
					return false;
				case "show":
					Show(output);
					return true;
				case "scene" when SCENES.TryGetValue(arg, out var scene):
					HighLogic.LoadedScene = scene;
					FlightGlobals.ready = scene == GameScenes.FLIGHT;
					output.WriteLine("scene " + scene);
					return true;
				case "mode" when MODES.TryGetValue(arg, out var mode) && HighLogic.CurrentGame != null:
					HighLogic.CurrentGame.Mode = mode;
					output.WriteLine("mode " + mode);
					return true;
				case "pause":
				case "resume":
					// The pause menu sets the flag first, then tells the listeners, as KSP does.
					FlightDriver.Pause = verb == "pause";
					Send("OnApplicationPause", FlightDriver.Pause, false);
					output.WriteLine(FlightDriver.Pause ? "paused" : "resumed");
					return true;
				case "focus" when arg == "on" || arg == "off":
					Send("OnApplicationFocus", arg == "on", false);
					output.WriteLine("focus " + arg);
					return true;
				case "key" when Enum.TryParse<KeyCode>(arg, true, out var key) && Enum.IsDefined(key):
					Input.KeysDown.Add(key);
					output.WriteLine("key " + key + " down next frame");
					return true;
				default:
					output.WriteLine("unknown command '" + command + "'; " + USAGE);
					return true;
			}
		}

		/// <summary>The game is closing: OnApplicationQuit, then OnDestroy, to each addon.</summary>
		public void Quit()
		{
			Send("OnApplicationQuit", null, false);
			Send("OnDestroy", null, false);
		}

		// Unity skips frame messages for disabled behaviours but sends application events to all.
		private void Send(string message, object value, bool frameMessage)
		{
			foreach (var addon in m_addons)
				if (addon && (!frameMessage || addon.enabled))
					addon.SendMessage(message, value);
		}

		private void Show(TextWriter o)
		{
			o.WriteLine($"scene {HighLogic.LoadedScene} | mode {HighLogic.CurrentGame?.Mode} | paused {OnOff(FlightDriver.Pause)}");
			o.WriteLine("overlay: " + (m_overlayText.Count == 0 ? "-" : string.Join(" / ", m_overlayText)));
			o.WriteLine($"cheats: no crash damage {OnOff(CheatOptions.NoCrashDamage)}, infinite propellant "
			            + $"{OnOff(CheatOptions.InfinitePropellant)} | gravity x{N(PhysicsGlobals.GraviticForceMultiplier)}"
			            + $" | warp {TimeWarp.CurrentRateIndex} | timeScale {N(Time.timeScale)} | stage {StageManager.CurrentStage}");
			o.WriteLine($"funds {N(Funding.Instance?.Funds ?? 0)} | science {N(ResearchAndDevelopment.Instance?.Science ?? 0)}");
			var roster = HighLogic.CurrentGame?.CrewRoster ?? Enumerable.Empty<ProtoCrewMember>();
			o.WriteLine("roster: " + string.Join(", ", roster.Select(c => $"{c.name} ({c.type}, {c.rosterStatus})")));
			// Destroyed vessels compare equal to null, as in Unity.
			foreach (var v in FlightGlobals.Vessels.Where(v => v != null))
			{
				var torque = v.rootPart != null && v.rootPart.rb != null ? v.rootPart.rb.torque.ToString() : "-";
				o.WriteLine($"vessel \"{v.vesselName}\" #{v.persistentId}{(v == FlightGlobals.ActiveVessel ? " (active)" : "")}"
				            + $"{(v.isEVA ? " EVA" : "")} | SAS {OnOff(v.ActionGroups[KSPActionGroup.SAS])}"
				            + $" RCS {OnOff(v.ActionGroups[KSPActionGroup.RCS])} | torque {torque}");
				var c = v.ctrlState;
				o.WriteLine($"  control: throttle {N(c.mainThrottle)} pitch {N(c.pitch)} yaw {N(c.yaw)} roll {N(c.roll)}"
				            + $" X {N(c.X)} Y {N(c.Y)} Z {N(c.Z)}");
				foreach (var p in v.parts.Where(p => p != null))
				{
					var groups = new[]
					{
						string.Join(", ", p.Modules.Select(Describe)),
						string.Join(", ", p.Resources.Select(r => $"{r.resourceName} {N(r.amount)}/{N(r.maxAmount)}")),
						p.protoModuleCrew.Count > 0 ? "crew " + string.Join(", ", p.protoModuleCrew.Select(k => k.name)) : ""
					};
					o.WriteLine($"  {p.name}: {string.Join(" | ", groups.Where(g => g.Length > 0))}");
				}
			}
			o.WriteLine($"editor ship ({EditorDriver.editorFacility}):");
			foreach (var p in EditorLogic.fetch?.ship?.parts.Where(p => p != null) ?? Enumerable.Empty<Part>())
				o.WriteLine($"  {p.name}: scale {p.transform.localScale} rotation {p.transform.localRotation.eulerAngles}");
		}

		private static string Describe(PartModule m)
		{
			var text = m.GetType().Name + (m.isEnabled ? "" : " (disabled)");
			switch (m)
			{
				case ModuleRCS rcs: return text + " rcs " + OnOff(rcs.rcsEnabled);
				case ModuleParachute chute: return text + " " + chute.deploymentState;
				case ModuleEngines engine: return text + (engine.EngineIgnited ? " ignited" : " off") + " thrust " + N(engine.thrustPercentage) + "%";
				case ModuleAsteroid asteroid: return text + " " + asteroid.AsteroidName;
				default: return text;
			}
		}

		private static string OnOff(bool on) => on ? "on" : "off";

		// Invariant culture, so the dump reads the same on any machine.
		private static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
	}
}
