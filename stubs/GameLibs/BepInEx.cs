// Stand-in for the BepInEx 5 plug-in loader: only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped in this stub; BepInEx's attribute also keeps it, parsed, as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The loader's folders; the host sets the config folder before it creates a plug-in.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints one line an entry to standard output.</summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A cfg file of [Section] and Key = value lines; every bound entry is written back on each change.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly string _path;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var bound in _entries)
                if (bound.Section == section && bound.Key == key) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            string text;
            if (_read.TryGetValue(section + "." + key, out text)) entry.SetSerialized(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (string section in new SortedSet<string>(_entries.ConvertAll(e => e.Section)))
            {
                lines.Add("[" + section + "]");
                foreach (var e in _entries)
                {
                    if (e.Section != section) continue;
                    // Only a description line is written for each entry; BepInEx's Save also
                    // writes a file header and setting-type and default-value comment lines.
                    lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + e.GetSerialized());
                }
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }

        internal abstract string GetSerialized();
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            // Every set saves and nothing else happens; in BepInEx the entry also raises
            // SettingChanged and saves only while the file's SaveOnConfigSet is on.
            set
            {
                _value = value;
                ConfigFile.Save();
            }
        }

        internal override string GetSerialized()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }

        internal override void SetSerialized(string text)
        {
            try
            {
                _value = typeof(T) == typeof(KeyboardShortcut)
                    ? (T)(object)new KeyboardShortcut(Enum.Parse<KeyCode>(text, true))
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                // An unreadable value keeps the default, as the loader does.
            }
        }
    }

    /// <summary>A key binding, stored in the cfg file by its key name.</summary>
    public struct KeyboardShortcut
    {
        /// <summary>
        /// Holds a single key; BepInEx's KeyboardShortcut also takes modifier keys, and its IsDown
        /// requires them to be held.
        /// </summary>
        private readonly KeyCode _mainKey;

        public KeyboardShortcut(KeyCode mainKey)
        {
            _mainKey = mainKey;
        }

        public bool IsDown()
        {
            return Input.GetKeyDown(_mainKey);
        }

        public override string ToString()
        {
            return _mainKey.ToString();
        }
    }
}
