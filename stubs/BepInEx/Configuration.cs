// Stand-in for BepInEx.Configuration: ConfigFile, ConfigDefinition, ConfigDescription, ConfigEntryBase,
// ConfigEntry<T>, SettingChangedEventArgs and the acceptable-value limits. A ConfigFile keeps its
// entries in memory and in a plain "[Section]" / "Key = value" text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // This stub rejects fewer characters than BepInEx. BepInEx refuses the same set in
            // both a section and a key: '=', line feed, tab, backslash, double and single quotes,
            // and square brackets. Here a section may still hold a tab, a backslash or quotes, and
            // a key may also hold square brackets.
            Check(section, nameof(section), "=\n\r[]");
            Check(key, nameof(key), "=\n\r");
            Section = section;
            Key = key;
        }

        // The file format needs these: no line breaks, no '=' in a key, no brackets in a section,
        // no spaces at either end (the file reader trims them).
        private static void Check(string text, string name, string bad)
        {
            if (text == null) throw new ArgumentNullException(name);
            if (text.Trim() != text) throw new ArgumentException("Cannot use whitespace at the start or end: " + text, name);
            if (text.IndexOfAny(bad.ToCharArray()) >= 0) throw new ArgumentException("Cannot use any of the characters " + bad.Replace("\n", "\\n").Replace("\r", "\\r") + ": " + text, name);
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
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

    public abstract partial class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        /// <summary>The value moved into the acceptable values.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line the config file shows for these values.</summary>
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        /// <summary>A value not on the list becomes the first listed value.</summary>
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlTypeConverter.ConvertToString(v, typeof(T))));
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>The value as the config file writes it.</summary>
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Reads the value as the config file writes it; text that does not parse is logged and the value stays.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception ex)
            {
                Chainloader.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + value);
                return;
            }
            BoxedValue = parsed;
        }

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n')) text.Append("## ").Append(line).Append('\n');
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>Raised after Value changes, before the file's SettingChanged.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description, string stored)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
            if (stored == null) return;
            try { value = Clamp((T)TomlTypeConverter.ConvertToValue(stored, typeof(T))); }
            catch (Exception ex) { Chainloader.Log.LogWarning("Config value of setting \"" + definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + stored); }
        }

        /// <summary>
        /// Setting it clamps the value through the description's acceptable values; a change raises
        /// this entry's SettingChanged and the file's SettingChanged, then saves the file when
        /// SaveOnConfigSet is on. Setting the value it already has does nothing.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                T next = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, next)) return;
                this.value = next;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public partial class ConfigFile
    {
        private readonly object gate = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for settings nobody has bound yet; they are kept when the file is saved.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private bool reloading;

        public string ConfigFilePath { get; }
        /// <summary>When on (the default), a bind and every value change save the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        /// <summary>Opens the file at the path and reads the values in it; with saveOnInit a missing file is written at once.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Makes the setting, or returns the one already bound under the same section and key (its
        /// first description stays). A value for it already in the file is taken.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            ConfigEntry<T> entry;
            lock (gate)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException("The setting " + configDefinition + " is already bound as " + existing.SettingType.Name + ", not " + typeof(T).Name + ".");
                }
                configDescription ??= new ConfigDescription("");
                if (configDescription.AcceptableValues != null && !typeof(T).IsAssignableFrom(configDescription.AcceptableValues.ValueType))
                    throw new ArgumentException("The acceptable values are of type " + configDescription.AcceptableValues.ValueType.Name + ", not " + typeof(T).Name + ".");
                orphans.TryGetValue(configDefinition, out string stored);
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription, stored);
                orphans.Remove(configDefinition);
                entries.Add(configDefinition, entry);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (gate) return entries[key]; } }
        public bool ContainsKey(ConfigDefinition key) { lock (gate) return entries.ContainsKey(key); }
        /// <summary>The definitions of the bound settings, as a copy.</summary>
        public ICollection<ConfigDefinition> Keys { get { lock (gate) return entries.Keys.ToList(); } }
        public int Count { get { lock (gate) return entries.Count; } }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            EventHandler<SettingChangedEventArgs> handlers = SettingChanged;
            if (handlers != null)
            {
                SettingChangedEventArgs args = new SettingChangedEventArgs(entry);
                foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
                {
                    try { handler(this, args); }
                    catch (Exception ex) { Chainloader.Log.LogError(ex); }
                }
            }
            if (SaveOnConfigSet && !reloading) Save();
        }

        /// <summary>Writes every setting, and every value read from the file that nobody has bound, to the file.</summary>
        public void Save()
        {
            lock (gate)
            {
                StringBuilder text = new StringBuilder();
                var rows = entries.Keys.Concat(orphans.Keys)
                    .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
                string section = null;
                foreach (ConfigDefinition definition in rows)
                {
                    if (definition.Section != section)
                    {
                        section = definition.Section;
                        text.Append('[').Append(section).Append("]\n\n");
                    }
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.WriteDescription(text);
                        text.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                    }
                    else text.Append(definition.Key).Append(" = ").Append(orphans[definition]).Append("\n\n");
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Reads the file again: bound settings take the values in it (raising SettingChanged for
        /// each change, without saving), the rest is kept for a later bind; then ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            lock (gate)
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                    catch (ArgumentException) { continue; }
                    orphans[definition] = line.Substring(eq + 1).Trim();
                }
                reloading = true;
                try
                {
                    foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in entries)
                        if (orphans.TryGetValue(pair.Key, out string value))
                        {
                            orphans.Remove(pair.Key);
                            pair.Value.SetSerializedValue(value);
                        }
                }
                finally { reloading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }
    }
}
