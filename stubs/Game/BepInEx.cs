// Stand-in for BepInEx: the plugin base class and attribute, the config file (Bind, kept as an
// ini-style .cfg under BepInEx/config) and the log sources, which print to the game's output.
// Also stands in for Splatform's local user id and for HarmonyX's PatchAll(Type) overload.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).First();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        internal override string Text
        {
            get => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
            set => Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true) : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Settings in "[Section]" blocks of "Key = Value" lines; a missing file or key takes the default.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    _saved[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice here adds a second entry and writes the key
        /// twice, whereas BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (_saved.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Text = text; }
                catch (Exception) { entry.Value = defaultValue; }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add("# " + e.Description);
                    lines.Add(e.Key + " = " + e.Text);
                }
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        public void LogDebug(object data) => Log("Debug  ", data);

        private void Log(string level, object data)
        {
            // Writes straight to the console; BepInEx instead hands each message to its registered
            // log listeners.
            lock (Gate) Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public override string ToString() => m_userID;
    }

    public class LocalUser
    {
        /// <summary>
        /// Always the same fixed id in this stub, whereas the platform returns the signed-in user's
        /// own id.
        /// </summary>
        public PlatformUserID PlatformUserID => new PlatformUserID { m_userID = "Steam_1" };
    }

    public class DistributionPlatform
    {
        public LocalUser LocalUser { get; } = new LocalUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's PatchAll(Type), handed on to Lib.Harmony's class processor.</summary>
    public static class HarmonyPatchAllExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
