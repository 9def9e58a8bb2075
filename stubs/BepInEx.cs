// Stand-in for BepInEx, the plug-in loader: the plug-in base class and its attributes, the
// loader's folders, the settings file (BepInEx.Configuration) and the log (BepInEx.Logging).
// Written plainly from how the plug-in calls it; the settings file is a real text file that
// survives a restart, the log prints to the process's standard output.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Names a plug-in: its GUID (also the settings file's name), display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class BepInPlugin : Attribute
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

    /// <summary>
    /// Declares that a plug-in needs another one loaded first. The stand-in host has every
    /// dependency compiled in, so this only records the GUID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    /// <summary>
    /// The loader's folders. The host (or a test) may point them anywhere; until then they are
    /// "plugins" and "config" under the current directory, worked out on first read so a host
    /// that changes directory first still gets its own folder.
    /// </summary>
    public static class Paths
    {
        private static string s_pluginPath;
        private static string s_configPath;

        public static string PluginPath
        {
            get { return s_pluginPath ?? Path.Combine(Directory.GetCurrentDirectory(), "plugins"); }
            set { s_pluginPath = value; }
        }

        public static string ConfigPath
        {
            get { return s_configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "config"); }
            set { s_configPath = value; }
        }
    }

    /// <summary>
    /// Base of every plug-in: a MonoBehaviour with its own log and settings file. Both are made
    /// on first use, as the plug-in's Awake is the first to ask and by then the host has set
    /// Paths.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private ManualLogSource m_logger;
        private ConfigFile m_config;

        /// <summary>The plug-in's own log source, named after its BepInPlugin name.</summary>
        public ManualLogSource Logger
        {
            get
            {
                if (m_logger == null)
                {
                    BepInPlugin info = Metadata;
                    m_logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
                }
                return m_logger;
            }
        }

        /// <summary>The plug-in's settings, in Paths.ConfigPath/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config
        {
            get
            {
                if (m_config == null)
                {
                    BepInPlugin info = Metadata;
                    string guid = info != null ? info.GUID : GetType().FullName;
                    m_config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true, info);
                }
                return m_config;
            }
        }

        private BepInPlugin Metadata
        {
            get { return GetType().GetCustomAttribute<BepInPlugin>(); }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>How loud a log line is; printed in each line's prefix.</summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug,
    }

    /// <summary>
    /// A named log. Every line is printed to standard output (the game's assembly has its own
    /// global Console type, hence System.Console spelled out) and kept in a shared list so a test
    /// can read what was logged.
    /// </summary>
    public class ManualLogSource
    {
        // Enough for a test to look back over a whole scenario without growing forever.
        private const int MaxLines = 4000;
        private static readonly List<string> s_lines = new List<string>();
        // The plug-in's web page logs from pool threads, so the list is locked.
        private static readonly object s_lock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? string.Empty;
        }

        public string SourceName { get; }

        /// <summary>Stand-in only: a copy of the recent lines of every source, oldest first.</summary>
        public static List<string> Lines
        {
            get
            {
                lock (s_lock)
                {
                    return new List<string>(s_lines);
                }
            }
        }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + (data ?? "null");
            lock (s_lock)
            {
                s_lines.Add(line);
                if (s_lines.Count > MaxLines)
                {
                    s_lines.RemoveRange(0, s_lines.Count - MaxLines);
                }
                System.Console.Out.WriteLine(line);
            }
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Where a setting lives: its [section] and key.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrEmpty(section) || section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0)
            {
                throw new ArgumentException("bad section name: " + section, nameof(section));
            }
            if (string.IsNullOrEmpty(key) || key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0)
            {
                throw new ArgumentException("bad key name: " + key, nameof(key));
            }
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null
                && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(Section) * 31 + StringComparer.Ordinal.GetHashCode(Key);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    /// <summary>The text written above a setting as "## " comment lines.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? string.Empty;
        }

        public string Description { get; }
    }

    /// <summary>What every typed entry shares, so the file can write and read them untyped.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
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

        /// <summary>The value as written after "Key = " in the file.</summary>
        public string GetSerializedValue()
        {
            return ConfigValueText.Write(BoxedValue, SettingType);
        }

        /// <summary>Takes a value read from the file; text that does not parse leaves the value alone.</summary>
        public void SetSerializedValue(string text)
        {
            object value;
            if (ConfigValueText.TryRead(text, SettingType, out value))
            {
                BoxedValue = value;
            }
            else
            {
                ConfigFile.Log.LogWarning("Config value of " + Definition + " could not be read from \""
                    + text + "\"; keeping " + GetSerializedValue() + ".");
            }
        }

        /// <summary>Writes this entry's block: description, type, default, then the key line.</summary>
        internal void WriteTo(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r", string.Empty).Split('\n'))
                {
                    text.Append("## ").Append(line).Append('\n');
                }
            }
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(ConfigValueText.Write(DefaultValue, SettingType)).Append('\n');
            if (SettingType.IsEnum)
            {
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            }
            text.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append('\n');
        }
    }

    /// <summary>One typed setting bound into a ConfigFile.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        /// <summary>Setting a different value writes the file at once when SaveOnConfigSet is on.</summary>
        public T Value
        {
            get { return m_value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value))
                {
                    return;
                }
                m_value = value;
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        public override object BoxedValue
        {
            get { return m_value; }
            set { Value = (T)value; }
        }

        public override string ToString()
        {
            return Definition + " = " + GetSerializedValue();
        }
    }

    /// <summary>
    /// A settings file. Binding a setting adds it with its default unless the file already held
    /// a value for that section and key, in which case the saved value wins. Values in the file
    /// that nothing has bound yet are kept and written back, so a setting is not lost while the
    /// plug-in that owns it has not bound it.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin m_owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet.
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        // The web page thread may set values while the main thread binds, so the file is locked.
        private readonly object m_lock = new object();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (string.IsNullOrEmpty(configPath))
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            SaveOnConfigSet = true;
            if (File.Exists(ConfigFilePath))
            {
                ReadFile();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>When on, each Bind of a new setting and each changed Value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            if (!ConfigValueText.CanHandle(typeof(T)))
            {
                throw new ArgumentException("settings of type " + typeof(T).Name + " are not supported");
            }
            lock (m_lock)
            {
                ConfigEntryBase existing;
                if (m_entries.TryGetValue(definition, out existing))
                {
                    ConfigEntry<T> same = existing as ConfigEntry<T>;
                    if (same == null)
                    {
                        throw new InvalidOperationException(definition + " is already bound as "
                            + existing.SettingType.Name + ", not " + typeof(T).Name);
                    }
                    return same;
                }

                ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, description);
                m_entries[definition] = entry;
                string saved;
                if (m_orphans.TryGetValue(definition, out saved))
                {
                    // Held off so that taking the saved value does not rewrite the file per entry.
                    bool auto = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try
                    {
                        entry.SetSerializedValue(saved);
                    }
                    finally
                    {
                        SaveOnConfigSet = auto;
                    }
                    m_orphans.Remove(definition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        /// <summary>
        /// Writes every bound setting and every unclaimed value, sections and keys in ordinal
        /// order (so the numbered sections the plug-in uses come out in number order).
        /// </summary>
        public void Save()
        {
            lock (m_lock)
            {
                SortedDictionary<string, SortedDictionary<string, Action<StringBuilder>>> sections =
                    new SortedDictionary<string, SortedDictionary<string, Action<StringBuilder>>>(StringComparer.Ordinal);
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in m_entries)
                {
                    ConfigEntryBase entry = pair.Value;
                    SectionOf(sections, pair.Key.Section)[pair.Key.Key] = text => entry.WriteTo(text);
                }
                foreach (KeyValuePair<ConfigDefinition, string> pair in m_orphans)
                {
                    string key = pair.Key.Key;
                    string value = pair.Value;
                    SectionOf(sections, pair.Key.Section)[key] = text => text.Append(key).Append(" = ").Append(value).Append('\n');
                }

                StringBuilder file = new StringBuilder();
                if (m_owner != null)
                {
                    file.Append("## Settings file was created by plugin ").Append(m_owner.Name)
                        .Append(" v").Append(m_owner.Version).Append('\n');
                    file.Append("## Plugin GUID: ").Append(m_owner.GUID).Append('\n');
                    file.Append('\n');
                }
                foreach (KeyValuePair<string, SortedDictionary<string, Action<StringBuilder>>> section in sections)
                {
                    file.Append('[').Append(section.Key).Append(']').Append('\n').Append('\n');
                    foreach (Action<StringBuilder> write in section.Value.Values)
                    {
                        write(file);
                        file.Append('\n');
                    }
                }

                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(ConfigFilePath, file.ToString(), new UTF8Encoding(false));
            }
        }

        private static SortedDictionary<string, Action<StringBuilder>> SectionOf(
            SortedDictionary<string, SortedDictionary<string, Action<StringBuilder>>> sections, string name)
        {
            SortedDictionary<string, Action<StringBuilder>> section;
            if (!sections.TryGetValue(name, out section))
            {
                section = new SortedDictionary<string, Action<StringBuilder>>(StringComparer.Ordinal);
                sections[name] = section;
            }
            return section;
        }

        /// <summary>Reads "[section]" and "Key = value" lines; comments and blank lines are skipped.</summary>
        private void ReadFile()
        {
            string section = null;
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
                int eq = line.IndexOf('=');
                if (eq <= 0 || string.IsNullOrEmpty(section))
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                try
                {
                    m_orphans[new ConfigDefinition(section, key)] = value;
                }
                catch (ArgumentException)
                {
                    // A hand-edited line that cannot name a setting is dropped, as nothing could bind it.
                }
            }
        }
    }

    /// <summary>
    /// Turns setting values into the text after "Key = " and back. Numbers use the invariant
    /// culture so a file written on one machine reads the same on any other.
    /// </summary>
    internal static class ConfigValueText
    {
        public static bool CanHandle(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum
                || type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double);
        }

        public static string Write(object value, Type type)
        {
            if (type == typeof(string))
            {
                return Escape((string)value ?? string.Empty);
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type.IsEnum)
            {
                return value.ToString();
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = text ?? string.Empty;
            if (type == typeof(string))
            {
                value = Unescape(text);
                return true;
            }
            if (type == typeof(bool))
            {
                bool b;
                if (bool.TryParse(text.Trim(), out b))
                {
                    value = b;
                    return true;
                }
                return false;
            }
            if (type.IsEnum)
            {
                object e;
                if (Enum.TryParse(type, text.Trim(), true, out e))
                {
                    value = e;
                    return true;
                }
                return false;
            }
            if (type == typeof(int))
            {
                int i;
                if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                {
                    value = i;
                    return true;
                }
                return false;
            }
            if (type == typeof(long))
            {
                long l;
                if (long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                {
                    value = l;
                    return true;
                }
                return false;
            }
            if (type == typeof(float))
            {
                float f;
                if (float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                {
                    value = f;
                    return true;
                }
                return false;
            }
            if (type == typeof(double))
            {
                double d;
                if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    value = d;
                    return true;
                }
                return false;
            }
            return false;
        }

        // A value must stay on its one line, so line breaks and the escape character are escaped.
        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    result.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    default: result.Append(next); break;
                }
            }
            return result.ToString();
        }
    }
}
