// Stand-in for the host (the mod loader, BepInEx): not the real library.
// Written from the mod's calls: the loader that makes the manager object and adds each plug-in to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static GameObject ManagerObject { get; private set; }
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads every *.dll under pluginsDir (an assembly the process already has or knows by name
        // is used as the process has it) and starts the plug-ins in them.
        public static void HostStart(string pluginsDir)
        {
            LoadDetourLibrary();
            var assemblies = new List<Assembly>();
            if (Directory.Exists(pluginsDir))
            {
                foreach (var path in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                {
                    try
                    {
                        var name = AssemblyName.GetAssemblyName(path);
                        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
                        assemblies.Add(loaded ?? LoadKnown(name) ?? Assembly.LoadFrom(path));
                    }
                    catch (Exception e)
                    {
                        log.LogWarning($"Skipping {path}: {e.Message}");
                    }
                }
            }
            else
            {
                log.LogWarning($"Plugin folder {pluginsDir} does not exist");
            }
            HostStart(assemblies.ToArray());
        }

        public static void HostStart(params Assembly[] assemblies)
        {
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            LoadDetourLibrary();

            var found = new List<(Type type, BepInPlugin meta, Assembly asm)>();
            foreach (var asm in assemblies.Where(a => a != null).Distinct())
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t))
                        continue;
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta != null)
                        found.Add((t, meta, asm));
                }
            }
            log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

            // Plug-ins start in the order found: by ordinal file path, then by type within each
            // assembly. BepInEx instead sorts them so each hard dependency starts first. Here a
            // dependency counts as present if it is merely among those found, even when it comes
            // later or is then skipped, and no version is compared.
            foreach (var (type, meta, asm) in found)
            {
                if (PluginInfos.ContainsKey(meta.GUID))
                {
                    log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: a plugin with GUID {meta.GUID} is already loaded");
                    continue;
                }
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                        && !PluginInfos.ContainsKey(d.DependencyGUID) && !found.Any(f => f.meta.GUID == d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta, Location = asm.Location };
                PluginInfos[meta.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        private static Assembly LoadKnown(AssemblyName name)
        {
            try
            {
                return Assembly.Load(new AssemblyName(name.Name));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The real loader has MonoMod.RuntimeDetour loaded before any plug-in runs, and the mod
        // finds it by name among the loaded assemblies.
        private static void LoadDetourLibrary()
        {
            try
            {
                Assembly.Load(new AssemblyName("MonoMod.RuntimeDetour"));
            }
            catch (Exception e)
            {
                log.LogWarning($"MonoMod.RuntimeDetour could not be loaded: {e.Message}");
            }
        }
    }
}
