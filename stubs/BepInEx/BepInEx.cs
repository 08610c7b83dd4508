// Plain stand-in for BepInEx: the plugin base class and attribute, the config file with its entries (kept in
// a "key = value" text file under Paths.ConfigPath) and the log source. Only what the plugin and the host use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds the plugins' config files; the host points it at its own folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;
        private BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        public ConfigFile Config => _config ?? (_config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true));
        protected ManualLogSource Logger => _logger ?? (_logger = new ManualLogSource(Info.Name));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        /// <summary>
        /// Writes straight to standard output, while BepInEx hands log events to its listeners,
        /// such as the console and its log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property here, so setting Value neither raises an event nor saves the file;
        /// BepInEx's entry raises SettingChanged and saves when the file saves on change.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A config file of "[Section]" headers and "Key = Value" lines. Bind reads the stored value when there is
    /// one and writes the file back, so every bound entry shows up in it with its default.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                _stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Each call adds a new entry, so binding the same section and key twice writes the key
        /// twice; BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (_stored.TryGetValue(section + "." + key, out string text)) entry.Value = (T)FromText(text, typeof(T), defaultValue);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add("# " + e.Description);
                    lines.Add(e.Key + " = " + ToText(e.BoxedValue));
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private static string ToText(object value)
        {
            if (value is Color c) return string.Join(",", new[] { c.r, c.g, c.b, c.a }.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            if (value is IFormattable f2) return f2.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        private static object FromText(string text, Type type, object fallback)
        {
            try
            {
                if (type == typeof(string)) return text;
                if (type == typeof(bool)) return bool.Parse(text);
                if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(Color))
                {
                    float[] p = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    return new Color(p[0], p[1], p[2], p.Length > 3 ? p[3] : 1f);
                }
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return fallback;
            }
        }
    }
}
