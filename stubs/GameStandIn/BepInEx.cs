// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class with its logger and
// config file, and the UnpatchSelf member of the loader's own Harmony fork.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped and the attribute has no Version property in this stub,
        /// unlike BepInEx, which keeps it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogDebug(object data) { Log("Debug", data); }
        private void Log(string level, object data) { Console.WriteLine("[" + level + ": " + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plug-in's .cfg file: "[Section]" lines, then "Key = value" lines.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The setting's value from the file when the file has it, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding never writes the file in this stub, unlike BepInEx, which saves a missing
            // setting with its default.
            string text;
            return new ConfigEntry<T>(values.TryGetValue(section + "\n" + key, out text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Value is read-only in this stub, unlike BepInEx, where setting it changes the entry.
        /// </summary>
        public T Value { get; }
    }
}

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
