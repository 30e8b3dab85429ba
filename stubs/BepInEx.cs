// Stand-in for the BepInEx loader: the plug-in attribute and base class (its Logger and Config),
// the console log source, and the settings file: BepInEx/config/<plug-in GUID>.cfg under the working
// folder, read when the plug-in is made and written back with every bound entry whenever an entry is
// bound or set.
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // saveOnInit is ignored here, so nothing is written until the first Bind; BepInEx
            // writes a missing file at once when the flag is true.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
        }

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

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            // Writes straight to standard output; in BepInEx a log source raises an event that its
            // registered listeners pick up.
            Console.Out.WriteLine("[{0,-7}:{1,10}] {2}", level, SourceName, data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fromFile = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _fromFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key]
        {
            // An entry never bound throws InvalidOperationException here, where BepInEx throws
            // KeyNotFoundException.
            get { return _entries.First(e => e.Section == section && e.Key == key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase known = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null) return (ConfigEntry<T>)known;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            if (_fromFile.TryGetValue(section + "\n" + key, out text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (StreamWriter w = new StreamWriter(_path))
            {
                foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
                {
                    w.WriteLine("[{0}]", section.Key);
                    foreach (ConfigEntryBase e in section)
                    {
                        w.WriteLine();
                        foreach (string line in e.Description.Description.Split('\n')) w.WriteLine("## " + line);
                        w.WriteLine("{0} = {1}", e.Key, e.GetSerializedValue());
                    }
                    w.WriteLine();
                }
            }
        }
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
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    // A value not in the list falls back to the list's first one.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value)
        {
            return AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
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
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            object v = BoxedValue;
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // A value that can't be read leaves the entry as it is.
        public void SetSerializedValue(string value)
        {
            // Only FormatException is caught: a number too large for its type throws
            // OverflowException, and a type Convert cannot reach throws InvalidCastException.
            // BepInEx catches any conversion failure and logs a warning instead.
            try
            {
                Type t = DefaultValue.GetType();
                BoxedValue = t == typeof(KeyboardShortcut)
                    ? KeyboardShortcut.Deserialize(value)
                    : Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        // Pressed this frame, with every modifier held.
        public bool IsDown()
        {
            return Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        // "F10" or "F9 + LeftControl"; a key it doesn't know gives no shortcut.
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = str.Split('+').Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim())).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException) { return new KeyboardShortcut(KeyCode.None); }
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }
    }
}
