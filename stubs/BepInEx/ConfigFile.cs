// Stand-in for the BepInEx loader: .cfg configuration files and their entries.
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
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file for keys nobody has bound; kept so that saving does not drop them.
        private readonly Dictionary<(string Section, string Key), string> _unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Any setting type is accepted here; BepInEx throws when it has no TOML converter for the
        /// type.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = Find(section, key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            _entries.Add(entry);
            if (_unbound.Remove((section, key), out var text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        public void Reload()
        {
            _unbound.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (line.Length > 0 && line[0] != '#' && line.IndexOf('=') is var eq and > 0)
                {
                    string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
                    var entry = Find(section, key);
                    if (entry != null) entry.SetSerializedValue(value);
                    else _unbound[(section, key)] = value;
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            // No header naming the owning plug-in is written here; BepInEx adds one when the file
            // belongs to a plug-in.
            var sections = _entries.Select(e => e.Definition.Section).Concat(_unbound.Keys.Select(k => k.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description)) text.AppendLine("## " + entry.Description);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.Format(entry.DefaultValue));
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
                foreach (var pair in _unbound.Where(p => p.Key.Section == section))
                    text.AppendLine(pair.Key.Key + " = " + pair.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private ConfigEntryBase Find(string section, string key) =>
            _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Format(BoxedValue);

        // A value that does not parse as the setting's type is ignored, as BepInEx does.
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = SettingType.IsEnum
                    ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Bootstrap.Chainloader.Log.LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored: {value}");
                return;
            }
            BoxedValue = parsed;
        }

        /// <summary>
        /// Strings are written and read back as they are; BepInEx escapes backslashes and line
        /// breaks in string values.
        /// </summary>
        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, string description)
            : base(configFile, definition, defaultValue, description) => _value = defaultValue;

        // Setting a new value saves the file, as BepInEx does by default.
        public T Value
        {
            get => _value;
            // No SettingChanged event is raised and no acceptable-value range clamps the value,
            // unlike BepInEx.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
