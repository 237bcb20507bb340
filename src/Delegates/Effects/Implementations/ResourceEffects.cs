/*
 * Changes the player's craft directly: it shuffles, fills or drains resources, blows up a part,
 * stages, deploys or cuts parachutes, forces an EVA, recolours EVA kerbals and renames the vessel.
 * Each effect's Start follows the same steps. It checks that its target exists and returns a retry
 * response with a reason when there is nothing to act on. Otherwise it applies the change, shows a
 * UI message and reports success. Exceptions are caught per effect, logged under the effect's code
 * and also returned as retries. None of these classes override Stop.
 */
using ConnectorLib.JSON;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>
    /// This is the shared base for the resource effects; on top of Effect it adds only the
    /// FindResources helper.
    /// </summary>
    public abstract class ResourceEffect : Effect
    {
        protected ResourceEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        /// <summary>Collects every PartResource on the given parts whose resource name is listed.</summary>
        protected static List<PartResource> FindResources(IEnumerable<Part> parts, params string[] names)
        {
            // Names are matched by exact string equality, so casing must match the resource names.
            // If no names are passed, the list stays empty. Results are ordered by part, then by
            // each part's resources.
            var found = new List<PartResource>();
            foreach (var part in parts)
            {
                foreach (PartResource resource in part.Resources)
                {
                    // Contains here is the LINQ extension on the string array, a linear scan that
                    // is cheap for the two or three names passed in this file.
                    if (names.Contains(resource.resourceName)) found.Add(resource);
                }
            }
            return found;
        }
    }

    [Effect("randomfuel")]
    public class RandomizeFuel : ResourceEffect
    {
        public RandomizeFuel(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                List<PartResource> fuels;
                // The flight vessel takes priority: when flying with an active vessel, the editor
                // ship is never consulted.
                if (KSP.IsInFlight && KSP.ActiveVessel != null)
                {
                    fuels = FindResources(KSP.ActiveVessel.parts, "LiquidFuel", "Oxidizer");
                }
                else if (KSP.EditorShip != null)
                {
                    fuels = FindResources(KSP.EditorShip.parts, "LiquidFuel", "Oxidizer");
                }
                else
                {
                    return EffectResponse.Retry(request.id, "Only available while flying or in the editor.");
                }

                // A craft carrying neither LiquidFuel nor Oxidizer gets a retry response, and
                // nothing is changed.
                if (fuels.Count == 0)
                {
                    return EffectResponse.Retry(request.id, "No fuel tanks to shuffle.");
                }
                foreach (PartResource fuel in fuels)
                {
                    // Each tank gets its own independent draw. The float Range includes both ends,
                    // so a 360-unit tank can land anywhere from 0 to 360. Liquid fuel and oxidizer
                    // in the same part are not kept in ratio.
                    fuel.amount = UnityEngine.Random.Range(0f, (float)fuel.maxAmount);
                }
                Mod.ShowGameUiMessage("Someone's been playing with the fuel valves...");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"randomfuel failed: {e}");
                return EffectResponse.Retry(request.id, "The fuel valves stuck. Try again.");
            }
        }
    }

    [Effect("filltanks")]
    public class FillTanks : ResourceEffect
    {
        public FillTanks(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                // Unlike RandomizeFuel, this checks only for an active vessel and never looks at
                // the editor ship.
                if (KSP.ActiveVessel == null)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                // Every resource on every part is collected, not just fuel, so ElectricCharge and
                // any other stored resource are topped up as well.
                var tanks = new List<PartResource>();
                foreach (Part part in KSP.ActiveVessel.parts)
                {
                    tanks.AddRange(part.Resources);
                }
                if (tanks.Count == 0)
                {
                    return EffectResponse.Retry(request.id, "This vessel has no tanks to fill.");
                }
                foreach (PartResource tank in tanks)
                {
                    // A tank holding 120 of 400 becomes 400. A resource whose maxAmount is 0 stays
                    // at 0.
                    tank.amount = tank.maxAmount;
                }
                Mod.ShowGameUiMessage("Tanks topped off. On the house.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"filltanks failed: {e}");
                return EffectResponse.Retry(request.id, "The fuel truck drove off. Try again.");
            }
        }
    }

    [Effect("blackout")]
    public class BatteryDrain : ResourceEffect
    {
        public BatteryDrain(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (KSP.ActiveVessel == null)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                // Only resources named ElectricCharge count here, so every part holding
                // ElectricCharge is emptied, whatever kind of part it is.
                List<PartResource> batteries = FindResources(
                    KSP.ActiveVessel.parts, "ElectricCharge");
                if (batteries.Count == 0)
                {
                    return EffectResponse.Retry(request.id, "This vessel has no batteries to drain.");
                }
                foreach (PartResource battery in batteries)
                {
                    // Charge is set straight to zero rather than drawn down, and this effect does
                    // nothing to restore it.
                    battery.amount = 0;
                }
                Mod.ShowGameUiMessage("Who forgot to charge the batteries?");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"blackout failed: {e}");
                return EffectResponse.Retry(request.id, "The batteries held on. Try again.");
            }
        }
    }

    [Effect("exploderandpart")]
    public class ExplodeRandomPart : Effect
    {
        public ExplodeRandomPart(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (KSP.ActiveVessel == null)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                // Builds the list of parts that may be destroyed; each check below drops one kind
                // of part.
                var candidates = new List<Part>();
                foreach (Part part in KSP.ActiveVessel.parts)
                {
                    if (part == null) continue;
                    // Parts with a ModuleCommand are excluded, so the part chosen is never one
                    // that controls the craft.
                    if (part.FindModuleImplementing<ModuleCommand>() != null) continue; // command pod / probe core
                    // Kerbals on EVA and seat parts are never chosen.
                    if (part.isKerbalEVA() || part.isKerbalSeat()) continue;
                    // Parts shielded from the airstream, for example inside a fairing, are
                    // skipped.
                    if (part.ShieldedFromAirstream) continue;
                    // Parts with no modules at all are skipped too.
                    if (part.Modules.Count == 0) continue;
                    candidates.Add(part);
                }
                if (candidates.Count == 0)
                {
                    return EffectResponse.Retry(request.id, "Nothing aboard is safe-ish to blow up.");
                }
                // The int overload of Random.Range excludes its maximum. With 5 candidates, the
                // index is 0 to 4 and always in range.
                Part chosen = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                chosen.explode();
                Mod.ShowGameUiMessage("Rapid unplanned disassembly!");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"exploderandpart failed: {e}");
                return EffectResponse.Retry(request.id, "The part refused to explode. Try again.");
            }
        }
    }

    [Effect("forcestage")]
    public class ForceStage : Effect
    {
        public ForceStage(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (KSP.ActiveVessel == null)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                // A CurrentStage of 0 or below is treated as no stages left. The check comes
                // before ActivateNextStage, so that case yields a retry rather than a staging
                // call.
                if (global::KSP.UI.Screens.StageManager.CurrentStage <= 0)
                {
                    return EffectResponse.Retry(request.id, "No stages left to fire.");
                }
                global::KSP.UI.Screens.StageManager.ActivateNextStage();
                Mod.ShowGameUiMessage("STAGE!");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"forcestage failed: {e}");
                return EffectResponse.Retry(request.id, "The stage didn't light. Try again.");
            }
        }
    }

    [Effect("deploychutes")]
    public class DeployChutes : Effect
    {
        public DeployChutes(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (KSP.ActiveVessel == null)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                // packed counts stowed chutes, blocked counts stowed ones that can't open, and
                // deployed counts those opened. For example, with 3 packed and 1 blocked, 2 deploy
                // and the effect succeeds even though one stayed shut.
                int deployed = 0;
                int packed = 0;
                int blocked = 0;
                foreach (ModuleParachute chute in KSP.ActiveVessel.FindPartModulesImplementing<ModuleParachute>())
                {
                    // Chutes that are already semi-deployed, deployed or in any other non-stowed
                    // state are skipped and not counted as packed.
                    if (chute.deploymentState != ModuleParachute.deploymentStates.STOWED) continue;
                    packed++;
                    // Chutes shielded from the airstream can't deploy unless shieldedCanDeploy is set.
                    if (chute.part.ShieldedFromAirstream && !chute.shieldedCanDeploy)
                    {
                        blocked++;
                        continue;
                    }
                    chute.Deploy();
                    deployed++;
                }
                // If no stowed chutes were found, the "none left" message is used. If every stowed
                // chute was blocked, for example 3 packed and 3 blocked, the shielding message
                // explains why.
                if (deployed == 0)
                {
                    if (packed == 0) return EffectResponse.Retry(request.id, "No packed parachutes left to deploy.");
                    if (blocked == packed) return EffectResponse.Retry(request.id, "The chutes are shielded from the airstream - behind a heat shield or inside a fairing.");
                    return EffectResponse.Retry(request.id, "No parachutes could be deployed right now.");
                }
                Mod.ShowGameUiMessage("Every chute, out. Right now.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"deploychutes failed: {e}");
                return EffectResponse.Retry(request.id, "The chutes stayed packed. Try again.");
            }
        }
    }

    [Effect("cutchutes")]
    public class CutChutes : Effect
    {
        public CutChutes(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (KSP.ActiveVessel == null)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                int cut = 0;
                foreach (ModuleParachute chute in KSP.ActiveVessel.FindPartModulesImplementing<ModuleParachute>())
                {
                    // Only semi-deployed and fully deployed chutes are cut; every other state
                    // falls through the switch untouched.
                    switch (chute.deploymentState)
                    {
                        case ModuleParachute.deploymentStates.SEMIDEPLOYED:
                        case ModuleParachute.deploymentStates.DEPLOYED:
                            chute.CutParachute();
                            cut++;
                            break;
                    }
                }
                // A vessel with no open chutes gets a retry rather than a success.
                if (cut == 0)
                {
                    return EffectResponse.Retry(request.id, "No deployed parachutes to cut.");
                }
                Mod.ShowGameUiMessage("The chutes are gone. Gravity sends its regards.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"cutchutes failed: {e}");
                return EffectResponse.Retry(request.id, "The risers held. Try again.");
            }
        }
    }

    [Effect("forceeva")]
    public class ForceEva : Effect
    {
        public ForceEva(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (KSP.ActiveVessel == null)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                // Each guard returns its own retry message, checked in order: no active vessel,
                // the active vessel already being an EVA kerbal, no crew, then no FlightEVA
                // instance.
                if (KSP.ActiveVessel.isEVA)
                {
                    return EffectResponse.Retry(request.id, "Everyone's already outside.");
                }
                if (KSP.ActiveVessel.GetCrewCount() == 0)
                {
                    return EffectResponse.Retry(request.id, "No crew aboard to abandon ship.");
                }
                if (FlightEVA.fetch == null)
                {
                    return EffectResponse.Retry(request.id, "The airlock is jammed right now.");
                }
                // spawnEVA is called without naming a kerbal, and only after every guard above has
                // passed.
                FlightEVA.fetch.spawnEVA();
                Mod.ShowGameUiMessage("Abandon ship!");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"forceeva failed: {e}");
                return EffectResponse.Retry(request.id, "The airlock is jammed. Try again.");
            }
        }
    }

    [Effect("changekerbalcolor")]
    public class SpaceFashionWeek : Effect
    {
        public SpaceFashionWeek(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (!KSP.IsInFlight)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                // FindObjectsOfType returns only active loaded KerbalEVA objects, so kerbals still
                // seated in a vessel are not recoloured.
                KerbalEVA[] evaKerbals = UnityEngine.Object.FindObjectsOfType<KerbalEVA>();
                if (evaKerbals.Length == 0)
                {
                    return EffectResponse.Retry(request.id, "No kerbals are out on EVA right now.");
                }
                foreach (KerbalEVA eva in evaKerbals)
                {
                    // Each kerbal gets its own gradient between two random HSV colours at
                    // positions 0 and 1, fully opaque at both ends, so kerbals differ from one
                    // another.
                    var gradient = new UnityEngine.Gradient();
                    gradient.SetKeys(
                        new[]
                        {
                            new UnityEngine.GradientColorKey(UnityEngine.Random.ColorHSV(), 0f),
                            new UnityEngine.GradientColorKey(UnityEngine.Random.ColorHSV(), 1f),
                        },
                        new[]
                        {
                            new UnityEngine.GradientAlphaKey(1f, 0f),
                            new UnityEngine.GradientAlphaKey(1f, 1f),
                        });
                    // One gradient is shared by the body, helmet and neck ring so a single
                    // kerbal's suit parts match. A null renderer is skipped inside the helper.
                    ApplyGradientToMesh(eva.bodyMesh, gradient);
                    ApplyGradientToMesh(eva.helmetMesh, gradient);
                    ApplyGradientToMesh(eva.neckringMesh, gradient);
                }
                Mod.ShowGameUiMessage("Space fashion week strikes again.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"changekerbalcolor failed: {e}");
                return EffectResponse.Retry(request.id, "The dye didn't take. Try again.");
            }
        }

        /// <summary>Recolours a kerbal's suit mesh by painting a texture that follows the
        /// mesh's own vertex V-coordinates (its UV layout) through the gradient.</summary>
        private static void ApplyGradientToMesh(
            UnityEngine.SkinnedMeshRenderer meshRenderer, UnityEngine.Gradient gradient)
        {
            if (meshRenderer == null) return;

            // sharedMesh is the mesh asset itself, so its vertex colours change for every renderer
            // that uses it, not just this kerbal.
            UnityEngine.Mesh mesh = meshRenderer.sharedMesh;
            UnityEngine.Vector2[] uvs = mesh.uv;
            var colors = new UnityEngine.Color[uvs.Length];
            // Vertex i takes the gradient at its V coordinate: uv.y 0 gives the first colour, 1
            // the second, and 0.5 a blend. A mesh with no UVs gets an empty colour array.
            for (int i = 0; i < uvs.Length; i++)
            {
                colors[i] = gradient.Evaluate(uvs[i].y);
            }
            mesh.colors = colors;

            // A 1-by-256 texture holds the gradient along its height. Because it is one pixel
            // wide, sampling it depends only on V.
            var tex = new UnityEngine.Texture2D(1, 256);
            for (int h = 0; h < tex.height; h++)
            {
                // Dividing by height - 1 maps row 0 to exactly 0 and row 255 to exactly 1. For
                // example, row 128 is evaluated at 128/255 ≈ 0.502.
                tex.SetPixel(0, h, gradient.Evaluate(h / (float)(tex.height - 1)));
            }
            // Apply uploads the SetPixel writes; without it, those changes would not show when the
            // texture is drawn.
            tex.Apply();
            // Reading material gives this renderer its own material instance, so the new main
            // texture does not spread to other renderers that started with the same material.
            meshRenderer.material.SetTexture("_MainTex", tex);
        }
    }

    [Effect("renamevessel")]
    public class RenameVessel : Effect
    {
        /// <summary>
        /// This is the most characters a viewer name may contribute to the vessel name.
        /// </summary>
        private const int MAX_NAME_LENGTH = 40;

        public RenameVessel(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (KSP.ActiveVessel == null)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                string name = request.GetViewerDisplayName("the crowd");
                if (name.Length > MAX_NAME_LENGTH)
                {
                    // The name is cut to 40 characters and trailing whitespace is then trimmed.
                    // For example, a 45-character name whose 40th character is a space ends up 39
                    // characters long.
                    name = name.Substring(0, MAX_NAME_LENGTH).TrimEnd();
                }
                // This catches a name that was empty from the start, or a long one made only of
                // spaces that the trim above emptied.
                if (name.Length == 0)
                {
                    name = "The Crowd";
                }
                // The vessel name is assigned directly, and the UI message repeats the same final
                // name.
                KSP.ActiveVessel.vesselName = name;
                Mod.ShowGameUiMessage($"This vessel now belongs to {name}.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"renamevessel failed: {e}");
                return EffectResponse.Retry(request.id, "The name plate fell off. Try again.");
            }
        }
    }
}
