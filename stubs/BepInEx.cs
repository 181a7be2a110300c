// Stand-in for BepInEx 5 (BepInEx.dll), not BepInEx itself: the plug-in attribute and base class, a
// ConfigFile that reads and writes its .cfg file (sections, "Key = Value", descriptions, types, defaults
// and acceptable values as comments), keeps edited values and clamps them to the acceptable values, and
// log sources that print every level in BepInEx's console style.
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
        public string Name { get; } = Name;
        public Version Version { get; } = new Version(Version);
    }

    public static class Paths
    {
        /// <summary>Where the loader keeps plug-in settings; a plug-in's file is GUID.cfg there.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");

        /// <summary>The loader's choice of file for the next plug-in's settings, instead of ConfigPath/GUID.cfg.</summary>
        public static string PluginConfigFile { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(info.Name);
            // Paths.PluginConfigFile, when set, replaces the file here; real BepInEx always uses
            // ConfigPath/GUID.cfg and has no such property.
            Config = new ConfigFile(Paths.PluginConfigFile ?? Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        /// <summary>
        /// Every level goes straight to the console here; real BepInEx hands the entry to its log
        /// listeners, and by default the console leaves out Debug.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,12}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string section, string key), string> fromFile = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a section and key that is already bound adds a second entry here; real
            // BepInEx returns the entry it already has.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (fromFile.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            fromFile.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }

            foreach (var entry in entries)
                if (fromFile.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using var w = new StreamWriter(ConfigFilePath);
            // Only bound entries are written here, so keys read from the file but not bound are
            // dropped from it; real BepInEx writes such orphaned entries back.
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (var e in group)
                {
                    w.WriteLine($"## {e.Description.Description}");
                    w.WriteLine($"# Setting type: {e.SettingType.Name}");
                    w.WriteLine($"# Default value: {ConfigEntryBase.Serialize(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) w.WriteLine($"# {e.Description.AcceptableValues.ToDescriptionString()}");
                    w.WriteLine($"{e.Key} = {e.GetSerializedValue()}");
                    w.WriteLine();
                }
            }
        }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        public void SetSerializedValue(string value)
        {
            try
            {
                // Convert.ChangeType cannot make enums, so an enum setting throws
                // InvalidCastException here, which the catch lets through; real BepInEx converts
                // enums with its TOML type converter.
                BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Console.WriteLine($"[Warning:     BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: {value}");
            }
        }

        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T>(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(configFile, section, key, typeof(T), defaultValue, description)
    {
        private T value = defaultValue;

        public T Value
        {
            get => value;
            // Setting Value neither saves the file nor raises an event here; real BepInEx raises
            // SettingChanged and, with SaveOnConfigSet on as it is by default, saves the file.
            set => this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public abstract class AcceptableValueBase(Type valueType)
    {
        public Type ValueType { get; } = valueType;

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase(typeof(T)) where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            $"Acceptable value range: From {ConfigEntryBase.Serialize(MinValue)} to {ConfigEntryBase.Serialize(MaxValue)}";
    }

    public class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase(typeof(T)) where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; } = acceptableValues;

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString() =>
            "Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigEntryBase.Serialize(a)));
    }
}
