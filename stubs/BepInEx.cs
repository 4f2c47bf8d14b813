/*
 * Stand-in for the BepInEx mod loader's API, which no registry serves. It holds the members that
 * the plug-in calls: the plug-in base class with its metadata, logger and settings file, the log
 * source, which writes each line with its level and source to standard output, and a real
 * settings file at BepInEx/config/<GUID>.cfg under the current folder: [Section] headers and
 * "Key = Value" lines, with the description as a comment.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that does not parse throws here; BepInEx catches that case and
            // leaves Version null.
            this.Version = new Version(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>
    /// The loader adds the plug-in class to a GameObject; its metadata, logger and settings file
    /// are there before its Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without the BepInPlugin attribute fails here with a
            // NullReferenceException on metadata.Name, while BepInEx throws an
            // InvalidOperationException that names the missing attribute.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            // The path is relative to the current folder here; BepInEx puts the file under its own
            // config folder, Paths.ConfigPath.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            // Only standard output gets the line here; BepInEx hands it to its log listeners, such
            // as the console and the log file.
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no bounds check here; BepInEx throws ArgumentException unless minValue is lower
        /// than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public object DefaultValue { get; }

        public ConfigDescription Description { get; }

        internal abstract object BoxedValue { get; set; }

        internal static string Serialize(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a value of the entry's type from its text; enums by member name.
        /// </summary>
        internal static object Deserialize(string text, Type type)
        {
            return type.IsEnum
                ? Enum.Parse(type, text, true)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Values set are clamped into the entry's range.
        /// </summary>
        public T Value
        {
            get => _value;
            // Setting Value neither raises SettingChanged nor saves the file here; in BepInEx a
            // changed value does both, and it saves while SaveOnConfigSet is on, which is its
            // default.
            set => _value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>
        /// Values read from the file, by section and key, kept for keys that are not bound yet.
        /// </summary>
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath))
                return;

            string section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    _saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Returns the saved value when the file holds the key, else the default, and writes the
        /// file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // This lookup skips an earlier entry with the same section and key but another type,
            // so a second entry is made; BepInEx throws ArgumentException in that case.
            var entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null)
                return entry;

            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_saved.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.BoxedValue = ConfigEntryBase.Deserialize(text, typeof(T));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    Console.WriteLine($"[Warning:   BepInEx] {section}.{key}: \"{text}\" is not a {typeof(T).Name}; the default is used");
                }
            }

            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Rewrites the file with every entry's current value, section by section.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            var values = _saved.ToDictionary(p => p.Key, p => (Description: (ConfigDescription)null, Default: (object)null, Text: p.Value));
            foreach (var entry in _entries)
                values[(entry.Section, entry.Key)] = (entry.Description, entry.DefaultValue, ConfigEntryBase.Serialize(entry.BoxedValue));

            foreach (var section in values.GroupBy(v => v.Key.Item1))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (var value in section)
                {
                    if (value.Value.Description != null)
                    {
                        lines.Add("## " + value.Value.Description.Description);
                        lines.Add("# Default value: " + ConfigEntryBase.Serialize(value.Value.Default));
                        if (value.Value.Description.AcceptableValues != null)
                            lines.Add(value.Value.Description.AcceptableValues.ToDescriptionString());
                    }

                    lines.Add($"{value.Key.Item2} = {value.Value.Text}");
                    lines.Add("");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
