// Stand-in for BepInEx: the plug-in base class, its attributes, config files, log sources and the
// chainloader that starts plug-ins; and for the one HarmonyX member that Lib.Harmony lacks. It is
// not BepInEx or HarmonyX.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both constructors ignore their arguments here. BepInEx keeps the GUID, the minimum
        /// version and the flags so that its chainloader can check them.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumVersion) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>
    /// Set by the host: the data folder, with one .cfg file a plug-in under config/.
    /// </summary>
    public static class Paths {
        public static string BepInExRootPath { get; set; } = ".";
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        private void Log(string level, object data) { Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration {
    public abstract class AcceptableValueBase {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        /// <summary>
        /// BepInEx throws when maxValue is below minValue, but this stub accepts such a range
        /// without a check.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public class ConfigDescription {
        /// <summary>
        /// Tags are dropped here, while BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase {
        internal ConfigEntryBase(string section, string key, ConfigDescription description) {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        internal abstract void Load(string text);
        internal abstract IEnumerable<string> Lines();
        internal static string Text(object item) { return item is bool flag ? (flag ? "true" : "false") : Convert.ToString(item, CultureInfo.InvariantCulture); }
    }

    public class ConfigEntry<T> : ConfigEntryBase {
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description) {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }
        /// <summary>
        /// Value is read-only here. BepInEx's Value also has a setter, which clamps the new value
        /// and raises SettingChanged.
        /// </summary>
        public T Value { get { return value; } }

        private T Clamp(T candidate) {
            return Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
        }

        /// <summary>
        /// Convert.ChangeType cannot turn text into an enum, so enum entries fail to load here,
        /// while BepInEx's converters handle them.
        /// </summary>
        internal override void Load(string text) { value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
        internal override IEnumerable<string> Lines() {
            yield return "## " + Description.Description;
            yield return "# Setting type: " + typeof(T).Name;
            yield return "# Default value: " + Text(DefaultValue);
            if (Description.AcceptableValues != null) yield return Description.AcceptableValues.ToDescriptionString();
            yield return Key + " = " + Text(value);
        }
    }

    /// <summary>
    /// Reads "[Section]" headers and "Key = value" lines. Binding a key the file lacks writes the
    /// file again with that key at its default, under its description.
    /// </summary>
    public class ConfigFile {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path) {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('=')) {
                    int split = line.IndexOf('=');
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here. BepInEx returns the
        /// entry that is already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out string text)) entry.Load(text);
            else Save();
            return entry;
        }

        private void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            // Stored values that no plug-in has bound yet are kept as they are.
            foreach (var section in entries.Select(item => item.Section).Concat(stored.Keys.Select(item => item.Item1)).Distinct()) {
                lines.Add("[" + section + "]");
                foreach (var entry in entries.Where(item => item.Section == section)) {
                    lines.Add("");
                    lines.AddRange(entry.Lines());
                }
                foreach (var orphan in stored.Where(item => item.Key.Item1 == section && !entries.Any(entry => entry.Section == section && entry.Key == item.Key.Item2)))
                    lines.Add(orphan.Key.Item2 + " = " + orphan.Value);
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Bootstrap {
    /// <summary>
    /// Starts every plug-in class of the given assemblies, in the order given, each on a game object
    /// of its own. Dependencies are not checked: a plug-in that misses one finds out itself.
    /// </summary>
    public static class Chainloader {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        public static void Start(IEnumerable<Assembly> assemblies) {
            foreach (var assembly in assemblies)
                foreach (var type in assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract)) {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    Console.WriteLine("[Info: BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                    Plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
                }
        }
    }
}

namespace HarmonyLib {
    public static class HarmonyXExtensions {
        /// <summary>
        /// HarmonyX's UnpatchSelf: removes only the patches made under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
