// Stand-in for BepInEx: the plugin base class with its logger and its config file in BepInEx's
// layout, the plugin attributes, and the chainloader's list of loaded plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Resolved against the current directory here, while BepInEx puts the config folder under
        /// its own root in the game folder.
        /// </summary>
        public static string ConfigPath => Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line as "[Level:Source] text" on standard output.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to standard output, while BepInEx hands each entry to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// A minimum above the maximum is accepted here, unlike BepInEx, which throws
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>A value that does not read as the setting's type leaves the setting as it is.</summary>
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, while BepInEx logs a warning
            // that it is ignored.
            try
            {
                BoxedValue = SettingType == typeof(string) ? value
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            value = defaultValue;
        }

        /// <summary>Clamped to the acceptable values; a change raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                var clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Every Section/Key value read from the file, kept so that unbound lines survive a save.</summary>
        private Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private bool reloading;

        public string ConfigFilePath { get; }

        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            Reload();
        }

        /// <summary>Takes the value already in the file, else the default, and saves the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding one section and key a second time adds another entry in this stub, unlike
            // BepInEx, which returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (read.TryGetValue((section, key), out var value)) entry.SetSerializedValue(value);
            Save();
            return entry;
        }

        /// <summary>Reads the file again; each setting whose value changed raises SettingChanged.</summary>
        public void Reload()
        {
            read = new Dictionary<(string, string), string>();
            var section = "";
            foreach (var raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0])
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            reloading = true;
            try
            {
                foreach (var entry in entries)
                    if (read.TryGetValue((entry.Section, entry.Key), out var value)) entry.SetSerializedValue(value);
            }
            finally { reloading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var lines = new List<string>
            {
                $"## Settings file was created by plugin {owner.Name} v{owner.Version}",
                $"## Plugin GUID: {owner.GUID}"
            };
            var bound = entries.ToDictionary(e => (e.Section, e.Key));
            foreach (var section in read.Keys.Concat(bound.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add("");
                lines.Add($"[{section}]");
                foreach (var key in read.Keys.Concat(bound.Keys).Where(k => k.Item1 == section).Select(k => k.Item2).Distinct())
                {
                    lines.Add("");
                    if (!bound.TryGetValue((section, key), out var entry)) { lines.Add($"{key} = {read[(section, key)]}"); continue; }
                    lines.Add("## " + entry.Description.Description);
                    lines.Add($"# Setting type: {entry.SettingType.Name}");
                    lines.Add("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    if (entry.SettingType.IsEnum) lines.Add("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    lines.Add($"{key} = {entry.GetSerializedValue()}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSettingChanged()
        {
            if (!reloading) Save();
        }
    }
}
