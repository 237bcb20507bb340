using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ConnectorLib.JSON;
using PriroTia.Delegates.Effects;

namespace PriroTia
{
	/// <summary>
	///     Runs the effect requests that the app sends: each one is gated, started and answered on the Unity
	///     thread, and the timed ones are ticked down and stopped when their time is up.
	/// </summary>
	public class Scheduler
	{
		private const long MILLISECONDS_PER_SECOND = 1000;

		/// <summary>A timed effect that has started and not yet stopped.</summary>
		private class RunningEffect
		{
			public EffectRequest Request;
			public Effect        Effect;
			public float         SecondsLeft;
		}

		private readonly PriroTiaMod m_mod;
		private readonly NetworkClient m_client;

		// Filled by NetworkClient's receive thread and emptied by Tick on the Unity thread.
		private readonly ConcurrentQueue<EffectRequest> m_queue = new ConcurrentQueue<EffectRequest>();

		// Only ever touched on the Unity thread (Update, OnGUI, shutdown), so it needs no lock.
		private readonly List<RunningEffect> m_running = new List<RunningEffect>();

		public Scheduler(PriroTiaMod mod, NetworkClient client)
		{
			m_mod    = mod;
			m_client = client;
		}

		/// <summary>The running timed effects, by code, with the seconds each has left.</summary>
		public IEnumerable<KeyValuePair<string, float>> ActiveEffects =>
			m_running.Select(r => new KeyValuePair<string, float>(r.Request.code, r.SecondsLeft)).ToList();

		/// <summary>Queues a request for the next Tick; safe from any thread.</summary>
		public void Enqueue(EffectRequest request) => m_queue.Enqueue(request);

		public void Tick()
		{
			while (m_queue.TryDequeue(out var request))
				m_client.Send(Start(request));

			// A copy, because Stop takes finished effects out of the list.
			foreach (var running in m_running.ToList())
			{
				running.SecondsLeft -= PriroTiaMod.DeltaTime;

				var answer = running.Effect.Tick(running.Request);
				if (answer != null)
					m_client.Send(answer);

				if (running.SecondsLeft > 0f) continue;
				m_running.Remove(running);
				m_client.Send(running.Effect.Stop(running.Request));
			}
		}

		/// <summary>Stops every running timed effect and drops the requests still waiting.</summary>
		public void StopAll(string message)
		{
			while (m_queue.TryDequeue(out _))
			{
			}

			foreach (var running in m_running.ToList())
			{
				m_running.Remove(running);
				var answer = running.Effect.Stop(running.Request);
				answer.message = message;
				m_client.Send(answer);
			}
		}

		private EffectResponse Start(EffectRequest request)
		{
			if (request.code == null || !m_mod.EffectLoader.Effects.TryGetValue(request.code, out var effect))
				return EffectResponse.Unavailable(request.id, $"Unknown effect \"{request.code}\".");

			var state = m_mod.GameStateManager;
			if (!state.IsReady(request.code))
				return EffectResponse.Retry(request.id, state.DescribeCurrentState());
			if (!state.IsEffectAvailable(effect, out var reason))
				return EffectResponse.Unavailable(request.id, reason);

			// Either side's list counts, so a pair need only be named on one of the two effects.
			var blocker = m_running.FirstOrDefault(r => r.Effect.EffectAttribute.Conflicts.Contains(request.code)
			                                            || effect.EffectAttribute.Conflicts.Contains(r.Request.code));
			if (blocker != null)
				return EffectResponse.Retry(request.id, $"{EffectNames.Describe(blocker.Request.code)} is still running.");

			EffectResponse answer;
			try
			{
				answer = effect.Start(request);
			}
			catch (Exception e)
			{
				m_mod.Logger.LogError($"Effect \"{request.code}\" failed to start: {e}");
				return EffectResponse.Retry(request.id, "The effect failed to start. Try again.");
			}

			if (answer.status != EffectStatus.Success)
				return answer;

			var duration = effect.EffectAttribute.Duration;
			if (duration > 0f)
			{
				m_running.Add(new RunningEffect { Request = request, Effect = effect, SecondsLeft = duration });
				answer.timeRemaining = (long)(duration * MILLISECONDS_PER_SECOND);
			}

			ScreenNotifier.PostEffect(request);
			return answer;
		}
	}
}
