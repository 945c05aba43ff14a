// Stand-in for BepInEx.Configuration: a .cfg file of [Section] and Key = Value lines, with bound entries.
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
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// The stub does not check the list. BepInEx throws when the list is null or empty, but
        /// here such a list is kept as given.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        // A value outside the list becomes the list's first entry.
        public override object Clamp(object value)
        {
            return value is T typed && AcceptableValues.Any(v => v.Equals(typed)) ? typed : AcceptableValues[0];
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues);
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

        public abstract object BoxedValue { get; set; }

        internal string Serialized => ConfigFile.Write(BoxedValue);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Only the clamp is applied here. Setting Value raises no SettingChanged event and
            // does not save the file. In BepInEx it raises SettingChanged and also writes the file
            // when SaveOnConfigSet is on, which is the default.
            set => this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file that nothing bound; they are written back on Save.
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (orphans.TryGetValue((section, key), out string text))
            {
                orphans.Remove((section, key));
                if (TryRead(text, typeof(T), out object value))
                {
                    entry.Value = (T)value;
                }
            }
            // Binding a new entry writes nothing to disk here. BepInEx saves the file after
            // binding a new entry when SaveOnConfigSet is on.
            entries[(section, key)] = entry;
            return entry;
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                if (entries.TryGetValue((section, key), out ConfigEntryBase entry) && TryRead(value, entry.BoxedValue.GetType(), out object typed))
                {
                    entry.BoxedValue = typed;
                }
                else
                {
                    orphans[(section, key)] = value;
                }
            }
        }

        public void Save()
        {
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            var text = new StringBuilder();
            var sections = entries.Keys.Select(k => k.Item1).Concat(orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                foreach (ConfigEntryBase entry in entries.Values.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                    {
                        text.Append("## ").Append(entry.Description.Description).AppendLine();
                    }
                    text.Append("# Default value: ").Append(Write(entry.DefaultValue)).AppendLine();
                    if (entry.Description?.AcceptableValues != null)
                    {
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                    }
                    text.Append(entry.Key).Append(" = ").Append(entry.Serialized).AppendLine().AppendLine();
                }
                foreach (KeyValuePair<(string, string), string> orphan in orphans.Where(o => o.Key.Item1 == section).OrderBy(o => o.Key.Item2, StringComparer.Ordinal))
                {
                    text.Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).AppendLine().AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value)
        {
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Only string, bool and float are read, so a stored int, enum or other type fails here. In
        /// Reload such a line is kept as an orphan rather than applied to the bound entry, and in
        /// Bind the entry keeps its default. BepInEx's TomlTypeConverter reads those types as well.
        /// </summary>
        private static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string))
            {
                value = text;
            }
            else if (type == typeof(bool) && bool.TryParse(text, out bool flag))
            {
                value = flag;
            }
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                value = number;
            }
            return value != null;
        }
    }
}
