// Stand-in for KSP's game assembly (Assembly-CSharp.dll): parts, their modules and resources. A
// part is a component on its own game object; its modules are components on the same object.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>One part of a vessel or of the editor ship.</summary>
public class Part : MonoBehaviour
{
	public Vessel vessel;
	public Rigidbody rb;
	public readonly PartModuleList Modules;
	public readonly PartResourceList Resources;
	public int CrewCapacity;
	/// <summary>Where kerbals climb out; null on parts without a hatch.</summary>
	public Transform airlock;
	public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
	/// <summary>Behind a heat shield or inside a fairing.</summary>
	public bool ShieldedFromAirstream;

	public Part()
	{
		// The lists need their part, to set it on what is added to them.
		Modules = new PartModuleList(this);
		Resources = new PartResourceList(this);
	}

	public bool isKerbalEVA() => FindModuleImplementing<KerbalEVA>() != null;

	public bool isKerbalSeat() => FindModuleImplementing<KerbalSeat>() != null;

	public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();

	/// <summary>Seats the kerbal in the lowest free seat; false when every seat is taken.</summary>
	public bool AddCrewmember(ProtoCrewMember crew)
	{
		if (protoModuleCrew.Count >= CrewCapacity)
			return false;
		var seat = 0;
		while (protoModuleCrew.Any(c => c.seatIdx == seat))
			seat++;
		protoModuleCrew.Add(crew);
		crew.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
		crew.seatIdx = seat;
		return true;
	}

	/// <summary>Takes the kerbal out of the part; they are free for another flight.</summary>
	public void RemoveCrewmember(ProtoCrewMember crew)
	{
		if (!protoModuleCrew.Remove(crew))
			return;
		crew.rosterStatus = ProtoCrewMember.RosterStatus.Available;
		crew.seatIdx = -1;
		crew.seat = null;
	}

	/// <summary>Blows the part up: it leaves its vessel and is destroyed, modules and all.</summary>
	public void explode()
	{
		if (vessel != null)
			vessel.parts.Remove(this);
		Destroy(gameObject);
	}
}

/// <summary>A part's modules, in the order they were added.</summary>
public class PartModuleList : IEnumerable<PartModule>
{
	private readonly Part m_part;
	private readonly List<PartModule> m_modules = new List<PartModule>();

	public PartModuleList(Part part) => m_part = part;

	public int Count => m_modules.Count;

	public void Add(PartModule module)
	{
		module.part = m_part;
		m_modules.Add(module);
	}

	public IEnumerator<PartModule> GetEnumerator() => m_modules.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A part's resources (fuel, charge, ...).</summary>
public class PartResourceList : IEnumerable<PartResource>
{
	private readonly Part m_part;
	private readonly List<PartResource> m_resources = new List<PartResource>();

	public PartResourceList(Part part) => m_part = part;

	public void Add(PartResource resource)
	{
		resource.part = m_part;
		m_resources.Add(resource);
	}

	public IEnumerator<PartResource> GetEnumerator() => m_resources.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>One resource held by a part.</summary>
public class PartResource
{
	public string resourceName;
	public double amount;
	public double maxAmount;
	public Part part;
}

/// <summary>Base of a part's behaviours.</summary>
public class PartModule : MonoBehaviour
{
	public Part part;
	public bool isEnabled = true;
}

/// <summary>Lets a part (pod or probe core) control its vessel.</summary>
public class ModuleCommand : PartModule { }

/// <summary>Stability assist.</summary>
public class ModuleSAS : PartModule { }

/// <summary>Reaction wheels.</summary>
public class ModuleReactionWheel : PartModule { }

/// <summary>RCS thrusters.</summary>
public class ModuleRCS : PartModule
{
	public bool rcsEnabled = true;
}

/// <summary>An engine.</summary>
public class ModuleEngines : PartModule
{
	public bool EngineIgnited;
	/// <summary>Thrust limiter, 0 to 100.</summary>
	public float thrustPercentage = 100f;
}

/// <summary>A parachute.</summary>
public class ModuleParachute : PartModule
{
	public enum deploymentStates
	{
		STOWED,
		ACTIVE,
		SEMIDEPLOYED,
		DEPLOYED,
		CUT
	}

	public deploymentStates deploymentState = deploymentStates.STOWED;
	/// <summary>Whether it may open while shielded from the airstream.</summary>
	public bool shieldedCanDeploy;

	public void Deploy() => deploymentState = deploymentStates.DEPLOYED;

	public void CutParachute() => deploymentState = deploymentStates.CUT;
}

/// <summary>Makes a part an asteroid.</summary>
public class ModuleAsteroid : PartModule
{
	public string AsteroidName;
}

/// <summary>A seat on the outside of a vessel; only its presence matters (isKerbalSeat).</summary>
public class KerbalSeat : PartModule { }

/// <summary>A kerbal on EVA, with the suit pieces the mod recolours.</summary>
public class KerbalEVA : PartModule
{
	public SkinnedMeshRenderer bodyMesh;
	public SkinnedMeshRenderer helmetMesh;
	public SkinnedMeshRenderer neckringMesh;
}
