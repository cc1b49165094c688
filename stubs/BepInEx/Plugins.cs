// Stand-in for BepInEx's plugin model (BaseUnityPlugin, the BepInPlugin / BepInDependency /
// BepInIncompatibility attributes, PluginInfo, Paths, Chainloader): the mod loader can't be had
// here. A plugin gets its Logger and its Config (Paths.ConfigPath/<GUID>.cfg) when it is made, as
// in BepInEx; the start (example/) fills Chainloader.PluginInfos as it loads plugins.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // BepInEx catches a version string that does not parse and leaves Version null. Here
            // Version.Parse throws, so the attribute cannot be constructed.
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }

        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static partial class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
            // When the plugin is not in PluginInfos, BepInEx fills the new PluginInfo with
            // Instance = this. In this stub Instance stays null.
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info : new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        // Every loaded plugin by its GUID, letter case included.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
