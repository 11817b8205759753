/*
 * Stand-in for the BepInEx mod loader's plug-in API, which can't be had outside the game: a small
 * working replacement. A plug-in is a MonoBehaviour whose Logger writes to the console and whose
 * Config is the file BepInEx/config/<GUID>.cfg under the working folder. ConfigFile reads that file
 * when it is made and writes all of it, as [Section] headers and "Key = Value" lines, whenever an
 * entry is bound or a value changes; values read but not bound yet are written back unchanged.
 */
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
    public sealed class BepInPlugin : Attribute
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
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description) => Description = description;

        public string Description { get; }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file;
            Section = section;
            Key = key;
            _value = value;
        }

        internal string Section { get; }
        internal string Key { get; }

        /// <summary>Setting it writes the whole file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Store(Section, Key, Text);
            }
        }

        internal string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        /// <summary>Characters that would break a [Section] header or a "Key = Value" line.</summary>
        private static readonly char[] Forbidden = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        private readonly SortedDictionary<string, SortedDictionary<string, string>> _text
            = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry bound before under this section and key, else a new one holding the
        /// value stored in the file, or the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (section.IndexOfAny(Forbidden) >= 0 || key.IndexOfAny(Forbidden) >= 0)
                throw new ArgumentException($"'{section}' / '{key}' can't be written to a config file.");
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;

            T value = defaultValue;
            if (_text.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var stored))
            {
                // A stored text that isn't a T leaves the default.
                try { value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, value);
            _entries[(section, key)] = entry;
            Store(section, key, entry.Text);
            return entry;
        }

        internal void Store(string section, string key, string text)
        {
            Section(section)[key] = text;
            Save();
        }

        private SortedDictionary<string, string> Section(string section)
        {
            if (!_text.TryGetValue(section, out var keys))
                _text[section] = keys = new SortedDictionary<string, string>(StringComparer.Ordinal);
            return keys;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    Section(section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, _text.SelectMany(section =>
                new[] { "[" + section.Key + "]" }
                    .Concat(section.Value.Select(pair => pair.Key + " = " + pair.Value))
                    .Append("")));
        }
    }
}
