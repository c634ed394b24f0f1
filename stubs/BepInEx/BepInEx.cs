// Stand-in for BepInEx, the mod loader: the plug-in attributes and base class, the chainloader that
// loads plug-ins, config files (.cfg) and logging.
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
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = [];

        // Host only: loads the plug-in classes, a plug-in that another one depends on first, each on
        // a game object of its own that outlives the scene, so that its Awake runs.
        public static void Load(params Type[] plugins)
        {
            static string Guid(Type plugin) => plugin.GetCustomAttribute<BepInPlugin>().GUID;
            // A plug-in whose hard dependency is missing still loads here, unlike BepInEx, which
            // skips it.
            foreach (var plugin in plugins.OrderByDescending(t => plugins.Any(o => o.GetCustomAttributes<BepInDependency>().Any(d => d.DependencyGUID == Guid(t)))))
            {
                var info = PluginInfos[Guid(plugin)] = new PluginInfo { Metadata = plugin.GetCustomAttribute<BepInPlugin>() };
                var go = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(plugin);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>(string section, string key, T defaultValue, string description) : ConfigEntryBase(section, key, defaultValue, description)
    {
        /// <summary>
        /// Setting Value here only stores it, with no SettingChanged event and no save, unlike
        /// BepInEx, which raises the event and saves the file.
        /// </summary>
        public T Value { get; set; } = defaultValue;
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public abstract class ConfigEntryBase(string section, string key, object defaultValue, string description)
    {
        public readonly string Section = section, Key = key, Description = description;
        public readonly object DefaultValue = defaultValue;
        public abstract object BoxedValue { get; set; }
    }

    // The .cfg file: "[Section]" headers, "Key = Value" lines in the invariant culture, descriptions as
    // comments. A value read from the file is used when its setting is bound; the file is written back
    // with every setting, keeping those not bound yet.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = [];
        readonly List<ConfigEntryBase> entries = [];

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            var section = "";
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path).Select(x => x.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            // A value that does not parse keeps the default, as the loader does.
            if (read.TryGetValue((section, key), out var text))
                try { entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var bound = entries.Select(e => (e.Section, e.Key)).ToHashSet();
            var lines = new List<string>();
            foreach (var section in entries.Select(e => e.Section).Concat(read.Keys.Select(k => k.Item1)).Distinct())
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (var e in entries.Where(e => e.Section == section))
                    lines.AddRange([$"## {e.Description}", $"# Setting type: {e.DefaultValue.GetType().Name}", $"# Default value: {Format(e.DefaultValue)}", $"{e.Key} = {Format(e.BoxedValue)}", ""]);
                foreach (var orphan in read.Where(r => r.Key.Item1 == section && !bound.Contains(r.Key)))
                    lines.AddRange([$"{orphan.Key.Item2} = {orphan.Value}", ""]);
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        /// <summary>
        /// Only LogError exists in this stub, unlike BepInEx's log source, which also has LogInfo,
        /// LogWarning, LogDebug and others.
        /// </summary>
        public void LogError(object data) => Log("Error", data);
    }
}
