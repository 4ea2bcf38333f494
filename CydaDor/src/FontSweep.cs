using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Re-dresses the game's (and Jotunn GUIs') text with our fonts while the plugin is on and
    /// our fonts are loaded.
    ///
    /// Ways in:
    ///  - Harmony postfixes on OnEnable for every TextMeshProUGUI and on the font, material and
    ///    size setters, so a freshly created or re-fonted label dresses at once;
    ///  - labels whose text changes while not on one of our faces are queued and dressed in
    ///    the next LateUpdate;
    ///  - a full sweep over every TMP_Text in the scene, on the first pass and then at most
    ///    every two minutes while no local player exists.
    ///
    /// The face for each label comes from Fonts.ForText. Other mods' UI (see ForeignUi) and
    /// Path of Valheiman's own branded labels (RuneReveal/CorruptedLabel) are left alone.
    /// Italics are dropped on dressed labels. Inventory labels that FitsHere allows autosize
    /// below their old size. Switching off restores every remembered original.
    /// </summary>
    public class FontSweep : MonoBehaviour
    {
        /// <summary>
        /// What a label looked like before its first dressing, which Restore puts back.
        /// </summary>
        private class Orig
        {
            public TMP_Text T;
            public TMP_FontAsset Font;
            public FontStyles Style;
            public bool Fit;   // we adjusted autosizing
            public bool Auto;
            public float Min, Max, Size;
        }

        private static FontSweep live;
        /// <summary>
        /// Static re-entrancy guard shared by every hook. While it is set, setter postfixes ignore
        /// the writes we make ourselves.
        /// </summary>
        private static bool dressing;
        /// <summary>
        /// Keyed by instance id. T is kept so dead widgets can be detected and pruned.
        /// </summary>
        private readonly Dictionary<int, Orig> seen = new Dictionary<int, Orig>();
        private readonly List<TMP_Text> queued = new List<TMP_Text>();
        private static void Now(TMP_Text t)
        {
            var s = live;
            if (s == null || !s.on || dressing || t == null) return;
            dressing = true; // dressing sets the font, which would fire the font-setter hook again
            try { s.Dress(t); } catch (System.Exception e) { RhSafe.Swallowed(e); } finally { dressing = false; }
        }

        /// <summary>Dresses one label: real font swap, material fix, no italics, and (for fitting
        /// inventory labels) its autosize window. Safe to call on an already-dressed label.</summary>
        private void Dress(TMP_Text t)
        {
            var cur = t.font;
            int id = t.GetInstanceID();
            // Removing the entry also keeps Restore from touching a label that the brand text now
            // owns.
            if (PovBrand(t)) { seen.Remove(id); return; } // the mod's own runes/brand text: theirs to dress
            Orig first;
            seen.TryGetValue(id, out first);
            // Originals are recorded on first dressing, so later passes pick the face from the
            // game font even while ours is worn.
            var styleBase = first != null ? first.Font : cur; // dress from the game's face, never from our own
            // A label never seen before that already wears one of our faces has no game original
            // to record.
            if (styleBase != null && styleBase.name.StartsWith("rhui_") && first == null) return; // a clone of ours mid-build
            var want = Fonts.ForText(t, styleBase);
            if (want == null) return;
            if (ForeignUi.Skip(t.transform)) return;
            if (first == null)
            {
                // Recorded once, so Restore returns the pre-Runeheim font however many times the
                // label is re-dressed.
                first = new Orig { T = t, Font = cur, Style = t.fontStyle };
                seen[id] = first;
                // Marks that there is something to restore when switched off.
                applied = true;
            }
            if (t.font != want) t.font = want;
            FixMaterial(t);
            // Never let our faces render in italics
            if ((t.fontStyle & FontStyles.Italic) != 0) t.fontStyle &= ~FontStyles.Italic;
            // Where FitsHere allows it, let the label autosize between 55% (at least 7) and its current
            // size, remembering the original settings for Restore.
            if (!first.Fit && FitsHere(t))
            {
                first.Fit = true;
                first.Auto = t.enableAutoSizing;
                first.Min = t.fontSizeMin; first.Max = t.fontSizeMax; first.Size = t.fontSize;
                if (!t.enableAutoSizing)
                {
                    // For example, size 20 autosizes between 11 and 20, and size 10 between 7 and
                    // 10.
                    t.fontSizeMax = t.fontSize; t.fontSizeMin = Mathf.Max(7f, t.fontSize * 0.55f);
                    t.enableAutoSizing = true;
                }
            }
        }

        /// <summary>Path of Valheiman labels that carry their own brand typography: a norsebold face under
        /// one of the mod's RuneReveal or CorruptedLabel scripts.</summary>
        private static bool PovBrand(TMP_Text t)
        {
            var f = t.font;
            // A cheap font-name test runs first, so the parent walk only happens for norsebold
            // labels.
            if (f == null || f.name.IndexOf("norsebold", System.StringComparison.OrdinalIgnoreCase) < 0) return false;
            for (var up = t.transform; up != null; up = up.parent)
                foreach (var mb in up.GetComponents<MonoBehaviour>())
                {
                    if (mb == null) continue;
                    var ty = mb.GetType();
                    // The namespace must match too, so same-named scripts from elsewhere don't
                    // count.
                    if (ty.Namespace != "PassiveTree.UI") continue;
                    var n = ty.Name;
                    if (n == "RuneReveal" || n == "CorruptedLabel") return true;
                }
            return false;
        }

        private static bool FitsHere(TMP_Text t)
        {
            // Autosizing is only adjusted while PovSkin is dressing, and only for inventory text
            // that is not an item slot's own or deliberately sized.
            if (!PovSkin.Dressing) return false;
            var inv = InventoryGui.instance;
            if (inv == null || inv.m_inventoryRoot == null || !t.transform.IsChildOf(inv.m_inventoryRoot)) return false;
            if (t.GetComponentInParent<InventoryElement>(true) != null || PovSkin.SizedOnPurpose(t)) return false;
            return t.rectTransform.rect.width >= 4f || t.transform.parent != null;
        }

        private bool on;
        private float next;
        private bool applied; // we have widgets dressed, so watch their creation

        private void Awake() => live = this;

        private void OnEnable() => TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnText);
        private void OnDisable() => TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnText);
        private void OnText(UnityEngine.Object o)
        {
            if (!on || !(o is TMP_Text t) || t == null) return;
            // A label whose text changed while it is not on one of our faces, or is italic, is dressed
            // in the next LateUpdate.
            if (t.font == null || !t.font.name.StartsWith("rhui_") || (t.fontStyle & FontStyles.Italic) != 0) queued.Add(t);
        }

        private void LateUpdate()
        {
            using (Perf.Time("fontsweep")) LateUpdateTimed();
        }

        private void LateUpdateTimed()
        {
            // Re-evaluated every frame, so loading fonts or toggling the plugin takes effect on
            // the next LateUpdate.
            on = Plugin.Enabled.Value && Fonts.Ready && Fonts.Heading != null;
            if (!on) { queued.Clear(); if (applied) Restore(); return; }
            // Cheap work first: the labels queued by the text-changed event this frame.
            if (queued.Count > 0)
            {
                foreach (var t in queued)
                    if (t != null) Apply(t, FaceFor(t));
                queued.Clear();
                applied = true;
            }
            // The full scene walk runs on the first pass, then at most every two minutes while no local
            // player exists. New labels otherwise rely on the hooks.
            if (applied && (Time.unscaledTime < next || Player.m_localPlayer != null)) return;
            next = Time.unscaledTime + 120f;
            applied = true;

            foreach (var t in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
                if (t != null) Apply(t, FaceFor(t));
            // Pruning only runs past 4000 entries. Destroyed widgets compare equal to null under
            // Unity's object rules.
            if (seen.Count > 4000)
                foreach (int k in new List<int>(seen.Keys))
                    if (seen[k].T == null) seen.Remove(k); // forget dead widgets
        }

        /// <summary>
        /// Uses the current font, unlike Dress, which picks from the recorded original.
        /// </summary>
        private static TMP_FontAsset FaceFor(TMP_Text t) => Fonts.ForText(t, t.font);

        private static void FixMaterial(TMP_Text t)
        {
            var want = t.font; var m = t.fontSharedMaterial;
            if (want == null || m == null || want.material == null || !want.name.StartsWith("rhui_")) return;
            // The material is swapped only when it samples a texture other than our face's atlas.
            if (m.HasProperty(ShaderUtilities.ID_MainTex) && m.GetTexture(ShaderUtilities.ID_MainTex) != want.atlasTexture)
                t.fontSharedMaterial = want.material;
        }

        private void Apply(TMP_Text t, TMP_FontAsset face)
        {
            if (face == null) return;
            // Already-dressed, non-italic labels return before the costlier ForeignUi and brand
            // checks.
            if (t.font == face && (t.fontStyle & FontStyles.Italic) == 0) return;
            if (ForeignUi.Skip(t.transform) || PovBrand(t)) return; // left untouched
            int id = t.GetInstanceID();
            // Only the first record is kept, so originals are never overwritten by our own face.
            if (!seen.ContainsKey(id)) seen[id] = new Orig { T = t, Font = t.font, Style = t.fontStyle };
            if (t.font != face) t.font = face;
            FixMaterial(t);
            if ((t.fontStyle & FontStyles.Italic) != 0) t.fontStyle &= ~FontStyles.Italic;
        }

        private void Restore()
        {
            applied = false;
            // Set so the setter hooks don't redress labels while they are being restored.
            dressing = true;
            try
            {
                foreach (var o in seen.Values)
                    if (o.T != null)
                    {
                        o.T.font = o.Font;
                        o.T.fontStyle = o.Style;
                        // Autosizing is switched back before the min, max and size are written.
                        if (o.Fit) { o.T.enableAutoSizing = o.Auto; o.T.fontSizeMin = o.Min; o.T.fontSizeMax = o.Max; o.T.fontSize = o.Size; }
                    }
            }
            finally { dressing = false; }
            // Cleared so the next switch-on records fresh originals.
            seen.Clear();
        }

        // Creation hook: labels that come alive after the last sweep pass (a new panel, a re-laid-out
        // list, a dialog) still dress in the same frame they draw.
        [HarmonyPatch]
        private static class Hooks
        {
            /// <summary>
            /// Only UI labels are hooked here. Other TMP_Text labels are reached by the sweep and
            /// the text-changed queue.
            /// </summary>
            [HarmonyPatch(typeof(TextMeshProUGUI), "OnEnable"), HarmonyPostfix]
            private static void Enabled(TextMeshProUGUI __instance) => Now(__instance);

            /// <summary>
            /// The dressing guard stops our own font write inside Now from looping back here.
            /// </summary>
            [HarmonyPatch(typeof(TMP_Text), "font", MethodType.Setter), HarmonyPostfix]
            private static void FontSet(TMP_Text __instance) => Now(__instance);

            // When something else sets a material on a label that wears one of our faces and that
            // material doesn't use our atlas, put our face's own material back.
            [HarmonyPatch(typeof(TMP_Text), "fontSharedMaterial", MethodType.Setter), HarmonyPostfix]
            private static void MaterialSet(TMP_Text __instance)
            {
                if (dressing || __instance == null) return;
                try
                {
                    var f = __instance.font; var m = __instance.fontSharedMaterial;
                    if (f == null || m == null || !f.name.StartsWith("rhui_") || f.material == null) return;
                    if (!m.HasProperty(ShaderUtilities.ID_MainTex) || m.GetTexture(ShaderUtilities.ID_MainTex) == f.atlasTexture) return;
                    // The write inside fires this setter again, and the guard ends that recursion.
                    dressing = true;
                    try { __instance.fontSharedMaterial = f.material; }
                    finally { dressing = false; }
                }
                catch (System.Exception e) { RhSafe.Swallowed(e); }
            }

            // A size written to a label we autosize becomes its new cap, with the floor following it.
            [HarmonyPatch(typeof(TMP_Text), "fontSize", MethodType.Setter), HarmonyPostfix]
            private static void SizeSet(TMP_Text __instance, float value)
            {
                var s = live;
                if (s == null || dressing || __instance == null) return;
                // For example, writing 18 makes the range 9.9 to 18. Approximately skips writes
                // that already match the cap.
                if (s.seen.TryGetValue(__instance.GetInstanceID(), out var o) && o.Fit && __instance.enableAutoSizing && !Mathf.Approximately(__instance.fontSizeMax, value))
                {
                    dressing = true;
                    try { __instance.fontSizeMax = value; __instance.fontSizeMin = Mathf.Max(7f, value * 0.55f); }
                    finally { dressing = false; }
                }
                Now(__instance);
            }
        }
    }
}
