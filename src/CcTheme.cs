using UnityEngine;

namespace PriroTia
{
	/// <summary>
	///     The mod's colours, in one place so the screen messages and the overlay match.
	/// </summary>
	public static class CcTheme
	{
		/// <summary>Pale royal blue: readable over both space and the KSC lawn.</summary>
		public static readonly Color Royal50 = new Color(0.75f, 0.82f, 1f);

		public static readonly Color Background   = new Color(0.05f, 0.07f, 0.16f, 0.8f);
		public static readonly Color Text         = new Color(1f, 1f, 1f);
		public static readonly Color Connected    = new Color(0.4f, 0.9f, 0.4f);
		public static readonly Color Connecting   = new Color(1f, 0.85f, 0.3f);
		public static readonly Color Disconnected = new Color(1f, 0.4f, 0.35f);
		public static readonly Color NoSession    = new Color(0.65f, 0.65f, 0.7f);
	}
}
