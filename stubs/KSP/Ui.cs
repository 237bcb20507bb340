// Stand-in for KSP's game assembly (Assembly-CSharp.dll): the on-screen messages, the Messages
// panel (app launcher archive) and the staging stack. Messages are printed to the console and
// kept, so the host and tests can see what the player would have seen.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Where a screen message shows.</summary>
public enum ScreenMessageStyle
{
	UPPER_LEFT,
	UPPER_CENTER,
	UPPER_RIGHT,
	LOWER_CENTER
}

/// <summary>Short messages across the screen.</summary>
public static class ScreenMessages
{
	/// <summary>Host-facing: the text of every message posted, oldest first.</summary>
	public static List<string> Posted = new List<string>();

	public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style, Color color)
	{
		Console.WriteLine("[Screen] " + message);
		Posted.Add(message);
	}
}

namespace KSP.UI.Screens
{
	/// <summary>The Messages panel's button: its colours and icons.</summary>
	public static class MessageSystemButton
	{
		public enum MessageButtonColor
		{
			RED,
			YELLOW,
			GREEN,
			BLUE,
			ORANGE
		}

		public enum ButtonIcons
		{
			MESSAGE,
			ALERT,
			ACHIEVE,
			COMPLETE,
			FAIL,
			DEADLINE
		}
	}

	/// <summary>The Messages panel: messages kept for the player to read later.</summary>
	public class MessageSystem
	{
		/// <summary>One kept message.</summary>
		public class Message
		{
			public string messageTitle;
			public string message;
			public MessageSystemButton.MessageButtonColor color;
			public MessageSystemButton.ButtonIcons icon;
			public bool IsRead;

			public Message(string title, string message, MessageSystemButton.MessageButtonColor color,
				MessageSystemButton.ButtonIcons icon)
			{
				messageTitle = title;
				this.message = message;
				this.color = color;
				this.icon = icon;
			}
		}

		public static MessageSystem Instance;
		/// <summary>Whether the panel has been set up in this scene.</summary>
		public static bool Ready;

		private readonly List<Message> m_messages = new List<Message>();

		public List<Message> FindMessages(Func<Message, bool> match) => m_messages.Where(match).ToList();

		public void AddMessage(Message message, bool animate)
		{
			Console.WriteLine("[Messages] " + message.messageTitle + ": " + message.message);
			m_messages.Add(message);
		}
	}

	/// <summary>The staging stack; stage numbers count down as stages fire.</summary>
	public static class StageManager
	{
		public static int CurrentStage;

		public static void ActivateNextStage() => CurrentStage--;
	}
}
