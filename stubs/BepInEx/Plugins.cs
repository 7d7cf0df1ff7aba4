// Stand-in for the BepInEx mod loader: plug-in attributes, the plug-in base class with its config
// file, the list of loaded plug-ins, and the loading of a plug-in assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute {
        public enum DependencyFlags {
            HardDependency = 1,
            SoftDependency = 2,
        }

        /// <summary>The stand-in loader loads one plug-in assembly as told and does not order by dependencies.</summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths {
        public static string ConfigPath { get; set; } = "config";
    }

    public sealed class PluginInfo {
        public BepInPlugin Metadata { get; init; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            string guid = GetType().GetCustomAttribute<BepInPlugin>()!.GUID;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        private static int loads;

        /// <summary>Every loaded or installed plug-in by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Loads a plug-in assembly as the mod loader does: each BepInPlugin class is listed and added
        /// to a manager object, so that its Awake runs. Each load gets its own load context, so its
        /// static state starts anew, as in a new game process.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath) {
            var context = new AssemblyLoadContext($"{Path.GetFileNameWithoutExtension(assemblyPath)} {++loads}");
            Assembly assembly = context.LoadFromAssemblyPath(Path.GetFullPath(assemblyPath));
            var manager = new GameObject("BepInEx_Manager");
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)) {
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>()! };
                PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                plugins.Add(info.Instance);
            }
            return plugins;
        }
    }
}
