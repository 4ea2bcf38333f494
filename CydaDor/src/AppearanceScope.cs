using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    // Every Update and LateUpdate of this suite's components runs under the look of the part
    // the component belongs to: entered before the update, left again afterwards, also when it throws.
    public static class AppearanceScope
    {
        public static void Patch(Harmony h)
        {
            int count = 0;
            HarmonyMethod before = new HarmonyMethod(typeof(AppearanceScope), nameof(Before), null);
            HarmonyMethod after = new HarmonyMethod(typeof(AppearanceScope), nameof(After), null);
            HashSet<MethodBase> patched = new HashSet<MethodBase>();
            Type[] types;
            // Some types may fail to load. The exception still carries the ones that did, so those
            // are patched instead of the whole pass being dropped.
            try { types = typeof(AppearanceScope).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }

            foreach (Type type in types)
            {
                // Path of Valheim's own types keep their look; compiler-made types are skipped.
                if (type == null || OwnerName(type).StartsWith("Pov") || type.Name.Contains("<")) continue;
                // A type that fails to patch is logged and skipped, and the remaining types are
                // still patched.
                try
                {
                    if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.ContainsGenericParameters) continue;
                    if (typeof(UiElement).IsAssignableFrom(type)) continue;
                    foreach (string name in new[] { "Update", "LateUpdate" })
                    {
                        // Closed generic bases of this suite are not listed on their own, so their
                        // updates are reached through each subclass.
                        for (Type t = type; t != null; t = t.BaseType)
                        {
                            if (t != type && !(t.IsGenericType && t.Assembly == type.Assembly && !OwnerName(t).StartsWith("Pov"))) continue;
                            // DeclaredOnly patches an inherited Update once, on the type that declares
                            // it, rather than again for every subclass.
                            MethodInfo m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                            if (m == null || m.IsAbstract || !patched.Add(m)) continue;
                            // The finalizer runs even when the update throws, so every Enter gets its
                            // Exit. Returning the exception unchanged lets it propagate as before.
                            h.Patch(m, prefix: before, finalizer: after);
                            count++;
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("Appearance scope: " + type.Name + ": " + e.Message);
                }
            }
            Plugin.Log.LogInfo(string.Format("Appearance: {0} component updates follow their part's look", count));
        }

        private static string OwnerName(Type t)
        {
            while (t.DeclaringType != null) t = t.DeclaringType;
            return t.Name;
        }

        private static void Before(MonoBehaviour __instance, out int __state)
        {
            // __state carries the value Enter returns over to the matching Exit.
            __state = Appearance.Enter(Appearance.PartOf(__instance));
        }

        private static Exception After(int __state, Exception __exception)
        {
            Appearance.Exit(__state);
            return __exception;
        }
    }
}
