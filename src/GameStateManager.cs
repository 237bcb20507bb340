using ConnectorLib.JSON;

namespace PriroTia
{
	public class GameStateManager
	{
		private readonly PriroTiaMod m_mod;

		public const bool CARE_ABOUT_FOCUS = false;

		public GameStateManager(PriroTiaMod mod) => m_mod = mod;

		// Recruiting a viewer also works outside flight and the editor, as long as a game is loaded.
		public bool IsReady(string code = "")
		{
			// "recruitviewer" accepts PLAYING, or OTHER while a game scene is loaded. Every other
			// code, including the default empty one, needs PLAYING.
			return code == "recruitviewer"
					? CurrentState == GameState.PLAYING
					  || (CurrentState == GameState.OTHER &&HighLogic.LoadedSceneIsGame)
					: CurrentState == GameState.PLAYING;
		}

		// Maps the KSP scene and flight state onto the game state reported to PriroTia:
		//   loading scenes          → LOADING
		//   flight paused           → PAUSED
		//   not in flight or editor → OTHER
		//   everything else         → PLAYING
		public GameState GetGameState()
		{
				try
				{
					switch (HighLogic.LoadedScene)
					{
						case GameScenes.LOADING:
						case GameScenes.LOADINGBUFFER:
							return GameState.LOADING;
					}
					// LOADING is checked first, so a loading scene never reports PAUSED. Pause
					// only counts in flight.
					if (KSP.IsPaused)
						return GameState.PAUSED;
					// For example, the editor reports PLAYING, the space center reports OTHER, and
					// flight before the active vessel exists reports OTHER.
					if (!KSP.IsInFlight && !KSP.IsInShipEditor)
						return GameState.OTHER;
					return GameState.PLAYING;
				}
				catch (System.Exception e)
				{
					// Deliberately NOT OTHER here - ERROR means "the mod hit a fault", and collapsing
					// it onto a recognised state would mask crashes behind a sensible-looking report.
					m_mod.Logger.LogError("ERROR in GetGameState: " + e);
					return GameState.ERROR;
				}
		}

		// Cached for the duration of one Unity frame - InvalidateStateCache() clears it from Update().
		private GameState? m_cachedState;

		// Set by RequestStateResend: the next UpdateGameState() goes out regardless of whether the
		// computed state changed.
		private volatile bool m_stateResendRequested;

		private GameState? m_lastGameState;

		/// <summary>
		///     Whether an effect's requirements can be met by the current game mode - the check that
		///     stops an effect firing on a save that can't honour it.
		/// </summary>
		public bool IsEffectAvailable(Delegates.Effects.Effect effect, out string reason)
		{
			reason = null;
			// Every ID on the effect is checked, and the first one that fails supplies the reason.
			// IDs not listed here always pass.
			foreach (var id in effect.EffectAttribute.IDs)
			{
				switch (id)
				{
					case "bailout":
					case "fundingcut":
						if (!KSP.IsCareer)
						{
							reason = "Funds only exist in Career mode.";
							return false;
						}
						break;

					case "researchgrant":
						if (!KSP.HasScience)
						{
							reason = "Science only exists in Career and Science modes.";
							return false;
						}
						break;
				}
			}
			return true;
		}
		
		public string DescribeCurrentState() => Describe(CurrentState);

		// The wording for a game state - used when an effect can't run, so the chat can say why.
		public static string Describe(GameState state)=> state switch {
				GameState.OTHER          => "The streamer isn't flying or in the editor right now.",
				GameState.TUTORIAL       => "The game isn't ready for that right now.",
				GameState.PAUSED         => "The game is paused.",
				GameState.LOADING        => "KSP is still loading.",
				GameState.UNFOCUSED      => "The game window is not focused.",
				GameState.ERROR          => "The mod hit an error reading the game state. Check the KSP log.", 
				GameState.PLAYING        => null,
				_                        => "The game is not ready for effects right now."
			};

		/// <summary>
		/// The assignment stores the result and yields it, so GetGameState runs at most once
		/// between invalidations. An ERROR result is cached too.
		/// </summary>
		public GameState CurrentState => m_cachedState ?? (GameState)(m_cachedState = GetGameState());

		// Call once per frame so the game state is re-read from HighLogic.
		public void InvalidateStateCache() => m_cachedState = null;

		/// <summary>
		///     Makes the next UpdateGameState() resend even if nothing changed - for connect events,
		///     late catch-up reports and manual reconnects.
		/// </summary>
		public void RequestStateResend() => m_stateResendRequested = true;

		/// <summary>
		///     Computes the current game state and publishes it if it changed (or force=true).
		/// </summary>
		public bool UpdateGameState(bool force = false) => UpdateGameState(CurrentState, force);
		public bool UpdateGameState(GameState newState, bool force) => UpdateGameState(newState, null, force);
		public bool UpdateGameState(GameState newState, string message = null, bool force = false)
		{
			// The state is sent when it changes, on a forced heartbeat, or after a resend request.
			if (m_stateResendRequested)
			{
				// The flag and m_lastGameState are both updated before Send. A failed send is not
				// retried until the state changes or a heartbeat forces it.
				m_stateResendRequested = false;
				force = true;
			}

			var stateChanged = m_lastGameState != newState;
			// Returns true when nothing needed sending.
			if (!force && !stateChanged)
				return true;

			// Only real changes are logged, not heartbeats or forced resends.
			if (stateChanged)
				m_mod.Logger.LogInfo($"[PriroTia] Game state: {m_lastGameState?.ToString() ?? "(none)"} -> {newState}");

			m_lastGameState = newState;
			return m_mod.Client.Send(new GameUpdate(newState, message));
		}
	}
}
