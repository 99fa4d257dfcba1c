// A stand-in for the mod loader's config files: settings bound to a plain text file of their own, values a
// user wrote there read back, ranges clamped, changes raised and saved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            // The tags are dropped here, where BepInEx keeps them in a Tags property.
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => "# Acceptable value range: From " + Text(MinValue) + " to " + Text(MaxValue);

        private static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Write(BoxedValue);

        /// <summary>
        /// A value that doesn't parse throws from here, where BepInEx's entry catches the failure,
        /// logs a warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = Read(value.Trim(), SettingType);

        internal string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Read(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;


        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description)
        {
            _value = Clamped(defaultValue);
        }

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => _value;
            set
            {
                T v = Clamped(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamped(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        // what the file held when it was read, by section and key
        private readonly Dictionary<(string, string), string> _written = new();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        /// <summary>Every setting bound so far.</summary>
        public IEnumerable<ConfigEntryBase> Entries => _entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A key already bound with another type doesn't match, so a second entry with the same
            // section and key is added, where BepInEx's cast throws instead.
            if (_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            if (_written.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)ConfigEntryBase.Read(text, typeof(T)); }
                catch (Exception) { Console.WriteLine("[Warning: BepInEx] " + key + " = " + text + " isn't a " + typeof(T).Name + ": the default stays"); }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads what the user wrote in the file; a line "Key = Value" under "[Section]".</summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is int at && at > 0)
                    _written[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
            }
        }

        /// <summary>
        /// Only bound entries are written, so a key that was read from the file but never bound is
        /// lost on save, where BepInEx writes such orphaned values back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + _owner?.Name + " v" + _owner?.Version);
            text.AppendLine("## Plugin GUID: " + _owner?.GUID);
            foreach (var section in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    text.AppendLine();
                    foreach (string line in e.Description.Description.Split('\n')) text.AppendLine("## " + line);
                    text.AppendLine("# Setting type: " + e.SettingType.Name);
                    text.AppendLine("# Default value: " + e.Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    else if (e.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    text.AppendLine(e.Definition.Key + " = " + e.GetSerializedValue());
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
