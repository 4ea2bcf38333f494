/*
 * Undoes any language change made with the game's gameplay-settings language arrows while the
 * mod's settings window is open. Each arrow handler has a Harmony prefix and postfix. The prefix
 * reads the private language key into Harmony's per-call state. The postfix writes that value back
 * and refreshes the language label, so the key the arrow chose never remains. Only the first
 * restore is logged, with a stack trace.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Valheim.SettingsGui;

namespace CydaDor
{
    // while a settings page is shown, a press on the game's language arrows
    // is undone: the language key read before the press is put back and the
    // language text refreshed.
    [HarmonyPatch]
    internal static class LanguageGuard
    {
        /// <summary>
        /// Resolved once through reflection. If the field is not found this is null, and then Read
        /// returns null and Guard does nothing.
        /// </summary>
        private static readonly FieldInfo fKey =
            AccessTools.Field(typeof(GameplaySettings), "m_languageKey");
        /// <summary>
        /// Set after the first warning, so later presses do not log the stack trace again.
        /// </summary>
        private static bool logged;

        [HarmonyPatch(typeof(GameplaySettings), "OnLanguageLeft")]
        [HarmonyPrefix]
        static void LeftPre(GameplaySettings __instance, out string __state)
        {
            // Harmony hands __state from this prefix to the postfix of the same call, which is how
            // the key from before the press reaches Guard.
            __state = Read(__instance);
        }

        [HarmonyPatch(typeof(GameplaySettings), "OnLanguageLeft")]
        [HarmonyPostfix]
        static void LeftPost(GameplaySettings __instance, string __state)
        {
            Guard(__instance, __state);
        }

        [HarmonyPatch(typeof(GameplaySettings), "OnLanguageRight")]
        [HarmonyPrefix]
        static void RightPre(GameplaySettings __instance, out string __state)
        {
            __state = Read(__instance);
        }

        [HarmonyPatch(typeof(GameplaySettings), "OnLanguageRight")]
        [HarmonyPostfix]
        static void RightPost(GameplaySettings __instance, string __state)
        {
            Guard(__instance, __state);
        }

        /// <summary>
        /// Returns null when the field is missing, the value is not a string, or reflection throws.
        /// Guard treats null as nothing to restore.
        /// </summary>
        static string Read(GameplaySettings g)
        {
            try { return fKey?.GetValue(g) as string; } catch { return null; }
        }

        static void Guard(GameplaySettings g, string before)
        {
            try
            {
                if (before == null || fKey == null) return;
                // A restore happens only while the embedded or the standalone settings window is
                // open. Otherwise the press stands as the game made it.
                if (!SettingsWindow.EmbeddedOpen && !SettingsWindow.IsOpen) return;

                fKey.SetValue(g, before);
                // Refreshes the shown language name so it matches the restored key. This is
                // skipped if the method is not found.
                AccessTools.Method(typeof(GameplaySettings), "UpdateLanguageText",
                    null, null)?.Invoke(g, null);
                if (!logged)
                {
                    logged = true;
                    Plugin.Log.LogWarning("Kept the language: the game's hidden " +
                        "language arrow was pressed under the Runeheim settings " +
                        "page.\n" + Environment.StackTrace);
                }
            }
            catch (Exception e)
            {
                // Failures are logged rather than thrown, so the game's arrow handler still
                // finishes.
                Plugin.Log.LogWarning($"Language guard: {e.Message}");
            }
        }
    }
}
