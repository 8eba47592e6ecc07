// Stand-in for the BepInEx loader: plugin metadata, the chainloader that creates each plugin on a
// GameObject of its own (dependencies first) and registers it, the console logger and the .cfg
// config files under Paths.ConfigPath.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The minimum version is dropped, so Chainloader.Load never compares versions. BepInEx
        /// skips a plugin whose dependency is older than this minimum.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
        }

        /// <summary>
        /// The flags are dropped too. Here a dependency that is not among the loaded types is
        /// passed over, while BepInEx skips a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Creates each plugin on a GameObject of its own, so that the engine calls its Awake, after
        /// the plugins that it depends on.
        /// </summary>
        public static void Load(params Type[] pluginTypes)
        {
            List<Type> pending = pluginTypes.ToList();
            while (pending.Count > 0)
            {
                Type next = pending.First(type => !type.GetCustomAttributes<BepInDependency>().Any(dependency =>
                    pending.Any(other => other.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID)));
                pending.Remove(next);
                BepInPlugin metadata = next.GetCustomAttribute<BepInPlugin>();
                PluginInfo info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                // Each plugin gets a GameObject named after it, whereas BepInEx adds every plugin
                // as a component of one shared manager GameObject.
                info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(next);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// A plain holder: setting Value neither clamps it to the acceptable range nor writes the
        /// file. BepInEx's ConfigEntry does both on set.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// A .cfg file of [Section] headers and "Key = Value" lines. Values are read from the file when
    /// it exists, kept inside their acceptable range, and the file is written back with every entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly SortedDictionary<string, SortedDictionary<string, string>> values =
            new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) Section(section)[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            T value = defaultValue;
            if (Section(section).TryGetValue(key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            if (configDescription?.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            Section(section)[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.SelectMany(pair =>
                new[] { $"[{pair.Key}]" }.Concat(pair.Value.Select(entry => $"{entry.Key} = {entry.Value}")).Append("")));
            // Every call returns a new entry, even for a key bound before. BepInEx returns the
            // existing entry for a repeated section and key.
            return new ConfigEntry<T>(value);
        }

        private SortedDictionary<string, string> Section(string name)
        {
            if (!values.TryGetValue(name, out SortedDictionary<string, string> section))
                values[name] = section = new SortedDictionary<string, string>(StringComparer.Ordinal);
            return section;
        }
    }
}
