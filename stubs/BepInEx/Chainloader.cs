// Plain stand-in for the BepInEx 5 mod loader's chainloader: finds the plug-ins under
// <BepInEx folder>/plugins and creates each on its own game object, so its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Chainloader
    {
        static readonly Dictionary<Type, PluginInfo> byType = new Dictionary<Type, PluginInfo>();

        internal static PluginInfo Find(Type type) => byType.TryGetValue(type, out var info) ? info : null;

        /// <summary>Stand-in only. Sets <see cref="Paths"/> to the folder, starts a fresh
        /// LogOutput.log, loads every DLL under plugins/ (recursively; an assembly already loaded
        /// in the process under the same name is used instead), and creates each non-abstract
        /// [BepInPlugin] class on a new game object. Runs once per process; later calls do nothing.</summary>
        public static void Start(string bepInExFolder)
        {
            if (Paths.BepInExRootPath != null) return;
            Paths.BepInExRootPath = Path.GetFullPath(bepInExFolder);
            Directory.CreateDirectory(Paths.PluginPath);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
            var log = new ManualLogSource("BepInEx");

            var found = new List<(Type type, PluginInfo info)>();
            foreach (var path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    var name = AssemblyName.GetAssemblyName(path).Name;
                    var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                              ?? Assembly.LoadFrom(path);
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                }
                catch (BadImageFormatException) { continue; } // native or not an assembly
                foreach (var type in types)
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (type.IsAbstract || meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var info = new PluginInfo { Metadata = meta, Location = path };
                    byType[type] = info;
                    found.Add((type, info));
                }
            }

            var addComponent = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent), Type.EmptyTypes);
            foreach (var (type, info) in found)
            {
                log.LogInfo($"Loading [{info}]");
                var go = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                try { addComponent.MakeGenericMethod(type).Invoke(go, null); }
                catch (TargetInvocationException e) { log.LogError($"Could not load [{info}]: {e.InnerException}"); }
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}
