// Stand-in for BepInEx 5 (and the one HarmonyX-only member): plugin base, attributes, chainloader, config file, logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // An unparseable version string throws here, while BepInEx turns it into a null
            // Version.
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public PluginInfo(BepInPlugin metadata, IEnumerable<BepInDependency> dependencies, string location)
        {
            Metadata = metadata;
            Dependencies = dependencies;
            Location = location;
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
        public static string PluginPath { get { return Path.Combine(BepInExRootPath, "plugins"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A plugin class without BepInPlugin fails here with a NullReferenceException at
            // meta.Name, while BepInEx throws an InvalidOperationException naming the missing
            // attribute.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plugin dll under BepInEx/plugins of the game folder and adds each plugin to the manager object.</summary>
        public static void Start(string gameRoot)
        {
            Paths.GameRootPath = gameRoot;
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            var log = new ManualLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var found = new List<KeyValuePair<PluginInfo, Type>>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly asm = Assembly.LoadFrom(dll);
                foreach (Type t in asm.GetTypes())
                {
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var info = new PluginInfo(meta, t.GetCustomAttributes<BepInDependency>().ToList(), dll);
                    PluginInfos[meta.GUID] = info;
                    found.Add(new KeyValuePair<PluginInfo, Type>(info, t));
                }
            }
            log.LogMessage("Chainloader started, " + found.Count + " plugins to load");
            // Plugins load in the order their files and types are found: BepInDependency entries
            // are stored but never checked or sorted, and duplicate GUIDs all load. BepInEx orders
            // plugins by dependency, skips any plugin whose dependency is missing, and loads only
            // one plugin for each GUID.
            foreach (var kv in found)
            {
                log.LogInfo("Loading [" + kv.Key.Metadata.Name + " " + kv.Key.Metadata.Version + "]");
                try { kv.Key.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(kv.Value); }
                catch (Exception e) { log.LogError("Error loading [" + kv.Key.Metadata.Name + "]: " + e); }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object Gate = new object();
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        void Log(string level, object data)
        {
            // Lines go straight to the console and are appended to LogOutput.log, while BepInEx
            // hands each message to its registered log listeners.
            string line = "[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            lock (Gate)
            {
                Console.WriteLine(line);
                if (Paths.GameRootPath != null) File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogMessage(object data) { Log("Message", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            // Extra held keys are not checked here, and a None main key is not rejected; BepInEx's
            // IsDown returns false in both cases.
            return Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return string.Join(" + ", Modifiers.Append(MainKey));
        }

        public static KeyboardShortcut Deserialize(string s)
        {
            KeyCode[] keys = s.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object DefaultValue;
        internal ConfigFile File;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public T Value
        {
            get { return value; }
            set { this.value = value; File.Save(); }
        }

        /// <summary>
        /// Setting BoxedValue does not save the file, while in BepInEx it goes through Value and
        /// saves as usual.
        /// </summary>
        public override object BoxedValue { get { return value; } set { this.value = (T)value; } }
    }

    /// <summary>A .cfg file of [Section] blocks with "Key = value" lines; every set of a value writes it back.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry, while BepInEx returns
            // the entry that already exists.
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, File = this };
            string text;
            e.BoxedValue = stored.TryGetValue(section + "." + key, out text) ? Parse<T>(text, defaultValue) : defaultValue;
            entries.Add(e);
            Save();
            return e;
        }

        static T Parse<T>(string text, T fallback)
        {
            try
            {
                if (typeof(T) == typeof(KeyboardShortcut)) return (T)(object)KeyboardShortcut.Deserialize(text);
                return (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception) { return fallback; }
        }

        static string Text(object v)
        {
            return v is bool ? v.ToString().ToLowerInvariant() : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append("[").Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Text(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Text(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, sb.ToString());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, handing on to Lib.Harmony.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
