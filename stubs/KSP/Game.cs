// Stand-in for KSP's game assembly (Assembly-CSharp.dll): the scene and save state, the game-wide
// switches (cheats, gravity, time warp), funds and science, and the addon attribute. Every static
// here is plain state the KSPGame host sets to build a world and resets between tests.
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>The scenes the game moves between.</summary>
public enum GameScenes
{
	LOADING,
	LOADINGBUFFER,
	MAINMENU,
	SETTINGS,
	CREDITS,
	SPACECENTER,
	EDITOR,
	FLIGHT,
	TRACKSTATION,
	PSYSTEM
}

/// <summary>Which scene is loaded, and the save being played.</summary>
public static class HighLogic
{
	public static GameScenes LoadedScene = GameScenes.LOADING;
	public static Game CurrentGame;

	public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
	public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;

	/// <summary>A scene in which a save is being played.</summary>
	public static bool LoadedSceneIsGame =>
		LoadedScene == GameScenes.FLIGHT || LoadedScene == GameScenes.EDITOR
		|| LoadedScene == GameScenes.SPACECENTER || LoadedScene == GameScenes.TRACKSTATION;
}

/// <summary>A save: its mode and its astronaut roster.</summary>
public class Game
{
	public enum Modes
	{
		SANDBOX,
		CAREER,
		SCENARIO,
		SCENARIO_NON_RESUMABLE,
		SCIENCE_SANDBOX,
		MISSION,
		MISSION_BUILDER
	}

	public Modes Mode;
	public KerbalRoster CrewRoster = new KerbalRoster();
}

/// <summary>The flight scene's driver: whether flight is paused.</summary>
public static class FlightDriver
{
	public static bool Pause;
}

/// <summary>The flight scene's vessels.</summary>
public static class FlightGlobals
{
	/// <summary>Whether the flight scene has finished setting up.</summary>
	public static bool ready;
	public static Vessel ActiveVessel;
	public static List<Vessel> Vessels = new List<Vessel>();
}

/// <summary>The two building halls.</summary>
public enum EditorFacility
{
	None,
	VAB,
	SPH
}

/// <summary>The editor scene's driver: which hall is open.</summary>
public static class EditorDriver
{
	public static EditorFacility editorFacility;
}

/// <summary>The editor: the ship being built.</summary>
public class EditorLogic
{
	public static EditorLogic fetch;

	public ShipConstruct ship;
}

/// <summary>A ship in the editor: its parts.</summary>
public class ShipConstruct
{
	public List<Part> parts = new List<Part>();
}

/// <summary>Why funds or science changed.</summary>
public enum TransactionReasons
{
	None,
	Cheating
}

/// <summary>The career's money.</summary>
public class Funding
{
	public static Funding Instance;

	public double Funds;

	public void AddFunds(double value, TransactionReasons reason) => Funds += value;
}

/// <summary>The save's science points.</summary>
public class ResearchAndDevelopment
{
	public static ResearchAndDevelopment Instance;

	public float Science;

	public void AddScience(float value, TransactionReasons reason) => Science += value;
}

/// <summary>The cheat menu's switches.</summary>
public static class CheatOptions
{
	public static bool NoCrashDamage;
	public static bool InfinitePropellant;
}

/// <summary>Physics tuning.</summary>
public static class PhysicsGlobals
{
	/// <summary>Scales gravity; 1 is normal.</summary>
	public static double GraviticForceMultiplier = 1.0;
}

/// <summary>Time warp: which rate is in use.</summary>
public class TimeWarp
{
	public static TimeWarp fetch;
	public static int CurrentRateIndex;

	// There is no clock to speed up; the rate index is the whole of the state.
	public static void SetRate(int rateIndex, bool instant, bool postScreenMessage) => CurrentRateIndex = rateIndex;
}

/// <summary>An event without arguments.</summary>
public class EventVoid
{
	private readonly List<Action> m_handlers = new List<Action>();

	public void Add(Action handler) => m_handlers.Add(handler);

	public void Fire()
	{
		foreach (var handler in m_handlers.ToArray())
			handler();
	}
}

/// <summary>The game's events.</summary>
public static class GameEvents
{
	public static EventVoid onTimeWarpRateChanged = new EventVoid();
}

/// <summary>The universe's clock.</summary>
public static class Planetarium
{
	/// <summary>Host-facing: the universal time, in seconds.</summary>
	public static double UT;

	public static double GetUniversalTime() => UT;
}

/// <summary>Paths and helpers.</summary>
public static class KSPUtil
{
	private static string m_applicationRootPath;

	/// <summary>The game's folder: the current directory unless the host or a test sets one.</summary>
	public static string ApplicationRootPath
	{
		get => m_applicationRootPath ?? Directory.GetCurrentDirectory();
		set => m_applicationRootPath = value;
	}
}

/// <summary>Marks a class the game creates on its own game object when a scene starts.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
	public enum Startup
	{
		Instantly,
		EveryScene,
		MainMenu,
		Settings,
		SpaceCentre,
		Credits,
		EditorAny,
		Flight,
		TrackingStation,
		PSystemSpawn
	}

	public readonly Startup startup;
	/// <summary>Created once for the whole run rather than once per scene.</summary>
	public readonly bool once;

	public KSPAddon(Startup startup, bool once)
	{
		this.startup = startup;
		this.once = once;
	}
}
