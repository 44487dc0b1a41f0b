// Stand-in for BepInEx, the plug-in loader (a small working replacement): the plug-in attribute and
// base class, a console log, settings in a real .cfg file, and a loader that starts the plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>
    /// Does the loader's part at start: each [BepInPlugin] class in the assembly gets an object of its
    /// own, which runs its Awake; from then on the frame runner calls its Update every frame. Settings
    /// go to BepInEx/config/GUID.cfg under the game folder.
    /// </summary>
    public static class Chainloader
    {
        internal static string ConfigPath;

        public static List<BaseUnityPlugin> Load(string assemblyPath, string gameFolder)
        {
            ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info != null) plugins.Add((BaseUnityPlugin)new GameObject(info.Name).AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// A .cfg file of [Section] headers and "Key = value" lines. An entry bound and not in the file is
    /// added to its section with its description and default; one in the file is read as it stands.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<string> _lines = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (File.Exists(path)) _lines.AddRange(File.ReadAllLines(path));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = "";
            int end = -1;
            for (int i = 0; i < _lines.Count; i++)
            {
                string line = _lines[i].Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) current = line[1..^1];
                if (current != section) continue;
                end = i + 1;
                int eq = line.IndexOf('=');
                if (!line.StartsWith('#') && eq > 0 && line[..eq].Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(line[(eq + 1)..].Trim(), typeof(T), CultureInfo.InvariantCulture) };
            }

            string text = defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            var added = new List<string> { "", "## " + description, "# Default value: " + text, key + " = " + text };
            if (end < 0) _lines.AddRange(new[] { "", "[" + section + "]" });
            _lines.InsertRange(end < 0 ? _lines.Count : end, added);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
