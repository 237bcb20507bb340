using System.Reflection;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects
{
	/// <summary>
	///     One effect a viewer can buy. The Scheduler starts it; a timed one (Duration &gt; 0) is ticked each
	///     frame while it runs and stopped when its time is up.
	/// </summary>
	public abstract class Effect
	{
		protected Effect(PriroTiaMod mod, NetworkClient client)
		{
			Mod    = mod;
			Client = client;
			// Read once here, so the Scheduler and the state gate don't reflect on every request.
			EffectAttribute = GetType().GetCustomAttribute<EffectAttribute>();
		}

		public PriroTiaMod     Mod             { get; }
		public NetworkClient   Client          { get; }
		public EffectAttribute EffectAttribute { get; }

		public abstract EffectResponse Start(EffectRequest request);

		/// <summary>Called every frame while a timed effect runs; a non-null answer is sent to the app.</summary>
		public virtual EffectResponse Tick(EffectRequest request) => null;

		/// <summary>Called when a timed effect's time is up, or when every effect is stopped.</summary>
		public virtual EffectResponse Stop(EffectRequest request) => EffectResponse.Finished(request.id);
	}
}
