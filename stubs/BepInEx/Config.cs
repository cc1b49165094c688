// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry, ConfigDefinition,
// ConfigDescription, acceptable value ranges, TomlTypeConverter): the mod loader can't be had
// here. A small working replacement: it reads and writes the plain .cfg text ("[Section]",
// "## description" and "# ..." comment lines, "Key = Value"), keeps lines that no entry is bound
// to as orphans and writes them back, and converts values in the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// BepInEx's ConfigDefinition throws ArgumentException for a section or key that contains
        /// characters such as '=', '[', ']' or a newline, or that has leading or trailing
        /// whitespace. This stub accepts any string, so a key "a=b" is saved as "a=b = v" and then
        /// read back as key "a" with value "b = v".
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // BepInEx throws ArgumentNullException for a null description, but this stub stores it
            // as an empty string.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T typed = (T)value;
            if (MinValue.CompareTo(typed) > 0) return MinValue;
            if (MaxValue.CompareTo(typed) < 0) return MaxValue;
            return typed;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // A value that doesn't convert to the setting's type is ignored, and the setting keeps its
        // value, as BepInEx does with a hand-edited file.
        public void SetSerializedValue(string value)
        {
            // BepInEx also logs a warning that gives the reason and the rejected value. This stub
            // drops the exception without a word.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { }
        }

        internal void WriteDescription(TextWriter writer)
        {
            if (Description.Description.Length > 0)
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For an enum marked [Flags], BepInEx also writes a line saying that several values
            // can be set at once, separated by commas. This stub writes only the names.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = Clamp(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin ownerMetadata;
        private bool reloading;

        // Lines of the file that no bound entry claims; they are written back on every save.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(new ConfigDefinition(section, key), out var found) ? (ConfigEntry<T>)found : null;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // An entry bound again is returned as it is. A value the file already holds for it is
        // taken from the orphans; a new entry is written to the file with its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx's Bind throws ArgumentException straight away for a type its converter does
            // not support. This stub binds the entry anyway, and the failure appears later as
            // InvalidOperationException from ConvertToString during the Save below.
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (OrphanedEntries.Remove(definition, out string text))
            {
                reloading = true;
                try { entry.SetSerializedValue(text); }
                finally { reloading = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !reloading) Save();
        }

        // Reads the file again: bound entries take its values (their SettingChanged fires when a
        // value differs), every other line is kept as an orphan.
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            reloading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    var definition = new ConfigDefinition(section, split[0].Trim());
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(split[1].Trim());
                    else OrphanedEntries[definition] = split[1].Trim();
                }
            }
            finally { reloading = false; }
        }

        // Sections in name order; within a section the entries in the order they were bound, then
        // the orphans.
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var text = new StringWriter(CultureInfo.InvariantCulture);
            if (ownerMetadata != null)
            {
                text.WriteLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                text.WriteLine($"## Plugin GUID: {ownerMetadata.GUID}");
                text.WriteLine();
            }
            var lines = entries.Select(e => (Definition: e.Key, Entry: e.Value, Text: (string)null))
                .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.WriteLine($"[{section.Key}]");
                foreach (var line in section)
                {
                    text.WriteLine();
                    line.Entry?.WriteDescription(text);
                    text.WriteLine($"{line.Definition.Key} = {line.Entry?.GetSerializedValue() ?? line.Text}");
                }
                text.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }

    // Converts setting values to and from their text in the file.
    public static partial class TomlTypeConverter
    {
        public static object ConvertToValue(string value, Type valueType)
        {
            // BepInEx returns a string that looks like an unescaped Windows path (drive letter and
            // single backslashes) unchanged. This stub unescapes every string, so "\n" inside such
            // a path becomes a newline.
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (typeof(IConvertible).IsAssignableFrom(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum || valueType == typeof(KeyboardShortcut)) return value.ToString();
            if (value is IConvertible convertible) return convertible.ToString(CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert to type {valueType}");
        }

        /// <summary>
        /// BepInEx's converter also escapes further control characters, such as \0 and \a, and the
        /// single quote. This stub escapes only these five.
        /// </summary>
        private static readonly (char Plain, char Escaped)[] Escapes = { ('\\', '\\'), ('\n', 'n'), ('\r', 'r'), ('\t', 't'), ('"', '"') };

        private static string Escape(string text)
        {
            var result = new StringBuilder();
            foreach (char c in text ?? "")
            {
                int i = Array.FindIndex(Escapes, e => e.Plain == c);
                if (i >= 0) result.Append('\\').Append(Escapes[i].Escaped);
                else result.Append(c);
            }
            return result.ToString();
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                int e = text[i] == '\\' && i + 1 < text.Length ? Array.FindIndex(Escapes, x => x.Escaped == text[i + 1]) : -1;
                if (e >= 0) { result.Append(Escapes[e].Plain); i++; }
                else result.Append(text[i]);
            }
            return result.ToString();
        }
    }
}
