// Stand-in for the Unity engine (UnityEngine.dll): the screen size and the immediate-mode GUI the
// mod's overlay draws with. Nothing is drawn; the text of the frame is recorded for the host.
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>The game window's size; the host may change it.</summary>
	public static class Screen
	{
		public static int width { get; set; } = 1280;
		public static int height { get; set; } = 720;
	}

	/// <summary>Immediate-mode GUI calls, valid inside OnGUI.</summary>
	public static class GUI
	{
		/// <summary>Host-facing: every non-empty text drawn this frame; the host clears it before OnGUI.</summary>
		public static List<string> FrameText = new List<string>();

		public static Color color { get; set; } = new Color(1f, 1f, 1f);

		public static void Label(Rect position, string text)
		{
			if (!string.IsNullOrEmpty(text))
				FrameText.Add(text);
		}

		public static void DrawTexture(Rect position, Texture image) { }
	}
}
