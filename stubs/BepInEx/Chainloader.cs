// Stand-in for BepInEx.Bootstrap.Chainloader: finds the [BepInPlugin] types in assemblies, orders
// them by [BepInDependency] and puts each on its own GameObject, the way the mod loader starts them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Every plugin made so far, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in entry point for the host: loads every non-abstract [BepInPlugin] type in the
        /// assemblies, dependencies first. Each gets a GameObject named after it (kept across scene
        /// loads) and its PluginInfos entry, then the component is added, which runs its Awake. A
        /// plugin whose hard dependency is not loaded is skipped with an error. Returns the plugins
        /// loaded by this call, in load order.
        /// </summary>
        public static List<PluginInfo> LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            Dictionary<string, (Type type, PluginInfo info)> found = new Dictionary<string, (Type, PluginInfo)>();
            foreach (Type type in assemblies.Distinct().SelectMany(TypesOf).OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                BepInPlugin metadata = BepInPlugin.Of(type);
                if (metadata == null || !type.IsClass || type.IsAbstract) continue;
                if (!typeof(BaseUnityPlugin).IsAssignableFrom(type)) { Log.LogError("Skipping " + type.FullName + ": it has [BepInPlugin] but is not a BaseUnityPlugin."); continue; }
                if (string.IsNullOrEmpty(metadata.GUID)) { Log.LogError("Skipping " + type.FullName + ": its [BepInPlugin] has no GUID."); continue; }
                if (found.ContainsKey(metadata.GUID)) { Log.LogError("Skipping " + type.FullName + ": GUID " + metadata.GUID + " is also used by " + found[metadata.GUID].type.FullName + "."); continue; }
                if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded) && loaded.Instance) { Log.LogWarning("Skipping " + type.FullName + ": " + metadata.GUID + " is already loaded."); continue; }
                found[metadata.GUID] = (type, PluginInfo.For(type, metadata));
            }

            List<PluginInfo> order = new List<PluginInfo>();
            HashSet<string> done = new HashSet<string>(), visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (done.Contains(guid)) return;
                if (!visiting.Add(guid)) { Log.LogError("Plugins depend on each other in a cycle through " + guid + "."); return; }
                foreach (BepInDependency dependency in found[guid].info.Dependencies)
                    if (found.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID);
                visiting.Remove(guid);
                done.Add(guid);
                order.Add(found[guid].info);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            List<PluginInfo> result = new List<PluginInfo>();
            foreach (PluginInfo info in order)
            {
                string name = info.Metadata.Name + " " + info.Metadata.Version + " (" + info.Metadata.GUID + ")";
                string[] missing = info.Dependencies
                    .Where(d => d.Hard && !(PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo dep) && dep.Instance))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0) { Log.LogError("Could not load " + name + " because it has missing dependencies: " + string.Join(", ", missing)); continue; }

                Log.LogInfo("Loading " + name);
                PluginInfos[info.Metadata.GUID] = info;
                GameObject go = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                try { info.Instance = (BaseUnityPlugin)go.AddComponent(found[info.Metadata.GUID].type); }
                catch (Exception ex)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    UnityEngine.Object.DestroyImmediate(go);
                    Log.LogError("Error loading " + name + ": " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex));
                    continue;
                }
                result.Add(info);
            }
            return result;
        }

        /// <summary>
        /// Stand-in helper for the host: loads every *.dll under the directories (and their
        /// subdirectories) that references the BepInEx assembly, then LoadPlugins on them all in one
        /// pass, so dependency order holds across directories. A missing directory is skipped; a file
        /// that cannot be read or loaded is skipped with a warning.
        /// </summary>
        public static List<PluginInfo> LoadFrom(params string[] directories)
        {
            List<Assembly> assemblies = new List<Assembly>();
            string self = typeof(Chainloader).Assembly.GetName().Name;
            foreach (string path in directories.Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)))
            {
                try
                {
                    string name;
                    using (FileStream stream = File.OpenRead(path))
                    using (PEReader pe = new PEReader(stream))
                    {
                        if (!pe.HasMetadata) continue;
                        MetadataReader md = pe.GetMetadataReader();
                        if (!md.IsAssembly) continue;
                        if (!md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == self)) continue;
                        name = md.GetString(md.GetAssemblyDefinition().Name);
                    }
                    // An assembly the process already has (the host may reference a plugin) is used as it is.
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                        ?? Assembly.LoadFrom(path);
                    assemblies.Add(assembly);
                }
                catch (Exception ex) { Log.LogWarning("Skipping " + path + ": " + ex.Message); }
            }
            return LoadPlugins(assemblies);
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }
}
