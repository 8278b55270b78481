// Stand-in for BepInEx (BepInEx.Configuration): a plug-in's settings file, read at start and written on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair of bounds, unlike BepInEx, which throws an ArgumentException
        /// when the minimum is not below the maximum.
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
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    /// <summary>One setting of a config file, whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            File = file;
            SettingType = settingType;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Takes a value from its text without saving the file.</summary>
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        /// <summary>Clamped to the acceptable values; a change saves the file.</summary>
        public T Value
        {
            get => value;
            // In this stub a change always saves the file and raises no SettingChanged event.
            // BepInEx raises that event on the entry and the file, and saves only while the file's
            // SaveOnConfigSet is true.
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, this.value)) return;
                this.value = clamped;
                File.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void Load(string text) => value = Clamp((T)ConfigFile.Parse(text, typeof(T)));

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by (section, key), including those not bound (yet).</summary>
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Read();
        }

        public string ConfigFilePath { get; }

        internal IEnumerable<ConfigEntryBase> Entries => entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            // This stub drops a stored text that fails to parse without a word, while BepInEx logs
            // a warning before ignoring it.
            if (stored.TryGetValue((section, key), out string text))
            {
                // A value that does not parse leaves the default in place.
                try { entry.Load(text); }
                catch (Exception) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file: `[Section]` lines, `key = value` lines, `#` comments.</summary>
        private void Read()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Writes every bound entry, with its description, and keeps values of entries not bound.</summary>
        public void Save()
        {
            foreach (ConfigEntryBase e in entries) stored[(e.Section, e.Key)] = Format(e.BoxedValue);
            var sb = new StringBuilder();
            foreach (string section in stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var pair in stored.Where(p => p.Key.Item1 == section))
                {
                    ConfigEntryBase e = entries.FirstOrDefault(x => x.Section == section && x.Key == pair.Key.Item2);
                    sb.Append('\n');
                    if (e != null)
                    {
                        if (!string.IsNullOrEmpty(e.Description.Description))
                            foreach (string line in e.Description.Description.Split('\n')) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            bool created = !File.Exists(ConfigFilePath);
            File.WriteAllText(ConfigFilePath, sb.ToString());
            if (created) new Logging.ManualLogSource("BepInEx").LogInfo("Config file created with defaults: " + ConfigFilePath);
        }

        internal static string Format(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case IFormattable f when !(value is Enum): return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? string.Empty;
            }
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
