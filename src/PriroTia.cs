using System;
using System.Collections.Concurrent;
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia
{
	/// <summary>
	///     A minimal logger built on Unity's Debug.Log, so the mod doesn't depend on the internals of any one
	///     mod-loader version. Everything lands in KSP's log with a fixed prefix.
	/// </summary>
	public class CcLog
	{
		private const string PREFIX = "[PriroTia] ";

		public void LogInfo(object data)    => Debug.Log(PREFIX + data);
		public void LogMessage(object data) => Debug.Log(PREFIX + data);
		public void LogWarning(object data) => Debug.LogWarning(PREFIX + data);
		public void LogError(object data)   => Debug.LogError(PREFIX + data);
		public void LogDebug(object data)   => Debug.Log(PREFIX + "(debug) " + data);
	}

	/// <summary>
	///     PriroTia for Kerbal Space Program.
	///     Lets your chat influence your game!
	///     This is the entry point loaded by KSP.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Instantly, true)]
	public class PriroTiaMod : MonoBehaviour
	{
		public const string MOD_GUID    = "EvveTix.PriroTia.KerbalSpaceProgram";
		public const string MOD_NAME    = "PriroTia for Kerbal Space Program";
		public const string MOD_VERSION = "0.0.0";

		private const float  STATE_HEARTBEAT_SECONDS           = 5f;
		private const double MANUAL_RECONNECT_COOLDOWN_SECONDS = 5d;

		/// <summary>
		/// Capped at 0.1 s so a long stall, such as a scene load, advances the heartbeat and grace
		/// timers by at most one tenth of a second. For example, a 2 s hitch counts as 0.1 s. It
		/// uses unscaled time, so time warp and timeScale effects do not change it.
		/// </summary>
		public static float DeltaTime => Math.Min(Time.unscaledDeltaTime, 0.1f);

		// Singleton reference
		internal static PriroTiaMod Instance { get; private set; }

		// Properties
		public ModConfig             Settings        { get; private set; }
		public Overlay               Overlay         { get; private set; }
		public GameStateManager      GameStateManager { get; private set; }
		public Delegates.Effects.EffectLoader EffectLoader { get; private set; }
		public NetworkClient         Client          { get; private set; }
		public Scheduler             Scheduler       { get; private set; }

		public CcLog Logger { get; } = new CcLog();

		/// <summary>
		/// False while Client is null as well as while it is disconnected.
		/// </summary>
		public bool ClientConnected => Client is
		                               {
			                               Connected: true
		                               };

		internal bool Initialized { get; private set; }

		private DateTime m_nextManualReconnectAllowedUtc = DateTime.MinValue;

		private float m_heartbeatTimer;
		private bool  m_wasConnected;
		private bool  m_shutdown;

		private void OnPackInitialized()
		{
			// The timescale restore waits while KSP's pause menu is showing
			EffectCleanup.IsPausedProvider = () =>
			{
				try       { return HighLogic.LoadedSceneIsFlight && FlightDriver.Pause; }
				catch     { return false; }
			};

			// Extra overlay rows for mod authors; harmless when they're hidden.
			Overlay.DiagnosticsProvider = () =>
			{
				try
				{
					var vessel = HighLogic.LoadedSceneIsFlight && FlightGlobals.ready
						             ? FlightGlobals.ActiveVessel?.vesselName ?? "no vessel"
						             : "-";
					var mode = HighLogic.CurrentGame?.Mode.ToString() ?? "no game";
					return $"{HighLogic.LoadedScene} | {mode} | vessel: {vessel}";
				}
				catch
				{
					return "state unavailable";
				}
			};
		}

		/// <summary>
		///     Called by KSP: awake.
		/// </summary>
		private void Awake()
		{
			// Set before anything is built, because ModConfig logs through Instance during its
			// constructor.
			Instance = this;
			UnityEngine.Object.DontDestroyOnLoad(gameObject);

			Logger.LogInfo($"Loaded {MOD_GUID} v{MOD_VERSION}.");
			Logger.LogInfo("Initializing PriroTia");

			try
			{
				// The order matters: Overlay reads Settings, and EffectLoader and Scheduler both
				// take the Client, so each must exist before the next line.
				Settings = new ModConfig();
				Overlay  = new Overlay(Settings);

				GameStateManager = new GameStateManager(this);

				Client       = new NetworkClient(this);
				EffectLoader = new Delegates.Effects.EffectLoader(this, Client);
				Scheduler    = new Scheduler(this, Client);

				OnPackInitialized();
				// Set only after every part is built and the providers are wired. If anything
				// above throws, Update and OnGUI stay no-ops for the whole session.
				Initialized = true;

				Logger.LogInfo($"PriroTia initialized with {EffectLoader.Effects.Count} effects.");
			}
			catch (Exception e)
			{
				// Better a disabled mod than a broken game - the reason goes to the log.
				Logger.LogError($"PriroTia Init Error - the mod is disabled for this session: {e}");
			}
		}

		/// <summary>
		///     Called by KSP: update
		/// </summary>
		private void Update()
		{
			if (!Initialized) return;

			try
			{
				// Hotkey
				HandleManualReconnectHotkey();
				HandleDiagnosticsHotkey();

				// Connection status updating
				HandleConnectionStateChanges();

				// Restore timescale
				EffectCleanup.Tick();

				Overlay.ClientPresent = Client.PriroTiaClientFound;

				// Outcomes are enqueued from the network thread; ScreenMessages is Unity-thread only
				ScreenNotifier.Drain();

				// Game state heartbeat, measured in unscaled real time.
				GameStateManager.InvalidateStateCache();

				// The timer resets to 0 rather than carrying the overshoot, so heartbeats land
				// roughly every 5 s and may drift slightly.
				m_heartbeatTimer += DeltaTime;
				var heartbeatDue = m_heartbeatTimer >= STATE_HEARTBEAT_SECONDS;
				if (heartbeatDue)
					m_heartbeatTimer = 0;

				// A due heartbeat forces a send even when the state is unchanged.
				GameStateManager.UpdateGameState(heartbeatDue);
				Scheduler.Tick();
			}
			catch (Exception e)
			{
				// A throwing Update() silently kills the rest of this frame for KSP. Log instead
				Logger.LogError($"PriroTia update error: {e}");
			}
		}

		private void OnGUI()
		{
			if (!Initialized) return;
			try
			{
				Overlay.Draw();
			}
			catch (Exception e)
			{
				Logger.LogError($"PriroTia overlay error: {e}");
			}
		}

		/// <summary>
		///     KSP is closing - stop the host thread and clean up
		/// </summary>
		private void OnApplicationQuit() => Shutdown();

		private void OnDestroy() => Shutdown();

		// Game state reporting: focus and pause changes refresh the report right away instead of
		// waiting for the next heartbeat.
		private void OnApplicationFocus(bool hasFocus) => ReportStateNow();
		private void OnApplicationPause(bool isPaused) => ReportStateNow();

		private void ReportStateNow()
		{
			try
			{
				if (!Initialized)
					return;
				GameStateManager.InvalidateStateCache();
				GameStateManager.UpdateGameState();
			}
			catch
			{
				// must not throw from a Unity focus event
			}
		}

		internal void Shutdown()
		{
			// OnApplicationQuit and OnDestroy both land here, so the work runs only once.
			if (m_shutdown) return;
			m_shutdown = true;
			try
			{
				// Each step has its own guard, so a failure in one step never skips the steps
				// after it.
				Scheduler?.StopAll("The game is shutting down.");
			}
			catch
			{
				// shutting down anyway
			}

			try
			{
				EffectCleanup.ResetAll();
			}
			catch
			{
				// shutting down anyway
			}

			try
			{
				Overlay?.Dispose();
			}
			catch
			{
				// shutting down anyway
			}

			try
			{
				// The client is stopped before it is disposed.
				Client?.Stop(null);
				Client?.Dispose();
			}
			catch
			{
				// shutting down anyway
			}
		}

		// One log line and one in-game line each time the link comes up or drops.
		private void HandleConnectionStateChanges()
		{
			var connected = ClientConnected;
			// m_wasConnected starts false, so the first successful connect also counts as an edge.
			if (connected != m_wasConnected)
			{
				m_wasConnected = connected;
				if (connected)
				{
					Logger.LogInfo("PriroTia connected.");
					Overlay.ShowMessage("PriroTia connected!");
					ScreenNotifier.PostConnection(true);
				}
				else
				{
					Logger.LogWarning("PriroTia disconnected - stopping all active effects.");
					Overlay.ShowMessage("PriroTia disconnected.");
					ScreenNotifier.PostConnection(false);

					// Undo in-flight effects instead of stranding them while nobody can act
					Scheduler.StopAll("The PriroTia connection was lost.");
					EffectCleanup.ResetAll();
				}
			}

			try
			{
				Overlay.ConnectionStatus = ResolveStatus(connected);
			}
			catch (Exception e)
			{
				// The indicator is cosmetic - it must never break the frame or the mod.
				Logger.LogWarning($"PriroTia could not refresh the connection indicator: {e.Message}");
			}
		}

		// Grace covers slow starts (app launching after the game) and brief drops.
		private const float SESSION_GRACE_SECONDS = 20f;

		/// <summary>
		/// This is never reset. It only grows while no connection has ever happened, and once it
		/// passes 20 s the indicator says NoSession until the first connect.
		/// </summary>
		private float m_sessionGrace;

		// Decides what the indicator should say. Deliberately NOT driven by the connect edge above:
		// a session that is already connected when the game starts never fires that edge.
		private Overlay.Status ResolveStatus(bool connected)
		{
			if (connected) return Overlay.Status.Connected;
			if (Client.HasEverConnected) return Overlay.Status.Disconnected;

			// Never connected this session: say "connecting" only during the grace period while
			// the client app is found, and "no session" otherwise.
			m_sessionGrace += DeltaTime;
			// Measured in capped DeltaTime, so 200 frames at 0.1 s or more each already use up the
			// 20 s, even if more real time has passed.
			if (m_sessionGrace < SESSION_GRACE_SECONDS && Client.PriroTiaClientFound)
				return Overlay.Status.Connecting;
			return Overlay.Status.NoSession;
		}

		// The diagnostics hotkey cycles the overlay mode and logs each step.
		private void HandleDiagnosticsHotkey()
		{
			var key = Settings.DiagnosticsHotkey.Value;
			// KeyCode.None disables the hotkey.
			if (key == KeyCode.None || !Input.GetKeyDown(key)) return;

			var mode = Overlay.CycleMode();
			Logger.LogInfo($"PriroTia overlay: {mode}.");
		}

		private void HandleManualReconnectHotkey()
		{
			var key = Settings.ReconnectHotkey.Value;
			if (key == KeyCode.None || !Input.GetKeyDown(key)) return;

			var now = DateTime.UtcNow;
			// The cooldown starts on any accepted press, including presses made while already
			// connected. A second press within 5 s is ignored silently.
			if (now < m_nextManualReconnectAllowedUtc) return;
			m_nextManualReconnectAllowedUtc = now.AddSeconds(MANUAL_RECONNECT_COOLDOWN_SECONDS);

			Logger.LogInfo($"{key} pressed - manual PriroTia reconnect requested.");

			if (Client.Connected)
			{
				ShowGameUiMessage("PriroTia is already connected.");
				return;
			}

			if (Client.RequestReconnect())
			{
				ShowGameUiMessage("Reconnecting to PriroTia...");
				Logger.LogInfo("Manual PriroTia reconnect queued.");
			}
			else
			{
				ShowGameUiMessage("PriroTia client not found - is the app running?");
				Logger.LogInfo("Manual PriroTia reconnect skipped because the PriroTia client was not found.");
			}
		}

		/// <summary>
		///     Shows a message in the game UI.
		/// </summary>
		public void ShowGameUiMessage(string message) => ScreenNotifier.Post(message);
	}
}
