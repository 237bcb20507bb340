namespace PriroTia
{
	/// <summary>
	///     Helpers for KSP's scene/game state, used by state gating and effects.
	/// </summary>
	public static class KSP
	{
		/// <summary>True in either the VAB or SPH editor.</summary>
		public static bool IsInShipEditor =>
			HighLogic.LoadedSceneIsEditor
			&& (EditorDriver.editorFacility == EditorFacility.VAB || EditorDriver.editorFacility == EditorFacility.SPH);

		/// <summary>True only when flight is loaded and the active vessel is available.</summary>
		public static bool IsInFlight =>
			HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && FlightGlobals.ActiveVessel != null;

		/// <summary>The active flight vessel, or null outside flight.</summary>
		public static Vessel ActiveVessel => IsInFlight ? FlightGlobals.ActiveVessel : null;

		/// <summary>The current editor ship, or null outside the editor.</summary>
		public static ShipConstruct EditorShip => IsInShipEditor ? EditorLogic.fetch?.ship : null;

		/// <summary>True while the game is paused (flight only).</summary>
		public static bool IsPaused
		{
			get
			{
				// Outside flight, and on any exception, this reports not paused.
				try       { return HighLogic.LoadedSceneIsFlight && FlightDriver.Pause; }
				catch     { return false; }
			}
		}

		/// <summary>The current game's mode, or null if no game is loaded yet.</summary>
		public static Game.Modes? GameMode
		{
			get
			{
				// Null before a game is loaded, so IsCareer and HasScience are both false then.
				try       { return HighLogic.CurrentGame?.Mode; }
				catch     { return null; }
			}
		}

		/// <summary>True in Career mode - the only mode with funds to gain or lose.</summary>
		public static bool IsCareer => GameMode == Game.Modes.CAREER;

		/// <summary>True in modes that track science (Career and Science sandbox).</summary>
		public static bool HasScience => GameMode == Game.Modes.CAREER || GameMode == Game.Modes.SCIENCE_SANDBOX;
	}
}
