// Stand-in for BepInEx: the plug-in base class, its attributes, the config file and the log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        // Folder of the .cfg files; the host sets it before loading a plug-in.
        public static string ConfigPath = "config";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped in this stub, while BepInEx keeps them as DependencyGUID and
        /// Flags and uses them to order plug-in loading.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource m_logger;
        private ConfigFile m_config;

        // Both are made on first use from the type's [BepInPlugin].
        public ManualLogSource Logger
        {
            get { return m_logger ?? (m_logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name)); }
        }

        public ConfigFile Config
        {
            get { return m_config ?? (m_config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), true)); }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section, Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile;
        public ConfigDefinition Definition;
        public string Description;
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        // Setting a new value saves the file, as BepInEx does by default.
        public T Value
        {
            get { return m_value; }
            // Unlike BepInEx, no SettingChanged event is raised here, so nothing outside this
            // class hears of a change.
            set
            {
                bool changed = !EqualityComparer<T>.Default.Equals(m_value, value);
                m_value = value;
                if (changed && ConfigFile != null)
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
    }

    // `[Section]` headers, then `## description` above `Key = Value`; sections sorted, keys in first-seen order.
    public class ConfigFile
    {
        public string ConfigFilePath;
        // Keys seen as "section\nkey"; the text read from the file wins over a default when bound.
        private readonly List<string> m_ids = new List<string>();
        private readonly Dictionary<string, string> m_raw = new Dictionary<string, string>();
        private readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    m_raw[Remember(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        private string Remember(string section, string key)
        {
            string id = section + "\n" + key;
            if (!m_ids.Contains(id))
            {
                m_ids.Add(id);
            }
            return id;
        }

        // Binding saves the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = Remember(section, key);
            ConfigEntryBase known;
            if (m_entries.TryGetValue(id, out known))
            {
                return (ConfigEntry<T>)known;
            }
            ConfigEntry<T> entry = new ConfigEntry<T> { Description = description, Value = defaultValue };
            entry.Definition = new ConfigDefinition { Section = section, Key = key };
            string raw;
            try
            {
                Type type = typeof(T);
                if (m_raw.TryGetValue(id, out raw))
                {
                    entry.Value = (T)(type.IsEnum ? Enum.Parse(type, raw, true) : Convert.ChangeType(raw, type, CultureInfo.InvariantCulture));
                }
            }
            catch (Exception)
            {
                // Text that does not parse keeps the default.
            }
            entry.ConfigFile = this;
            m_entries[id] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// BepInEx also writes a file header and "# Setting type" and "# Default value" lines for
        /// each entry; this stub writes only the description line.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using (StreamWriter w = new StreamWriter(ConfigFilePath))
            {
                foreach (IGrouping<string, string> section in m_ids.GroupBy(id => id.Split('\n')[0]).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + section.Key + "]\n");
                    foreach (string id in section)
                    {
                        string key = id.Split('\n')[1];
                        ConfigEntryBase entry;
                        if (!m_entries.TryGetValue(id, out entry))
                        {
                            w.WriteLine(key + " = " + m_raw[id] + "\n");
                            continue;
                        }
                        object v = entry.BoxedValue;
                        string text = v is bool ? ((bool)v ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
                        w.WriteLine("## " + (entry.Description ?? "").Replace("\n", " ") + "\n" + key + " = " + text + "\n");
                    }
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        // One line such as "[Info   :Skyherd] text".
        private void Write(string level, object data)
        {
            // Goes straight to standard output in this stub, while BepInEx hands each message to
            // its registered log listeners, such as the console and the log file.
            System.Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
