// BepInEx.cs - stand-in for the BepInEx plug-in loader, which no registry serves.
//
// The plug-in base class with its logger and its config file, read from
// BepInEx/config/<GUID>.cfg under the current directory. At start-up BepInEx adds each
// plug-in to a GameObject; here the example, or a test, does that. Nothing is written
// to the config file.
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
        /// <summary>
        /// Version is taken but not kept, unlike BepInEx, whose attribute exposes it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName) { m_source = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            System.Console.WriteLine("[" + level.PadRight(7) + ":" + m_source + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();
        private Dictionary<string, string> m_values;

        public ConfigFile(string path)
        {
            m_path = path;
            m_values = Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, configDescription != null ? configDescription.AcceptableValues : null);
            string text;
            m_values.TryGetValue(section + "." + key, out text);
            entry.Load(text);
            // Binding the same section and key again makes a fresh entry that replaces the earlier
            // one here, unlike BepInEx, which returns the entry already bound.
            m_entries[section + "." + key] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Reads the file again; each entry whose value changed fires its SettingChanged.
        public void Reload()
        {
            m_values = Read();
            foreach (KeyValuePair<string, ConfigEntryBase> pair in m_entries)
            {
                string text;
                m_values.TryGetValue(pair.Key, out text);
                pair.Value.Load(text);
            }
        }

        // "Key = value" lines under "[Section]" lines, keyed "Section.Key"; '#' starts a comment line.
        private Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(m_path)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped here; BepInEx keeps it as the Description property and
        /// writes it into the config file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min, m_max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(m_min) < 0) return m_min;
            if (v.CompareTo(m_max) > 0) return m_max;
            return v;
        }
    }

    public abstract class ConfigEntryBase
    {
        // Sets the value from the file's text, or back to the default when the file has none.
        internal abstract void Load(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T m_default;
        private readonly AcceptableValueBase m_range;
        private T m_value;

        internal ConfigEntry(T defaultValue, AcceptableValueBase range)
        {
            m_default = defaultValue;
            m_range = range;
            m_value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set
            {
                T v = m_range != null ? (T)m_range.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(v, m_value)) return;
                m_value = v;
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }

        internal override void Load(string text)
        {
            if (text == null) Value = m_default;
            else if (typeof(T).IsEnum) Value = (T)Enum.Parse(typeof(T), text, true);
            else Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
