// Stand-in for the BepInEx 6 IL2CPP loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Unity.IL2CPP): plugin metadata, a .cfg file per plugin, a log source that prints each
// line with its level, and the plugin base class.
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

    /// <summary>
    /// Anyone can set ConfigPath here, and it defaults to a config folder under the working
    /// directory; in BepInEx the setter is private and the loader points it at its own config
    /// folder.
    /// </summary>
    public static class Paths
    {
        // Where each plugin's <GUID>.cfg lives; the host sets it before loading plugins.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "config");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string Serialized { get; }
        internal abstract string DefaultSerialized { get; }
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(T defaultValue)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T DefaultValue { get; }
        /// <summary>
        /// Setting Value here only stores it, with no save and no SettingChanged event, while
        /// BepInEx raises that event and saves when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }

        internal override string Serialized => Format(Value);
        internal override string DefaultSerialized => Format(DefaultValue);

        private static string Format(T value) => Convert.ToString(value, CultureInfo.InvariantCulture) switch
        {
            "True" => "true",
            "False" => "false",
            var s => s,
        };

        // A value that does not parse leaves the entry as it was.
        internal override void Parse(string text)
        {
            try
            {
                Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
            }
        }
    }

    // One .cfg file: [Section] headers, "## description" comments and "Key = Value" lines.
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private Dictionary<(string, string), string> _fileValues = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Read();
            if (saveOnInit && !File.Exists(configPath))
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public event EventHandler ConfigReloaded;

        /// <summary>
        /// Binding the same key twice adds a second entry here, where BepInEx returns the one
        /// already bound. This saves only when the key was missing from the file, while BepInEx
        /// saves after each new binding by default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue) { Section = section, Key = key, Description = description };
            if (_fileValues.TryGetValue((section, key), out var text))
            {
                entry.Parse(text);
            }

            _entries.Add(entry);
            if (text == null)
            {
                Save();
            }

            return entry;
        }

        public void Reload()
        {
            Read();
            foreach (var entry in _entries)
            {
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out var text))
                {
                    entry.Parse(text);
                }
            }

            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        private void Read()
        {
            _fileValues = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                {
                    _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // Writes every bound entry with its description and default.
        private void Save()
        {
            // Keys read from the file but never bound are lost on save here; BepInEx writes them
            // back.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add(string.Empty);
                foreach (var entry in group)
                {
                    lines.Add("## " + entry.Description);
                    lines.Add($"# Default value: {entry.DefaultSerialized}");
                    lines.Add($"{entry.Key} = {entry.Serialized}");
                    lines.Add(string.Empty);
                }
            }

            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        // Where every source prints; null means the console.
        public static TextWriter Output { get; set; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) =>
            (Output ?? Console.Out).WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject _manager;

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        // Components added here live on one persistent manager object, updated every frame.
        public T AddComponent<T>() where T : Component
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
            }

            return _manager.AddComponent<T>();
        }
    }
}
