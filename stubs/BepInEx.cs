// Stand-in for the BepInEx mod loader and its Harmony build: only what the plug-in calls, plus the
// loader's own step of creating the plug-ins in an assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Each class that bears BepInPlugin and derives BaseUnityPlugin goes onto a new GameObject, so its Awake runs.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            // Plug-ins are created in type order, with no dependency sorting and no duplicate-GUID
            // check, both of which the BepInEx chainloader does.
            return assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type))
                .ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName,10}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            string section = "";
            foreach (string line in File.Exists(configPath) ? File.ReadAllLines(configPath) : Array.Empty<string>())
            {
                string[] parts = line.Trim().Split('=', 2);
                if (parts[0].StartsWith("["))
                {
                    section = parts[0].Trim('[', ']');
                }
                else if (parts.Length == 2 && !parts[0].StartsWith("#"))
                {
                    values[section + "." + parts[0].Trim()] = parts[1].Trim();
                }
            }
        }

        /// <summary>
        /// This only reads the value loaded in the constructor and ignores the description.
        /// BepInEx's Bind also registers the entry and writes it, with its default and description,
        /// into the config file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return new ConfigEntry<T>
            {
                Value = values.TryGetValue(section + "." + key, out string text)
                    ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue
            };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        // The loader's Harmony build patches one class this way; Lib.Harmony does it through a class processor.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
