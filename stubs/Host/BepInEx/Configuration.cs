/*
 * Stand-in for BepInEx.Configuration (not the real library): a ConfigFile that binds typed
 * entries, reads the values a user wrote into its .cfg file, writes the file back on Save (and on
 * every change when SaveOnConfigSet is on), raises SettingChanged on the entry and on the file,
 * and is an IDictionary of its entries so that an entry can be removed again. Also
 * ConfigDescription, AcceptableValueRange and KeyboardShortcut.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Binds typed settings to a .cfg file and writes them back. Reload keeps values it reads for
    /// keys that are not yet bound, and a later Bind of that key takes such a value. Each change to
    /// Value is clamped, then raises the entry's SettingChanged and the file's SettingChanged, and
    /// saves the file when SaveOnConfigSet is on.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken as given here, while BepInEx throws an ArgumentException for
        /// names that hold characters such as =, [, ] or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair of bounds is accepted here, while BepInEx throws an ArgumentException when the
        /// minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + MinValue + " to " + MaxValue;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return ConfigValues.Write(BoxedValue); }

        public void SetSerializedValue(string value)
        {
            object parsed;
            if (ConfigValues.TryRead(value, SettingType, out parsed)) BoxedValue = parsed;
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T _value;
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld(); }
        public bool IsUp() { return MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld(); }

        /// <summary>
        /// Only the listed modifiers are checked, so extra held keys never block the shortcut in
        /// this stub. BepInEx's KeyboardShortcut also fails while other keys outside the shortcut
        /// are held.
        /// </summary>
        private bool ModifiersHeld() { return Modifiers.All(Input.GetKey); }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }

        private readonly KeyCode[] _modifiers;
    }

    /// <summary>Text form of the setting types, as written in the .cfg file.</summary>
    internal static class ConfigValues
    {
        internal static string Write(object value)
        {
            if (value == null) return string.Empty;
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = text.Trim();
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _saveOnInit = saveOnInit;
            Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (_entries.TryGetValue(definition, out existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            string written;
            if (_orphans.TryGetValue(definition, out written))
            {
                _orphans.Remove(definition);
                object parsed;
                if (ConfigValues.TryRead(written, typeof(T), out parsed)) entry.BoxedValue = parsed;
            }
            _entries.Add(definition, entry);
            _order.Add(definition);
            // This stub saves on Bind only when the file was made with saveOnInit. BepInEx saves
            // after each new Bind whenever SaveOnConfigSet is on, and uses saveOnInit only to
            // write a file that does not exist yet.
            if (_saveOnInit) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Reads the file again: bound entries take the values written there.</summary>
        public void Reload()
        {
            _orphans.Clear();
            if (File.Exists(ConfigFilePath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(definition, out entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound entry, grouped by section, with its description and default.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _order.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigDefinition definition in group)
                {
                    ConfigEntryBase entry = _entries[definition];
                    if (entry.Description.Description.Length > 0) text.Append("## ").AppendLine(entry.Description.Description.Replace("\n", "\n## "));
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(ConfigValues.Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }
            foreach (var orphan in _orphans)
            {
                text.Append('[').Append(orphan.Key.Section).AppendLine("]").Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { return _entries[key]; }
            set { throw new InvalidOperationException("Bind entries through Bind"); }
        }

        public ICollection<ConfigDefinition> Keys => _order.ToList();
        public ICollection<ConfigEntryBase> Values => _order.Select(d => _entries[d]).ToList();
        public int Count => _entries.Count;
        public bool IsReadOnly => false;

        public bool Remove(ConfigDefinition key)
        {
            _order.Remove(key);
            return _entries.Remove(key);
        }

        public bool ContainsKey(ConfigDefinition key) { return _entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { return _entries.TryGetValue(key, out value); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) { throw new InvalidOperationException("Bind entries through Bind"); }
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { Add(item.Key, item.Value); }
        public void Clear() { _entries.Clear(); _order.Clear(); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { return _entries.ContainsKey(item.Key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { return Remove(item.Key); }

        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        {
            foreach (var pair in this) array[arrayIndex++] = pair;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly bool _saveOnInit;
    }
}
