// Stand-in for BepInEx 5, the plug-in loader that hosts Mayhem inside the game and that no registry
// serves: plug-in attributes, the base plug-in class, paths, a config file, a log source and a
// small chainloader. Written for this project from what Mayhem and the example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    /// The game executables a plug-in loads into; the stand-in loader does not check it.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public static class Paths
    {
        /// The BepInEx folder: config/ and LogOutput.log live under it.
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// A plug-in: its log source is named after it and its config file after its GUID.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// Creates every plug-in of an assembly as a component of one kept GameObject, so each plug-in's
    /// Awake runs as it does in the game.
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var loaded = new List<BaseUnityPlugin>();
            foreach (var t in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                    loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(t));
            return loaded;
        }
    }
}

namespace BepInEx.Configuration
{
    /// A config file of [sections] and "key = value" lines with "##" descriptions. Values in the file
    /// are read when the file is opened; a Bind of a key the file lacks, or
    /// holds unreadably, writes the whole file back.
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            bool read = false;
            if (fileValues.TryGetValue((section, key), out var text))
            {
                try { entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); read = true; }
                catch (FormatException) { }
            }
            // The file is written again only when it lacks a readable value for this key.
            if (!read) Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in entries)
                {
                    if (e.Section != section) continue;
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Text(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Text(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract object DefaultValue { get; }
        internal abstract object BoxedValue { get; }

        internal static string Text(object v) =>
            v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        readonly T defaultValue;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section; Key = key; Description = description;
            this.defaultValue = value = defaultValue;
        }

        /// Setting the value writes the file.
        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }

        internal override object DefaultValue => defaultValue;
        internal override object BoxedValue => value;
    }
}

namespace BepInEx.Logging
{
    /// Writes each message to the console and appends it to &lt;root&gt;/LogOutput.log.
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}
