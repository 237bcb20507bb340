/*
 * Two ship-editor effects each pick up to ten random parts of the craft being built in the VAB or
 * SPH and distort them, one by scaling and one by rotating. They share an abstract base. Its
 * TryGetShip gate hands back a Retry response when the editor isn't open or the craft has no
 * parts. Its PickRandomParts draws parts without replacement. Each Start catches any exception,
 * logs it and answers with a Retry instead of an error.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using ConnectorLib.JSON;

using UnityEngine;



namespace PriroTia.Delegates.Effects.Implementations;



public abstract class EditorEffect : Effect

{

    // Checked in the VAB/SPH and for a ship with parts, failing with a
    // retryable response otherwise.

    protected static bool TryGetShip(EffectRequest request, out ShipConstruct ship, out EffectResponse failure)

    {

        // Both out values are set first because every return path must leave them assigned; on
        // success failure stays null.
        ship = null;

        failure = null;

        if (!KSP.IsInShipEditor)

        {

            failure = EffectResponse.Retry(request.id, "Only available in the VAB or SPH.");

            return false;

        }



        ship = KSP.EditorShip;

        // A null ship and an empty one are treated alike, so callers can rely on at least one part
        // being present.
        if (ship == null || ship.parts.Count == 0)

        {

            failure = EffectResponse.Retry(request.id, "There's no ship in the editor right now.");

            return false;

        }



        return true;

    }



    // Up to count randomly chosen parts, without replacement.

    protected static List<Part> PickRandomParts(List<Part> parts, int count)

    {

        // Works on a copy so removing picked entries never alters the ship's own part list.
        List<Part> pool = parts.ToList();

        List<Part> picked = new List<Part>(System.Math.Min(count, pool.Count));

        // Stops at whichever runs out first; with 4 parts and count 10 it returns all 4 in random
        // order, and a count of 0 or less returns an empty list.
        while (picked.Count < count && pool.Count > 0)

        {
            // The integer overload excludes the upper bound, so index always falls within 0 to
            // pool.Count - 1.
            int index = UnityEngine.Random.Range(0, pool.Count);
            picked.Add(pool[index]);
            // Removing the chosen part is what keeps any part from being picked twice.
            pool.RemoveAt(index);

        }

        return picked;

    }



    protected EditorEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

}



[Effect("randompartsize")]

public class RandomizePartSizes : EditorEffect

{

    public RandomizePartSizes(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    public override EffectResponse Start(EffectRequest request)

    {

        try

        {

            ShipConstruct ship;

            EffectResponse failure;

            if (!TryGetShip(request, out ship, out failure))

            {

                return failure;

            }



            List<Part> changed = PickRandomParts(ship.parts, 10);

            foreach (Part part in changed)

            {

                // Multiplies the current scale, so repeated triggers compound; factors 1.4 then
                // 0.8 leave a part at 1.12 of its size.
                part.transform.localScale *= UnityEngine.Random.Range(0.5f, 1.5f);

            }



            Mod.ShowGameUiMessage("Some of those parts look... different.");

            return new EffectResponse(request.id, EffectStatus.Success);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogError($"randompartsize failed: {ex}");

            return EffectResponse.Retry(request.id, "The parts resisted. Try again.");

        }

    }

}



[Effect("randpartattachangles")]

public class RandomizeAttachmentAngles : EditorEffect

{

    /// <summary>
    /// Largest offset in degrees on each axis.
    /// </summary>
    private const float MAX_ANGLE = 7.2f;



    public RandomizeAttachmentAngles(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    public override EffectResponse Start(EffectRequest request)

    {

        try

        {

            ShipConstruct ship;

            EffectResponse failure;

            if (!TryGetShip(request, out ship, out failure))

            {

                return failure;

            }



            List<Part> changed = PickRandomParts(ship.parts, 10);

            foreach (Part part in changed)

            {

                Quaternion tweak = Quaternion.Euler(
                    UnityEngine.Random.Range(-MAX_ANGLE, MAX_ANGLE),
                    UnityEngine.Random.Range(-MAX_ANGLE, MAX_ANGLE),
                    UnityEngine.Random.Range(-MAX_ANGLE, MAX_ANGLE));
                // Multiplying on the right applies the tweak in the part's local frame, and it
                // adds to any earlier tweak rather than replacing it.
                part.transform.localRotation *= tweak;

            }



            Mod.ShowGameUiMessage("The engineers measured twice. The parts rotated anyway.");

            return new EffectResponse(request.id, EffectStatus.Success);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogError($"randpartattachangles failed: {ex}");

            return EffectResponse.Retry(request.id, "The parts resisted. Try again.");

        }

    }

}
