// Stand-in for BepInEx, the plug-in loader, which is not served as a package: its paths under the current
// folder, config files of "[Section]" headers and "Key = Value" lines, and log sources that print to the console.
// Also the one method of BepInEx's own Harmony fork that the plug-in calls, handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath => Path.GetFullPath("BepInEx/plugins");
        public static string ConfigPath => Path.GetFullPath("BepInEx/config");
    }

    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        /// <summary>
        /// BepInEx's BepInPlugin keeps Name and Version as properties; this stub drops both.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; }
    }

    public class PluginInfo
    {
        public string Location;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]")) { section = text[1..^1]; }
                else if (!text.StartsWith("#") && text.Contains('='))
                {
                    string[] pair = text.Split('=', 2);
                    values[section + "." + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        /// <summary>
        /// Unlike BepInEx, this Bind ignores the description, never writes the entry to the file,
        /// and returns an entry that does not save when its Value is set.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new ConfigEntry<T>
        {
            Value = values.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue
        };
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        internal ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogMessage(object data) => Console.WriteLine($"[Message:{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }

    public static class Logger
    {
        /// <summary>
        /// BepInEx also adds the new source to Logger.Sources; this stub only returns it.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtension
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
