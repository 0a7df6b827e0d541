// Stand-in for BepInEx.Bootstrap.Chainloader: finds plugin classes, orders them by their dependencies, skips (and
// logs) those whose hard dependencies are missing or too old, and adds the rest to one manager GameObject.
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
        private static readonly ManualLogSource Log = InternalLog.Source;

        /// <summary>Loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>Sets the BepInEx folder (null: ./BepInEx under the working directory) and forgets earlier plugins.</summary>
        public static void Initialize(string bepInExRootPath = null)
        {
            // BepInEx 5's Initialize takes the game's executable path and throws when called a
            // second time, whereas this stub takes the BepInEx folder and can be called again to
            // forget the plugins loaded so far.
            Paths.SetRoot(bepInExRootPath);
            PluginInfos.Clear();
            ManagerObject = null;
        }

        /// <summary>Loads the plugin classes found in the given assemblies; ties in dependency order keep the given order.</summary>
        public static void Start(IEnumerable<Assembly> assemblies)
        {
            // BepInEx 5's Start takes no argument and scans the plugins folder for assemblies
            // itself, whereas this stub looks only at types in the assemblies passed in.
            var found = new List<PluginInfo>();
            foreach (Assembly assembly in assemblies.Distinct())
                found.AddRange(FindPlugins(assembly));

            Log.LogInfo(found.Count + (found.Count == 1 ? " plugin" : " plugins") + " to load");

            // One plugin per GUID: the highest version wins, earlier listed on a tie.
            var byGuid = new Dictionary<string, PluginInfo>();
            var candidates = new List<PluginInfo>();
            foreach (PluginInfo info in found)
            {
                PluginInfo other;
                if (byGuid.TryGetValue(info.Metadata.GUID, out other))
                {
                    PluginInfo loser = info.Metadata.Version > other.Metadata.Version ? other : info;
                    PluginInfo winner = loser == info ? other : info;
                    Log.LogWarning("Skipping [" + loser + "] because a newer version exists (" + winner + ")");
                    if (winner == info)
                    {
                        candidates[candidates.IndexOf(other)] = info;
                        byGuid[info.Metadata.GUID] = info;
                    }
                    continue;
                }
                byGuid.Add(info.Metadata.GUID, info);
                candidates.Add(info);
            }

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            // Plugins loaded by an earlier call count as loaded dependencies.
            var processed = PluginInfos.Values.ToDictionary(p => p.Metadata.GUID, p => p.Metadata.Version);
            foreach (PluginInfo info in Sort(candidates, byGuid))
            {
                // This stub checks only dependencies, whereas BepInEx 5 also skips a plugin when a
                // BepInIncompatibility names a plugin that is present, or when its BepInProcess
                // attributes list only other game executables.
                var missing = new List<BepInDependency>();
                bool dependsOnInvalid = false;
                foreach (BepInDependency dependency in info.Dependencies)
                {
                    bool hard = (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                    Version version;
                    if (!processed.TryGetValue(dependency.DependencyGUID, out version) || version < dependency.MinimumVersion)
                    {
                        if (hard) missing.Add(dependency);
                        continue;
                    }
                    if (hard && !PluginInfos.ContainsKey(dependency.DependencyGUID))
                    {
                        dependsOnInvalid = true;
                        break;
                    }
                }
                processed[info.Metadata.GUID] = info.Metadata.Version;

                if (dependsOnInvalid)
                {
                    Log.LogWarning("Skipping [" + info + "] because it has a dependency that was not loaded. See previous errors for details.");
                    continue;
                }
                if (missing.Count != 0)
                {
                    Log.LogError("Could not load [" + info + "] because it has missing dependencies: " +
                        string.Join(", ", missing.Select(d => d.MinimumVersion == null || d.MinimumVersion == new Version()
                            ? d.DependencyGUID : d.DependencyGUID + " (v" + d.MinimumVersion + " or newer)").ToArray()));
                    continue;
                }

                try
                {
                    Log.LogInfo("Loading [" + info + "]");
                    PluginInfos[info.Metadata.GUID] = info;
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
                    if (info.Instance == null) throw new InvalidOperationException("AddComponent returned no component");
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    info.Instance = null;
                    Log.LogError("Error loading [" + info + "] : " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Plugin classes of one assembly (classes deriving from BaseUnityPlugin that carry BepInPlugin).</summary>
        public static List<PluginInfo> FindPlugins(Assembly assembly)
        {
            var result = new List<PluginInfo>();
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            foreach (Type type in types)
            {
                if (!type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                PluginInfo info = PluginInfo.FromType(type, assembly.IsDynamic ? "" : assembly.Location);
                if (info == null) continue;
                if (string.IsNullOrEmpty(info.Metadata.GUID) || info.Metadata.Version == null)
                {
                    Log.LogWarning("Skipping type [" + type.FullName + "] because its metadata is invalid");
                    continue;
                }
                result.Add(info);
            }
            return result;
        }

        internal static PluginInfo FindPluginInfo(Type type)
        {
            return PluginInfos.Values.FirstOrDefault(p => p.Type == type);
        }

        /// <summary>
        /// Dependencies first; among plugins that are ready at the same point, the earlier listed one goes first.
        /// Plugins in (or behind) a dependency cycle are skipped with an error.
        /// </summary>
        private static List<PluginInfo> Sort(List<PluginInfo> plugins, Dictionary<string, PluginInfo> byGuid)
        {
            var pending = new Dictionary<PluginInfo, int>();
            var dependents = plugins.ToDictionary(p => p, p => new List<PluginInfo>());
            foreach (PluginInfo plugin in plugins)
            {
                var dependencies = plugin.Dependencies.Select(d => d.DependencyGUID).Distinct()
                    .Where(byGuid.ContainsKey).Select(g => byGuid[g]).Where(d => d != plugin).ToList();
                pending[plugin] = dependencies.Count;
                foreach (PluginInfo dependency in dependencies)
                    dependents[dependency].Add(plugin);
            }
            var sorted = new List<PluginInfo>();
            var ready = new SortedSet<int>(Enumerable.Range(0, plugins.Count).Where(i => pending[plugins[i]] == 0));
            while (ready.Count != 0)
            {
                PluginInfo next = plugins[ready.Min];
                ready.Remove(ready.Min);
                sorted.Add(next);
                foreach (PluginInfo dependent in dependents[next])
                {
                    if (--pending[dependent] == 0)
                        ready.Add(plugins.IndexOf(dependent));
                }
            }
            foreach (PluginInfo plugin in plugins.Where(p => !sorted.Contains(p)))
                Log.LogError("Could not load [" + plugin + "] because of a cyclic dependency");
            return sorted;
        }
    }
}
