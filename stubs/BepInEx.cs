// Stand-in for BepInEx (the plug-in loader, not served by any registry): the plug-in base class,
// its attributes, a config file kept as "key = value" lines under [section] headers, and a log
// source that writes to the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Version stays a string here, whereas BepInEx parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        // The host sets it before it loads a plug-in.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }
    }

}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey { get { return keys != null && keys.Length > 0 ? keys[0] : KeyCode.None; } }
        public IEnumerable<KeyCode> Modifiers { get { return keys != null ? keys.Skip(1) : Enumerable.Empty<KeyCode>(); } }

        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        // Written as "LeftAlt + H": the modifiers, then the main key.
        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "Not set";
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()).ToArray());
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] parts = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim(), true)).ToArray();
            if (parts.Length == 0) return new KeyboardShortcut(KeyCode.None);
            return new KeyboardShortcut(parts[parts.Length - 1], parts.Take(parts.Length - 1).ToArray());
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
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
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        internal string Serialized() { return ConfigFile.Write(BoxedValue); }
        internal void SetSerialized(string text) { BoxedValue = ConfigFile.Read(text, SettingType); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get { return value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> fromFile = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        /// <summary>
        /// With saveOnInit, this stub rewrites the file at once from bound entries only. Save never
        /// writes keys that were read but not bound, so such keys drop out of the file. BepInEx
        /// saves here only when the file is missing, and it keeps unbound keys as orphaned entries
        /// that it writes back.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase existing;
            if (entries.TryGetValue((section, key), out existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            entries[(section, key)] = entry;
            string text;
            if (fromFile.TryGetValue((section, key), out text))
            {
                try { entry.SetSerialized(text); }
                catch (Exception) { }
            }
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in group)
                {
                    if (entry.Description.Description.Length > 0) sb.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null) sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(entry.Definition.Key).Append(" = ").Append(entry.Serialized()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object value)
        {
            if (value is KeyboardShortcut shortcut) return shortcut.ToString();
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Plain values counting from 0, with no Fatal level. BepInEx's LogLevel is a flags enum with
    /// None, Fatal, Error, Warning, Message, Info, Debug and All.
    /// </summary>
    public enum LogLevel { Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        // Every line written, in order, for the host to read back.
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            System.Console.WriteLine(line);
        }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}

// The settings' tags read by a configuration manager; Jotunn keeps admin-only ones in step with
// the server.
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
