using BepInEx;
using BepInEx.Bootstrap;

namespace ModBlame
{
	[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
	public class ModBlame : BaseUnityPlugin
	{
		public const string PluginGUID = "___ExampleDev.ModBlame";
		public const string PluginAuthor = "___ExampleDev";
		public const string PluginName = "ModBlame";
		public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Log and config come first, since every checker reads both while installing its hooks.
        /// </summary>
        private void Awake()
        {
            Log.Init(Logger);
            PluginConfig.Init(Config);

            HookNoOrig.Init();
            ILCursorRemove.Init();
            LogSpam.Init();
        }

		/// <summary>
		/// Start runs after every plugin's Awake, so the options menu is checked for once the
		/// chainloader has loaded it.
		/// </summary>
		private void Start()
		{
			// Load late because we do not have dependencies, and loading here gives mods time to add their settings.
			if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
			{
				PluginConfig.RiskOfOptionsInit(Info.Location);
			}
		}
	}
}
