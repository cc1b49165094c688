using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace EvleNo.Example
{
    // Does BepInEx's part and no more: a config folder, Jotunn and the other plugins it is told
    // to install in Chainloader.PluginInfos, then EvleNo loaded as BepInEx loads a plugin (a
    // component on the manager object, so Awake runs). Frame runs a frame (the plugins' Update);
    // Unload destroys them (OnDestroy).
    public sealed class Start
    {
        public string ConfigFolder { get; }
        // BepInEx's own lines: plugins it could not load, and why.
        public ManualLogSource Loader { get; } = new ManualLogSource("BepInEx");
        // EvleNo's log, once it is loaded.
        public ManualLogSource Log { get; private set; }
        private readonly GameObject manager = new GameObject("BepInEx_Manager");
        private string[] installed;

        private Start(string configFolder) => ConfigFolder = configFolder;

        // configFolder null makes a fresh temporary one. A GUID whose stand-in plugin is in the
        // stand-ins' assembly loads that plugin; any other is installed as its metadata alone.
        public static Start Load(string configFolder, params string[] guids)
        {
            configFolder ??= Path.Combine(Path.GetTempPath(), "evleno-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = configFolder;
            Chainloader.PluginInfos.Clear();
            var start = new Start(configFolder);
            Type[] standIns = typeof(BaseUnityPlugin).Assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToArray();
            start.installed = guids;
            start.Add(typeof(Jotunn.Main));
            Type TypeOf(string guid) => guid == Plugin.Id ? typeof(Plugin) : standIns.FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>().GUID == guid);
            // As BepInEx, a plugin loads after the installed ones it depends on; no other order is
            // promised, and here it is that of the GUIDs.
            var pending = guids.Append(Plugin.Id).OrderBy(g => g, StringComparer.Ordinal).ToList();
            BaseUnityPlugin plugin = null;
            while (pending.Count > 0)
            {
                string guid = pending.First(g => TypeOf(g)?.GetCustomAttributes<BepInDependency>().All(d => !pending.Contains(d.DependencyGUID)) ?? true);
                pending.Remove(guid);
                Type type = TypeOf(guid);
                if (type == null) Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
                else if (type == typeof(Plugin)) plugin = start.Add(type);
                else start.Add(type);
            }
            start.Log = plugin == null ? null : (ManualLogSource)typeof(BaseUnityPlugin)
                .GetProperty("Logger", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
            return start;
        }

        // As BepInEx: a plugin whose hard dependency is missing, or that is incompatible with an
        // installed one, is not loaded; one that throws in Awake is taken out of PluginInfos.
        private BaseUnityPlugin Add(Type type)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            string[] missing = type.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToArray();
            string[] clashing = type.GetCustomAttributes<BepInIncompatibility>()
                .Where(i => installed.Contains(i.IncompatibilityGUID)).Select(i => i.IncompatibilityGUID).ToArray();
            if (missing.Length > 0 || clashing.Length > 0)
            {
                Loader.LogError($"Could not load [{metadata.Name} {metadata.Version}]: " +
                    (missing.Length > 0 ? "missing dependencies " + string.Join(", ", missing) : "incompatible with " + string.Join(", ", clashing)));
                return null;
            }
            var info = new PluginInfo { Metadata = metadata };
            Chainloader.PluginInfos[metadata.GUID] = info;
            Loader.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            try
            {
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
            catch (TargetInvocationException error)
            {
                Chainloader.PluginInfos.Remove(metadata.GUID);
                Loader.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {error.GetBaseException()}");
                return null;
            }
            return info.Instance;
        }

        // One frame of the stand-in engine: timers, coroutines, then every behaviour's Update
        // (the plugins' included).
        public void Frame(float deltaTime = 0.02f) => Host.Frame(deltaTime);

        public void Unload()
        {
            UnityEngine.Object.DestroyImmediate(manager);
            Chainloader.PluginInfos.Clear();
        }
    }
}
