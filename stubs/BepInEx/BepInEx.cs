/*
 * Stand-in for BepInEx, the plugin loader: the plugin attribute and base class, the paths, the
 * log sources, the config files and the chainloader's part that adds each plugin of the given
 * assemblies to one manager object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
        }

        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds every plugin type of the assemblies, in their order, to the manager object.</summary>
        public static void Load(params Assembly[] assemblies)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Plugins are added in the order their assemblies and types come, with no dependency,
            // incompatibility or process checks. BepInEx instead sorts plugins by their declared
            // dependencies before starting them.
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                    PluginInfo info = new() { Metadata = metadata, Location = assembly.Location };
                    PluginInfos[metadata.GUID] = info;
                    Console.WriteLine($"[Info   :BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        /// <summary>
        /// Writes straight to the console, unlike BepInEx, which hands each entry to its registered
        /// log listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public string Description { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, string description)
        {
            this.file = file;
            Definition = definition;
            Description = description;
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                // Every set saves the file, and no SettingChanged event is raised as BepInEx
                // raises one.
                file.Save();
            }
        }

        public override object BoxedValue => value;
    }

    /// <summary>A config file written as BepInEx writes it: [Section], ## description, Key = value.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> read = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                    else if (!line.StartsWith("#") && line.Contains('='))
                        read[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Convert.ChangeType covers only IConvertible types, so a stored enum throws here,
            // where BepInEx's TOML converter parses it. Binding the same key again also adds a
            // second entry instead of returning the first, as BepInEx does.
            T value = read.TryGetValue((section, key), out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            ConfigEntry<T> entry = new(this, new ConfigDefinition(section, key), value, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using StringWriter text = new();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section))
            {
                text.WriteLine($"[{section.Key}]");
                text.WriteLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.WriteLine("## " + entry.Description);
                    string shown = entry.BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                    text.WriteLine($"{entry.Definition.Key} = {shown}");
                    text.WriteLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
