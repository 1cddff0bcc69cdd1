// Stand-in for BepInEx (the mod loader, a host program that isn't rebuilt here): a config file of
// [Section] headers and "Key = value" lines, read when a setting is bound and written again when
// one is set, with only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public T Value
        {
            get => _value;
            set
            {
                // Every set here writes the whole file at once, whereas BepInEx does so only while
                // its SaveOnConfigSet option is on.
                _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                _file.Save();
            }
        }

        internal override string Text => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>
        /// This stub ignores saveOnInit and never writes the file when it is constructed, while
        /// BepInEx saves the file right away when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var at = line.IndexOf('=');
                    _read[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> bound)) return bound;
            var value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
            {
                try
                {
                    value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    Console.WriteLine($"[Warning:BepInEx] {section}.{key} = {text} isn't a {typeof(T).Name}; the default is used.");
                }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = configDescription };
            _entries.Add(entry);
            entry.Value = value;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        /// <summary>
        /// This stub writes only the section header, a "##" description line and the "Key = value"
        /// line. BepInEx also writes each setting's type and default value.
        /// </summary>
        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var entry in group)
                    text.Append("## ").AppendLine(entry.Description.Description).Append(entry.Key).Append(" = ").AppendLine(entry.Text).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
