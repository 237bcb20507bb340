// Stand-in for the Unity engine (UnityEngine.dll): keyboard input. The host says which keys went
// down this frame; the mod asks about its hotkeys.
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>Keyboard state for the current frame.</summary>
	public static class Input
	{
		/// <summary>Host-facing: the keys pressed this frame; the host clears it after the frame.</summary>
		public static HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

		public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
	}

	/// <summary>The keys the mod's settings can name (numbers are the stand-in's own).</summary>
	public enum KeyCode
	{
		None = 0, Return, Escape, Space,
		Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A, B, C, D, E, F, G, H, I, J, K, L, M,
		N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
	}
}
