// Stand-in for KSP's game assembly (Assembly-CSharp.dll): kerbals, the save's roster, and EVA
// (taking a kerbal out of a part as a vessel of its own).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A kerbal: name, kind, and where they are.</summary>
public class ProtoCrewMember
{
	public enum RosterStatus
	{
		Available,
		Assigned,
		Dead,
		Missing
	}

	public enum KerbalType
	{
		Crew,
		Applicant,
		Unowned,
		Tourist
	}

	public string name;
	public KerbalType type;
	public RosterStatus rosterStatus = RosterStatus.Available;
	/// <summary>The seat taken in the current part; -1 when not seated.</summary>
	public int seatIdx = -1;
	public InternalSeat seat;

	public ProtoCrewMember(KerbalType type, string name)
	{
		this.type = type;
		this.name = name;
	}
}

/// <summary>A seat inside a part's interior; the stand-in has no interiors, so it holds nothing.</summary>
public class InternalSeat { }

/// <summary>Every kerbal of the save; names are unique.</summary>
public class KerbalRoster : IEnumerable<ProtoCrewMember>
{
	private readonly List<ProtoCrewMember> m_crew = new List<ProtoCrewMember>();

	/// <summary>False (and nothing added) when the name is already taken.</summary>
	public bool AddCrewMember(ProtoCrewMember crew)
	{
		if (m_crew.Any(c => c.name == crew.name))
			return false;
		m_crew.Add(crew);
		return true;
	}

	public bool Remove(ProtoCrewMember crew) => m_crew.Remove(crew);

	public IEnumerator<ProtoCrewMember> GetEnumerator() => m_crew.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Sends kerbals out on EVA.</summary>
public class FlightEVA
{
	public static FlightEVA fetch;

	/// <summary>Puts the active vessel's first crew member out; false when nobody is aboard.</summary>
	public bool spawnEVA()
	{
		var part = FlightGlobals.ActiveVessel?.parts.FirstOrDefault(p => p.protoModuleCrew.Count > 0);
		if (part == null)
			return false;
		return spawnEVA(part.protoModuleCrew[0], part, part.airlock != null ? part.airlock : part.transform, true) != null;
	}

	/// <summary>
	///     Takes the kerbal out of the part as a new EVA vessel at the hatch; null when the kerbal is
	///     not in that part.
	/// </summary>
	public KerbalEVA spawnEVA(ProtoCrewMember crew, Part fromPart, Transform fromAirlock, bool tryAllHatches)
	{
		if (!fromPart.protoModuleCrew.Remove(crew))
			return null;
		fromPart.vessel?.CrewListSetDirty();

		// The kerbal stays Assigned: they are now the crew of their own one-part vessel.
		var part = Vessel.SpawnOnePart(crew.name);
		part.vessel.isEVA = true;
		part.vessel.transform.position = fromAirlock.position;
		part.CrewCapacity = 1;
		part.protoModuleCrew.Add(crew);
		crew.seatIdx = 0;
		crew.seat = null;

		var eva = part.gameObject.AddComponent<KerbalEVA>();
		part.Modules.Add(eva);
		eva.bodyMesh = SuitPiece(part.gameObject);
		eva.helmetMesh = SuitPiece(part.gameObject);
		eva.neckringMesh = SuitPiece(part.gameObject);
		return eva;
	}

	// A suit piece with a tiny mesh (four corners of the UV square), enough for a recolour.
	private static SkinnedMeshRenderer SuitPiece(GameObject go)
	{
		var renderer = go.AddComponent<SkinnedMeshRenderer>();
		renderer.sharedMesh = new Mesh
		{
			uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) }
		};
		return renderer;
	}

	// Nothing in the stand-in world blocks a hatch.
	public static bool HatchIsObstructedMore(Part part, Transform airlock) => false;

	public static bool hatchInsideFairing(Part part) => false;
}
