/*
 * Two timed flight effects. SpinVessel picks a random torque once in Start and applies it to the
 * active vessel's rigidbody on every Tick. TimeWarpEffect saves the current warp index and
 * registers a cleanup under a fixed key that restores it. It then jumps to a random higher rate,
 * and Stop completes the cleanup to restore the saved rate. Both Start methods return Retry when
 * no flight is available, and they log any exception before turning it into Retry.
 */
using System;
using UnityEngine;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
    [Effect("spinvessel", 10f, "spinvessel", "kraken", "jebtakescontrol")]
    public class SpinVessel : Effect
    {
        /// <summary>
        /// Set once in Start and reused by every Tick, so the spin keeps the same axis and strength
        /// for the whole run.
        /// </summary>
        private Vector3 m_torque;

        public SpinVessel(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                // Start uses the same lookup as Tick, so the effect is refused unless Tick would
                // have a body to push.
                if (GetRigidbody() == null)
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel under physics.");

                // Each axis gets a magnitude between 15 and 50 with an independent random sign,
                // for example (-32, 18, -47), so no axis is ever near zero.
                m_torque = new Vector3(
                    RandomSignedRange(15f, 50f),
                    RandomSignedRange(15f, 50f),
                    RandomSignedRange(15f, 50f)
                );

                Mod.ShowGameUiMessage("The vessel has decided to become a beyblade.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception ex)
            {
                Mod.Logger.LogError($"spinvessel failed: {ex}");
                return EffectResponse.Retry(request.id, "The vessel refused to spin. Try again.");
            }
        }

        public override EffectResponse Tick(EffectRequest request)
        {
            // The body is looked up again on each tick because the active vessel can change or
            // leave physics; with no body, the tick does nothing.
            Rigidbody rb = GetRigidbody();
            if (rb != null)
                rb.AddTorque(m_torque);

            return null;
        }

        private static Rigidbody GetRigidbody()
        {
            Vessel vessel = KSP.ActiveVessel;
            if (vessel == null) return null;
            Rigidbody body = vessel.GetComponent<Rigidbody>();
            // The vessel's own Rigidbody is preferred, the root part's rb is the fallback, and
            // null comes back when both are missing.
            return body != null ? body : vessel.rootPart?.rb;
        }

        private static float RandomSignedRange(float min, float max)
        {
            // Random.value is in [0, 1], so this is a fair coin flip for the sign.
            float sign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            return UnityEngine.Random.Range(min, max) * sign;
        }
    }

    [Effect("timewarp", 10f, "timewarp")]
    public class TimeWarpEffect : Effect
    {
        private const string CLEANUP_KEY = "time_warp";

        public TimeWarpEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (!KSP.IsInFlight || TimeWarp.fetch == null)
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");

                // The prior index is captured before the rate changes so that the cleanup closure
                // restores the rate the player had.
                int prior = TimeWarp.CurrentRateIndex;
                EffectCleanup.Register(CLEANUP_KEY, () => { SetWarp(prior); });

                // The integer Random.Range excludes its upper bound, so the new index is 1, 2 or
                // 3.
                SetWarp(UnityEngine.Random.Range(1, 4));

                Mod.ShowGameUiMessage("Hang onto something.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception ex)
            {
                Mod.Logger.LogError($"timewarp failed: {ex}");
                return EffectResponse.Retry(request.id, "Time refused to bend. Try again.");
            }
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            EffectCleanup.Complete(CLEANUP_KEY);
            return EffectResponse.Finished(request.id);
        }

        private static void SetWarp(int index)
        {
            // Exceptions are swallowed here so that a failed rate change in either Start or the
            // cleanup doesn't propagate.
            try
            {
                if (TimeWarp.fetch == null) return;
                TimeWarp.SetRate(index, true, true);
                GameEvents.onTimeWarpRateChanged.Fire();
            }
            catch { }
        }
    }
}
