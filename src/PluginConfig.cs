/*
 * Binds six settings: an enable flag and a comma-separated regex list for each of the three
 * checks. Init must run before the checks' Init methods, which read these entries right away.
 * RiskOfOptionsInit adds the same entries to the RiskOfOptions menu, with an icon if one is found.
 */
using BepInEx.Configuration;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ModBlame
{
	internal class PluginConfig
	{
		/// <summary>
		/// Shared ConfigFile whose SettingChanged event all three checks subscribe to.
		/// </summary>
		internal static ConfigFile file { get; private set; }
		internal static ConfigEntry<bool> noOrigEnabled { get; private set; }
		internal static ConfigEntry<string> noOrigWhitelist { get; private set; }

		internal static ConfigEntry<bool> cursorRemoveEnabled { get; private set; }
		internal static ConfigEntry<string> cursorRemoveWhitelist { get; private set; }

		internal static ConfigEntry<bool> logSpamEnabled { get; private set; }
		internal static ConfigEntry<string> logSpamText { get; private set; }

		internal static void Init(ConfigFile config)
		{
			file = config;

			noOrigEnabled = config.Bind<bool>(
				"Hook No Orig", "Enable",
				true,
				"Whether hooks without calling orig will be reported."
			);
			noOrigWhitelist = config.Bind<string>(
				"Hook No Orig", "Whitelist",
				"RoR2BepInExPack,MiscFixes,R2API.SkinIDRS.SetCustomIDRS,MultiplayerModTesting.Empty",
				"Comma-separated namespace/method name partials to be ignored. Regex matched."
			);

			cursorRemoveEnabled = config.Bind<bool>(
				"ILCursor Remove", "Enable",
				true,
				"Whether hooks that use ILCursor.Remove and ILCursor.RemoveRange will be reported."
			);
			cursorRemoveWhitelist = config.Bind<string>(
				"ILCursor Remove", "Whitelist",
				"RoR2BepInExPack,MiscFixes",
				"Comma-separated namespace/method name partials to be ignored. Regex matched."
			);

			logSpamEnabled = config.Bind<bool>(
				"Log Spam", "Enable",
				true,
				"Whether blacklisted text will log the caller origin."
			);
			logSpamText = config.Bind<string>(
				"Log Spam", "Text",
				"",
				"Comma-separated text to check for. Regex matched."
			);
		}

		/// <summary>
		/// NoInlining keeps the RiskOfOptions references inside this method, so they are resolved
		/// only when it is compiled. The only caller, Start, reaches it after confirming that the
		/// plugin is loaded.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
		internal static void RiskOfOptionsInit(string assemblyLocation)
		{
			// no dependencies so no checking assembly load
			FileInfo icon_file = null;
			// Searches only the folder holding the plugin's DLL, not its subfolders. Without an
			// icon.png there, only the description and options are set.
			FileInfo[] files = new DirectoryInfo(Path.GetDirectoryName(assemblyLocation)).GetFiles("icon.png", SearchOption.TopDirectoryOnly);
			if (files != null && files.Length > 0)
			{
				icon_file = files[0];
			}

			if (icon_file != null)
			{
				string resourceName = "ModBlameIcon";
				// The 256 size is provisional, because LoadImage resizes the texture to the PNG's
				// own size. The sprite rectangle reads width and height afterwards, so it covers
				// the whole image with a centered pivot.
				Texture2D tex = new Texture2D(256, 256)
				{
					name = resourceName
				};
				if (ImageConversion.LoadImage(tex, File.ReadAllBytes(icon_file.FullName)))
				{
					Sprite icon = Sprite.Create(
						tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)
					);
					icon.name = resourceName;
					RiskOfOptions.ModSettingsManager.SetModIcon(icon, ModBlame.PluginGUID, ModBlame.PluginName);
				}
			}

			RiskOfOptions.ModSettingsManager.SetModDescription("Find out which mods might be doing cursed stuff.");
			// Options are added in pairs, each enable box before its list field, in the same order
			// as the config sections.
			RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(noOrigEnabled));
			RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StringInputFieldOption(noOrigWhitelist));

			RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(cursorRemoveEnabled));
			RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StringInputFieldOption(cursorRemoveWhitelist));

			RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(logSpamEnabled));
			RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StringInputFieldOption(logSpamText));
		}
	}
}
