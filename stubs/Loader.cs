// Stand-in for the mod loader (BepInEx): the plug-in base class with its config file and log
// source, the plug-in attributes, and the loader's Harmony extension UnpatchSelf, which hands on
// to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored and nothing is stored here, whereas the loader's attribute
        /// keeps the dependency's GUID and flags for load ordering.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute { public BepInIncompatibility(string guid) { } }

    /// <summary>
    /// Relative to the current working directory in this stub, while the loader's ConfigPath is an
    /// absolute path under its own root folder.
    /// </summary>
    public static class Paths { public static string ConfigPath = Path.Combine("BepInEx", "config"); }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public static Action<string> Output = Console.WriteLine;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Each line goes straight to Output (Console.WriteLine unless replaced), for example
        /// "[Info   :Name] text", instead of through the loader's log listeners.
        /// </summary>
        void Log(string level, object data) => Output($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// This stub accepts any pair, including a minimum above the maximum, while the loader's
        /// constructor throws an ArgumentException unless the minimum is lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string Describe() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}\n");
    }

    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key; public ConfigDescription Description; public object DefaultValue;
        public abstract object BoxedValue { get; set; }
        internal static string Write(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
        internal static object Read(string text, Type type) => type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        /// <summary>
        /// Setting a value here only clamps and stores it: no SettingChanged event is raised and
        /// the file is not saved, whereas the loader does both by default.
        /// </summary>
        public T Value { get => value; set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>An INI-like file: [Section], comment lines, and Key = Value lines.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }
        /// <summary>
        /// saveOnInit is ignored in this stub, so a missing file is first written by the first
        /// Bind, whereas the loader saves a new file at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('=')) stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var old = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return old;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue, Value = defaultValue };
            // A value that does not parse keeps the default.
            if (stored.TryGetValue((section, key), out var text)) try { entry.Value = (T)ConfigEntryBase.Read(text, typeof(T)); } catch (Exception) { }
            entries.Add(entry); Save();
            return entry;
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]\n");
                foreach (var e in group)
                    w.WriteLine($"## {e.Description.Description}\n# Setting type: {e.DefaultValue.GetType().Name}\n# Default value: {ConfigEntryBase.Write(e.DefaultValue)}\n{e.Description.AcceptableValues?.Describe()}{e.Key} = {ConfigEntryBase.Write(e.BoxedValue)}\n");
            }
        }
    }
}

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        /// <summary>The loader's Harmony fork has UnpatchSelf; Lib.Harmony removes a plug-in's patches by its id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
