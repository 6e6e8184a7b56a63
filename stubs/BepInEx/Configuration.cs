// Stand-in for BepInEx's config file: each bound entry is written under its [section] as
// "key = value" with its description as a comment; a value saved in the file wins over the
// default at the next start, and setting an entry's Value saves the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            // A missing file is created; an existing one is only rewritten once entries are bound.
            if (!File.Exists(configPath)) Save();
            else
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding a key that is already bound adds a second entry here, so Save writes it twice;
        /// BepInEx returns the existing entry instead.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_saved.TryGetValue((section, key), out var text)) entry.TryLoad(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so a saved key that nothing binds is lost at the first
        /// Save; BepInEx keeps such orphaned entries in the file.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{section.Key}]");
                foreach (var e in section)
                {
                    w.WriteLine();
                    w.WriteLine($"## {e.Description}");
                    w.WriteLine($"{e.Key} = {e.Serialized}");
                }
                w.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            _file = file;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string Serialized =>
            _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);

        /// <summary>A value that does not parse leaves the default in place.</summary>
        internal void TryLoad(string text)
        {
            try
            {
                _value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            catch (ArgumentException) { }
            catch (OverflowException) { }
        }
    }
}
