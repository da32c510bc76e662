/*
 * Stand-in for BepInEx: the plug-in attributes, BaseUnityPlugin with its Logger, and the
 * Chainloader that finds plug-in classes in an assembly, adds each to a GameObject (so Awake runs)
 * and records it in PluginInfos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged, in order, as "[Level:Source] message".</summary>
        public static readonly List<string> Lines = new List<string>();
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        void Log(string level, object data) => Lines.Add($"[{level}:{source}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plug-in class of the assembly onto the manager object, the way
        /// BepInEx does at start-up, and returns the loaded plug-ins.</summary>
        public static BaseUnityPlugin[] Load(Assembly assembly, GameObject manager)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                var info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                loaded.Add(info.Instance = (BaseUnityPlugin)manager.AddComponent(type));
            }
            return loaded.ToArray();
        }
    }
}
