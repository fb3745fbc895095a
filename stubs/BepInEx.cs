// Stand-in for the BepInEx mod loader, which cannot run here: only the members that the plug-in
// calls. The config file is real: plain "[section]" and "key = value" lines with "#" comments,
// read when the plug-in is created and written again after each Bind.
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
        /// <summary>
        /// The version argument is dropped here; BepInEx keeps it on the attribute as the plug-in's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the host before it creates a plug-in.</summary>
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value is the file's when it has one (clamped to the range), else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = _stored.TryGetValue(section + "\n" + key, out string text) ? (T)Parse(text, typeof(T)) : defaultValue;
            if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription) { Value = value };
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Only a single key name is read here; BepInEx's shortcut text can also list modifier
            // keys.
            if (type == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Write(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (ConfigEntryBase e in section)
                {
                    lines.Add("");
                    lines.Add("# " + e.Description.Description);
                    lines.Add("# Default value: " + Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) lines.Add("# " + e.Description.AcceptableValues);
                    lines.Add($"{e.Key} = {Write(e.BoxedValue)}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description) { }

        /// <summary>
        /// Setting Value here only stores it: no clamping, no SettingChanged event and no save, all
        /// of which BepInEx's setter does.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        /// <summary>
        /// Nothing checks here that min is below max; BepInEx throws an ArgumentException for such
        /// a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;

        public override string ToString() => $"Acceptable value range: From {ConfigFile.Write(_min)} to {ConfigFile.Write(_max)}";
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        public KeyCode MainKey { get; }
        /// <summary>
        /// Only the main key is tested; BepInEx's IsDown also requires the shortcut's modifier keys
        /// to be held.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}
