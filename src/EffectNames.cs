using System;
using System.Collections.Generic;
using System.Text;

namespace PriroTia
{
	/// <summary>
	///     The human wording for each effect's click, keyed by effect code.
	/// </summary>
	/// <remarks>
	///     Codes without an entry fall back to a prettified form of the code.
	/// </remarks>
	public static class EffectNames
	{
		/// <summary>The wording for an effect code - never empty, anywhere we send a message.</summary>
		public static string Describe(string code)
		{
			// Returns wording for null or empty too, so callers can drop the result straight into
			// a sentence.
			if (string.IsNullOrEmpty(code))
				return "an effect";

			string name;
			// Lookup uses the default comparer, so it is case-sensitive: "RandomFuel" misses and
			// falls through to Prettify.
			if (NAMES.TryGetValue(code, out name))
				return name;

			return Prettify(code);
		}

		// Splits a code on dashes/underscores and sentence-cases the pieces - the fallback for any
		// code that has no entry in NAMES.
		private static string Prettify(string code)
		{
			// Only the first character after a separator is upper-cased, and the rest is kept
			// as-is. For example, "low_gravity-mode" becomes "Low Gravity Mode" and "a--b" becomes
			// "A  B", with two spaces.
			var sb = new StringBuilder(code.Length);
			var startOfWord = true;
			foreach (var c in code)
			{
				if (c == '-' || c == '_')
				{
					sb.Append(' ');
					startOfWord = true;
				}
				else
				{
					sb.Append(startOfWord ? char.ToUpperInvariant(c) : c);
					startOfWord = false;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Keys must match effect codes exactly. The initializer calls Add, so a duplicate key
		/// makes the type fail to initialize on first use.
		/// </summary>
		private static readonly Dictionary<string, string> NAMES = new Dictionary<string, string>
		{
			// Ship integrity
			{ "randompartsize",     "Random Part Sizes" },
			{ "randpartattachangles",  "Random Attach Angles" },
			{ "randomfuel",         "Random Fuel Levels" },
			{ "filltanks",          "Top Off Tanks" },
			{ "blackout",           "Battery Drain" },


			// Ship gone wrong
			{ "exploderandpart",    "Rapid Unplanned Disassembly" },
			{ "forcestage",           "Stage!" },
			{ "deploychutes",        "Deploy All Chutes" },
			{ "cutchutes",          "Cut All Chutes" },
			{ "forceeva",           "Abandon Ship!" },
			{ "changekerbalcolor",  "Space Fashion Week" },
			{ "renamevessel",       "Name This Vessel" },
			{ "lightshow",          "Light Show" },
			{ "nocrashdamage",      "No Crash Damage" },

			// Physics mayhem
			{ "infinitefuel",       "Infinite Fuel" },
			{ "lowgravity",         "Mun Gravity" },
			{ "reversegravity",     "Reverse Gravity" },
			{ "randthrust",         "Throttle Gremlins" },
			{ "spinvessel",         "Spin the Vessel" },
			{ "timewarp",           "Time Warp" },
			{ "solarflare",         "Solar Flare" },
			{ "kraken",             "Summon the Kraken" },
			{ "jebtakescontrol",    "Jeb Takes the Controls" },
			{ "viewasteroid",       "Incoming Asteroid" },

			// Co-piloting
			{ "rcsdance",           "RCS Tap Dance" },
			{ "spacewalk",          "VIP Spacewalk" },

			// Crew chaos
			{ "stowaway",           "Stowaway" },
			{ "recruitviewer",      "Join the Space Program" },
			{ "bailout",            "Bailout Package" },

			// Space program
			{ "fundingcut",         "Budget Cuts" },
			{ "researchgrant",      "Research Grant" },
		};
	}
}
