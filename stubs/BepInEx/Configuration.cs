// Stand-in for the BepInEx loader's configuration: a .cfg file of "[Section]" / "Key = value" lines,
// bound entries that read their value from the file and write it back, keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are taken unchecked here, while BepInEx's definition throws on null
        /// names, names with leading or trailing spaces and characters such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// A null description becomes an empty string in this stub, while BepInEx's
        /// ConfigDescription throws ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description) { Description = description ?? ""; }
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
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            // The failure is dropped silently in this stub, while BepInEx logs a warning naming
            // the setting and the value it could not parse.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { /* a malformed value keeps the current one, as the loader does */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = defaultValue; }

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        // Values read from the file that no entry has bound yet ("Section\nKey" → text).
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<EventArgs> ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        private static string Id(string section, string key) => section + "\n" + key;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            string id = Id(section, key);
            if (_entries.TryGetValue(id, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[id] = entry;
            if (_orphans.TryGetValue(id, out string text)) { entry.SetSerializedValue(text); _orphans.Remove(id); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(Id(section, key), out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                string id = Id(section, key);
                if (_entries.TryGetValue(id, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphans[id] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This stub writes only section headers, "## " description lines and "Key = value" lines.
        /// BepInEx's file also puts "# Setting type:" and "# Default value:" lines above each
        /// setting.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var all = _entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, Text: e.GetSerializedValue(), e.Description.Description))
                .Concat(_orphans.Select(o => (Section: o.Key.Split('\n')[0], Key: o.Key.Split('\n')[1], Text: o.Value, Description: "")));
            var text = new StringBuilder();
            foreach (var group in all.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group.OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    foreach (string d in e.Description.Split('\n')) if (d.Length > 0) text.Append("## ").Append(d).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    /// <summary>Converts the supported setting types to and from their one-line text form.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only these types are accepted in this stub. BepInEx's converter also handles the other
        /// integer types, decimal, and Unity's Color, vectors and Quaternion.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(float)
            || type == typeof(double) || type.IsEnum || type == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(long)) return long.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(value, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            throw new ArgumentException("Unsupported config type " + type);
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        private static string Unescape(string s)
        {
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
                char c = s[++i];
                b.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return b.ToString();
        }
    }

    /// <summary>A main key with optional modifier keys, written "Z + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = (str ?? "").Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException) { return Empty; }
        }

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        /// <summary>
        /// This stub ignores any other keys held, so a Z shortcut also fires while Ctrl is down.
        /// BepInEx's shortcut also requires that the other modifier keys are up.
        /// </summary>
        private bool ModifiersHeld()
        {
            foreach (KeyCode m in Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
