// Stand-in for BepInEx, the plug-in loader: the plug-in base class and attributes, the config file
// (read from and written to BepInEx/config/<guid>.cfg under the working folder) and the log.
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
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        void Log(string level, object data) => GameHost.Print(level + ":" + SourceName, data?.ToString());
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile m_file;
        internal string m_section, m_key;
        internal ConfigDescription m_description;
        internal abstract Type SettingType { get; }
        internal abstract object Boxed { get; set; }
        internal abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        internal ConfigEntry(T defaultValue) { DefaultValue = defaultValue; m_value = defaultValue; }
        public T DefaultValue { get; }
        public T Value
        {
            get => m_value;
            set
            {
                var range = m_description?.AcceptableValues;
                T v = range != null ? (T)range.Clamp(value) : value;
                if (Equals(v, m_value)) return;
                m_value = v;
                m_file?.Changed(this);
            }
        }
        internal override Type SettingType => typeof(T);
        internal override object Boxed { get => Value; set => Value = (T)value; }
        internal override object DefaultBoxed => DefaultValue;
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int i = line.IndexOf('=');
                    m_read[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(defaultValue) { m_section = section, m_key = key, m_description = configDescription };
            if (m_read.TryGetValue((section, key), out var text))
                try { entry.Value = (T)Read(text, typeof(T)); }
                catch (FormatException) { }
            entry.m_file = this;
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        internal static string Write(object v) =>
            v is float f ? f.ToString(CultureInfo.InvariantCulture) : v is bool b ? (b ? "true" : "false") : v?.ToString() ?? "";

        static object Read(string text, Type t) =>
            t == typeof(string) ? text
            : t == typeof(bool) ? bool.Parse(text)
            : t == typeof(int) ? int.Parse(text, CultureInfo.InvariantCulture)
            : t == typeof(float) ? float.Parse(text, CultureInfo.InvariantCulture)
            : t.IsEnum ? Enum.Parse(t, text, true)
            : throw new FormatException("unsupported setting type " + t);

        void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var w = new System.Text.StringBuilder();
            foreach (var group in m_entries.GroupBy(e => e.m_section))
            {
                w.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var e in group)
                {
                    w.AppendLine("## " + e.m_description?.Description);
                    w.AppendLine("# Setting type: " + e.SettingType.Name);
                    w.AppendLine("# Default value: " + Write(e.DefaultBoxed));
                    if (e.m_description?.AcceptableValues != null) w.AppendLine(e.m_description.AcceptableValues.ToDescriptionString());
                    if (e.SettingType.IsEnum) w.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    w.AppendLine(e.m_key + " = " + Write(e.Boxed)).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }
}
