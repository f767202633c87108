// Stand-in for the mod loader's configuration: settings bound into a real file,
// BepInEx/config/<GUID>.cfg, read at Bind and written whenever a value is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        // Values read from the file and not yet bound are kept, so saving never drops them.
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A setting bound again is the same entry.
            ConfigEntryBase bound = _entries.Find(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue(section + "/" + key, out string text))
            {
                _read.Remove(section + "/" + key);
                // A value that cannot be read falls back to the default.
                if (ConfigEntryBase.TryParse(text, typeof(T), out object parsed)) entry.Load((T)parsed);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string id in _read.Keys)
            {
                string section = id.Substring(0, id.IndexOf('/'));
                if (!sections.Contains(section)) sections.Add(section);
            }
            StringBuilder sb = new StringBuilder();
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Section != section) continue;
                    // Each entry is written as its description line and key = value only, whereas
                    // BepInEx also writes a header line and Setting type and Default value comment
                    // lines for every setting.
                    sb.Append("\n## ").Append(e.Description).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialize()).Append('\n');
                }
                foreach (KeyValuePair<string, string> kv in _read)
                {
                    if (kv.Key.StartsWith(section + "/")) sb.Append('\n').Append(kv.Key.Substring(section.Length + 1)).Append(" = ").Append(kv.Value).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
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

        internal abstract string Serialize();

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type.IsEnum && Enum.IsDefined(type, text)) value = Enum.Parse(type, text);
            return value != null;
        }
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

        // Setting a value writes the file, as the loader saves on every change.
        public T Value
        {
            get { return _value; }
            // This stub writes the file on every set, even when the value is unchanged, and raises
            // no SettingChanged event; BepInEx's entry returns early on an equal value and raises
            // SettingChanged, saving only while SaveOnConfigSet is on.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal void Load(T value)
        {
            _value = value;
        }

        internal override string Serialize()
        {
            if (_value is bool b) return b ? "true" : "false";
            return _value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(_value, CultureInfo.InvariantCulture);
        }
    }
}
