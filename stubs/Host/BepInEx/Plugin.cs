/*
 * Stand-in for BepInEx's plugin surface (not the real loader): BaseUnityPlugin with its Config,
 * Logger and Info, the BepInPlugin/BepInDependency attributes, and Chainloader, which here loads a
 * plugin type the way the real chainloader would: it reads the attribute, gives the plugin its
 * config file under BepInEx/config, lists it in PluginInfos and adds it to a GameObject so that
 * its Awake runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = dependencyGuid;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's root; BepInEx keeps its config under it.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().Name) + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads one plugin type: its hard dependencies must be loaded already, as the real
        /// chainloader's ordering would ensure. Returns the plugin, or null when one is missing.
        /// </summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            BepInPlugin meta = pluginType.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dep in pluginType.GetCustomAttributes<BepInDependency>())
            {
                if (dep.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(dep.DependencyGUID))
                {
                    Logger.Log(LogLevel.Error, "Could not load [" + meta.Name + "] because it has missing dependencies: " + dep.DependencyGUID);
                    return null;
                }
            }
            Logger.Log(LogLevel.Info, "Loading [" + meta.Name + " " + meta.Version + "]");
            GameObject manager = new GameObject("BepInEx_Manager_" + meta.GUID);
            var plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);
            PluginInfos[meta.GUID] = plugin.Info;
            return plugin;
        }

        /// <summary>Destroys every loaded plugin's object and forgets them, as on quitting the game.</summary>
        public static void UnloadAll()
        {
            var infos = new List<PluginInfo>(PluginInfos.Values);
            infos.Reverse();
            foreach (PluginInfo info in infos)
            {
                UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
            }
            PluginInfos.Clear();
        }

        private static readonly ManualLogSource Logger = new ManualLogSource("BepInEx");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>Writes "[Level:Source] text" lines to the console, as BepInEx's console log does.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Every line written, by any source; hosts and tests read it.</summary>
        public static event Action<string> LineWritten;

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName.PadLeft(10) + "] " + data;
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
    }
}
