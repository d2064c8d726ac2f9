// Stand-in for the BepInEx mod loader: the plugin attribute and base class, a log source, and the
// loader's start, which loads each assembly of the plugin folder that refers to the loader and adds
// each [BepInPlugin] class to a new GameObject, so that its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName) { m_sourceName = sourceName; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{m_sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{m_sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{m_sourceName}] {data}");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; } = "";
    }

    public static class PluginLoader
    {
        /// <summary>The loader's start: loads the plugins found in the folder.</summary>
        public static List<BaseUnityPlugin> Start(string pluginFolder)
        {
            Paths.PluginPath = pluginFolder;
            var plugins = new List<BaseUnityPlugin>();
            foreach (string path in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories))
            {
                if (!RefersToLoader(path))
                    continue;
                foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                        continue;
                    Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                    plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
                }
            }
            return plugins;
        }

        private static bool RefersToLoader(string path)
        {
            using var pe = new PEReader(File.OpenRead(path));
            if (!pe.HasMetadata)
                return false;
            MetadataReader metadata = pe.GetMetadataReader();
            foreach (AssemblyReferenceHandle handle in metadata.AssemblyReferences)
            {
                if (metadata.GetString(metadata.GetAssemblyReference(handle).Name) == "BepInEx")
                    return true;
            }
            return false;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plugin's settings file; this plugin keeps none.</summary>
    public class ConfigFile { }
}
