// Stand-in for the mod loader: the plug-in base class, its settings file and its log.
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
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        /// <summary>
        /// The version argument is dropped here, while BepInEx's attribute keeps it and exposes it
        /// as a Version property.
        /// </summary>
        public string Name { get; } = Name;
    }

    public static class Paths
    {
        /// <summary>The game's folder; the settings live under BepInEx/config inside it.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        /// <summary>
        /// Messages go straight to the console here; in BepInEx a log source passes them to its
        /// listeners, such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public object DefaultValue { get; } = defaultValue;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Reads the text as the entry's type; text that does not parse leaves the value as it is.</summary>
        internal void Read(string text)
        {
            try
            {
                var type = DefaultValue.GetType();
                BoxedValue = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T>(string section, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(section, key, defaultValue, description)
    {
        private T _value = defaultValue;
        public T Value
        {
            get => _value;
            // Here the setter only clamps and stores; BepInEx's also raises SettingChanged and
            // saves the file when SaveOnConfigSet is on.
            set => _value = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A settings file of [Section] headers and "Key = value" lines, with comments above each entry.</summary>
    public sealed class ConfigFile(string configPath)
    {
        private readonly List<ConfigEntryBase> _entries = new();
        /// <summary>Values in the file that no entry has bound yet; they are kept when the file is written.</summary>
        private readonly Dictionary<(string, string), string> _unbound = ReadFile(configPath);
        public string ConfigFilePath { get; } = configPath;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice adds a second entry here; BepInEx returns the
            // entry already bound.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            _entries.Add(entry);
            if (_unbound.Remove((section, key), out var text)) entry.Read(text);
            Save();
            return entry;
        }

        public void Reload()
        {
            var values = ReadFile(ConfigFilePath);
            foreach (var entry in _entries)
                if (values.TryGetValue((entry.Section, entry.Key), out var text)) entry.Read(text);
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in _entries.Select(e => e.Section).Concat(_unbound.Keys.Select(k => k.Item1)).Distinct().Order(StringComparer.Ordinal))
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (var entry in _entries.Where(e => e.Section == section))
                {
                    // Each entry gets only a description and a default line here; BepInEx also
                    // writes the setting's type and, for a range, its acceptable values.
                    lines.Add($"## {entry.Description.Description}");
                    lines.Add($"# Default value: {ConfigEntryBase.Write(entry.DefaultValue)}");
                    lines.Add($"{entry.Key} = {ConfigEntryBase.Write(entry.BoxedValue)}");
                    lines.Add("");
                }
                lines.AddRange(_unbound.Where(u => u.Key.Item1 == section).Select(u => $"{u.Key.Item2} = {u.Value}"));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private static Dictionary<(string, string), string> ReadFile(string path)
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(path)) return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is var split and > 0)
                    values[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
            return values;
        }
    }
}
