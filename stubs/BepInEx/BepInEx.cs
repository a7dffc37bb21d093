// Stand-in for BepInEx: plug-in base class and attribute, config file, log source and the chain-loader.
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
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        // Ready before Awake, as the chain-loader would leave them.
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Bootstrap.Chainloader.ConfigDir, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject;
        public static List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        public static string ConfigDir => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        public static void LoadAssembly(Assembly asm)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Takes plugin types straight from the given assembly in reflection order, while
            // BepInEx's chain-loader scans the plugins folder and orders plugins by their declared
            // dependencies before adding them.
            foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(t));
        }

        public static void Reset()
        {
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            Plugins.Clear();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands log events to its listeners, such
        /// as the console and the log file.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile; public string Section, Key, Description;
        public abstract string Text { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        /// <summary>
        /// Saves on every set, even when the new value equals the old one, and raises no
        /// SettingChanged event; BepInEx ignores an equal value and raises SettingChanged.
        /// </summary>
        public T Value { get => value; set { this.value = value; ConfigFile.Save(); } }
        internal void Load(T v) => value = v;
        public override string Text { get => ConfigFile.Write(value); set => Value = (T)ConfigFile.Parse(value, typeof(T)); }
    }

    // <GUID>.cfg: "[Section]" lines and "Key = value" lines; "#" lines are comments.
    public class ConfigFile
    {
        public string ConfigFilePath;
        readonly List<(string section, string key, string value)> read = new List<(string, string, string)>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && line[0] != '#' && line.Contains('='))
                {
                    int i = line.IndexOf('=');
                    read.Add((section, line.Substring(0, i).Trim(), line.Substring(i + 1).Trim()));
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key already bound as another type gets a second entry here, where BepInEx fails on
            // that type mismatch.
            var e = entries.OfType<ConfigEntry<T>>().FirstOrDefault(x => x.Section == section && x.Key == key);
            if (e != null) return e;
            e = new ConfigEntry<T> { ConfigFile = this, Section = section, Key = key, Description = description };
            e.Load(defaultValue);
            var old = read.FirstOrDefault(r => r.section == section && r.key == key);
            if (old.key != null) try { e.Load((T)Parse(old.value, typeof(T))); } catch (Exception) { }
            entries.Add(e);
            Save();
            return e;
        }

        public ConfigEntryBase this[string section, string key] => entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        internal static object Parse(string s, Type t) =>
            t.IsEnum ? Enum.Parse(t, s, true) : t == typeof(string) ? s : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);

        internal string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        // Bound entries with their descriptions, then entries found in the file but not bound, section by section.
        public void Save()
        {
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(read.Select(r => r.section)).Distinct();
            foreach (var s in sections)
            {
                sb.Append('[').Append(s).Append("]\n\n");
                foreach (var e in entries.Where(e => e.Section == s))
                    sb.Append("## ").Append(e.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                foreach (var r in read.Where(r => r.section == s && !entries.Any(e => e.Section == s && e.Key == r.key)))
                    sb.Append(r.key).Append(" = ").Append(r.value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
