/*
 * Scales the game's gravity multiplier for a timed effect during flight and restores it on stop.
 * GravityEffect does the flight check, the capture, the scaling and the restore. MunGravity and
 * ReverseGravity supply only a factor, a cleanup key and a start message. Outside flight, Start
 * returns a retry response without touching the multiplier.
 */
using ConnectorLib.JSON;
using System;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>
    /// Base for effects that scale PhysicsGlobals.GraviticForceMultiplier: remember the real
    /// multiplier, scale it, restore it afterwards. Needs a flight scene.
    /// </summary>
    public abstract class GravityEffect : Effect
    {
        protected GravityEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        /// <summary>Factor applied to the current multiplier; negative = reversed gravity.</summary>
        protected abstract double Scale { get; }
        protected abstract string CleanupKey { get; }
        protected abstract string StartMessage { get; }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (!KSP.IsInFlight)
                {
                    return EffectResponse.Retry(request.id, "Only available while flying a vessel.");
                }
                // The multiplier is captured at start, so the restore action writes back the value
                // as it was when this effect began, not a fixed default.
                double prior = PhysicsGlobals.GraviticForceMultiplier;
                EffectCleanup.Register(CleanupKey, () => PhysicsGlobals.GraviticForceMultiplier = prior);
                // The factor multiplies the current value rather than a fixed base. With a
                // starting multiplier of 1.0, MunGravity gives 1.0 × 0.16 = 0.16 and
                // ReverseGravity gives 1.0 × -1.0 = -1.0.
                PhysicsGlobals.GraviticForceMultiplier = prior * Scale;
                Mod.ShowGameUiMessage(StartMessage);
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"{CleanupKey} failed: {e}");
                return EffectResponse.Retry(request.id, "Gravity filed a complaint. Try again.");
            }
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            // Stop passes the same CleanupKey that Start registered the restore action under.
            EffectCleanup.Complete(CleanupKey);
            return EffectResponse.Finished(request.id);
        }
    }

    [Effect("lowgravity", 30, "lowgravity", "reversegravity")]
    public class MunGravity : GravityEffect
    {
        public MunGravity(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        /// <summary>
        /// A factor of 0.16 leaves 16% of the current pull.
        /// </summary>
        protected override double Scale => 0.16;
        protected override string CleanupKey => "gravity_low";
        protected override string StartMessage => "Gravity's gone a bit... Munar.";
    }

    [Effect("reversegravity", 15, "reversegravity", "lowgravity")]
    public class ReverseGravity : GravityEffect
    {
        public ReverseGravity(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        /// <summary>
        /// A factor of -1.0 keeps the strength but flips the sign, which the Scale comment
        /// describes as reversed gravity.
        /// </summary>
        protected override double Scale => -1.0;
        protected override string CleanupKey => "gravity_reverse";
        protected override string StartMessage => "Down is now up. Good luck.";
    }
}
