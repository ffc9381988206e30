// Stand-in for the plug-in loader: ConfigFile reading and writing a `.cfg` file ([Section], Key = value), plain; only what the plug-ins call.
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
        // Values read from the file, kept (and written back) even when nothing binds them.
        private readonly Dictionary<ConfigDefinition, string> _fileValues = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Save after every Bind and every Value change.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The entry for section/key, created with the file's value or the default when new.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing = _entries.FirstOrDefault(entry => entry.Definition.Equals(definition));
            if (existing != null)
            {
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}.");
            }
            var created = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (_fileValues.TryGetValue(definition, out string text))
            {
                created.SetFromText(text);
            }
            _entries.Add(created);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return created;
        }

        /// <summary>Writes every bound entry (and unbound values read from the file), sections in name order.</summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            var written = new HashSet<ConfigDefinition>();
            foreach (ConfigEntryBase entry in _entries)
            {
                var lines = new StringBuilder();
                if (!string.IsNullOrEmpty(entry.Description))
                {
                    lines.AppendLine("## " + entry.Description.Replace("\n", "\n## "));
                }
                lines.AppendLine("# Setting type: " + entry.SettingType.Name);
                lines.AppendLine("# Default value: " + ConfigEntryBase.ToText(entry.DefaultValueObject));
                lines.AppendLine(entry.Definition.Key + " = " + ConfigEntryBase.ToText(entry.BoxedValue));
                Section(sections, entry.Definition.Section).Add(lines.ToString());
                written.Add(entry.Definition);
            }
            foreach (KeyValuePair<ConfigDefinition, string> pair in _fileValues)
            {
                if (!written.Contains(pair.Key))
                {
                    Section(sections, pair.Key.Section).Add(pair.Key.Key + " = " + pair.Value + Environment.NewLine);
                }
            }
            var file = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                file.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (string lines in section.Value)
                {
                    file.Append(lines).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, file.ToString(), new UTF8Encoding(false));
        }

        private static List<string> Section(SortedDictionary<string, List<string>> sections, string name)
        {
            if (!sections.TryGetValue(name, out List<string> list))
            {
                list = new List<string>();
                sections[name] = list;
            }
            return list;
        }

        private void Read()
        {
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
                if (equals > 0)
                {
                    _fileValues[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        internal void EntryChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    /// <summary>Section and key of one setting; equal by value.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        /// <summary>
        /// Here the description is the plain string passed to Bind, whereas BepInEx keeps a
        /// ConfigDescription object on the entry.
        /// </summary>
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        internal abstract object DefaultValueObject { get; }

        internal static string ToText(object value) => value switch
        {
            null => string.Empty,
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);
        public override object BoxedValue => _value;
        internal override object DefaultValueObject => DefaultValue;

        /// <summary>Setting a different value saves the file when SaveOnConfigSet.</summary>
        public T Value
        {
            get => _value;
            // Unlike BepInEx, this setter applies no acceptable-value clamp and raises no
            // SettingChanged event; it only stores a different value and lets the file save.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                ConfigFile.EntryChanged();
            }
        }

        /// <summary>Parses the file's text (invariant culture); keeps the default when it does not parse.</summary>
        internal void SetFromText(string text)
        {
            try
            {
                Type type = typeof(T);
                object parsed = type == typeof(string) ? text
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : type == typeof(bool) ? bool.Parse(text)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                _value = (T)parsed;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
                _value = DefaultValue;
            }
        }
    }
}
