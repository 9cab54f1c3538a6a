// Stand-in for the BepInEx mod loader: plug-in attributes, BaseUnityPlugin, Paths, the Chainloader that
// creates plug-ins, log sources routed to UnityEngine.Debug, and .cfg config files with ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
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
    public partial class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency exists in this stub; BepInEx also defines SoftDependency.
        /// </summary>
        public enum DependencyFlags
        {
            HardDependency = 1
        }
        /// <summary>
        /// Both arguments are ignored in this stub; in BepInEx the attribute keeps the GUID and
        /// flags, which the chainloader uses to check and order plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }
    public static partial class Paths
    {
        private static string configPath;
        /// <summary>Folder of the .cfg files: BepInEx/config under the working folder unless set (null restores that).</summary>
        public static string ConfigPath
        {
            get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            // Settable in this stub; in BepInEx the setter is private and the path is set once at
            // start-up under the BepInEx root.
            set => configPath = value;
        }
    }
    /// <summary>A plug-in: its config file and log source are made from its BepInPlugin attribute.</summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plug-in " + GetType().FullName + " has no BepInPlugin attribute");
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static GameObject manager;
        /// <summary>What BepInEx does at start-up for one plug-in: adds it to the manager object (Awake runs now).</summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            if (!manager) manager = new GameObject("BepInEx_Manager");
            var info = typeof(T).GetCustomAttribute<BepInPlugin>();
            if (info != null) Debug.Log("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level  : Source] message" through UnityEngine.Debug.</summary>
    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private string Line(string level, object data) => "[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
        /// <summary>
        /// Writes straight to UnityEngine.Debug; in BepInEx a log source raises an event that its
        /// registered listeners (console, log file, Unity log) handle.
        /// </summary>
        public void LogInfo(object data) { Debug.Log(Line("Info", data)); }
        public void LogWarning(object data) { Debug.LogWarning(Line("Warning", data)); }
        public void LogError(object data) { Debug.LogError(Line("Error", data)); }
    }
}

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }
    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }
    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }
    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        /// <summary>Sets the value from its file text (clamped) without saving; bad text keeps the current value.</summary>
        internal abstract void SetSerializedValue(string text);
    }
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }
        /// <summary>Always within the description's range; a change saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue => Value;
        internal override void SetSerializedValue(string text)
        {
            // Only FormatException and OverflowException are caught in this stub; BepInEx catches
            // any exception here. Text such as an unknown enum name throws ArgumentException,
            // which escapes Bind or Reload.
            try { value = (T)ClampValue(ConfigFile.Read(text, typeof(T))); }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                Debug.LogWarning("[Warning:  BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + text);
            }
        }
    }
    /// <summary>One .cfg file: read when made, written on Save and (SaveOnConfigSet) on every bind and change.</summary>
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values in the file that no Bind has claimed yet; kept and written back.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        /// <summary>
        /// Fixed at true in this stub, so every Bind and change saves; in BepInEx the property can
        /// be set to false so changes are saved only on Save.
        /// </summary>
        public bool SaveOnConfigSet { get; } = true;
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        /// <summary>Reads the file: [Section] headers, # comments, Key = Value lines.</summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string text = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(text);
                else orphans[definition] = text;
            }
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            if (owner != null)
                text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine()
                    .Append("## Plugin GUID: ").Append(owner.GUID).AppendLine().AppendLine();
            var all = entries.Keys.Select(d => (d, (ConfigEntryBase)entries[d], (string)null))
                .Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append(']').AppendLine().AppendLine();
                foreach (var (definition, entry, orphan) in section)
                {
                    if (entry != null)
                    {
                        if (entry.Description.Description.Length > 0)
                            text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).AppendLine();
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                        text.Append("# Default value: ").Append(Write(entry.DefaultValue)).AppendLine();
                        if (entry.Description.AcceptableValues != null)
                            text.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                    }
                    text.Append(definition.Key).Append(" = ").Append(entry != null ? entry.GetSerializedValue() : orphan).AppendLine().AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
        internal static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }
        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
