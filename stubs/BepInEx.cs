// Stand-in for BepInEx, the game's plug-in loader: the plug-in attribute and base class, the folders,
// the config file (written on every change and read back at the next start) and the log.
using System;
using System.Collections;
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) => _source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        internal Type SettingType => DefaultValue.GetType();

        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal string Text
        {
            // Colours are written as four invariant decimals joined by commas; BepInEx's converter
            // writes and reads them as an RRGGBBAA hex string, so a colour saved by one is not
            // read by the other.
            get => BoxedValue is Color c
                ? string.Join(", ", new[] { c.r, c.g, c.b, c.a }.Select(f => f.ToString(CultureInfo.InvariantCulture)))
                : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
            set
            {
                if (SettingType == typeof(Color))
                {
                    float[] f = value.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    BoxedValue = new Color(f[0], f[1], f[2], f[3]);
                }
                else
                    BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value)
                        : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description)
        {
            _file = file;
            _value = defaultValue;
        }

        /// <summary>A new value is saved and announced; setting the same value does nothing.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                _file.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// Empty here: BepInEx's event arguments carry the changed entry in ChangedSetting.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
    }

    public class ConfigFile : IEnumerable<ConfigEntryBase>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private bool _loading;
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    _saved[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>The entry takes the value saved in the file, if there is one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second call with the same section and key adds a second entry, where BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_saved.TryGetValue((section, key), out string text))
            {
                _loading = true;
                try { entry.Text = text; }
                catch (FormatException) { }
                _loading = false;
            }
            Save();
            return entry;
        }

        internal void Changed()
        {
            if (_loading)
                return;
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (ConfigEntryBase e in section)
                    lines.AddRange(new[] { "", "## " + e.Description, $"{e.Key} = {e.Text}" });
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public IEnumerator<ConfigEntryBase> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
