using System;

namespace PriroTia.Delegates.Effects
{
	/// <summary>
	///     Marks a class as an effect: the codes it answers to, how long it runs and which effects may not
	///     run beside it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class EffectAttribute : Attribute
	{
		public string[] IDs       { get; }

		/// <summary>Seconds the effect runs; 0 means instant.</summary>
		public float    Duration  { get; }

		/// <summary>Codes that may not start while this effect runs, nor this one while they run.</summary>
		public string[] Conflicts { get; }

		public EffectAttribute(params string[] ids)
		{
			IDs       = ids;
			Conflicts = new string[0];
		}

		public EffectAttribute(string id, float duration, params string[] conflicts)
		{
			IDs       = new[] { id };
			Duration  = duration;
			Conflicts = conflicts;
		}
	}
}
