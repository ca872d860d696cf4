// Stand-in for BepInEx.Configuration, a small working replacement: the config file that a player
// reads and edits. Values already in the file are read when it is opened and used by Bind instead
// of the default; Save writes every bound entry ("## description" lines over "Key = Value") and
// keeps the entries read from the file that nothing bound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Section and key of each value read from the file that nothing has bound yet.
        private readonly List<KeyValuePair<string[], string>> unbound = new List<KeyValuePair<string[], string>>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    unbound.Add(new KeyValuePair<string[], string>(
                        new[] { section, line.Substring(0, eq).Trim() }, line.Substring(eq + 1).Trim()));
                }
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Bind here checks neither section nor key for characters, unlike BepInEx, whose
            // ConfigDefinition throws ArgumentException on characters such as '=', '[' and ']'.
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
                return (ConfigEntry<T>)existing;

            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            int read = unbound.FindIndex(u => u.Key[0] == section && u.Key[1] == key);
            if (read >= 0)
            {
                entry.SetText(unbound[read].Value);
                unbound.RemoveAt(read);
            }
            entries.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        /// <summary>
        /// Save writes only description lines and Key = Value, unlike BepInEx, which also writes a
        /// file header and each entry's setting type and default value.
        /// </summary>
        public void Save()
        {
            // Sections in the order they first appear, the bound entries before the unbound ones.
            var lines = entries.Select(e => new { e.Section, e.Key, e.Description.Description, Value = e.GetText() })
                .Concat(unbound.Select(u => new { Section = u.Key[0], Key = u.Key[1], Description = (string)null, u.Value }));

            StringBuilder sb = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var l in section)
                {
                    if (!string.IsNullOrEmpty(l.Description))
                        sb.Append("## ").Append(l.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append(l.Key).Append(" = ").Append(l.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        /// <summary>
        /// No check that minValue is at most maxValue, unlike BepInEx, which throws
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(min) < 0) return min;
            if (v.CompareTo(max) > 0) return max;
            return v;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        internal abstract string GetText();
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            Set(defaultValue);
        }

        // A set is clamped to the entry's acceptable range and saves the file when SaveOnConfigSet is on.
        public T Value
        {
            get { return value; }
            // A set raises no SettingChanged event in this stub, unlike BepInEx's ConfigEntry.
            set
            {
                Set(value);
                if (File.SaveOnConfigSet)
                    File.Save();
            }
        }

        private void Set(T v)
        {
            value = Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        }

        internal override string GetText()
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // A value from the file that does not parse leaves the default in place.
        internal override void SetText(string text)
        {
            try { Set((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { }
            catch (OverflowException) { }
        }
    }
}
