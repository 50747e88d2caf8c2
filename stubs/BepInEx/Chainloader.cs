// Stand-in for the BepInEx loader: the chainloader that creates plug-ins and records them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        static Chainloader() => StandInEngine.WorldReset += () => PluginInfos.Clear();

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in only: loads the given plug-in types in order, each on a GameObject named after it.
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            foreach (var type in pluginTypes)
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null)
                {
                    Log.LogError($"Skipping type [{type.FullName}]: it has no BepInPlugin attribute");
                    continue;
                }
                string title = $"[{metadata.Name} {metadata.Version}]";
                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning($"Skipping {title} because a plugin with GUID {metadata.GUID} is already loaded");
                    continue;
                }
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load {title} because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                Log.LogInfo($"Loading {title}");
                // Recorded before Awake runs, so a plug-in sees itself and those loaded before it.
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                try
                {
                    // BepInEx adds every plug-in as a component of one shared manager object
                    // instead.
                    info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Log.LogError($"Error loading {title}: {e}");
                }
            }
        }
    }
}
