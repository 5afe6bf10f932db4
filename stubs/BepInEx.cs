// Stand-in for the mod loader BepInEx, which cannot be had here: the plug-in attributes, the plug-in
// base class, the config file under BepInEx/config/, the log sources and the chainloader that starts
// the plug-ins found in an assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the folder the game runs in.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Each [BepInPlugin] class in the assembly goes on a GameObject of its own, which runs its
        /// Awake; the plug-ins are kept so the host can send them Update every frame.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            // Plug-ins are added in type order with no check of BepInDependency; BepInEx sorts
            // plug-ins by their dependencies and skips any whose required dependency is missing.
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }
                Log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                // Here each plug-in gets its own GameObject named by its GUID; BepInEx puts all
                // plug-ins on one shared manager object.
                Plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
            }
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of "[Section]" headers, "## description" comment lines and "Key = Value"
    /// lines. Values are read once when the file is opened; every Bind saves the file with all
    /// entries bound so far.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase bound in _entries)
            {
                if (bound.Section == section && bound.Key == key)
                {
                    return (ConfigEntry<T>)bound;
                }
            }
            T value = _fileValues.TryGetValue((section, key), out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = value };
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only section headers, "##" description lines and "Key = Value" lines are written;
        /// BepInEx also writes a header naming the plug-in, plus "# Setting type" and "# Default
        /// value" lines for each entry.
        /// </summary>
        private void Save()
        {
            List<string> lines = new List<string>();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase bound in _entries)
            {
                if (!sections.Contains(bound.Section))
                {
                    sections.Add(bound.Section);
                }
            }
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase bound in _entries)
                {
                    if (bound.Section != section)
                    {
                        continue;
                    }
                    foreach (string descriptionLine in bound.Description.Split('\n'))
                    {
                        lines.Add("## " + descriptionLine);
                    }
                    object value = bound.BoxedValue;
                    string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    lines.Add(bound.Key + " = " + (value is bool ? text.ToLowerInvariant() : text));
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        internal override object BoxedValue => Value;
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist here; BepInEx's LogLevel also has None, Fatal, Message, Debug and
    /// All.
    /// </summary>
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }
    }
}
