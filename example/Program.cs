// The start: plays the BepInEx mod loader for ModBlame and no more. It loads ModBlame, the
// RiskOfOptions stand-in and the plugin assemblies named on the command line, creates each
// plugin, registers its PluginInfo, then calls every Awake and after that every Start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			IEnumerable<Assembly> assemblies = new[] { typeof(ModBlame.ModBlame).Assembly, typeof(RiskOfOptions.RiskOfOptionsPlugin).Assembly }
				.Concat(args.Select(Assembly.LoadFrom));

			// BepInEx sorts plugins by GUID, so the leading underscores of ModBlame's load it first.
			List<BaseUnityPlugin> plugins = assemblies.SelectMany(a => a.GetTypes())
				.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin)))
				.OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.InvariantCultureIgnoreCase)
				.Select(t => (BaseUnityPlugin)Activator.CreateInstance(t))
				.ToList();
			foreach (BaseUnityPlugin plugin in plugins)
			{
				Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
			}

			foreach (string message in new[] { "Awake", "Start" })
			{
				foreach (BaseUnityPlugin plugin in plugins)
				{
					plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
				}
			}
		}
	}
}
