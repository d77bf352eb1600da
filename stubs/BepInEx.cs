// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-in base class,
// a working .cfg config file and console logging. Not the real loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    public static class Paths
    {
        static string _configPath;

        // Host side: settable; defaults to ./BepInEx/config.
        public static string ConfigPath
        {
            get { return _configPath ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"); }
            set { _configPath = value; }
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ManualLogSource _logger;
        ConfigFile _config;
        BepInPlugin _metadata;

        BepInPlugin Metadata
        {
            get
            {
                if (_metadata == null)
                {
                    _metadata = GetType().GetCustomAttribute<BepInPlugin>();
                    if (_metadata == null)
                        throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
                }
                return _metadata;
            }
        }

        protected ManualLogSource Logger
        {
            get { return _logger ??= new ManualLogSource(Metadata.Name); }
        }

        /// <summary>
        /// Logger and Config are built on first access in this stub, so a missing attribute throws
        /// only then; real BaseUnityPlugin creates both in its constructor.
        /// </summary>
        public ConfigFile Config
        {
            get { return _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata); }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class ManualLogSource
    {
        // Host side: every line written, in order. Tests read and clear it.
        public static readonly List<string> History = new List<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            // Each line goes straight to History and the console here; real ManualLogSource only
            // raises its LogEvent, and registered listeners such as the console and disk log
            // decide what gets written.
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            History.Add(line);
            Console.Out.WriteLine(line);
        }

        /// <summary>
        /// Only the Error, Warning and Info shorthands exist here, unlike real ManualLogSource,
        /// which also offers LogFatal, LogMessage and LogDebug.
        /// </summary>
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("Empty section");
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Empty key");
            if (key.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0 || section.IndexOfAny(new[] { '\n', '\r', '[', ']' }) >= 0)
                throw new ArgumentException("Invalid characters in " + section + "." + key);
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        public string GetSerializedValue() { return ConfigFile.Serialize(BoxedValue, SettingType); }

        public void SetSerializedValue(string value) { BoxedValue = ConfigFile.Deserialize(value, SettingType); }

        internal void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                w.WriteLine("## " + Description.Description.Replace("\r\n", "\n").Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + ConfigFile.Serialize(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public new T DefaultValue => (T)base.DefaultValue;

        public T Value
        {
            get { return _value; }
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // A change saves the file but raises no event; real ConfigEntry<T> also fires its
                // SettingChanged event, and real ConfigFile fires one of its own.
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>
    /// A BepInEx-format .cfg file: read on construction, rewritten with every entry (bound ones and
    /// those read but not bound yet) on each Bind and on each changed Value.
    /// </summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values in the file with no entry bound (yet), in file order.
        readonly List<KeyValuePair<ConfigDefinition, string>> _orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        readonly BepInPlugin _owner;
        ManualLogSource _log;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return BindCore(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return BindCore(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        ConfigEntry<T> BindCore<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        {
            if (!IsSupported(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            var existing = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null)
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException(definition + " is already bound with type " + existing.SettingType.Name);
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(entry);
            int i = _orphans.FindIndex(o => o.Key.Equals(definition));
            if (i >= 0)
            {
                string stored = _orphans[i].Value;
                _orphans.RemoveAt(i);
                try
                {
                    // Setting from the file must not trigger a save of its own.
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { entry.SetSerializedValue(stored); }
                    finally { SaveOnConfigSet = save; }
                }
                catch (Exception e)
                {
                    Log.LogWarning("Config value of setting \"" + definition + "\" could not be parsed and will be ignored. Reason: "
                        + e.Message + "; Value: " + stored);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            string section = string.Empty;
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
                if (eq <= 0 || section.Length == 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key.Length == 0) continue;
                var def = new ConfigDefinition(section, key);
                var entry = _entries.FirstOrDefault(e => e.Definition.Equals(def));
                if (entry == null)
                {
                    _orphans.RemoveAll(o => o.Key.Equals(def));
                    _orphans.Add(new KeyValuePair<ConfigDefinition, string>(def, value));
                    continue;
                }
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { entry.SetSerializedValue(value); }
                catch (Exception e)
                {
                    Log.LogWarning("Config value of setting \"" + def + "\" could not be parsed and will be ignored. Reason: "
                        + e.Message + "; Value: " + value);
                }
                finally { SaveOnConfigSet = save; }
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var w = new StringWriter(CultureInfo.InvariantCulture);
            w.NewLine = "\n";
            if (_owner != null)
            {
                w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                w.WriteLine("## Plugin GUID: " + _owner.GUID);
                w.WriteLine();
            }
            var sections = _entries.Select(e => e.Definition.Section)
                .Concat(_orphans.Select(o => o.Key.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                w.WriteLine("[" + section + "]");
                foreach (var e in _entries.Where(e => e.Definition.Section == section))
                {
                    w.WriteLine();
                    e.WriteDescription(w);
                    w.WriteLine(e.Definition.Key + " = " + e.GetSerializedValue());
                }
                foreach (var o in _orphans.Where(o => o.Key.Section == section))
                {
                    w.WriteLine();
                    w.WriteLine(o.Key.Key + " = " + o.Value);
                }
                w.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, w.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        ManualLogSource Log => _log ??= new ManualLogSource("BepInEx");

        // Value <-> text, BepInEx style: invariant culture, lower-case booleans, enum names,
        // strings with \ escapes.
        static bool IsSupported(Type t)
        {
            // Binding any other type throws in this stub, unlike real BepInEx, whose converter
            // also accepts types such as long, byte and Unity vectors.
            return t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(double)
                || t == typeof(string) || t.IsEnum;
        }

        internal static string Serialize(object value, Type t)
        {
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(string)) return Escape((string)value ?? string.Empty);
            if (t == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (t == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Deserialize(string text, Type t)
        {
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(string)) return Unescape(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            throw new NotSupportedException("Type " + t + " is not supported by the config system");
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
