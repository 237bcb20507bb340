// Stand-in for the KSP program: the world the game would have loaded from a save, built into the
// stand-ins' plain state, and reset each time so tests start from the same place.
using KSP.UI.Screens;
using UnityEngine;

namespace PriroTia.Host
{
	/// <summary>The world KSP would have loaded.</summary>
	public class World
	{
		public Vessel Vessel;
		public Part Pod, Chute, Tank, Battery, Rcs, Engine;
		public ShipConstruct EditorShip;

		private World() { }

		/// <summary>Resets every static of the stand-ins and builds a Career save in flight.</summary>
		public static World Build()
		{
			// Every live game object has a transform, so this finds them all, addons included.
			foreach (var transform in UnityEngine.Object.FindObjectsOfType<Transform>())
				UnityEngine.Object.Destroy(transform.gameObject);

			ResetStatics();
			var world = new World();
			world.BuildVessel();
			world.BuildEditorShip();
			return world;
		}

		// KSPUtil.ApplicationRootPath and Application.logMessageReceived are left alone: tests own them.
		private static void ResetStatics()
		{
			HighLogic.LoadedScene = GameScenes.FLIGHT;
			HighLogic.CurrentGame = new Game { Mode = Game.Modes.CAREER };
			FlightDriver.Pause = false;
			FlightGlobals.ready = true;
			FlightGlobals.ActiveVessel = null;
			FlightGlobals.Vessels = new System.Collections.Generic.List<Vessel>();
			EditorDriver.editorFacility = EditorFacility.VAB;
			EditorLogic.fetch = new EditorLogic();
			Funding.Instance = new Funding { Funds = 50000 };
			ResearchAndDevelopment.Instance = new ResearchAndDevelopment { Science = 100 };
			CheatOptions.NoCrashDamage = false;
			CheatOptions.InfinitePropellant = false;
			PhysicsGlobals.GraviticForceMultiplier = 1.0;
			TimeWarp.fetch = new TimeWarp();
			TimeWarp.CurrentRateIndex = 0;
			GameEvents.onTimeWarpRateChanged = new EventVoid();
			Time.timeScale = 1f;
			Time.deltaTime = 0f;
			Time.unscaledDeltaTime = 0f;
			StageManager.CurrentStage = 2;
			ScreenMessages.Posted.Clear();
			MessageSystem.Instance = new MessageSystem();
			MessageSystem.Ready = true;
			FlightEVA.fetch = new FlightEVA();
			ScenarioDiscoverableObjects.Instance = new ScenarioDiscoverableObjects();
			Planetarium.UT = 0;
			GUI.FrameText.Clear();
			GUI.color = new Color(1f, 1f, 1f);
			Screen.width = 1280;
			Screen.height = 720;
			Input.KeysDown.Clear();
		}

		private void BuildVessel()
		{
			var roster = HighLogic.CurrentGame.CrewRoster;
			var jeb = Kerbal(roster, "Jebediah Kerman");
			var bill = Kerbal(roster, "Bill Kerman");
			Kerbal(roster, "Bob Kerman");

			Vessel = new GameObject("Kerbal X").AddComponent<Vessel>();
			Vessel.vesselName = "Kerbal X";
			Vessel.persistentId = 1;
			Vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
			Vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, false);

			Pod = AddPart("Command Pod");
			AddModule<ModuleCommand>(Pod);
			AddModule<ModuleSAS>(Pod);
			AddModule<ModuleReactionWheel>(Pod);
			Pod.CrewCapacity = 3;
			Pod.airlock = Pod.transform;
			Pod.rb = Pod.gameObject.AddComponent<Rigidbody>();
			Pod.AddCrewmember(jeb);
			Pod.AddCrewmember(bill);
			AddResource(Pod, "ElectricCharge", 50, 100);
			Vessel.rootPart = Pod;

			Chute = AddPart("Parachute");
			AddModule<ModuleParachute>(Chute).deploymentState = ModuleParachute.deploymentStates.STOWED;

			Tank = AddPart("Fuel Tank");
			AddResource(Tank, "LiquidFuel", 180, 360);
			AddResource(Tank, "Oxidizer", 220, 440);

			Battery = AddPart("Battery");
			AddResource(Battery, "ElectricCharge", 100, 200);

			Rcs = AddPart("RCS Block");
			AddModule<ModuleRCS>(Rcs).rcsEnabled = true;

			Engine = AddPart("Engine");
			var engine = AddModule<ModuleEngines>(Engine);
			engine.EngineIgnited = true;
			engine.thrustPercentage = 100f;

			FlightGlobals.Vessels.Add(Vessel);
			FlightGlobals.ActiveVessel = Vessel;
		}

		private void BuildEditorShip()
		{
			EditorShip = new ShipConstruct();
			foreach (var name in new[] { "Command Pod", "Fuel Tank", "Engine", "Fin" })
				EditorShip.parts.Add(new GameObject(name).AddComponent<Part>());
			EditorLogic.fetch.ship = EditorShip;
		}

		private static ProtoCrewMember Kerbal(KerbalRoster roster, string name)
		{
			var crew = new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew, name);
			roster.AddCrewMember(crew);
			return crew;
		}

		// Each part is its own game object, in the vessel's part order.
		private Part AddPart(string name)
		{
			var part = new GameObject(name).AddComponent<Part>();
			part.vessel = Vessel;
			Vessel.parts.Add(part);
			return part;
		}

		// Modules sit on the part's game object, as in KSP, and are listed in part.Modules.
		private static T AddModule<T>(Part part) where T : PartModule, new()
		{
			var module = part.gameObject.AddComponent<T>();
			part.Modules.Add(module);
			return module;
		}

		private static void AddResource(Part part, string name, double amount, double max) =>
			part.Resources.Add(new PartResource { resourceName = name, amount = amount, maxAmount = max });
	}
}
