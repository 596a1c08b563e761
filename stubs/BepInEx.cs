/*
 * Stand-in for the mod loader (BepInEx): the plugin attribute, the plugin base class with its
 * config file and log, the config folder, and a small working config file. Only the members the
 * plugin calls; the loader itself is the game's host and is not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// The config folder; the host sets it before it creates a plugin.
    /// </summary>
    public static class Paths
    {
        public static string ConfigPath;
    }

    /// <summary>
    /// Names the log after the plugin and opens its config file as &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg,
    /// both from the plugin's BepInPlugin attribute.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Prints each message on the console with its level and its source.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + source + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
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

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDefinition Definition;
        internal string Description;

        internal abstract object BoxedValue { get; set; }

        /// <summary>
        /// Parses the text into the entry's own type in the invariant culture; text that does not
        /// parse leaves the value as it is.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            object parsed = Parse(value, BoxedValue.GetType());
            if (parsed != null)
            {
                BoxedValue = parsed;
            }
        }

        internal string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal static object Parse(string text, Type type)
        {
            try
            {
                return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        /// <summary>
        /// Setting a different value raises the file's SettingChanged and saves the file.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                file.Changed();
            }
        }

        internal override object BoxedValue
        {
            get => value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// Lines "[section]", "key = value" and "# comment". Keys read from the file wait in
    /// OrphanedEntries until something binds them, and Save writes them back as they were.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler SettingChanged;

        /// <summary>
        /// A key bound twice gives the same entry; a new one takes the value saved in the file, or
        /// the default, and the file is saved with it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            foreach (ConfigEntryBase e in entries)
            {
                if (e.Definition.Equals(def))
                {
                    return (ConfigEntry<T>)e;
                }
            }
            T value = defaultValue;
            if (OrphanedEntries.TryGetValue(def, out string saved))
            {
                OrphanedEntries.Remove(def);
                object parsed = ConfigEntryBase.Parse(saved, typeof(T));
                value = parsed == null ? defaultValue : (T)parsed;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value) { Definition = def, Description = description };
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes the sections in name order, each bound entry under its description, then the
        /// orphaned keys.
        /// </summary>
        public void Save()
        {
            SortedDictionary<string, StringBuilder> sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            foreach (ConfigEntryBase e in entries)
            {
                Section(sections, e.Definition.Section).Append("# ").Append(e.Description).Append('\n')
                    .Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
            }
            foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries)
            {
                Section(sections, orphan.Key.Section).Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, StringBuilder> section in sections)
            {
                text.Append('[').Append(section.Key).Append("]\n\n").Append(section.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        private static StringBuilder Section(SortedDictionary<string, StringBuilder> sections, string name)
        {
            if (!sections.TryGetValue(name, out StringBuilder sb))
            {
                sections[name] = sb = new StringBuilder();
            }
            return sb;
        }

        internal void Changed()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            Save();
        }
    }
}
