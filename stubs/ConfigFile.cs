// Stand-in for the mod loader's settings file: binds each setting to its [Section] and key in a
// plain text file, keeps values within their bounds and writes the file back on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Takes the file's value for the section and key, else the default, and writes the file back.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue((section, key), out string text) && TryParse(text, out T value))
            {
                entry.SetSilently(value);
            }
            // BepInEx hands back the entry already bound to the same section and key. This stub
            // adds a new entry on every call, so a key bound twice is written twice.
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            object parsed;
            if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) parsed = f;
            else if (typeof(T) == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) parsed = i;
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b)) parsed = b;
            else if (typeof(T) == typeof(string)) parsed = text;
            else if (typeof(T).IsEnum && Enum.IsDefined(typeof(T), text)) parsed = Enum.Parse(typeof(T), text);
            else return false;
            value = (T)parsed;
            return true;
        }

        /// <summary>
        /// BepInEx also writes each setting's type, default and acceptable values, and keeps keys
        /// read from the file that nothing bound. This stub writes only the description and value
        /// of bound entries, so unbound keys are dropped on the first save.
        /// </summary>
        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Section != section) continue;
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.ValueText()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The value itself when acceptable, else the nearest acceptable one or the default.</summary>
        internal abstract object Keep(object value, object defaultValue);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// BepInEx refuses a minimum that is not below the maximum; no such check is made here.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Keep(object value, object defaultValue)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }

        /// <summary>
        /// BepInEx replaces a value missing from the list with the list's first value; this stub
        /// gives the default instead.
        /// </summary>
        internal override object Keep(object value, object defaultValue) =>
            Array.IndexOf(_values, (T)value) >= 0 ? value : defaultValue;
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal abstract string ValueText();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            _file = file;
            _default = defaultValue;
            _value = defaultValue;
        }

        /// <summary>Kept within bounds; a change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T kept = Keep(value);
                if (Equals(kept, _value)) return;
                _value = kept;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void SetSilently(T value) => _value = Keep(value);

        private T Keep(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Keep(value, _default);

        internal override string ValueText() => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }
}
