// Stand-in for BepInEx, the loader that starts the plug-in in the game: the plug-in attributes, the
// base class with its Logger and Config, the config file, and the chainloader that finds and starts
// plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version stays a plain string here, while BepInEx parses it into a version object.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        // BepInEx/config under the working folder.
        public static string ConfigPath { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        private void Log(string level, object data) { Console.Out.WriteLine("[" + level + ":" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object Default;
        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither raises SettingChanged nor saves the file, while BepInEx's
        /// setter does both by default.
        /// </summary>
        public T Value { get; set; }
        internal override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // Reads and writes the plug-in's .cfg file: [Section] headers, "## description" comments and
    // "Key = value" lines. Bind writes the file again, so defaults appear on first use.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("#") || equals <= 0) { continue; }
                    read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            // This save writes no entries yet, and later saves write only bound ones, so keys that
            // are never bound drop out of the file; BepInEx keeps such orphaned keys when it
            // saves.
            if (saveOnInit) { Save(); }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, while BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Default = defaultValue, Value = defaultValue };
            if (read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("\n## ").Append(entry.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.Default.GetType().Name).Append('\n');
                    text.Append("# Default value: ").Append(Show(entry.Default)).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(Show(entry.BoxedValue)).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        private static string Show(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        // Each type in the DLLs of the folder that derives BaseUnityPlugin and carries BepInPlugin
        // gets a GameObject of its own and is added to it as a component, which runs its Awake.
        public static void Start(string pluginFolder)
        {
            string standIns = typeof(BaseUnityPlugin).Assembly.GetName().Name;
            // Files load in name order from this folder alone; BepInEx also searches subfolders
            // and orders plug-ins by their BepInDependency attributes.
            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                    if (!assembly.GetReferencedAssemblies().Any(r => r.Name == standIns)) { continue; }
                    types = assembly.GetTypes();
                }
                catch (Exception ex) when (ex is BadImageFormatException || ex is FileLoadException || ex is FileNotFoundException || ex is ReflectionTypeLoadException) { continue; }
                foreach (Type type in types)
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null || type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin))) { continue; }
                    // Each plug-in gets a GameObject of its own here, while BepInEx adds all
                    // plug-ins to one shared manager GameObject.
                    try { Plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type)); }
                    catch (Exception ex) { new ManualLogSource("BepInEx").LogError("Error loading [" + info.Name + " " + info.Version + "]: " + ex); }
                }
            }
        }
    }
}
