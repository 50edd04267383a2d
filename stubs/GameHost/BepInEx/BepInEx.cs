// Stand-in for the BepInEx plug-in loader: plug-in attributes and base class, paths, logging and the
// loader that creates a plug-in's GameObject and component.
using System;
using System.IO;
using System.Reflection;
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
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Set by the host: the folder that holds the settings files.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                           ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject s_manager;

        /// <summary>Host: creates the plug-in component on the loader's persistent GameObject, which runs its Awake.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (s_manager == null)
            {
                s_manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(s_manager);
            }
            return (BaseUnityPlugin)s_manager.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Host: every line written by any source, besides the console.</summary>
        public static event Action<string> LineWritten;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}
