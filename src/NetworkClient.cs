using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using ConnectorLib.JSON;
using Newtonsoft.Json;

namespace PriroTia
{
	/// <summary>
	///     The link to the PriroTia app: one background loop that looks for the app, connects to its
	///     websocket on this machine, hands each request it sends to the Scheduler and, after a drop, goes
	///     back to looking. Answers and game state reports go out through Send from any thread.
	/// </summary>
	public class NetworkClient : IDisposable
	{
		// The app listens on loopback only; the stand-in app uses the same port.
		private const int    PORT                 = 43384;
		private const string APP_PROCESS_NAME     = "PriroTia";
		private const int    RETRY_MILLISECONDS   = 3000;
		private const int    CLOSE_MILLISECONDS   = 1000;
		private const int    RECEIVE_BUFFER_BYTES = 8192;

		private static readonly Uri SERVER_URI = new Uri($"ws://127.0.0.1:{PORT}/");

		private readonly PriroTiaMod             m_mod;
		private readonly CancellationTokenSource m_stop = new CancellationTokenSource();
		// Set by RequestReconnect and Stop, so the loop skips the rest of its wait.
		private readonly AutoResetEvent          m_wake = new AutoResetEvent(false);
		// ClientWebSocket allows only one send at a time, and Send is called from several threads.
		private readonly object                  m_sendLock = new object();

		private volatile ClientWebSocket m_socket;
		private volatile bool            m_clientFound;
		private volatile bool            m_hasEverConnected;
		private volatile bool            m_disposed;

		public NetworkClient(PriroTiaMod mod)
		{
			m_mod = mod;
			new Thread(Run) { IsBackground = true, Name = "PriroTia link" }.Start();
		}

		public bool Connected => m_socket?.State == WebSocketState.Open;

		public bool HasEverConnected => m_hasEverConnected;

		/// <summary>
		///     Whether the app's process was running at the loop's last look. Update reads this every frame,
		///     so it never scans the process list itself.
		/// </summary>
		public bool PriroTiaClientFound => m_clientFound;

		/// <summary>Wakes the loop for an immediate try; false when there is nothing to connect to.</summary>
		public bool RequestReconnect()
		{
			if (m_disposed) return false;
			if (!m_clientFound && !m_mod.Settings.AlwaysAttemptConnection.Value) return false;
			m_wake.Set();
			return true;
		}

		public bool Send(EffectResponse response) => SendJson(response);

		public bool Send(GameUpdate update) => SendJson(update);

		/// <summary>Ends the loop and closes the link, with the reason in the close frame.</summary>
		public void Stop(string reason)
		{
			var socket = m_socket;
			try
			{
				// Closed before the loop is cancelled: a cancelled receive aborts the socket and the
				// close frame would never go out.
				if (socket?.State == WebSocketState.Open)
					socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None)
					      .Wait(CLOSE_MILLISECONDS);
			}
			catch (Exception e)
			{
				m_mod.Logger.LogDebug($"Closing the PriroTia link failed: {e.Message}");
			}

			m_stop.Cancel();
			m_wake.Set();
		}

		public void Dispose()
		{
			if (m_disposed) return;
			m_disposed = true;
			Stop(null);
		}

		private void Run()
		{
			var token = m_stop.Token;
			while (!token.IsCancellationRequested)
			{
				m_clientFound = FindApp();
				// Nothing connects until Awake has built every part, so a request never arrives before
				// the Scheduler exists, and a mod disabled by a failed start stays off the link.
				if (m_mod.Initialized && (m_clientFound || m_mod.Settings.AlwaysAttemptConnection.Value))
					ConnectAndReceive(token);
				m_wake.WaitOne(RETRY_MILLISECONDS);
			}
		}

		private static bool FindApp()
		{
			try
			{
				foreach (var process in Process.GetProcesses())
				{
					using (process)
					{
						if (process.ProcessName.IndexOf(APP_PROCESS_NAME, StringComparison.OrdinalIgnoreCase) >= 0)
							return true;
					}
				}
			}
			catch
			{
				// A process that exits mid-scan can throw; the next scan will tell.
			}

			return false;
		}

		private void ConnectAndReceive(CancellationToken token)
		{
			using (var socket = new ClientWebSocket())
			{
				try
				{
					socket.ConnectAsync(SERVER_URI, token).GetAwaiter().GetResult();
				}
				catch
				{
					// The app isn't listening yet; the loop tries again after its wait.
					return;
				}

				m_socket           = socket;
				m_hasEverConnected = true;
				m_mod.Logger.LogInfo($"Connected to the PriroTia app at {SERVER_URI}.");
				m_mod.GameStateManager.RequestStateResend();

				try
				{
					Receive(socket, token);
				}
				catch (Exception e) when (!token.IsCancellationRequested)
				{
					m_mod.Logger.LogWarning($"The PriroTia link failed: {e.Message}");
				}
				catch
				{
					// Stopped on purpose.
				}
				finally
				{
					m_socket = null;
				}
			}
		}

		private void Receive(ClientWebSocket socket, CancellationToken token)
		{
			var buffer  = new byte[RECEIVE_BUFFER_BYTES];
			var message = new MemoryStream();
			while (socket.State == WebSocketState.Open)
			{
				var result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).GetAwaiter().GetResult();
				if (result.MessageType == WebSocketMessageType.Close) return;

				message.Write(buffer, 0, result.Count);
				if (!result.EndOfMessage) continue;

				var json = Encoding.UTF8.GetString(message.ToArray());
				message.SetLength(0);
				try
				{
					m_mod.Scheduler.Enqueue(JsonConvert.DeserializeObject<EffectRequest>(json));
				}
				catch (JsonException e)
				{
					m_mod.Logger.LogWarning($"Ignored a message from the PriroTia app that is not a request: {e.Message}");
				}
			}
		}

		private bool SendJson(object message)
		{
			var socket = m_socket;
			if (socket == null || socket.State != WebSocketState.Open) return false;
			try
			{
				var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
				lock (m_sendLock)
				{
					socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
					      .GetAwaiter().GetResult();
				}

				return true;
			}
			catch (Exception e)
			{
				m_mod.Logger.LogWarning($"Could not send to the PriroTia app: {e.Message}");
				return false;
			}
		}
	}
}
