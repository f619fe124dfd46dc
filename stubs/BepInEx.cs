// Stand-in for the BepInEx mod loader (not the real library; the loader is not available here):
// the plug-in base class with its Logger and Config, the plug-in attributes, Paths, and a small
// config store kept in a plain "[Section]" / "Key = value" text file under Paths.ConfigPath.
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
    /// <summary>Folders the loader uses. The host may point ConfigPath elsewhere before it loads a plug-in.</summary>
    public static class Paths
    {
        /// <summary>
        /// This stub lets any code set the folder and defaults it to BepInEx/config under the
        /// working directory; BepInEx gives no public setter and builds the path from its own root
        /// folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        /// <summary>
        /// Both arguments are dropped here; BepInEx keeps them as DependencyGUID and Flags, which
        /// the loader uses to order plug-ins and to skip one whose hard dependency is absent.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    /// <summary>
    /// Base of every plug-in. The metadata comes from the class's [BepInPlugin]; the config file
    /// is &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg and is read when the plug-in is created.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] falls back to its type name for the GUID and log
            // source here; BepInEx refuses to create such a plug-in and throws.
            var meta = GetType().GetCustomAttribute<BepInPlugin>(true);
            string guid = meta?.GUID ?? GetType().FullName;
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// A plain count from 0 here; in BepInEx LogLevel is a flags enum with None, powers of two from
    /// Fatal to Debug, and All.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug,
    }

    /// <summary>Writes "[Level: Source] message" lines to standard output.</summary>
    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Prints straight to standard output; BepInEx's ManualLogSource raises a LogEvent that
        /// registered listeners (console, log file) write out, each with its own level filter.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + (data?.ToString() ?? "null");
            lock (WriteLock) System.Console.Out.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? string.Empty;
        }

        public string Description { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    /// <summary>One bound setting; the typed side is ConfigEntry&lt;T&gt;.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultBoxedValue { get; }

        internal abstract string GetSerializedValue();

        /// <summary>Takes a value from the file's text; text that does not parse leaves the value as is.</summary>
        internal abstract bool TrySetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value only changes this field here; in BepInEx the setter also raises
        /// SettingChanged and, with SaveOnConfigSet on by default, writes the file.
        /// </summary>
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);
        public override object DefaultBoxedValue => DefaultValue;

        /// <summary>The value; the file is written by ConfigFile.Save().</summary>
        public T Value { get => _value; set => _value = value; }

        internal override string GetSerializedValue() => ConfigFile.Serialize(typeof(T), _value);

        internal override bool TrySetSerializedValue(string text)
        {
            if (!ConfigFile.TryDeserialize(typeof(T), text, out object parsed)) return false;
            _value = (T)parsed;
            return true;
        }
    }

    /// <summary>
    /// A settings file. Loaded on creation if it exists; Bind returns the same entry for the same
    /// section and key; Save writes every bound entry and every loaded key nobody bound.
    /// Value types: string, bool, int, float (invariant culture) and enums (by name).
    /// </summary>
    public class ConfigFile
    {
        private readonly object _sync = new object();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string Section, string Key), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath ?? throw new ArgumentNullException(nameof(configPath));
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("The section must not be empty.", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("The key must not be empty.", nameof(key));
            if (!IsSupported(typeof(T))) throw new ArgumentException("Settings of type " + typeof(T).Name + " are not supported.");
            ConfigEntry<T> result;
            lock (_sync)
            {
                // Names are trimmed here; BepInEx rejects a section or key with surrounding
                // whitespace or with characters such as '=', '[' or ']'.
                var id = (section.Trim(), key.Trim());
                if (_entries.TryGetValue(id, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException("Setting [" + id.Item1 + "] " + id.Item2 + " is already bound as " + existing.SettingType.Name + ".");
                }
                result = new ConfigEntry<T>(this, id.Item1, id.Item2, defaultValue, configDescription);
                if (_orphans.TryGetValue(id, out string text))
                {
                    result.TrySetSerializedValue(text);
                    _orphans.Remove(id);
                }
                // Bind writes no file here; BepInEx's Bind saves the file when SaveOnConfigSet is
                // on.
                _entries.Add(id, result);
            }
            return result;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file again: bound entries take the file's values, the rest are kept for Save.</summary>
        public void Reload()
        {
            lock (_sync)
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var id = (section, line.Substring(0, eq).Trim());
                    string value = Unescape(line.Substring(eq + 1).Trim());
                    if (_entries.TryGetValue(id, out ConfigEntryBase entry)) entry.TrySetSerializedValue(value);
                    else _orphans[id] = value;
                }
            }
        }

        /// <summary>Writes all settings, creating the folder when needed.</summary>
        public void Save()
        {
            string text;
            lock (_sync)
            {
                var rows = new List<(string Section, string Key, string Value, ConfigEntryBase Entry)>();
                foreach (var pair in _entries) rows.Add((pair.Key.Section, pair.Key.Key, pair.Value.GetSerializedValue(), pair.Value));
                foreach (var pair in _orphans) rows.Add((pair.Key.Section, pair.Key.Key, pair.Value, null));
                var sb = new StringBuilder();
                sb.Append("## Settings file (BepInEx stand-in)\n");
                foreach (var group in rows.GroupBy(r => r.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('\n').Append('[').Append(group.Key).Append("]\n");
                    foreach (var row in group.OrderBy(r => r.Key, StringComparer.Ordinal))
                    {
                        sb.Append('\n');
                        if (row.Entry != null)
                        {
                            foreach (string d in row.Entry.Description.Description.Replace("\r", string.Empty).Split('\n'))
                                if (d.Length > 0) sb.Append("## ").Append(d).Append('\n');
                            sb.Append("# Setting type: ").Append(row.Entry.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(Escape(Serialize(row.Entry.SettingType, row.Entry.DefaultBoxedValue))).Append('\n');
                        }
                        sb.Append(row.Key).Append(" = ").Append(Escape(row.Value)).Append('\n');
                    }
                }
                text = sb.ToString();
                string dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, text, new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Only these five kinds pass here; BepInEx's converters also cover types such as double,
        /// long, Vector3 and Color.
        /// </summary>
        private static bool IsSupported(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int)
            || type == typeof(float) || type.IsEnum;

        internal static string Serialize(Type type, object value)
        {
            if (value == null) return string.Empty;
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static bool TryDeserialize(Type type, string text, out object value)
        {
            value = null;
            text ??= string.Empty;
            if (type == typeof(string)) { value = text; return true; }
            string t = text.Trim();
            if (type == typeof(bool))
            {
                if (!bool.TryParse(t, out bool b)) return false;
                value = b; return true;
            }
            if (type == typeof(int))
            {
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return false;
                value = i; return true;
            }
            if (type == typeof(float))
            {
                if (!float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return false;
                value = f; return true;
            }
            if (type.IsEnum)
            {
                if (t.Length == 0 || char.IsDigit(t[0]) || t[0] == '-') return false;
                if (!Enum.TryParse(type, t, true, out object e)) return false;
                value = e; return true;
            }
            return false;
        }

        // Values stay on one line: backslash, line breaks and tabs are written as escapes.
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string value)
        {
            if (value.IndexOf('\\') < 0) return value;
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\' || i + 1 >= value.Length) { sb.Append(c); continue; }
                char n = value[i + 1];
                switch (n)
                {
                    case '\\': sb.Append('\\'); i++; break;
                    case 'n': sb.Append('\n'); i++; break;
                    case 'r': sb.Append('\r'); i++; break;
                    case 't': sb.Append('\t'); i++; break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
