using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RuneheimCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// Asks whether a piece of UI belongs to another mod and should keep its own look.
    ///  - names in "Never restyle" (object, mod or mod file names), and anything the theme marks
    ///    as never, are always left alone;
    ///  - anything under a supported root (see AddSupportedRoot) is ours to dress;
    ///  - with "Leave other mods UI alone" on, widgets carrying another mod's components, and the
    ///    custom GUI layers, keep their own look.
    /// Our own GUIs (rhui_*, CydaDor, PT_*) always count as ours. The answer walks up the parent
    /// chain, so shared scripts inside a mod's panel belong to the mod.
    /// </summary>
    public static class ForeignUi
    {
        // Assembly prefixes of the game, its libraries, Runeheim and Path of Valheiman — never foreign.
        private static readonly string[] OwnPrefixes = { "assembly_", "UnityEngine", "Unity.", "TextMeshPro", "Assembly-CSharp",
            "gui_framework", "Splatform", "PlayFab", "SoftReferenceableAssets", "MagicaCloth", "com.rlabrecque", "com.unity", "Autodesk", "Newtonsoft", "SingularityGroup",
            "Rune", "PathOfValheiman", "Jotunn", "mscorlib", "System", "Mono." };

        // Other mods' component types that copy game parts; they don't make a widget foreign.
        private static readonly HashSet<string> GamePartClones = new HashSet<string> { "VNEI.UI.TabButton" };

        /// <summary>Object names of structural roots we know how to theme; everything under one of
        /// these is dressed.</summary>
        private static readonly HashSet<string> SupportedRoots = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The caches are cleared because cached answers may change once a new root counts as
        /// supported.
        /// </summary>
        public static void AddSupportedRoot(string objectName) { SupportedRoots.Add(objectName); cache.Clear(); chainMemo.Clear(); }
        public static bool IsSupportedRoot(string objectName) => SupportedRoots.Contains(objectName);

        public static ConfigEntry<bool> LeaveOthers;
        public static ConfigEntry<string> NeverRestyle;
        public static ConfigEntry<bool> ThemeOthers;

        public static void Bind(ConfigFile c)
        {
            LeaveOthers = c.Bind("Other mods", "Leave other mods UI alone", true,
                "On: buttons and panels that other mods add inside the game's windows keep their own look; only the game's UI and supported mods are restyled there. Their own windows: see Theme other mods windows.");
            NeverRestyle = c.Bind("Other mods", "Never restyle", "",
                "Comma-separated object names, mod names or mod file names whose UI CydaDor never restyles, e.g. 'Quick Stack, AzuCraftyBoxes, MyWindow'.");
            ThemeOthers = c.Bind("Other mods", "Theme other mods windows", true,
                "On: other mods' own windows built from the game's standard parts (wooden panel, buttons, fields, checkboxes) get the current theme. Windows with their own art, and anything in Never restyle, keep their look.");
            // A null words array makes Words() re-split the new list on its next call.
            NeverRestyle.SettingChanged += (s, a) => { cache.Clear(); chainMemo.Clear(); words = null; };
            LeaveOthers.SettingChanged += (s, a) => { cache.Clear(); chainMemo.Clear(); };
            cache.Clear(); chainMemo.Clear(); words = null;
        }

        private static string[] words;

        /// <summary>
        /// Entries hold an expiry time and the transform, so a hit is used only for that same
        /// object and before it expires.
        /// </summary>
        private static readonly Dictionary<int, (bool skip, float t, Transform so)> cache
            = new Dictionary<int, (bool skip, float t, Transform so)>();
        private static readonly Dictionary<Type, string> asmNames = new Dictionary<Type, string>();
        /// <summary>
        /// The key includes the "ours" flag because the same ancestor can answer differently
        /// depending on it.
        /// </summary>
        private static readonly Dictionary<long, (bool leave, float t, Transform so)> chainMemo
            = new Dictionary<long, (bool leave, float t, Transform so)>();

        public static bool OnNeverList(Transform t)
        {
            var words = Words();
            if (words.Length == 0 || t == null) return false;
            for (var x = t; x != null; x = x.parent)
            {
                var n = x.name;
                // Names match on case-insensitive substrings anywhere up the chain.
                if (words.Any(w => n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
                buf.Clear();
                x.GetComponents(buf);
                foreach (var mb in buf)
                    if (mb != null && Matches(mb.GetType().Assembly, AsmName(mb.GetType()), words)) return true;
            }
            return false;
        }

        // GetType().Assembly.GetName() allocates an AssemblyName per call and this is asked of every
        // widget the sweep dresses; the answer never changes.
        private static string AsmName(Type ty)
        {
            if (!asmNames.TryGetValue(ty, out var an)) asmNames[ty] = an = ty.Assembly.GetName().Name;
            return an;
        }

        private static readonly List<MonoBehaviour> buf = new List<MonoBehaviour>();

        public static bool Skip(Transform t)
        {
            if (t == null) return false;
            // Before Bind runs, this counts as "leave other mods alone".
            bool leave = LeaveOthers == null || LeaveOthers.Value;
            var words = Words();
            // Fast path: with nothing that could skip a widget, no walk or cache entry is made.
            if (!leave && words.Length == 0 && !RuneheimCore.RhTheme.IsNever(t)) return false;
            int id = t.GetInstanceID();
            float now = Time.unscaledTime;
            if (cache.TryGetValue(id, out var c) && c.t > now && c.so == t) return c.skip;
            bool skip = false;
            try { skip = Decide(t, leave, words); }
            catch (Exception e) { RhSafe.Swallowed(e); }
            // The cache is dropped wholesale past 20000 entries rather than trimmed.
            if (cache.Count > 20000) cache.Clear();
            cache[id] = (skip, now + 30f, t);
            return skip;
        }

        private static bool Decide(Transform t, bool leave, string[] list)
        {
            if (RhTheme.IsNever(t)) return true;
            var front = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
            var back = GUIManager.CustomGUIBack != null ? GUIManager.CustomGUIBack.transform : null;
            return Chain(t, false, leave, list, front, back, Time.unscaledTime);
        }

        // Memoised ancestor walk: each ancestor visited keeps its answer for 30 seconds, so queries
        // from sibling widgets share work instead of each re-walking to the scene root.
        private static bool Chain(Transform x, bool ours, bool leave, string[] list, Transform front, Transform back, float now)
        {
            if (x == null) return false;
            // Instance id shifted left with the ours flag in bit 0. For example, id 5 gives key
            // 10, or 11 when ours.
            long key = ((long)x.GetInstanceID() << 1) | (ours ? 1L : 0L);
            if (chainMemo.TryGetValue(key, out var m) && m.t > now && m.so == x) return m.leave;
            bool r = ChainStep(x, ours, leave, list, front, back, now);
            // This memo is also cleared wholesale, past 40000 entries.
            if (chainMemo.Count > 40000) chainMemo.Clear();
            chainMemo[key] = (r, now + 30f, x);
            return r;
        }

        private static bool ChainStep(Transform x, bool ours, bool leave, string[] list, Transform front, Transform back, float now)
        {
                var go = x.gameObject;
                var n = go.name;
                // Once set, ours passes up to every ancestor checked after this one.
                if (n.StartsWith("rhui_") || n.StartsWith("CydaDor") || n.StartsWith("PT_"))
                    ours = true;
                // A never-list name wins over everything, including supported roots and our own
                // names.
                if (list.Length > 0 && list.Any(w => n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;
                // A supported root ends the walk: everything below it is dressed.
                if (SupportedRoots.Contains(n))
                    return false;
                // The custom GUI layers end the walk. They are left alone unless the setting is
                // off or the widget is ours.
                if (x == front || x == back)
                    return leave && !ours;
                buf.Clear();
                x.GetComponents(buf);
                var windowRoot = false;
                bool gamePanel = IsGamePanel(x);
                foreach (var mb in buf)
                {
                    if (mb == null) continue;
                    if (GamePartClones.Contains(mb.GetType().FullName)) continue;
                    var asm = mb.GetType().Assembly;
                    var an = AsmName(mb.GetType());
                    if (list.Length > 0 && Matches(asm, an, list)) return true;
                    // A game window root ends the walk after the loop, but a never-list or foreign
                    // component on the same object still wins.
                    if (an == "assembly_valheim" && IsWindowRoot(mb)) windowRoot = true;
                    if (leave && !ours && !gamePanel && IsForeign(an)) return true;
                }
                if (windowRoot) return false;
                // Reaching the scene root without a verdict means the widget is dressed.
                return Chain(x.parent, ours, leave, list, front, back, now);
        }

        /// <summary>The game's own inventory panels (crafting, player, container, inventory root):
        /// components other mods add there don't make the panel foreign.</summary>
        private static bool IsGamePanel(Transform x)
        {
            var inv = InventoryGui.instance;
            if (inv == null) return false;
            return x == inv.m_crafting || x == inv.m_player || x == inv.m_container || x == inv.m_inventoryRoot;
        }

        private static bool IsWindowRoot(MonoBehaviour mb)
        {
            return mb is InventoryGui || mb is Hud || mb is Minimap || mb is Menu || mb is StoreGui
                || mb is TextsDialog || mb is Chat || mb is FejdStartup || mb is Settings || mb is Console
                || mb is MessageHud || mb is Game || mb is ZNet;
        }

        private static bool IsForeign(string asm)
        {
            // Case-insensitive, so "Rune" also covers RuneheimCore and CydaDor.
            foreach (var p in OwnPrefixes) if (asm.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        private static readonly Dictionary<Assembly, string> modName = new Dictionary<Assembly, string>();

        private static bool Matches(Assembly asm, string an, string[] list)
        {
            if (!modName.TryGetValue(asm, out var mn))
            {
                // Assemblies with no loaded plugin cache an empty name and match only on the
                // assembly name.
                mn = "";
                foreach (var info in Chainloader.PluginInfos.Values)
                    if (info.Instance != null && info.Instance.GetType().Assembly == asm)
                    { mn = info.Metadata.Name + "|" + info.Metadata.GUID; break; }
                modName[asm] = mn;
            }
            foreach (var w in list)
                if (an.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0
                    || mn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static string[] Words()
        {
            if (words != null) return words;
            // Entries shorter than two characters are dropped, such as blanks from a trailing
            // comma.
            words = (NeverRestyle?.Value ?? "").Split(',').Select(w => w.Trim()).Where(w => w.Length > 1).ToArray();
            return words;
        }
    }
}
