// Stand-in for BepInEx, the loader, which can't be had here: not rebuilt. The plugin attributes and
// base class, the loader's part (Chainloader.LoadPlugins) and a working BepInEx.Configuration that
// reads and writes the plugin's .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are dropped in this stub; the BepInEx attribute keeps them as
        /// properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; }

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is ignored here, so nothing checks load order or whether the
        /// dependency is present, unlike the BepInEx loader.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' .cfg files: a setting of the host.</summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds each [BepInPlugin] class of the plugin assembly to a GameObject of its own.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath) =>
            Assembly.LoadFrom(assemblyPath).GetTypes()
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type))
                .ToList();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// acceptableValues and tags are discarded in this stub, so no range or list limits a bound
        /// value, unlike BepInEx.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues, params object[] tags) { Description = description; }

        public string Description { get; }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> fromFile = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, ConfigDescription Description, object Default, Func<object> Value)> entries =
            new List<(string, string, ConfigDescription, object, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (equals > 0)
                    fromFile[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The value in the file when it holds one that parses, else the default; then writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (fromFile.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }
            var entry = new ConfigEntry<T>(this, value);
            entries.Add((section, key, configDescription, defaultValue, () => entry.Value));
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using var writer = new StreamWriter(path);
            foreach (var section in entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {entry.Description?.Description}");
                    writer.WriteLine($"# Default value: {Convert.ToString(entry.Default, CultureInfo.InvariantCulture)}");
                    writer.WriteLine($"{entry.Key} = {Convert.ToString(entry.Value(), CultureInfo.InvariantCulture)}");
                }
                writer.WriteLine();
            }
        }
    }
}
