/*
 * Turns the viewer who triggered an effect into a kerbal in the current game's crew roster. The
 * shared base builds a ProtoCrewMember with a capped, Kerman-suffixed name and wraps roster adds
 * and removals so that errors become false or a log line. VipSpacewalk puts the kerbal into a part
 * of the active vessel and spawns it on EVA, undoing the crew and roster entries if the spawn
 * fails. Stowaway seats the kerbal in a command part with a free seat, and JoinTheSpaceProgram
 * only adds an applicant. Each returns a Retry response when a precondition fails or an exception
 * is thrown.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using ConnectorLib.JSON;

using UnityEngine;



namespace PriroTia.Delegates.Effects.Implementations;



public abstract class ViewerKerbalEffect : Effect

{

    /// <summary>
    /// Cap applied before " Kerman" is appended, so a finished name can reach 31 characters.
    /// </summary>
    private const int MAX_NAME_LENGTH = 24;



    protected ViewerKerbalEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    protected static ProtoCrewMember CreateViewerKerbal(EffectRequest request, ProtoCrewMember.KerbalType type)

    {

        string name = request.GetViewerDisplayName("the crowd");

        if (name.Length > MAX_NAME_LENGTH)

        {

            // Truncates and then trims trailing whitespace; if the first 24 characters are all
            // blank, the name becomes empty and falls through to the default below.
            name = name.Substring(0, MAX_NAME_LENGTH).TrimEnd();

        }

        if (name.Length == 0)

        {

            name = "Viewer";

        }

        // Kerbal names read better with the family name attached: "Jeb Kerman".

        if (!name.EndsWith("Kerman", System.StringComparison.OrdinalIgnoreCase))

        {

            // "Val" becomes "Val Kerman", while "Bob kerman" is kept as is because the check
            // ignores case.
            name += " Kerman";

        }



        return new ProtoCrewMember(type, name);

    }



    protected static KerbalRoster Roster

    {

        get

        {

            try

            {

                // Looked up on every access, so it follows whichever game is loaded; no current
                // game or any exception gives null.
                return HighLogic.CurrentGame?.CrewRoster;

            }

            catch (System.Exception)

            {

                return null;

            }

        }

    }



    protected bool AddToRoster(ProtoCrewMember pcm)

    {

        try

        {
            // Comparing with true turns the null from a missing roster into false, so the caller
            // sees one failure case.
            return Roster?.AddCrewMember(pcm) == true;
        }
        catch (System.Exception ex)

        {

            Mod.Logger.LogWarning($"Roster refused {pcm?.name}: {ex}");

            return false;

        }

    }



    protected void RemoveFromRosterQuietly(ProtoCrewMember pcm)

    {

        try

        {

            // Used on rollback paths, where a failure to remove must not hide the error already
            // being reported, so it only logs.
            Roster?.Remove(pcm);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogWarning($"Could not roll back roster entry {pcm?.name}: {ex}");

        }

    }

}



[Effect("spacewalk")]

public class VipSpacewalk : ViewerKerbalEffect

{

    public VipSpacewalk(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    public override EffectResponse Start(EffectRequest request)

    {

        try

        {

            if (KSP.ActiveVessel == null)

            {

                return EffectResponse.Retry(request.id, "Only available while flying a vessel.");

            }



            Vessel vessel = KSP.ActiveVessel;

            // A kerbal already on EVA has no crewed part to step out of.
            if (vessel.isEVA)

            {

                return EffectResponse.Retry(request.id, "There's no ship to step out of right now.");

            }



            if (Roster == null)

            {

                return EffectResponse.Retry(request.id, "No save is loaded right now.");

            }



            if (FlightEVA.fetch == null)

            {

                return EffectResponse.Retry(request.id, "The airlock is jammed right now.");

            }



            // Prefer a crew part with an airlock; fall back to any crew part

            // and finally the root so there is always somewhere to spawn from.

            Part hatch = vessel.parts.FirstOrDefault(p => p != null && p.CrewCapacity > 0 && p.airlock != null)

                ?? vessel.parts.FirstOrDefault(p => p != null && p.CrewCapacity > 0)

                ?? vessel.rootPart;



            // Reached only when the vessel has no crew part and no root part either.
            if (hatch == null)

            {

                return EffectResponse.Retry(request.id, "No airlock found on the active vessel.");

            }



            ProtoCrewMember pcm = CreateViewerKerbal(request, ProtoCrewMember.KerbalType.Crew);

            // The roster entry comes first, so every failure after this point must remove it
            // again.
            if (!AddToRoster(pcm))

            {

                return EffectResponse.Retry(request.id, "The space program wouldn't take them. Try again.");

            }



            bool added = hatch.AddCrewmember(pcm);

            if (!added)

            {

                // No seat took the kerbal, so attach it to the part by hand
                // so the EVA can still spawn from the hatch.

                pcm.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;

                // A seat index of -1 and a null seat mark the kerbal as aboard the part without
                // sitting in any seat.
                pcm.seatIdx = -1;

                pcm.seat = null;

                hatch.protoModuleCrew.Add(pcm);

                hatch.vessel?.CrewListSetDirty();

            }



            KerbalEVA eva = null;

            try

            {

                // Spawns from the airlock transform when the part has one and otherwise from the
                // part's own transform, the same choice the obstruction check below repeats.
                eva = FlightEVA.fetch.spawnEVA(pcm, hatch, hatch.airlock != null ? hatch.airlock : hatch.transform, true);

            }

            catch (System.Exception ex)

            {

                Mod.Logger.LogError($"spacewalk EVA spawn threw for {pcm.name}: {ex}");

            }



            if (eva == null)

            {

                // Undoes the crew entry the same way it was made: through RemoveCrewmember when a
                // seat took the kerbal, or by reversing the manual attachment otherwise.
                if (added)

                {

                    hatch.RemoveCrewmember(pcm);

                }

                else

                {

                    hatch.protoModuleCrew.Remove(pcm);

                    pcm.rosterStatus = ProtoCrewMember.RosterStatus.Available;

                    hatch.vessel?.CrewListSetDirty();

                }

                RemoveFromRosterQuietly(pcm);



                // With the rollback done, the hatch is checked for a blockage and then for a
                // fairing, so the viewer gets the most specific reason.
                Transform airlock = hatch.airlock != null ? hatch.airlock : hatch.transform;

                if (FlightEVA.HatchIsObstructedMore(hatch, airlock))

                {

                    return EffectResponse.Retry(request.id, "The hatch is blocked - move whatever is parked in front of it.");

                }

                if (FlightEVA.hatchInsideFairing(hatch))

                {

                    return EffectResponse.Retry(request.id, "The hatch is sealed inside a fairing.");

                }



                Mod.Logger.LogWarning($"spacewalk EVA spawn refused for {pcm.name} from part {hatch.name} (hatch not obstructed, not faired - look for a [FlightEVA] line in the log).");

                return EffectResponse.Retry(request.id, "The airlock is jammed. Try again.");

            }



            Mod.ShowGameUiMessage($"{pcm.name} steps out for a VIP spacewalk!");

            return new EffectResponse(request.id, EffectStatus.Success);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogError($"spacewalk failed: {ex}");

            return EffectResponse.Retry(request.id, "The airlock is jammed. Try again.");

        }

    }

}



[Effect("stowaway")]

public class Stowaway : ViewerKerbalEffect

{

    public Stowaway(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    public override EffectResponse Start(EffectRequest request)

    {

        try

        {

            if (KSP.ActiveVessel == null)

            {

                return EffectResponse.Retry(request.id, "Only available while flying a vessel.");

            }



            if (Roster == null)

            {

                return EffectResponse.Retry(request.id, "No save is loaded right now.");

            }



            // A real command seat that isn't already full.

            Part seatPart = KSP.ActiveVessel.parts.FirstOrDefault(p =>

                p != null && p.FindModuleImplementing<ModuleCommand>() != null && p.CrewCapacity > p.protoModuleCrew.Count);

            // A part qualifies only with a command module and more capacity than crew; capacity 3
            // with 2 aboard passes, while 3 aboard does not.
            if (seatPart == null)

            {

                return EffectResponse.Retry(request.id, "No free seats on the active vessel.");

            }



            ProtoCrewMember pcm = CreateViewerKerbal(request, ProtoCrewMember.KerbalType.Crew);

            if (!AddToRoster(pcm))

            {

                return EffectResponse.Retry(request.id, "The space program wouldn't take them. Try again.");

            }



            bool added;

            try

            {

                added = seatPart.AddCrewmember(pcm);

            }

            catch (System.Exception ex)

            {

                Mod.Logger.LogError($"stowaway seat add threw for {pcm.name}: {ex}");

                added = false;

            }



            if (!added)

            {

                // Only the roster entry needs undoing here because the seat never took the kerbal.
                RemoveFromRosterQuietly(pcm);

                return EffectResponse.Retry(request.id, "The seat belt was stuck. Try again.");

            }



            Mod.ShowGameUiMessage($"{pcm.name} has been aboard THE WHOLE TIME.");

            return new EffectResponse(request.id, EffectStatus.Success);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogError($"stowaway failed: {ex}");

            return EffectResponse.Retry(request.id, "The seat belt was stuck. Try again.");

        }

    }

}



[Effect("recruitviewer")]

public class JoinTheSpaceProgram : ViewerKerbalEffect

{

    public JoinTheSpaceProgram(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    public override EffectResponse Start(EffectRequest request)

    {

        try

        {

            if (Roster == null)

            {

                return EffectResponse.Retry(request.id, "No save is loaded right now.");

            }



            // Created as an Applicant rather than Crew, and it is not placed on any vessel.
            ProtoCrewMember pcm = CreateViewerKerbal(request, ProtoCrewMember.KerbalType.Applicant);

            if (!AddToRoster(pcm))

            {

                return EffectResponse.Retry(request.id, "The space program wouldn't take them. Try again.");

            }



            Mod.ShowGameUiMessage($"{pcm.name} has joined the space program!");

            return new EffectResponse(request.id, EffectStatus.Success);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogError($"recruitviewer failed: {ex}");

            return EffectResponse.Retry(request.id, "The application got lost. Try again.");

        }

    }

}
