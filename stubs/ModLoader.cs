// Stand-in for the mod loader (plugin base class, attributes, logging, config files), written from the plugin's calls;
// not the real loader. Also holds empty placeholders for namespaces the plugin imports without using a name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        private static string _configPath;

        /// <summary>Host-facing: where config files go: OPPRESSOR_CONFIG_DIR when set, else the "config" folder
        /// beside the first plugin loaded.</summary>
        public static string ConfigPath
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("OPPRESSOR_CONFIG_DIR");
                // Unity's BepInEx sets its config folder once from the loader's paths, but this
                // stub checks the OPPRESSOR_CONFIG_DIR environment variable on every read before
                // the stored path, so a set variable always wins over whatever Config stored.
                return string.IsNullOrEmpty(env) ? _configPath : env;
            }
            internal set => _configPath = value;
        }
    }

    /// <summary>Base of plugins: its Info, Logger and Config are made on first use, from the BepInPlugin attribute
    /// and the plugin's DLL path.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ManualLogSource _logger;
        private ConfigFile _config;

        public PluginInfo Info
        {
            get
            {
                if (_info == null)
                {
                    // A plugin class without BepInPlugin gets its type name as GUID and name and
                    // version 0.0.0 in this stub, while BepInEx refuses to create a plugin that
                    // lacks the attribute.
                    BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                        ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
                    _info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
                }
                return _info;
            }
        }

        protected ManualLogSource Logger => _logger ?? (_logger = new ManualLogSource(Info.Metadata.Name));

        public ConfigFile Config
        {
            get
            {
                if (_config == null)
                {
                    if (string.IsNullOrEmpty(Paths.ConfigPath))
                    {
                        Paths.ConfigPath = Path.Combine(Path.GetDirectoryName(Info.Location) ?? ".", "config");
                    }
                    _config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
                }
                return _config;
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level  : Source] message" lines to the console.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // This stub writes straight to the console, padding the level to seven characters,
            // while BepInEx's log source hands each message to its registered log listeners.
            Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>An INI-like file of bound entries: Bind reads a saved value, and any change saves the file.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<Entry> _entries = new List<Entry>();

        public string ConfigFilePath { get; }

        /// <summary>Host-facing: opens (and reads, when it exists) the file at that path.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is int eq && eq > 0)
                {
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (Entry existing in _entries)
            {
                // A key already bound with a different T fails this type test and so is bound
                // again as a second entry written under the same key. BepInEx instead fails when
                // it casts the existing entry.
                if (existing.Section == section && existing.Key == key && existing.Bound is ConfigEntry<T> same)
                {
                    return same;
                }
            }
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (_saved.TryGetValue((section, key), out string text) && TryParse(text, out T saved))
            {
                entry.SetSilently(saved);
            }
            _entries.Add(new Entry
            {
                Section = section,
                Key = key,
                Description = description,
                DefaultText = Format(defaultValue),
                Bound = entry,
                Current = () => Format(entry.Value)
            });
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (Entry e in _entries)
            {
                if (!sections.Contains(e.Section))
                {
                    sections.Add(e.Section);
                }
            }
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (Entry e in _entries)
                {
                    if (e.Section == section)
                    {
                        text.Append("## ").AppendLine(e.Description);
                        text.Append("# Default value: ").AppendLine(e.DefaultText);
                        text.Append(e.Key).Append(" = ").AppendLine(e.Current()).AppendLine();
                    }
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string Format<T>(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        private static bool TryParse<T>(string text, out T value)
        {
            try
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                value = default;
                return false;
            }
        }

        private sealed class Entry
        {
            public string Section, Key, Description, DefaultText;
            public object Bound;
            public Func<string> Current;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal void SetSilently(T value) => _value = value;
    }
}

namespace HG.BlendableTypes
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace HGUnityUtils
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace RoR2.Stats
{
    internal static class NamespacePlaceholder
    {
    }
}
