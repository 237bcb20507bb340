// Stand-in for KSP's game assembly (Assembly-CSharp.dll): vessels, their controls and action
// groups, tracking-station discovery, and the asteroid spawner. Plain state the host builds and
// the mod's effects change.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A ship (or a kerbal on EVA, or an asteroid) in flight.</summary>
public class Vessel : MonoBehaviour
{
	public string vesselName;
	/// <summary>Stays the same for the vessel's whole life, unlike its name.</summary>
	public uint persistentId;
	public List<Part> parts = new List<Part>();
	public Part rootPart;
	public bool isEVA;
	public ActionGroupList ActionGroups = new ActionGroupList();
	/// <summary>The pilot's inputs this frame.</summary>
	public FlightCtrlState ctrlState = new FlightCtrlState();
	public DiscoveryInfo DiscoveryInfo = new DiscoveryInfo();

	public int GetCrewCount() => parts.Sum(p => p.protoModuleCrew.Count);

	// The crew is counted from the parts each time, so there is no cached list to refresh.
	public void CrewListSetDirty() { }

	public List<T> FindPartModulesImplementing<T>() where T : class =>
		parts.SelectMany(p => p.Modules).OfType<T>().ToList();

	public T FindPartModuleImplementing<T>() where T : class =>
		parts.SelectMany(p => p.Modules).OfType<T>().FirstOrDefault();

	/// <summary>
	///     Builds a vessel of one part and puts it in FlightGlobals.Vessels, as the game's spawners
	///     (EVA, asteroids) do. Returns the part.
	/// </summary>
	internal static Part SpawnOnePart(string name)
	{
		var vessel = new GameObject(name).AddComponent<Vessel>();
		vessel.vesselName = name;
		// One past the highest id in use, so the new vessel never shares one.
		vessel.persistentId = FlightGlobals.Vessels.Where(v => v != null).Select(v => v.persistentId)
			.DefaultIfEmpty(0u).Max() + 1;
		var part = new GameObject(name).AddComponent<Part>();
		part.vessel = vessel;
		vessel.rootPart = part;
		vessel.parts.Add(part);
		FlightGlobals.Vessels.Add(vessel);
		return part;
	}
}

/// <summary>The action groups a vessel can toggle.</summary>
[System.Flags]
public enum KSPActionGroup
{
	None = 0,
	RCS = 1 << 3,
	SAS = 1 << 4
}

/// <summary>Which of a vessel's action groups are on.</summary>
public class ActionGroupList
{
	private KSPActionGroup m_on;

	public bool this[KSPActionGroup group] => (m_on & group) == group;

	public void SetGroup(KSPActionGroup group, bool active) => m_on = active ? m_on | group : m_on & ~group;
}

/// <summary>The pilot's inputs: throttle 0..1, rotation and translation -1..1.</summary>
public class FlightCtrlState
{
	public float mainThrottle;
	public float pitch;
	public float yaw;
	public float roll;
	public float X;
	public float Y;
	public float Z;
}

/// <summary>How much the tracking station knows about an object.</summary>
[System.Flags]
public enum DiscoveryLevels
{
	None = 0,
	Presence = 1 << 0,
	Name = 1 << 1,
	StateVectors = 1 << 2,
	Appearance = 1 << 3,
	// Fully known but nobody's.
	Unowned = Presence | Name | StateVectors | Appearance
}

/// <summary>A vessel's tracking-station record.</summary>
public class DiscoveryInfo
{
	public DiscoveryLevels Level;
	public double LastObservedTime;

	public void SetLevel(DiscoveryLevels level) => Level = level;

	public void SetLastObservedTime(double time) => LastObservedTime = time;
}

/// <summary>The scenario that spawns asteroids and comets.</summary>
public class ScenarioDiscoverableObjects
{
	public static ScenarioDiscoverableObjects Instance;

	/// <summary>Adds a new, barely tracked asteroid vessel named like "Ast. ABC-123".</summary>
	public void SpawnAsteroid()
	{
		var name = "Ast. " + (char)Random.Range('A', 'Z' + 1) + (char)Random.Range('A', 'Z' + 1)
		           + (char)Random.Range('A', 'Z' + 1) + "-" + Random.Range(100, 1000);
		var part = Vessel.SpawnOnePart(name);
		part.vessel.DiscoveryInfo.SetLevel(DiscoveryLevels.Presence);
		var asteroid = part.gameObject.AddComponent<ModuleAsteroid>();
		asteroid.AsteroidName = name;
		part.Modules.Add(asteroid);
	}
}
