// Stand-in for the PriroTia app, which can't be had: the websocket server the mod connects to.
// It sends effect requests and collects whatever the mod sends back, for the console program and
// for tests.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConnectorLib.JSON;
using Newtonsoft.Json;

namespace PriroTia.App
{
	/// <summary>
	/// A websocket server on 127.0.0.1:<see cref="PORT"/> that holds one connected mod at a time
	/// (a new connection replaces the old one).
	/// </summary>
	public class AppServer : IDisposable
	{
		/// <summary>The mod's fixed port; the same literal is in the mod's NetworkClient.</summary>
		public const int PORT = 43384;

		private const int    RECEIVE_BUFFER_SIZE = 4096;
		private const string WEBSOCKET_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
		private static readonly TimeSpan KEEP_ALIVE = TimeSpan.FromSeconds(30);

		// Loopback only: the mod connects to 127.0.0.1, and nothing else should reach the app.
		private readonly TcpListener  m_listener = new TcpListener(IPAddress.Loopback, PORT);
		private readonly object       m_socketLock = new object();
		private readonly object       m_sendLock = new object();
		private readonly object       m_receivedLock = new object();
		private readonly List<string> m_received = new List<string>();
		private WebSocket             m_socket;
		private uint                  m_lastId;
		private bool                  m_disposed;

		/// <summary>Raised with each raw JSON text message the mod sends (on a background thread).</summary>
		public event Action<string> MessageReceived;

		/// <summary>Raised when a mod connects (on a background thread).</summary>
		public event Action ModConnected;

		/// <summary>
		/// Raised when a connection ends, whatever the cause, including one replaced by a newer
		/// connection (on a background thread).
		/// </summary>
		public event Action ModDisconnected;

		/// <summary>Whether a mod is connected now.</summary>
		public bool Connected
		{
			get
			{
				lock (m_socketLock)
					return m_socket != null && m_socket.State == WebSocketState.Open;
			}
		}

		/// <summary>Starts listening and accepting connections in the background.</summary>
		public void Start()
		{
			m_listener.Start();
			_ = Task.Run(AcceptLoop);
		}

		/// <summary>
		/// Sends one EffectRequest with the next id (1, 2, 3...) and returns that id; returns 0, and
		/// uses up no id, when no mod is connected or the send fails.
		/// </summary>
		public uint Send(string code, string viewerName = null)
		{
			WebSocket socket;
			lock (m_socketLock)
				socket = m_socket;
			if (socket == null || socket.State != WebSocketState.Open)
				return 0;

			// One send at a time: a WebSocket allows no overlapping sends, and the id must match the
			// order the requests go out in.
			lock (m_sendLock)
			{
				uint id = m_lastId + 1;
				EffectRequest request = new EffectRequest
				{
					id     = id,
					code   = code,
					viewer = viewerName == null ? null : new Viewer { name = viewerName }
				};
				byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
				try
				{
					socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
						.GetAwaiter().GetResult();
				}
				catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
				{
					return 0;
				}
				m_lastId = id;
				return id;
			}
		}

		/// <summary>
		/// Takes out and returns the first received message (oldest first) that matches, waiting for
		/// one up to the timeout; null on timeout. Messages that don't match stay for later calls, so a
		/// test can wait for one answer without losing the others.
		/// </summary>
		public string WaitFor(Func<string, bool> match, TimeSpan timeout)
		{
			DateTime deadline = DateTime.UtcNow + timeout;
			lock (m_receivedLock)
			{
				while (true)
				{
					int index = m_received.FindIndex(m => match(m));
					if (index >= 0)
					{
						string message = m_received[index];
						m_received.RemoveAt(index);
						return message;
					}
					TimeSpan left = deadline - DateTime.UtcNow;
					if (left <= TimeSpan.Zero)
						return null;
					Monitor.Wait(m_receivedLock, left);
				}
			}
		}

		/// <summary>Aborts the current connection, as if the app had gone away.</summary>
		public void DropClient()
		{
			WebSocket socket;
			lock (m_socketLock)
			{
				socket   = m_socket;
				m_socket = null;
			}
			socket?.Abort();
		}

		/// <summary>Stops listening and aborts any connection.</summary>
		public void Dispose()
		{
			if (m_disposed)
				return;
			m_disposed = true;
			m_listener.Stop();
			DropClient();
		}

		private async Task AcceptLoop()
		{
			while (!m_disposed)
			{
				TcpClient client;
				try
				{
					client = await m_listener.AcceptTcpClientAsync();
				}
				catch (Exception) when (m_disposed)
				{
					// Stop() makes the pending accept throw; that is the way out.
					return;
				}
				// Each connection does its handshake on its own, so a slow caller can't hold up others.
				_ = Task.Run(() => Serve(client));
			}
		}

		/// <summary>Does the websocket handshake, makes this the current connection and reads from it.</summary>
		private async Task Serve(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			string key = ReadHandshakeKey(stream);
			if (key == null)
			{
				byte[] refusal = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n");
				stream.Write(refusal, 0, refusal.Length);
				client.Dispose();
				return;
			}

			// The accept value the websocket protocol (RFC 6455) asks for: the key plus its fixed
			// GUID, SHA-1 hashed, in base64.
			string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + WEBSOCKET_GUID)));
			byte[] answer = Encoding.ASCII.GetBytes(
				"HTTP/1.1 101 Switching Protocols\r\n" +
				"Upgrade: websocket\r\n" +
				"Connection: Upgrade\r\n" +
				$"Sec-WebSocket-Accept: {accept}\r\n\r\n");
			stream.Write(answer, 0, answer.Length);

			WebSocket socket = WebSocket.CreateFromStream(stream, true, null, KEEP_ALIVE);
			WebSocket old;
			lock (m_socketLock)
			{
				old      = m_socket;
				m_socket = socket;
			}
			old?.Abort();
			ModConnected?.Invoke();
			await ReceiveLoop(socket);
			client.Dispose();
		}

		/// <summary>
		/// Reads the HTTP upgrade request and returns its Sec-WebSocket-Key, or null if it has none.
		/// </summary>
		private static string ReadHandshakeKey(NetworkStream stream)
		{
			// One byte at a time, so nothing after the request's blank line is taken from the stream.
			StringBuilder request = new StringBuilder();
			while (!request.ToString().EndsWith("\r\n\r\n"))
			{
				int b = stream.ReadByte();
				if (b < 0)
					return null;
				request.Append((char)b);
			}
			foreach (string line in request.ToString().Split("\r\n"))
			{
				int colon = line.IndexOf(':');
				if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
					return line.Substring(colon + 1).Trim();
			}
			return null;
		}

		private async Task ReceiveLoop(WebSocket socket)
		{
			byte[] buffer = new byte[RECEIVE_BUFFER_SIZE];
			// The bytes of one message are gathered before decoding, so a UTF-8 character split
			// across frames decodes whole.
			List<byte> message = new List<byte>();
			try
			{
				while (socket.State == WebSocketState.Open)
				{
					WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
						break;
					}
					message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
					if (!result.EndOfMessage)
						continue;
					string json = Encoding.UTF8.GetString(message.ToArray());
					message.Clear();
					lock (m_receivedLock)
					{
						m_received.Add(json);
						Monitor.PulseAll(m_receivedLock);
					}
					MessageReceived?.Invoke(json);
				}
			}
			catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException || ex is OperationCanceledException)
			{
				// An aborted or broken connection ends here; the mod is gone either way.
			}
			finally
			{
				lock (m_socketLock)
				{
					// Only forget the socket if it is still this one: a newer connection may have
					// replaced it.
					if (m_socket == socket)
						m_socket = null;
				}
				socket.Dispose();
				ModDisconnected?.Invoke();
			}
		}
	}
}
