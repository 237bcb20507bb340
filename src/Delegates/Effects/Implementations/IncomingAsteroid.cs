/*
 * Spawns an asteroid while the player is in flight and names it after the viewer who triggered the
 * effect. The spawn call returns nothing, so the code records the persistent IDs of all existing
 * vessels, spawns, and then treats the first vessel with an unseen ID as the new asteroid. That
 * vessel gets discovery info, a vessel name and, if present, an asteroid module name. If no new
 * vessel turns up, the asteroid stays unnamed and the effect still reports success.
 */
using System;

using System.Collections.Generic;

using ConnectorLib.JSON;



namespace PriroTia.Delegates.Effects.Implementations;



[Effect("viewasteroid")]

public class IncomingAsteroid : Effect

{

    /// <summary>
    /// Longest viewer name kept, counted before trailing whitespace is trimmed.
    /// </summary>
    private const int MAX_NAME_LENGTH = 40;



    public IncomingAsteroid(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    public override EffectResponse Start(EffectRequest request)

    {

        try

        {

            if (!KSP.IsInFlight)

            {

                return EffectResponse.Retry(request.id, "Only available while flying a vessel.");

            }



            ScenarioDiscoverableObjects discoverables = ScenarioDiscoverableObjects.Instance;

            if (discoverables == null)

            {

                return EffectResponse.Retry(request.id, "The tracking station isn't watching right now.");

            }



            string name = request.GetViewerDisplayName("the crowd");

            if (name.Length > MAX_NAME_LENGTH)

            {

                // Cuts to 40 characters and then drops trailing whitespace, so a 45-character name
                // whose 40th character is a space ends up 39 long.
                name = name.Substring(0, MAX_NAME_LENGTH).TrimEnd();

            }

            // Reached when the name came back empty or its first 40 characters were all
            // whitespace; a shorter all-whitespace name passes through unchanged.
            if (name.Length == 0)

            {

                name = "The Crowd";

            }



            // The game gives no reference back from the spawn routine, so
            // remember which vessels already exist and rename whatever shows

            // up in the list afterwards.

            HashSet<uint> before = new HashSet<uint>();

            // Null entries are skipped in both passes so a missing vessel can't be mistaken for a
            // new one.
            foreach (Vessel vessel in FlightGlobals.Vessels)

            {

                if (vessel != null)

                {

                    before.Add(vessel.persistentId);

                }

            }



            discoverables.SpawnAsteroid();



            Vessel newAsteroid = null;

            foreach (Vessel vessel in FlightGlobals.Vessels)

            {

                // Takes only the first vessel not in the snapshot; if the spawn produced more than
                // one, the rest keep their own names.
                if (vessel != null && !before.Contains(vessel.persistentId))

                {

                    newAsteroid = vessel;

                    break;

                }

            }



            if (newAsteroid != null)

            {

                // The nested try keeps a failure in the discovery setup down to a warning, so the
                // rename below still runs.
                try

                {

                    // Mark the asteroid as observed before renaming it.

                    newAsteroid.DiscoveryInfo.SetLevel(DiscoveryLevels.Unowned);

                    newAsteroid.DiscoveryInfo.SetLastObservedTime(Planetarium.GetUniversalTime());

                }

                catch (System.Exception ex)

                {

                    Mod.Logger.LogWarning($"viewasteroid: could not identify asteroid {name} in the tracking catalog: {ex}");

                }



                newAsteroid.vesselName = name;



                // The name is also written to the asteroid module when the vessel has one; without
                // the module only the vessel name changes.
                ModuleAsteroid asteroidModule = newAsteroid.FindPartModuleImplementing<ModuleAsteroid>();

                if (asteroidModule != null)

                {

                    asteroidModule.AsteroidName = name;

                }



                Mod.ShowGameUiMessage($"Asteroid {name} has entered the catalog. Dodge this.");

            }

            else

            {

                Mod.Logger.LogWarning("viewasteroid: asteroid spawned but the new vessel could not be identified for the rename.");

                Mod.ShowGameUiMessage("An asteroid has entered the catalog. Dodge this.");

            }



            // Success is reported whether or not the rename found its vessel.
            return new EffectResponse(request.id, EffectStatus.Success);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogError($"viewasteroid failed: {ex}");

            return EffectResponse.Retry(request.id, "The asteroid missed its cue. Try again.");

        }

    }

}
