using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PriroTia
{
	/// <summary>
	///     Tracks the "undo" action for each active timed effect and runs it when that effect ends - locally
	///     (via Complete) or all at once when a session ends (via ResetAll).
	/// </summary>
	/// <remarks>
	///     Keyed by effect code, so re-triggering the same effect replaces the pending undo rather than
	///     stacking cleanups.
	///     Every undo is guarded, so one failing undo never stops the others:
	///     ResetAll fires on client disconnect and on shutdown.
	/// </remarks>
	public static class EffectCleanup
	{
		private static readonly object                    m_lock = new object();
		/// <summary>
		/// Static and shared across the session. Every access goes through m_lock, but undo actions
		/// always run outside it.
		/// </summary>
		private static readonly Dictionary<string, Action> m_undo = new Dictionary<string, Action>();

		/// <summary>Registers (or replaces) the undo action for an effect.</summary>
		public static void Register(string key, Action undo)
		{
			lock (m_lock)
			{
				m_undo[key] = undo;
			}
		}

		/// <summary>Runs and forgets the undo for a single effect, if one is registered.</summary>
		public static void Complete(string key)
		{
			Action undo;
			lock (m_lock)
			{
				if (!m_undo.TryGetValue(key, out undo))
					return;

				// The entry is removed before the undo runs, so each undo runs at most once, even
				// if it throws.
				m_undo.Remove(key);
			}

			try
			{
				undo();
			}
			catch (Exception e)
			{
				PriroTiaMod.Instance?.Logger.LogError($"Error undoing effect \"{key}\": {e}");
			}
		}

		/// <summary>True if an effect is currently tracked as active.</summary>
		public static bool IsRegistered(string key)
		{
			lock (m_lock)
			{
				return m_undo.ContainsKey(key);
			}
		}

		/// <summary>Runs and clears every registered undo (shutdown / disconnect).</summary>
		public static void ResetAll()
		{
			List<Action> undos;
			lock (m_lock)
			{
				// The actions are copied and cleared under the lock, then run afterwards. An undo
				// can therefore call Register or Complete without changing the collection being
				// iterated.
				undos = m_undo.Values.ToList();
				m_undo.Clear();
			}

			foreach (var undo in undos)
			{
				try
				{
					undo();
				}
				catch (Exception e)
				{
					PriroTiaMod.Instance?.Logger.LogError($"Error during PriroTia cleanup: {e}");
				}
			}

			// Runs even when no undos were registered.
			RestoreTimeScale();
		}

		// How many frames to keep re-pinning timeScale back to 1 once a pause ends, so a restore
		// isn't overwritten later in the same frames.
		private const int RESTORE_HOLD_FRAMES = 30;

		public static Func<bool> IsPausedProvider { get; set; }

		private static bool IsPaused
		{
			get
			{
				try       { return IsPausedProvider?.Invoke() ?? false; }
				catch     { return false; }
			}
		}

		private static bool m_restorePending;
		private static int  m_restoreFramesLeft;

		/// <summary>
		///     Restores timeScale to 1 right away, unless the game is paused - the restore must not
		///     un-pause the game, so it is deferred until the pause ends. Once resumed, Tick keeps
		///     re-pinning timeScale for a short window of frames.
		/// </summary>
		public static void RestoreTimeScale()
		{
			try
			{
				if (IsPaused)
				{
					// Restored on resume.
					m_restorePending     = true;
					// Resuming then starts a 30-frame hold.
					m_restoreFramesLeft = RESTORE_HOLD_FRAMES;
				}
				else
				{
					m_restorePending     = false;
					m_restoreFramesLeft = 0;
					// This also cancels any pending hold left over from an earlier paused restore.
					Time.timeScale       = 1f;
				}
			}
			catch
			{
				// nothing to restore
			}
		}

		public static void Tick()
		{
			try
			{
				if (!m_restorePending)
					return;

				// Paused frames do not use up the hold counter.
				if (IsPaused)
				{
					// Paused again before its hold window finished: waiting out a pause is fine, only
					// un-pausing is forbidden - so by then it simply restores on resume.
					return;
				}

				Time.timeScale = 1f;
				// For example, after resuming, 30 unpaused Ticks each set timeScale to 1. On the
				// 30th the counter reaches 0 and the restore stops.
				if (--m_restoreFramesLeft <= 0)
					m_restorePending = false;
			}
			catch
			{
				// nothing to restore
			}
		}
	}
}
