using System;
using System.Collections.Generic;
using System.Reflection;

namespace PriroTia.Delegates.Effects
{
	/// <summary>
	///     Finds every effect class in the mod and keys one instance of each under each of its codes.
	/// </summary>
	public class EffectLoader
	{
		public Dictionary<string, Effect> Effects { get; } = new Dictionary<string, Effect>();

		public EffectLoader(PriroTiaMod mod, NetworkClient client)
		{
			foreach (var type in typeof(Effect).Assembly.GetTypes())
			{
				// Abstract bases such as CheatFlagEffect carry no attribute and can't be created.
				if (type.IsAbstract || !typeof(Effect).IsAssignableFrom(type)) continue;
				var attribute = type.GetCustomAttribute<EffectAttribute>();
				if (attribute == null) continue;

				var effect = (Effect)Activator.CreateInstance(type, mod, client);
				foreach (var id in attribute.IDs)
					Effects[id] = effect;
			}
		}
	}
}
