// Stand-in for the loader's settings: .cfg files read at bind and written back, entries, keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Takes any names here. BepInEx throws ArgumentException for a section or key with
        /// surrounding whitespace or with characters such as =, newline, [ or ].
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TypeConverter.ToText(BoxedValue, SettingType);
        public void SetSerializedValue(string text) => BoxedValue = TypeConverter.FromText(text, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = Checked(defaultValue); }

        public T Value
        {
            get => _value;
            set
            {
                value = Checked(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private T Checked(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose settings are not bound (yet); kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var old))
                return old as ConfigEntry<T> ?? throw new ArgumentException($"{def} is already bound as {old.SettingType.Name}");
            // Accepts any T here. BepInEx throws ArgumentException at bind for a type its
            // converter cannot handle, while here such a type fails only when a saved value is
            // read.
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out string text))
            {
                _orphans.Remove(def);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { entry.SetSerializedValue(text); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { }
                finally { SaveOnConfigSet = save; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            Read();
            foreach (var e in _entries.Values.ToList())
                if (_orphans.TryGetValue(e.Definition, out string text))
                {
                    _orphans.Remove(e.Definition);
                    try { e.SetSerializedValue(text); } catch (Exception x) when (x is FormatException || x is OverflowException || x is ArgumentException) { }
                }
        }

        private void Read()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var all = _entries.Keys.Concat(_orphans.Keys);
            foreach (var section in all.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var def in all.Where(d => d.Section == section).OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (!_entries.TryGetValue(def, out var e)) { sb.Append($"{def.Key} = {_orphans[def]}\n\n"); continue; }
                    foreach (string l in e.Description.Description.Split('\n'))
                        if (l.Trim().Length > 0) sb.Append("## ").Append(l.TrimEnd()).Append('\n');
                    // Acceptable values are not written here; BepInEx's file also lists the
                    // allowed values or range of an entry that has them.
                    sb.Append($"# Setting type: {e.SettingType.Name}\n");
                    sb.Append($"# Default value: {TypeConverter.ToText(e.DefaultValue, e.SettingType)}\n");
                    sb.Append($"{def.Key} = {e.GetSerializedValue()}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    // Text form of setting values (invariant culture).
    internal static class TypeConverter
    {
        public static string ToText(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(string)) return ((string)v).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return v.ToString();
        }

        public static object FromText(string s, Type t)
        {
            if (t == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                    char c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
                }
                return sb.ToString();
            }
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        // Pressed this frame while every modifier is held.
        public bool IsDown() => MainKey != default(KeyCode) && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsPressed() => MainKey != default(KeyCode) && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        // "Y" or "LeftControl + Y": modifiers first, the main key last.
        public string Serialize() => MainKey == default(KeyCode) ? "None" : string.Join(" + ", Modifiers.Append(MainKey));
        public static KeyboardShortcut Deserialize(string s)
        {
            // An unknown key name throws here, and Bind then keeps the default. BepInEx logs an
            // error and returns an empty shortcut instead.
            var keys = s.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0 && k != "None").Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? default : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
        public override string ToString() => Serialize();
        public override bool Equals(object o) => o is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
