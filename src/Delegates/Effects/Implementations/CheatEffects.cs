/*
 * Turns a boolean in CheatOptions on for a timed effect and puts it back afterwards.
 * CheatFlagEffect holds the shared start and stop sequence. Each subclass supplies only four
 * things: which flag to read and write, the key its restore action is registered under, and the
 * message shown on start. Start must run before Stop, so that a restore action exists under the
 * key that Stop completes.
 */
using ConnectorLib.JSON;
using System;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>
    /// Base for "give us a cheat option temporarily" effects: capture the current value, flip it on,
    /// restore it once the timer is done.
    /// </summary>
    public abstract class CheatFlagEffect : Effect
    {
        protected CheatFlagEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        protected abstract bool GetFlag();
        protected abstract void SetFlag(bool value);
        protected abstract string CleanupKey { get; }
        protected abstract string StartMessage { get; }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                // The flag is read before it is changed, so the restore action puts back the
                // player's own setting, which may already have been true.
                bool prior = GetFlag();
                // This is registered before SetFlag, so the restore is already keyed when the flag
                // is flipped on the next line; Stop uses this same key.
                EffectCleanup.Register(CleanupKey, () => SetFlag(prior));
                SetFlag(true);
                Mod.ShowGameUiMessage(StartMessage);
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"{CleanupKey} failed: {e}");
                // Any exception is logged and turned into a retry response, including one from a
                // subclass's GetFlag or SetFlag.
                return EffectResponse.Retry(request.id, "The cheat menu wouldn't open. Try again.");
            }
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            // This is the same CleanupKey that Start registered the restore action under.
            EffectCleanup.Complete(CleanupKey);
            return EffectResponse.Finished(request.id);
        }
    }

    [Effect("nocrashdamage", 30, "nocrashdamage")]
    public class NoCrashDamage : CheatFlagEffect
    {
        public NoCrashDamage(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        protected override bool GetFlag() => CheatOptions.NoCrashDamage;
        protected override void SetFlag(bool value) => CheatOptions.NoCrashDamage = value;
        protected override string CleanupKey => "cheat_nocrashdamage";
        protected override string StartMessage => "Crash damage? Never heard of it.";
    }

    [Effect("infinitefuel", 90, "infinitefuel")]
    public class InfiniteFuel : CheatFlagEffect
    {
        public InfiniteFuel(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        protected override bool GetFlag() => CheatOptions.InfinitePropellant;
        protected override void SetFlag(bool value) => CheatOptions.InfinitePropellant = value;
        protected override string CleanupKey => "cheat_infinitefuel";
        protected override string StartMessage => "The tanks refilled themselves. Suspicious.";
    }
}
