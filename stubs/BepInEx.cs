// Stand-in for BepInEx, the mod loader: the plug-in attributes and base class, a ConfigFile that reads and
// writes a real .cfg file, a log source that prints, and Chainloader, which creates the plug-ins in the
// order of their dependencies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string dependencyGuid, BepInDependency.DependencyFlags flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = dependencyGuid;
        public DependencyFlags Flags { get; } = flags;
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx keeps this folder beside the game, inside its own BepInEx folder. Here it lies
        /// under Application.persistentDataPath instead.
        /// </summary>
        public static string ConfigPath => Path.Combine(Application.persistentDataPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    public static class Utility
    {
        public static bool IsNullOrWhiteSpace(this string self) => string.IsNullOrWhiteSpace(self);
    }

    /// <summary>Finds the plug-in classes and creates each on the manager object once its hard dependencies are in.</summary>
    public static class Chainloader
    {
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = [];
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static void Load(params Assembly[] assemblies)
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            var waiting = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            for (var progress = true; progress;)
            {
                progress = false;
                foreach (var type in waiting.ToArray())
                {
                    // Only hard dependencies hold a plug-in back here, so a soft dependency sets
                    // no order. BepInEx also loads a present soft dependency first, and it checks
                    // minimum versions and incompatibilities, which this stub skips.
                    if (type.GetCustomAttributes<BepInDependency>().Any(d =>
                            d.Flags == BepInDependency.DependencyFlags.HardDependency && !Plugins.ContainsKey(d.DependencyGUID))) continue;
                    waiting.Remove(type);
                    Plugins[type.GetCustomAttribute<BepInPlugin>().GUID] = (BaseUnityPlugin)manager.AddComponent(type);
                    progress = true;
                }
            }
            foreach (var type in waiting) Log.LogError($"{type.Name} is missing a hard dependency and was not loaded");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase(string section, string key, string description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public string Description { get; } = description;
        public abstract string Text { get; }
    }

    public class ConfigEntry<T>(ConfigFile file, string section, string key, T value, string description)
        : ConfigEntryBase(section, key, description)
    {
        private T _value = value;

        public T Value
        {
            get => _value;
            // The stub saves on every set, even of an equal value, and raises no SettingChanged
            // event. BepInEx ignores an equal value; on a change it raises SettingChanged and
            // saves only while SaveOnConfigSet is on.
            set
            {
                _value = value;
                file.Save();
            }
        }

        public override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>A .cfg file of [Section] headers and "Key = Value" lines; a user may edit it between runs.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = [];
        private readonly List<ConfigEntryBase> _entries = [];

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains('='))
                    _read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key again adds a second entry here, which Save then writes
        /// twice. BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (_read.TryGetValue(section + "." + key, out var text))
            {
                try
                {
                    value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
                {
                    Console.WriteLine($"[Warning:BepInEx] {section}.{key}: \"{text}\" is not a valid value, using {defaultValue}");
                }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written here, so a key read from the file but never bound is lost
        /// on the next save. BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllLines(_path, _entries.GroupBy(e => e.Section).SelectMany(g =>
                new[] { $"[{g.Key}]", "" }.Concat(g.SelectMany(e => new[] { $"## {e.Description}", $"{e.Key} = {e.Text}", "" }))));
        }
    }
}
