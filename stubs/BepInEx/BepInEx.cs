// A stand-in for the mod loader: its plugin attribute and base class, its folders, and the chainloader that
// finds plugins in assemblies and starts them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A plugin type whose component throws when added is still filed here, with a null
            // Instance, and is returned; BepInEx removes the info of a plugin that fails to load.
            this.Version = System.Version.Parse(Version);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        internal static void SetRoot(string root)
        {
            BepInExRootPath = root;
            ConfigPath = Path.Combine(root, "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>The stand-in's own start: the folder that plays BepInEx's part.</summary>
        public static void Initialize(string root)
        {
            Paths.SetRoot(root);
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
        }

        /// <summary>Starts each plugin of the assembly, as the loader does: its info is filed, then it is added to the manager object.</summary>
        public static List<PluginInfo> Load(Assembly assembly)
        {
            var loaded = new List<PluginInfo>();
            // Unlike BepInEx, no dependency, incompatibility, process or duplicate-GUID checks are
            // made here, so a second plugin with the same GUID overwrites the first one's info.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
                catch (Exception e) { Console.WriteLine("[Error  : BepInEx] Error loading [" + metadata.Name + "]: " + e); }
                loaded.Add(info);
            }
            return loaded;
        }

        /// <summary>The stand-in's own: a plugin taken out of the running game (its OnDestroy runs).</summary>
        public static void Unload(PluginInfo info)
        {
            PluginInfos.Remove(info.Metadata.GUID);
            UnityEngine.Object.DestroyImmediate(info.Instance);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes straight to the console, where a BepInEx log source raises a log event for its
        /// listeners to write out.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level.ToString().PadRight(7) + ": " + SourceName + "] " + data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
