/*
 * A timed effect that, while a vessel is active, turns off every enabled reaction wheel, SAS and
 * RCS module on the vessel's parts and empties each ElectricCharge resource. It records exactly
 * what it changed. Start fills three collections with those changes and registers Restore with
 * EffectCleanup under a fixed key. Stop asks EffectCleanup to complete that same key. Restore puts
 * the recorded state back and then empties the collections.
 */
using System;
using System.Collections.Generic;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations {
    [Effect("solarflare", duration: 30f, "solarflare")]
    public class SolarFlare : Effect {
        private const string CLEANUP_KEY = "solar_flare";

        /// <summary>
        /// These three collections are the only link between Start and Restore. They hold just the
        /// modules and resources that Start itself changed.
        /// </summary>
        private readonly List<PartModule> m_disabled = new List<PartModule>();
        private readonly List<ModuleRCS> m_rcsDisabled = new List<ModuleRCS>();
        private readonly Dictionary<PartResource, double> m_drained = new Dictionary<PartResource, double>();

        public SolarFlare(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        public override EffectResponse Start(EffectRequest request) {
            try {
                // With no active vessel, the request is answered with Retry rather than a failure,
                // so it can be tried again later.
                if (KSP.ActiveVessel == null) {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }

                // Records from any earlier run are dropped first, so Restore only undoes this
                // run's changes.
                m_disabled.Clear();
                m_rcsDisabled.Clear();
                m_drained.Clear();

                foreach (Part part in KSP.ActiveVessel.parts) {
                    foreach (PartModule module in part.Modules) {
                        // Only modules that are already enabled are recorded, so Restore won't
                        // turn on one that was off before the flare.
                        if ((module is ModuleReactionWheel || module is ModuleSAS) && module.isEnabled) {
                            module.isEnabled = false;
                            m_disabled.Add(module);
                        }
                        if (module is ModuleRCS rcs && rcs.rcsEnabled) {
                            rcs.rcsEnabled = false;
                            m_rcsDisabled.Add(rcs);
                        }
                    }

                    foreach (PartResource resource in part.Resources) {
                        if (resource.resourceName != "ElectricCharge") {
                            continue;
                        }
                        // The key is the resource object itself, so each tank gets its own saved
                        // amount.
                        m_drained[resource] = resource.amount;
                        resource.amount = 0;
                    }
                }

                EffectCleanup.Register(CLEANUP_KEY, Restore);
                Mod.ShowGameUiMessage("Solar flare! Systems are frying!");

                return new EffectResponse(request.id);
            } catch (Exception ex) {
                Mod.Logger.LogError($"solarflare failed: {ex}");
                return EffectResponse.Retry(request.id, "The flare missed. Try again.");
            }
        }

        public override EffectResponse Stop(EffectRequest request) {
            EffectCleanup.Complete(CLEANUP_KEY);
            return EffectResponse.Finished(request.id);
        }

        private void Restore() {
            foreach (PartModule module in m_disabled) {
                // Recorded entries that are now null are skipped.
                if (module == null) {
                    continue;
                }
                module.isEnabled = true;
            }
            foreach (ModuleRCS rcs in m_rcsDisabled) {
                if (rcs == null) {
                    continue;
                }
                rcs.rcsEnabled = true;
            }
            foreach (KeyValuePair<PartResource, double> drained in m_drained) {
                if (drained.Key == null) {
                    continue;
                }
                // The refill is capped at current capacity, e.g. a saved 150 with maxAmount now
                // 100 gives 100.
                drained.Key.amount = Math.Min(drained.Value, drained.Key.maxAmount);
            }

            // Emptying the records means calling Restore again changes nothing.
            m_disabled.Clear();
            m_rcsDisabled.Clear();
            m_drained.Clear();
        }
    }
}
