/*
 * Overrides the thrust limit of engines that were ignited at start with one random value,
 * re-rolled on each tick. Start records each engine's prior limit in m_priors and registers
 * Restore under a cleanup key. Tick and Stop work from that record, and Stop completes the cleanup
 * key.
 */
using System;
using System.Collections.Generic;
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
	[Effect("randthrust", 15f, "randthrust", "jebtakescontrol")]
	public class ThrottleGremlins : Effect
	{
		private const string CLEANUP_KEY = "throttle_gremlins";
		/// <summary>
		/// Maps each engine that was ignited at Start to its limit before scrambling; only these
		/// engines are changed.
		/// </summary>
		private readonly Dictionary<ModuleEngines, float> m_priors = new Dictionary<ModuleEngines, float>();

		public ThrottleGremlins(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

		public override EffectResponse Start(EffectRequest request)
		{
			try
			{
				if (KSP.ActiveVessel == null)
					return EffectResponse.Retry(request.id, "Only available while flying a vessel.");

				// Clearing stops engines from an earlier run being scrambled or restored again.
				m_priors.Clear();
				foreach (var engine in KSP.ActiveVessel.FindPartModulesImplementing<ModuleEngines>())
					if (engine.EngineIgnited)
						m_priors[engine] = engine.thrustPercentage;

				// Returning here skips cleanup registration, because nothing was changed.
				if (m_priors.Count == 0)
					return EffectResponse.Retry(request.id, "No ignited engines to prank.");

				EffectCleanup.Register(CLEANUP_KEY, Restore);

				Scramble();
				Mod.ShowGameUiMessage("The throttles have developed opinions.");
				return new EffectResponse(request.id, EffectStatus.Success);
			}
			catch (Exception e)
			{
				Mod.Logger.LogError($"randthrust failed: {e}");
				return EffectResponse.Retry(request.id, "The throttles fought back. Try again.");
			}
		}

		public override EffectResponse Tick(EffectRequest request)
		{
			Scramble();
			return null;
		}

		public override EffectResponse Stop(EffectRequest request)
		{
			EffectCleanup.Complete(CLEANUP_KEY);
			return EffectResponse.Finished(request.id);
		}

		private void Scramble()
		{
			// All engines share one draw, so a roll of 37.2 sets each of them to 37.2 percent.
			float target = UnityEngine.Random.Range(0f, 100f);
			foreach (ModuleEngines engine in m_priors.Keys)
				if (engine != null) engine.thrustPercentage = target;
		}

		private void Restore()
		{
			// Engines that compare null, as destroyed Unity objects do, are skipped.
			foreach (var kvp in m_priors)
				if (kvp.Key != null) kvp.Key.thrustPercentage = kvp.Value;
			m_priors.Clear();
		}
	}
}
