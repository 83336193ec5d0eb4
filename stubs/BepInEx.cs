// Stand-in for the BepInEx mod loader (a host program, not served here): only the members that
// ModBlame, the RiskOfOptions stand-in and the example loader use. It keeps BepInEx's plugin
// metadata, log sources and .cfg files working; loading plugins is the example's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin(string GUID, string Name, string Version) : Attribute
	{
		public string GUID { get; } = GUID;
		public string Name { get; } = Name;
		public string Version { get; } = Version;
	}

	public class PluginInfo
	{
		public BepInPlugin Metadata { get; internal set; }
		public string Location { get; internal set; }
	}

	/// <summary>
	/// Sets up Info, Logger and Config from the BepInPlugin attribute, as the loader does.
	/// </summary>
	public abstract class BaseUnityPlugin
	{
		public PluginInfo Info { get; }
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
			Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
			Logger = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource(string sourceName)
	{
		public void LogDebug(object data) => Log("Debug", data);
		public void LogError(object data) => Log("Error", data);
		public void LogFatal(object data) => Log("Fatal", data);
		public void LogInfo(object data) => Log("Info", data);
		public void LogMessage(object data) => Log("Message", data);
		public void LogWarning(object data) => Log("Warning", data);

		private void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public class SettingChangedEventArgs : EventArgs
	{
	}

	public abstract class ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
	{
		public ConfigFile ConfigFile { get; } = configFile;
		public string Section { get; } = section;
		public string Key { get; } = key;
		public string Description { get; } = description;
		public abstract object BoxedValue { get; }
	}

	public class ConfigEntry<T>(ConfigFile configFile, string section, string key, string description, T value)
		: ConfigEntryBase(configFile, section, key, description)
	{
		private T value = value;

		/// <summary>
		/// Setting a value saves the file and raises the file's SettingChanged.
		/// </summary>
		public T Value
		{
			get => value;
			set
			{
				this.value = value;
				ConfigFile.Save();
				ConfigFile.OnSettingChanged();
			}
		}

		public override object BoxedValue => value;
	}

	/// <summary>
	/// A .cfg file: values found in it win over the defaults, and every Bind writes it anew with
	/// all bound entries.
	/// </summary>
	public class ConfigFile
	{
		private readonly string path;
		private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
		private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

		public event EventHandler<SettingChangedEventArgs> SettingChanged;

		public ConfigFile(string path)
		{
			this.path = path;
			string section = "";
			foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
			{
				string text = line.Trim();
				int equals = text.IndexOf('=');
				if (text.StartsWith('[') && text.EndsWith(']'))
				{
					section = text[1..^1];
				}
				else if (!text.StartsWith('#') && equals > 0)
				{
					saved[(section, text[..equals].Trim())] = text[(equals + 1)..].Trim();
				}
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			T value = saved.TryGetValue((section, key), out string text)
				? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
				: defaultValue;
			ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, description, value);
			entries.Add(entry);
			Save();
			return entry;
		}

		internal void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(section =>
				new[] { $"[{section.Key}]", "" }.Concat(section.SelectMany(e => new[] {
					$"## {e.Description}", $"{e.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}", "" }))));
		}

		internal void OnSettingChanged() => SettingChanged?.Invoke(this, new SettingChangedEventArgs());
	}
}
