// Stand-in for BepInEx, the plug-in loader inside the game: the plug-in base class, the
// chainloader, a config file that really writes and re-reads its .cfg, and log sources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both constructors drop their arguments in this stub; BepInEx keeps them, and its
        /// chainloader uses them to order plug-ins and to skip those with missing dependencies.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumVersion) { }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.PluginInfos[GetType().GetCustomAttribute<BepInPlugin>().GUID];
            Info.Instance = this;
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", Info.Metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads the plug-ins in the order given: registers each, runs every Awake, then every Start.</summary>
        public static void Load(params Type[] pluginTypes)
        {
            // BepInEx finds plug-ins by scanning assemblies and sorts them by dependency; this
            // stub loads only the types passed, in the order passed.
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            }

            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            var plugins = pluginTypes.Select(manager.AddComponent).ToList();
            plugins.ForEach(plugin => plugin.SendMessage("Start"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        /// <summary>
        /// Lines go straight to standard output here; BepInEx passes them to its log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        internal ConfigFile Owner;
        internal string Description;

        public ConfigDefinition Definition { get; internal set; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that fails to parse throws here, whereas BepInEx logs a warning and keeps the
        /// current value.
        /// </summary>
        internal void SetSerialized(string text) => BoxedValue = Convert.ChangeType(text, BoxedValue.GetType(), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T DefaultValue { get; internal set; }

        /// <summary>A change is written to the file at once while SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => value;
            set
            {
                // Unlike BepInEx, this setter does no acceptable-value clamping and raises no
                // SettingChanged event.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (Owner.SaveOnConfigSet) Owner.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A .cfg file of [Section] headers, ## descriptions and Key = value lines. Values read for keys
    /// that are not bound yet are kept until they are.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> orphans = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Like the host, a key holding these characters or surrounding whitespace is refused.
            if (key.IndexOfAny(['=', '\n', '\t', '\\', '"', '\'', '[', ']']) >= 0 || key != key.Trim())
                throw new ArgumentException($"Cannot use {key} as a config key.", nameof(key));
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T> { Owner = this, Definition = definition, Description = description, DefaultValue = defaultValue };
            bool saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            entry.Value = defaultValue;
            if (orphans.Remove(definition, out string text)) entry.SetSerialized(text);
            SaveOnConfigSet = saveOnSet;
            entries.Add(definition, entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file: bound entries take its values, the rest wait for their Bind.</summary>
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var split and > 0)
                    orphans[new ConfigDefinition(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }

            foreach (var (definition, entry) in entries)
                if (orphans.Remove(definition, out string text)) entry.SetSerialized(text);
        }

        /// <summary>
        /// Unlike BepInEx, this writes no header, type or default-value lines, and it keeps
        /// sections in the order first met rather than sorted.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            var values = entries.Select(pair => (pair.Key, pair.Value.Description, Text: pair.Value.Serialized))
                .Concat(orphans.Select(pair => (pair.Key, Description: (string)null, Text: pair.Value)));
            foreach (var group in values.GroupBy(value => value.Key.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var (definition, description, text) in group)
                {
                    if (description != null) lines.Add("## " + description);
                    lines.Add($"{definition.Key} = {text}");
                    lines.Add("");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
