// Stand-in for the plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
// base class, its config file under BepInEx/config in the game folder (the working directory),
// and log sources that print one console line each. Finding and starting the plug-in is the
// host example's part. Written from what src/, the host example and the tests call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The path starts from the working directory, where BepInEx uses the game's root
            // folder. saveOnInit is true, where BaseUnityPlugin passes false, and since nothing is
            // bound yet, that first Save rewrites the file with no entries.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check is made that minValue is below maxValue here, whereas BepInEx throws
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string Describe() => "# Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal object DefaultValue;

        internal static string Write(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);

        internal void Read(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim(), true)
                    : TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text.Trim());
            }
            catch (Exception) { /* an unreadable value keeps the default */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public override Type SettingType => typeof(T);

        public T Value
        {
            get => value;
            // Setting the value here only clamps it, whereas BepInEx also raises SettingChanged
            // and by default saves the file.
            set => this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        /// <summary>Reads the `Key = Value` lines of the file's sections, when the file exists.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A new entry takes the value already in the file, else the default, and the file is saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (stored.TryGetValue(section + "." + key, out var text)) entry.Read(text);
            // Binding the same section and key again adds a second entry, which Save writes twice,
            // whereas BepInEx returns the entry already bound.
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, so keys read from the file but never bound are lost,
            // whereas BepInEx keeps them as orphaned entries.
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,15}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}
