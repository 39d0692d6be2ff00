// Stand-in for BepInEx.Configuration (ConfigFile and its entries), written from src/'s calls:
// a plain "[Section]" / "Key = Value" file with the descriptions as "## " comment lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Only null is rejected here. BepInEx also throws when a section or key holds characters
        /// such as '=', '[', ']' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => Section.GetHashCode() * 31 + Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        // A value outside the list becomes the first value of the list.
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigEntryBase.Serialize(v, typeof(T))));
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        // An auto-property: src rewrites its backing field "<Description>k__BackingField".
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            // A value that cannot be read is reported on the console, and the entry keeps its
            // value. BepInEx logs the same case as a warning through its own logger.
            try { BoxedValue = Deserialize(value, SettingType); }
            catch (Exception e) { System.Console.WriteLine($"[Warning:    Config] {Definition}: \"{value}\" not read ({e.Message})"); }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.Changed(this);

        internal abstract void RaiseSettingChanged();

        // bool, numbers, strings, KeyCode and other enums, invariant culture.
        internal static string Serialize(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string))
                return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f && !type.IsEnum) return f.ToString(null, CultureInfo.InvariantCulture);
            // Types not handled above fall back to ToString here, and to Convert.ChangeType in
            // Deserialize. BepInEx refuses to bind types its TomlTypeConverter does not know and
            // throws ArgumentException.
            return value.ToString();
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char n = text[++i];
                        sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;

        T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>
        /// Handlers receive EventArgs.Empty and run without a guard, so an exception in one escapes
        /// the Value setter. BepInEx passes SettingChangedEventArgs, also raises
        /// ConfigFile.SettingChanged, and catches and logs each handler's exception.
        /// </summary>
        internal override void RaiseSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose setting is not bound (yet).
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// In this stub a null description becomes an empty one; in BepInEx the ConfigDescription
        /// constructor throws on null.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a key again with a different type throws InvalidOperationException here.
            // BepInEx casts the stored entry instead, so it throws InvalidCastException.
            if (entries.TryGetValue(definition, out ConfigEntryBase known))
                return known as ConfigEntry<T> ?? throw new InvalidOperationException($"{definition} is already bound as {known.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string text))
            {
                orphans.Remove(definition);
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            entry.RaiseSettingChanged();
        }

        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else orphans[def] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                  .Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var keys = entries.Keys.Concat(orphans.Keys)
                .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
            string section = null;
            foreach (ConfigDefinition def in keys)
            {
                if (def.Section != section)
                {
                    section = def.Section;
                    sb.Append('[').Append(section).Append("]\n\n");
                }
                if (entries.TryGetValue(def, out ConfigEntryBase entry))
                {
                    string text = entry.Description.Description;
                    if (!string.IsNullOrEmpty(text))
                        foreach (string line in text.Replace("\r", "").Split('\n'))
                            sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (entry.SettingType.IsEnum)
                        sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    sb.Append(def.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                else sb.Append(def.Key).Append(" = ").Append(orphans[def]).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
