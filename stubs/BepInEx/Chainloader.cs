// Stand-in for BepInEx 5's Chainloader: loads every plug-in DLL of BepInEx/plugins into the game and starts it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>Points Paths at the game folder and starts BepInEx/LogOutput.log.</summary>
        public static void Initialize(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Logging.Logger.WriteToFile(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            ManualLogSource unity = Logging.Logger.CreateLogSource("Unity Log");
            Application.logMessageReceived += (message, stackTrace, type) => unity.Log(
                type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error,
                message);
        }

        /// <summary>
        /// Loads the plug-ins ordered by GUID (ignoring case), then by their dependencies, each on the manager
        /// object; a plug-in whose hard dependency is missing is skipped.
        /// </summary>
        public static void Start()
        {
            var found = new SortedDictionary<string, PluginInfo>(StringComparer.InvariantCultureIgnoreCase);
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(dll); }
                catch (Exception e)
                {
                    Log.LogError($"Could not load {dll}: {e.Message}");
                    continue;
                }
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    // A later plug-in with the same GUID (compared ignoring case) silently
                    // replaces an earlier one here, whatever its version; BepInEx keeps the
                    // highest version and logs the others as skipped.
                    found[metadata.GUID] = new PluginInfo
                    {
                        Metadata = metadata,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                        Location = dll,
                        Type = type,
                    };
                }
            }
            Log.LogInfo($"{found.Count} plugins to load");

            var ordered = new List<PluginInfo>();
            var visited = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            void Visit(PluginInfo info)
            {
                if (!visited.Add(info.Metadata.GUID)) return;
                foreach (BepInDependency dependency in info.Dependencies)
                    if (found.TryGetValue(dependency.DependencyGUID, out PluginInfo first)) Visit(first);
                ordered.Add(info);
            }
            foreach (PluginInfo info in found.Values) Visit(info);

            // Unlike BepInEx, this stub does not pass the manager object to DontDestroyOnLoad.
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (PluginInfo info in ordered)
            {
                // Only the first missing hard dependency is named in the error, while BepInEx
                // lists all of them.
                string missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                        && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {missing}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {e.InnerException ?? e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
