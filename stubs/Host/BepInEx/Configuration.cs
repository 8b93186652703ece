// Stand-in for the host (the mod loader, BepInEx): not the real library.
// Written from the mod's calls: a config file in BepInEx's .cfg text format ([Section], "## description",
// "# Setting type", "# Default value", "# Acceptable values", "Key = Value"), read on load and written on save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        private readonly object gate = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; they are kept on save.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        // While the file is read or a bound entry takes its file value, changes are not written back.
        private int loading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys { get { lock (gate) return entries.Keys.ToList(); } }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            ConfigEntry<T> entry;
            lock (gate)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> same)
                        return same;
                    throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphans.TryGetValue(configDefinition, out var text))
                {
                    loading++;
                    try { entry.SetSerializedValue(text); }
                    finally { loading--; }
                    orphans.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
            => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (gate)
            {
                entry = entries.TryGetValue(configDefinition, out var e) ? e as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        // Reads the file again: bound entries take the file's values, unknown keys are kept.
        public void Reload()
        {
            // Unlike BepInEx, no ConfigReloaded event is raised after the file is read again.
            lock (gate)
            {
                loading++;
                try { ReadFile(); }
                finally { loading--; }
            }
        }

        private void ReadFile()
        {
            orphans.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var entry))
                    entry.SetSerializedValue(value);
                else
                    orphans[def] = value;
            }
        }

        public void Save()
        {
            lock (gate)
            {
                var sb = new StringBuilder();
                if (owner != null)
                {
                    sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                    sb.AppendLine($"## Plugin GUID: {owner.GUID}");
                    sb.AppendLine();
                }
                var all = entries.Keys.Select(d => (def: d, entry: entries[d], text: (string)null))
                    .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"[{section.Key}]");
                    sb.AppendLine();
                    foreach (var item in section.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                    {
                        if (item.entry != null)
                            item.entry.WriteDescription(sb);
                        sb.AppendLine($"{item.def.Key} = {item.text ?? item.entry.GetSerializedValue()}");
                        sb.AppendLine();
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && loading == 0)
                Save();
        }

        internal static void Warn(string message) => log.LogWarning(message);
    }

    public partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract partial class ConfigEntryBase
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
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // A value the file cannot hold for this type is reported and the current value kept.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Warn($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n'))
                    sb.AppendLine("## " + line);
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (SettingType.IsEnum)
            {
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    sb.AppendLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }

        public override string ToString() => $"{Definition}: {BoxedValue}";
    }

    public partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Section and key are trimmed and never checked. BepInEx throws ArgumentException for
            // leading or trailing whitespace and for characters such as =, [, ], a quote or a
            // newline. Here a key holding = is saved as is and read back under a different key,
            // split at its first =.
            Section = (section ?? throw new ArgumentNullException(nameof(section))).Trim();
            Key = (key ?? throw new ArgumentNullException(nameof(key))).Trim();
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        internal static readonly ConfigDescription Empty = new ConfigDescription("");

        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            // AcceptableValues is only stored: no set value is clamped to it and Save writes no
            // range or list for it. BepInEx's ConfigEntry clamps every value to its
            // AcceptableValueBase and describes it in the file.
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public object AcceptableValues { get; }
        public object[] Tags { get; }
    }

    // Text form of the values in the file: invariant numbers, lower-case booleans, enums by name,
    // strings with backslash escapes.
    internal static class TomlTypeConverter
    {
        /// <summary>
        /// BepInEx also converts UnityEngine Color, Vector2, Vector3, Vector4 and Quaternion and
        /// lets code add converters. Here Bind throws ArgumentException for any of those types.
        /// </summary>
        public static bool CanConvert(Type t)
            => t == typeof(string) || t == typeof(bool) || t.IsEnum || t.IsPrimitive || t == typeof(decimal);

        public static string ConvertToString(object value, Type t)
        {
            if (value == null)
                return "";
            if (t == typeof(string))
                return Escape((string)value);
            if (t == typeof(bool))
                return (bool)value ? "true" : "false";
            if (t.IsEnum)
                return value.ToString();
            if (value is IFormattable f)
                return f.ToString(t == typeof(float) || t == typeof(double) ? "R" : null, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string text, Type t)
        {
            if (t == typeof(string))
                return Unescape(text);
            if (t == typeof(bool))
                return bool.Parse(text);
            if (t.IsEnum)
                return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
