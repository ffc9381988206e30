// Stand-in for the plug-in loader: Chainloader loading a folder's plug-ins in dependency order, plain; only what the plug-ins call.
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
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loaded plug-ins by GUID, in load order.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads every BaseUnityPlugin with BepInPlugin from the folder's assemblies (already-loaded assemblies
        /// are reused), in dependency order, each on its own GameObject; a plug-in whose Awake throws is
        /// logged, its GameObject destroyed, and it is skipped.
        /// </summary>
        public static void Start(string pluginFolder)
        {
            // This Start takes the plug-in folder as an argument; BepInEx's own Start takes none
            // and scans its configured plug-in path.
            var candidates = new Dictionary<string, Type>();
            foreach (Assembly assembly in PluginAssemblies(pluginFolder))
            {
                foreach (Type type in PluginTypes(assembly))
                {
                    string guid = type.GetCustomAttribute<BepInPlugin>(false).GUID;
                    // On a duplicate GUID the first one found is kept; BepInEx instead keeps the
                    // highest version.
                    if (PluginInfos.ContainsKey(guid) || candidates.ContainsKey(guid))
                    {
                        Log.LogWarning($"Skipping [{guid}] from {type.Assembly.GetName().Name}: a plug-in with this GUID is already loaded.");
                        continue;
                    }
                    candidates[guid] = type;
                }
            }
            foreach (Type type in Order(candidates))
            {
                Load(type);
            }
        }

        private static IEnumerable<Assembly> PluginAssemblies(string folder)
        {
            Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                loaded.TryAdd(assembly.GetName().Name, assembly);
            }
            foreach (string path in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = ReferencingLoaderName(path);
                if (name == null)
                {
                    continue;
                }
                if (!loaded.TryGetValue(name, out Assembly assembly))
                {
                    try
                    {
                        assembly = Assembly.LoadFrom(path);
                    }
                    catch (Exception e)
                    {
                        Log.LogError($"Could not load {path}: {e.Message}");
                        continue;
                    }
                    loaded[name] = assembly;
                }
                yield return assembly;
            }
        }

        /// <summary>The assembly's simple name when it references this loader (so may hold plug-ins), else null.</summary>
        private static string ReferencingLoaderName(string path)
        {
            try
            {
                using FileStream stream = File.OpenRead(path);
                using var pe = new PEReader(stream);
                if (!pe.HasMetadata)
                {
                    return null;
                }
                MetadataReader metadata = pe.GetMetadataReader();
                if (!metadata.IsAssembly)
                {
                    return null;
                }
                string loaderName = typeof(BaseUnityPlugin).Assembly.GetName().Name;
                bool references = metadata.AssemblyReferences
                    .Any(handle => metadata.GetString(metadata.GetAssemblyReference(handle).Name) == loaderName);
                return references ? metadata.GetString(metadata.GetAssemblyDefinition().Name) : null;
            }
            catch (Exception)
            {
                // Not a managed assembly (or unreadable): not a plug-in file.
                return null;
            }
        }

        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(type => type != null).ToArray();
            }
            catch (Exception e)
            {
                Log.LogWarning($"Skipping {assembly.GetName().Name}: {e.Message}");
                return Array.Empty<Type>();
            }
            return types.Where(IsPlugin).ToList();
        }

        private static bool IsPlugin(Type type)
        {
            try
            {
                return type.IsClass && !type.IsAbstract && type.IsSubclassOf(typeof(BaseUnityPlugin))
                    && type.GetCustomAttribute<BepInPlugin>(false) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Dependencies first; among ready plug-ins, by GUID. Plug-ins in a dependency cycle are logged and left out.</summary>
        private static List<Type> Order(Dictionary<string, Type> candidates)
        {
            var waitingOn = new Dictionary<string, HashSet<string>>();
            foreach (KeyValuePair<string, Type> pair in candidates)
            {
                waitingOn[pair.Key] = new HashSet<string>(Dependencies(pair.Value)
                    .Select(dependency => dependency.DependencyGUID)
                    .Where(candidates.ContainsKey));
            }
            var ordered = new List<Type>();
            while (waitingOn.Count > 0)
            {
                string ready = waitingOn.Where(pair => pair.Value.Count == 0).Select(pair => pair.Key)
                    .OrderBy(guid => guid, StringComparer.Ordinal).FirstOrDefault();
                if (ready == null)
                {
                    Log.LogError("Skipping plug-ins in a dependency cycle: " + string.Join(", ", waitingOn.Keys.OrderBy(guid => guid, StringComparer.Ordinal)));
                    break;
                }
                waitingOn.Remove(ready);
                foreach (HashSet<string> dependencies in waitingOn.Values)
                {
                    dependencies.Remove(ready);
                }
                ordered.Add(candidates[ready]);
            }
            return ordered;
        }

        private static IEnumerable<BepInDependency> Dependencies(Type type) => type.GetCustomAttributes<BepInDependency>(false);

        private static void Load(Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>(false);
            // Only the presence of a hard dependency is checked here; BepInEx also compares the
            // dependency's required minimum version.
            string[] missing = Dependencies(type)
                .Where(dependency => dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)
                    && !PluginInfos.ContainsKey(dependency.DependencyGUID))
                .Select(dependency => dependency.DependencyGUID)
                .ToArray();
            if (missing.Length > 0)
            {
                Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return;
            }
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            // Each plug-in gets its own GameObject, named by its GUID; BepInEx adds every plug-in
            // as a component of one shared manager object.
            var gameObject = new GameObject(metadata.GUID);
            try
            {
                var plugin = (BaseUnityPlugin)gameObject.AddComponent(type);
                PluginInfos[metadata.GUID] = plugin.Info;
            }
            catch (Exception e)
            {
                Exception error = e is TargetInvocationException { InnerException: not null } invocation ? invocation.InnerException : e;
                Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {error}");
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
