/*
 * Finds the config that holds Eldenheim's keyboard and mouse bindings and turns its string values
 * into Valheim input paths and display text. Config prefers the loaded plugin's own ConfigFile and
 * falls back to Fork, which looks up a compat type by reflection once and returns its config only
 * while its Fork flag is true. A value is either an input path such as "<Mouse>/forwardButton" or
 * "Valheim:" followed by a vanilla button name. PathOf and Display resolve the latter through
 * ZInput's private button table. Reflection failures are caught and give null, or the raw name in
 * Display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    // Eldenheim's keyboard and mouse controls: where its config lives, and how
    // its key values read. A value may follow a Valheim button instead.
    public static class EldenheimKeys
    {
        public const string Guid = "com.gargantua.eldenheim";
        public const string Section = "3 - Keyboard & Mouse";
        public const string ModName = "Eldenheim";

        /// <summary>
        /// Private ZInput members looked up once. If either is null, KeyPath and VanillaPath fail
        /// inside their try blocks and return null.
        /// </summary>
        static readonly MethodInfo ToPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath");
        static readonly FieldInfo Buttons = AccessTools.Field(typeof(ZInput), "m_buttons");
        /// <summary>
        /// forkLooked makes the type lookup run only once, and whatever it finds is cached,
        /// including null.
        /// </summary>
        static bool forkLooked;
        static PropertyInfo forkConfig, forkFlag;

        /// <summary>
        /// True only for string entries in the keyboard section that belong to the same ConfigFile
        /// object Config returns at the time of the call.
        /// </summary>
        public static bool IsKeyEntry(ConfigEntryBase e) =>
            e is ConfigEntry<string> && e.Definition.Section == Section
            && ReferenceEquals(e.ConfigFile, Config());

        // The config Eldenheim's controls live in: the plugin's own, or else the
        // fork's, so the panel reads and writes the values actually used.
        public static ConfigFile Config()
        {
            if (Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) && info.Instance != null)
                return info.Instance.Config;
            return Fork();
        }

        public static ConfigFile Fork()
        {
            if (!forkLooked)
            {
                forkLooked = true;
                Type t = AccessTools.TypeByName("RuneheimSouls.EldenheimCompat");
                forkConfig = AccessTools.Property(t, "Config");
                forkFlag = AccessTools.Property(t, "Fork");
            }
            try
            {
                // Returns the config only when both properties were found and the static Fork flag
                // reads true. Any exception while reading them gives null.
                return forkConfig != null && forkFlag != null && (bool)forkFlag.GetValue(null)
                    ? forkConfig.GetValue(null) as ConfigFile
                    : null;
            }
            catch
            {
                return null;
            }
        }

        // A type in the owner's assembly, whichever name that assembly carries.
        public static Type EngineType(string name) =>
            AccessTools.TypeByName("Eldenheim." + name) ?? AccessTools.TypeByName("ErEngine." + name);

        /// <summary>
        /// Lazily yields the string entries of the keyboard section, and yields nothing when no
        /// config is found.
        /// </summary>
        public static IEnumerable<ConfigEntry<string>> Entries()
        {
            ConfigFile cfg = Config();
            if (cfg == null)
                yield break;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in cfg)
                if (kv.Key.Section == Section && kv.Value is ConfigEntry<string> e)
                    yield return e;
        }

        // The vanilla button a key follows ("Valheim:<button>"), or null.
        public static string Follows(string v) =>
            v != null && v.StartsWith("Valheim:") ? v.Substring(8) : null;

        // The lower-case input path a value stands for, or null.
        public static string PathOf(string v)
        {
            if (string.IsNullOrEmpty(v))
                return null;
            // For example, "Valheim:Use" resolves through VanillaPath to that button's first
            // keyboard or mouse path. Anything else is used as a path directly. The result is
            // lower-cased, or null when it can't be resolved.
            string button = Follows(v);
            string path = button != null ? VanillaPath(button) : v;
            return path == null ? null : path.ToLowerInvariant();
        }

        /// <summary>
        /// Empty gives "None". A followed button shows its bound key's localized text, or the
        /// button name if that lookup fails, with " (Valheim's)" appended. Other values go through
        /// PathName.
        /// </summary>
        public static string Display(string v)
        {
            if (string.IsNullOrEmpty(v))
                return "None";
            string button = Follows(v);
            if (button != null)
            {
                string k = null;
                try
                {
                    k = ZInput.instance != null ? Localization.instance.Localize(ZInput.instance.GetBoundKeyString(button, true)) : null;
                }
                catch (Exception ex)
                {
                    RhSafe.Swallowed(ex);
                }
                return (string.IsNullOrEmpty(k) ? button : k) + " (Valheim's)";
            }
            return PathName(v);
        }

        // The readable part of "<Mouse>/forwardButton", with the mouse buttons
        // under plain names.
        public static string PathName(string path)
        {
            // Device is the text between a leading "<" and the first ">". Control is the text
            // after the last "/", or the whole path if there is none. For example,
            // "<Mouse>/backButton" gives "Mouse 4".
            string device = path.StartsWith("<") ? path.Substring(1, path.IndexOf('>') - 1) : "";
            string control = path.Substring(path.LastIndexOf('/') + 1);
            if (device == "Mouse")
                switch (control)
                {
                    case "leftButton": return "Left mouse";
                    case "rightButton": return "Right mouse";
                    case "middleButton": return "Middle mouse";
                    case "backButton": return "Mouse 4";
                    case "forwardButton": return "Mouse 5";
                }

            // Inserts a space before each capital that follows a lower-case letter or digit, then
            // capitalises the first letter, so "leftShift" becomes "Left Shift". An empty control
            // returns the path unchanged.
            control = Regex.Replace(control, "(?<=[a-z0-9])(?=[A-Z])", " ");
            return control.Length > 0 ? char.ToUpperInvariant(control[0]) + control.Substring(1) : path;
        }

        // Valheim's own input path for a key code.
        public static string KeyPath(KeyCode k)
        {
            try
            {
                // Calls ZInput's KeyCodeToPath(k, false) by reflection and returns null on any
                // failure.
                return (string)ToPath.Invoke(null, new object[] { k, false });
            }
            catch
            {
                return null;
            }
        }

        // The first keyboard or mouse path bound to a Valheim button.
        public static string VanillaPath(string button)
        {
            try
            {
                // Reads ZInput's private button dictionary. Returns null with no ZInput instance
                // or no entry for the button.
                if (ZInput.instance == null || !(Buttons.GetValue(ZInput.instance) is IDictionary all)
                    || !all.Contains(button))
                    return null;
                object entry = all[button];
                // The ButtonAction and its bindings are read by property name. Composite bindings
                // and their parts are skipped, the first effective path on the keyboard or mouse
                // wins, and gamepad paths never match.
                object action = entry.GetType().GetProperty("ButtonAction")?.GetValue(entry);
                if (!(action?.GetType().GetProperty("bindings")?.GetValue(action) is IEnumerable bindings))
                    return null;
                foreach (object inputBinding in bindings)
                {
                    Type t = inputBinding.GetType();
                    if ((bool)(t.GetProperty("isComposite")?.GetValue(inputBinding) ?? false)
                        || (bool)(t.GetProperty("isPartOfComposite")?.GetValue(inputBinding) ?? false))
                        continue;
                    string effective = t.GetProperty("effectivePath")?.GetValue(inputBinding) as string;
                    if (!string.IsNullOrEmpty(effective) && (effective.StartsWith("<Keyboard>") || effective.StartsWith("<Mouse>")))
                        return effective;
                }
            }
            catch (Exception ex)
            {
                RhSafe.Swallowed(ex);
            }
            return null;
        }
    }
}
