// Stand-in for BepInEx: the chainloader that loads plug-in classes in dependency order.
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
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject ManagerObject;
        static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx"), UnityLog = Logger.CreateLogSource("Unity Log");
        static void OnUnityLog(string message, string stack, LogType type) => UnityLog.Log(type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error,
            type == LogType.Exception && !string.IsNullOrEmpty(stack)
                ? message + "\n" + string.Join("\n", stack.TrimEnd().Split('\n').TakeWhile(l => !l.Contains("System.Reflection.") && !l.Contains("InvokeStub_")).Select(l => l.TrimEnd())) : message);

        /// <summary>
        /// Takes plug-in types straight from the caller, whereas real BepInEx finds them by
        /// scanning the assemblies in its plugins folder. This stub also ignores the BepInProcess
        /// and BepInIncompatibility attributes that BepInEx checks before loading.
        /// </summary>
        public static void Load(IEnumerable<Type> pluginTypes, IEnumerable<string> missingGuids = null)
        {
            Application.logMessageReceived -= OnUnityLog;
            Application.logMessageReceived += OnUnityLog;
            var missing = new HashSet<string>(missingGuids ?? Enumerable.Empty<string>());
            var found = new Dictionary<string, (Type type, BepInPlugin meta, BepInDependency[] deps)>();
            var order = new List<string>();
            foreach (var t in pluginTypes)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) { Log.LogWarning("Skipping type " + t.FullName + ": not a plugin"); continue; }
                if (missing.Contains(meta.GUID) || PluginInfos.ContainsKey(meta.GUID)) continue;
                if (found.ContainsKey(meta.GUID)) { Log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: duplicate GUID {meta.GUID}"); continue; }
                found[meta.GUID] = (t, meta, t.GetCustomAttributes<BepInDependency>().ToArray());
                order.Add(meta.GUID);
            }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            var sorted = new List<string>();
            var seen = new HashSet<string>();
            void Visit(string g)
            {
                if (!seen.Add(g)) return;
                foreach (var d in found[g].deps) if (found.ContainsKey(d.DependencyGUID)) Visit(d.DependencyGUID);
                sorted.Add(g);
            }
            foreach (var g in order) Visit(g);
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (var g in sorted)
            {
                var (type, meta, deps) = found[g];
                var lacking = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && (!PluginInfos.TryGetValue(d.DependencyGUID, out var di) || di.Instance == null || di.Metadata.Version < d.MinimumVersion)).ToList();
                if (lacking.Count > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: " +
                        string.Join(", ", lacking.Select(d => d.MinimumVersion > new Version(0, 0) ? $"{d.DependencyGUID} (v{d.MinimumVersion} or newer)" : d.DependencyGUID)));
                    continue;
                }
                var info = new PluginInfo { Metadata = meta, Dependencies = deps, Location = type.Assembly.Location };
                PluginInfos[g] = info;
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try
                {
                    var go = new GameObject(meta.Name);
                    go.transform.SetParent(ManagerObject.transform, false);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(g);
                    Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        public static void Reset()
        {
            PluginInfos.Clear();
            ManagerObject = null;
        }
    }
}
