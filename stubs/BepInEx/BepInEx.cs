// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the folders, the loader
// that starts plug-ins, and the log.
using System;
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
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>The loader's folders, under a root that the host sets.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    /// <summary>A plug-in: a MonoBehaviour with its own config file (config/GUID.cfg) and log source.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Starts the plug-ins of an assembly, each as a component of the loader's own object.</summary>
    public static class Chainloader
    {
        public static BaseUnityPlugin[] LoadPlugins(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            var manager = new GameObject("BepInEx_Manager");
            var plugins = new System.Collections.Generic.List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && Attribute.IsDefined(type, typeof(BepInPlugin)))
                    plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
            return plugins.ToArray();
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to standard output with its level and source.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; private set; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        void Write(string level, object data) { System.Console.WriteLine("[" + level + ":" + SourceName + "] " + data); }
    }
}
