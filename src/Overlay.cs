using System;
using System.Collections.Generic;
using UnityEngine;

namespace PriroTia
{
	/// <summary>
	///     The on-screen box: the connection indicator, the latest PriroTia message, the running timed effects
	///     and, in diagnostics mode, what the mod knows of the app and the game. Drawn with IMGUI from OnGUI.
	/// </summary>
	public class Overlay : IDisposable
	{
		public enum Status
		{
			Connected,
			Connecting,
			Disconnected,
			NoSession
		}

		public enum Mode
		{
			Normal,
			Diagnostics,
			Hidden
		}

		private const float WIDTH       = 280f;
		private const float LINE_HEIGHT = 20f;
		private const float MARGIN      = 10f;
		private const float PADDING     = 6f;

		private readonly ModConfig m_settings;

		private Mode      m_mode = Mode.Normal;
		private string    m_message;
		private DateTime  m_messageUntilUtc;
		private Texture2D m_background;

		public Overlay(ModConfig settings) => m_settings = settings;

		public Status ConnectionStatus { get; set; } = Status.NoSession;

		/// <summary>Whether the app's process was found; shown in diagnostics mode.</summary>
		public bool ClientPresent { get; set; }

		/// <summary>One extra line for diagnostics mode.</summary>
		public Func<string> DiagnosticsProvider { get; set; }

		/// <summary>Shows the text for MessageDuration seconds, replacing any message still showing.</summary>
		public void ShowMessage(string text)
		{
			m_message         = text;
			// Real time, because OnGUI runs several times a frame and can't count frames.
			m_messageUntilUtc = DateTime.UtcNow.AddSeconds(m_settings.MessageDuration.Value);
		}

		/// <summary>Steps Normal, Diagnostics, Hidden and back to Normal; returns the new mode.</summary>
		public Mode CycleMode()
		{
			m_mode = m_mode == Mode.Hidden ? Mode.Normal : m_mode + 1;
			return m_mode;
		}

		public void Draw()
		{
			if (m_mode == Mode.Hidden) return;

			var lines = new List<KeyValuePair<string, Color>>();
			if (m_settings.ShowConnectionIndicator.Value || m_mode == Mode.Diagnostics)
				lines.Add(new KeyValuePair<string, Color>(Describe(ConnectionStatus), StatusColor(ConnectionStatus)));

			if (m_message != null && DateTime.UtcNow < m_messageUntilUtc)
				lines.Add(new KeyValuePair<string, Color>(m_message, CcTheme.Text));

			var scheduler = PriroTiaMod.Instance?.Scheduler;
			if (m_settings.ShowActiveEffects.Value && scheduler != null)
			{
				foreach (var effect in scheduler.ActiveEffects)
				{
					var seconds = (int)Math.Ceiling(effect.Value);
					lines.Add(new KeyValuePair<string, Color>($"{EffectNames.Describe(effect.Key)}: {seconds}s", CcTheme.Text));
				}
			}

			if (m_mode == Mode.Diagnostics)
			{
				lines.Add(new KeyValuePair<string, Color>("app found: " + (ClientPresent ? "yes" : "no"), CcTheme.Text));
				var diagnostics = DiagnosticsProvider?.Invoke();
				if (diagnostics != null)
					lines.Add(new KeyValuePair<string, Color>(diagnostics, CcTheme.Text));
			}

			if (lines.Count == 0) return;

			var corner = m_settings.OverlayPosition.Value;
			var height = lines.Count * LINE_HEIGHT + 2 * PADDING;
			var left   = corner == ModConfig.OverlayCorner.TopLeft || corner == ModConfig.OverlayCorner.BottomLeft;
			var top    = corner == ModConfig.OverlayCorner.TopLeft || corner == ModConfig.OverlayCorner.TopRight;
			var x      = left ? MARGIN : Screen.width - WIDTH - MARGIN;
			var y      = top ? MARGIN : Screen.height - height - MARGIN;

			if (m_background == null)
			{
				m_background = new Texture2D(1, 1);
				m_background.SetPixel(0, 0, CcTheme.Background);
				m_background.Apply();
			}

			GUI.DrawTexture(new Rect(x, y, WIDTH, height), m_background);
			var textColor = GUI.color;
			for (var i = 0; i < lines.Count; i++)
			{
				GUI.color = lines[i].Value;
				GUI.Label(new Rect(x + PADDING, y + PADDING + i * LINE_HEIGHT, WIDTH - 2 * PADDING, LINE_HEIGHT), lines[i].Key);
			}

			GUI.color = textColor;
		}

		public void Dispose()
		{
			if (m_background != null)
				UnityEngine.Object.Destroy(m_background);
			m_background = null;
		}

		private static string Describe(Status status) => status switch
		{
			Status.Connected    => "PriroTia: connected",
			Status.Connecting   => "PriroTia: connecting...",
			Status.Disconnected => "PriroTia: disconnected",
			_                   => "PriroTia: no session"
		};

		private static Color StatusColor(Status status) => status switch
		{
			Status.Connected    => CcTheme.Connected,
			Status.Connecting   => CcTheme.Connecting,
			Status.Disconnected => CcTheme.Disconnected,
			_                   => CcTheme.NoSession
		};
	}
}
