// Stand-in for the RiskOfOptions options-menu plugin (not served here): it keeps what a mod
// registers and prints a line for each, as the menu would show it.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
	[BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.2")]
	public class RiskOfOptionsPlugin : BaseUnityPlugin
	{
	}

	public static class ModSettingsManager
	{
		public static Sprite Icon { get; private set; }
		public static string Description { get; private set; }
		public static List<BaseOption> Options { get; } = new List<BaseOption>();

		public static void SetModIcon(Sprite iconSprite, string modGuid, string modName)
		{
			Icon = iconSprite;
			Console.WriteLine($"[Options] {modName} ({modGuid}) icon {iconSprite.name}, {iconSprite.rect.width}x{iconSprite.rect.height}");
		}

		public static void SetModDescription(string description)
		{
			Description = description;
			Console.WriteLine($"[Options] {description}");
		}

		public static void AddOption(BaseOption option)
		{
			Options.Add(option);
			Console.WriteLine($"[Options] {option.GetType().Name} {option.Entry.Section} / {option.Entry.Key} = {option.Entry.BoxedValue}");
		}
	}
}

namespace RiskOfOptions.Options
{
	public abstract class BaseOption(ConfigEntryBase entry)
	{
		public ConfigEntryBase Entry { get; } = entry;
	}

	public class CheckBoxOption(ConfigEntry<bool> configEntry) : BaseOption(configEntry)
	{
	}

	public class StringInputFieldOption(ConfigEntry<string> configEntry) : BaseOption(configEntry)
	{
	}
}
