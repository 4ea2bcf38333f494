using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// Gathers key bindings from every loaded plugin's config, the combat overlay's forked config, the
/// game's rebindable buttons and Eldenheim's entries. It then groups them by Combo to mark clashes.
/// </summary>
public static class HotkeyList
{
    // How every bindable control names itself to the game's input system.
    static readonly MethodInfo ToPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath");
    public class Key
    {
        public string Mod, Name, Section, Display, Combo;
        public bool Vanilla;
        // Why this key will never be read, or null when it will. Set once while
        // collecting, so the scan below can skip what can never clash with anything.
        public string Inactive;
        // The config entry the key is stored in, read and written through
        // ConfigEntryBase whatever its value type.
        public ConfigEntryBase Entry;
        // Raw is the game's button name; Follows is the game button an Eldenheim
        // row follows.
        public string Raw, Follows;
        /// <summary>
        /// Labels of the other keys on the same combo, as "Mod: Name" or "Valheim: Name". Clashes
        /// and Shared are filled depending on whether the combo is a held modifier.
        /// </summary>
        public List<string> Clashes = new(), Shared = new();
    }

    /// <summary>
    /// Game buttons whose key an Eldenheim row may share without that being reported.
    /// </summary>
    static readonly string[] EldenheimReplaces =
    {
        "Attack", "SecondaryAttack", "Block",
        "Run", "Jump", "Crouch", "ToggleWalk", "Use",
    };

    // The first keyboard or mouse path an input action is bound to, skipping
    // composites and their parts; null when there is none.
    static string FirstPath(object action)
    {
        if (action == null) return null;
        var bindings = action.GetType().GetProperty("bindings")?.GetValue(action) as System.Collections.IEnumerable;
        if (bindings == null) return null;
        // Walk until one that is not a composite: the WASD arrangement comes first and
        // Jump's own binding follows it.
        foreach (var b in bindings)
        {
            var bt = b.GetType();
            if ((bool)(bt.GetProperty("isComposite")?.GetValue(b) ?? false)) continue;
            // An arrow listed under the composite has its own binding and would be reported
            // on a row that has nothing to do with it.
            if ((bool)(bt.GetProperty("isPartOfComposite")?.GetValue(b) ?? false)) continue;
            string p = bt.GetProperty("effectivePath")?.GetValue(b) as string;
            // Gamepad and other devices' paths are skipped; only keyboard and mouse can clash with
            // a config key.
            if (!string.IsNullOrEmpty(p) && (p.StartsWith("<Keyboard>") || p.StartsWith("<Mouse>"))) return p;
        }
        return null;
    }

    static readonly FieldInfo Buttons = AccessTools.Field(typeof(ZInput), "m_buttons");

    public static List<Key> Collect()
    {
        var list = new List<Key>();
        foreach (var kv in Chainloader.PluginInfos)
        {
            ConfigFile cfg;
            // A plugin that has no instance, or whose Config throws, contributes nothing.
            try { cfg = kv.Value.Instance != null ? kv.Value.Instance.Config : null; }
            catch { cfg = null; }
            if (cfg == null) continue;
            foreach (var e in cfg)
            {
                KeyCode main;
                IEnumerable<KeyCode> mods = Enumerable.Empty<KeyCode>();
                string display;
                var shortcut = e.Value as ConfigEntry<KeyboardShortcut>;
                if (shortcut != null) { main = shortcut.Value.MainKey; mods = shortcut.Value.Modifiers; display = shortcut.Value.ToString(); }
                else if (e.Value is ConfigEntry<KeyCode> bare) { main = bare.Value; display = bare.Value.ToString(); }
                else continue;
                // KeyCode.None marks an unbound key, which cannot clash.
                if (main == KeyCode.None) continue;

                // Modifier paths are sorted, so the same modifiers in any order give one combo.
                // Paths "b" and "a" with main "k" give "a+b|k". A bare key gives "|k", the same
                // form the game and Eldenheim rows use, so they group together.
                string combo = string.Join("+", mods.Select(PathOf).OrderBy(x => x)) + "|" + PathOf(main);
                list.Add(new Key
                {
                    Mod = kv.Value.Metadata.Name, Name = e.Key.Key, Section = e.Key.Section,
                    Display = display,
                    Combo = combo,
                    Inactive = InactiveReason(kv.Value.Metadata.GUID, e.Key),
                    Entry = e.Value,
                });
            }
        }

        // The combat overlay's own shortcuts, from its forked config.
        var fork = EldenheimKeys.Fork();
        if (fork != null)
        {
            foreach (var e in fork)
            {
                if (e.Value is not ConfigEntry<KeyboardShortcut> s || s.Value.MainKey == KeyCode.None) continue;
                list.Add(new Key
                {
                    Mod           = "Elden Ring combat", Name = e.Key.Key, Section = e.Key.Section,
                    Display       = s.Value.ToString(),
                    Combo         = string.Join("+", s.Value.Modifiers.Select(PathOf).OrderBy(x => x)) + "|" + PathOf(s.Value.MainKey),
                    Entry         = s,
                });
            }
        }

        // Valheim's own rebindable keyboard and mouse buttons.
        try { if (ZInput.instance != null)
        {
            var dict = Buttons.GetValue(ZInput.instance) as System.Collections.IDictionary;
            if (dict != null) foreach (System.Collections.DictionaryEntry d in dict)
            {
                var type = d.Value.GetType();
                if (!(bool)(type.GetProperty("Rebindable")?.GetValue(d.Value) ?? false)) continue;
                if ((type.GetProperty("Source")?.GetValue(d.Value)?.ToString() ?? "")
                    != "KeyboardMouse") continue;
                // A button with no keyboard or mouse binding has nothing to clash with.
                string path = FirstPath(type.GetProperty("ButtonAction")?.GetValue(d.Value));
                if (string.IsNullOrEmpty(path)) continue;
                string button = (string)d.Key;
                string shown = ZInput.instance.GetBoundKeyString(button, true);
                list.Add(new Key
                {
                    Mod = "Valheim", Vanilla = true, Raw = button, Name = Pretty(button),
                    Display = string.IsNullOrEmpty(shown) ? path : Localization.instance.Localize(shown),
                    Combo = "|" + path.ToLowerInvariant(),
                });
            }
        } } catch (Exception e)
        { Plugin.Log.LogWarning("Hotkeys: could not read the game's bindings: " + e.Message); }

        // Eldenheim's binds, read from its config entries each time so the page shows
        // whatever the player has just changed.
        try
        {
            foreach (var entry in EldenheimKeys.Entries())
            {
                string path = EldenheimKeys.PathOf(entry.Value);
                if (string.IsNullOrEmpty(path)) continue;
                list.Add(new Key
                {
                    Mod = "Eldenheim", Name = entry.Definition.Key,
                    Section = entry.Description?.Description,
                    Display = EldenheimKeys.Display(entry.Value),
                    Combo = "|" + path, Entry = entry, Follows = EldenheimKeys.Follows(entry.Value),
                });
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Hotkeys: could not read Eldenheim's bindings: " + e.Message); }

        // Keys with an inactive reason are left out, and a combo held by only one key has nothing
        // to clash with.
        foreach (var g in list.Where(k => k.Inactive == null).GroupBy(k => k.Combo))
        {
            var all = g.ToList();
            if (all.Count < 2) continue;
            bool held = HeldKey(g.Key);
            foreach (var k in all)
                foreach (var o in all)
                    if (o != k && (!o.Vanilla || !k.Vanilla) && !Intended(k, o))
                        (held ? k.Shared : k.Clashes).Add(o.Vanilla ? "Valheim: " + o.Name : o.Mod + ": " + o.Name);
        }
        return list;
    }

    // Pairs that share a key on purpose: Eldenheim rows among themselves, and an
    // Eldenheim row against the game button it follows or one it replaces.
    static bool Intended(Key a, Key b)
    {
        if (a.Mod == "Eldenheim" && b.Mod == "Eldenheim") return true;   // their own aliases
        // Puts the game button, if there is one, in b, so the checks below need only one order.
        if (a.Vanilla) { (a, b) = (b, a); }
        if (!b.Vanilla || a.Mod != "Eldenheim") return false;
        return a.Follows == b.Raw || Array.IndexOf(EldenheimReplaces, b.Raw) >= 0;
    }

    static string InactiveReason(string guid, ConfigDefinition def) => null;

    // A bare modifier key is held alongside other keys rather than pressed on its
    // own, so sharing it is reported as shared rather than as a clash.
    static bool HeldKey(string combo)
    {
        // Only a bare key, one with no modifiers, counts as a held key.
        if (!combo.StartsWith("|")) return false;
        // The text after the last '/', so "|<keyboard>/leftshift" gives "leftshift", matched by
        // ending to cover left and right variants.
        string name = combo.Substring(combo.LastIndexOf('/') + 1);
        return name.EndsWith("shift") || name.EndsWith("ctrl") || name.EndsWith("control")
            || name.EndsWith("alt") || name.EndsWith("meta") || name.EndsWith("command")
            || name.EndsWith("windows");
    }

    static string PathOf(KeyCode k)
    {
        // If the game's conversion fails, "key/" plus the lowercased KeyCode name still gives
        // every key a comparable path.
        try { return ((string)ToPath.Invoke(null, new object[] { k, false }))?.ToLowerInvariant(); }
        catch { return "key/" + k.ToString().ToLowerInvariant(); }
    }

    static string Pretty(string n)
    {
        // Spaces words and keeps only the first capital: "SecondaryAttack" becomes "Secondary
        // attack". A one-letter name is returned as is.
        string s = System.Text.RegularExpressions.Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " ");
        return s.Length > 1 ? s.Substring(0, 1) + s.Substring(1).ToLowerInvariant() : s;
    }
}
