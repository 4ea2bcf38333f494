using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CydaDor
{
    // Gives the Beyond mod's menu and its Prophecy window the Path of Valheiman look:
    // the window art, tiles and chips on its panels and buttons, and its text mirrored
    // in the theme's fonts. The menu is found under Jotunn's front GUI; the Prophecy
    // window is dressed by a Harmony postfix on Beyond's own rebuild, and only when
    // that build really made it. Everything is undone when the theme goes off.
    public class BeyondSkin : MonoBehaviour
    {
        /// <summary>
        /// The theme has to be on as well as the mod. An unset ThemeOthers setting counts as on;
        /// only an explicit false turns this skin off.
        /// </summary>
        private static bool On => Plugin.Enabled.Value && PovTheme.Active &&
            (ForeignUi.ThemeOthers == null || ForeignUi.ThemeOthers.Value);
        private static BeyondSkin instance;

        private sealed class Win
        {
            public Transform Root;
            public ThemeUndo Undo;
            /// <summary>
            /// Set after the first pass, which also dresses inactive children. Later passes look
            /// only at what is shown.
            /// </summary>
            public bool Ahead;          // dressed once already, while still hidden
            /// <summary>
            /// Keyed by Image instance ID, holding the rect size when it was last dressed or given
            /// up on.
            /// </summary>
            public readonly Dictionary<int, Vector2> Done = new Dictionary<int, Vector2>();
            /// <summary>
            /// Keyed by legacy Text instance ID, holding the TextMeshPro copy that shows its text.
            /// </summary>
            public readonly Dictionary<int, TMP_Text> Mirrors = new Dictionary<int, TMP_Text>();
            /// <summary>
            /// Legacy Texts switched off in favour of a mirror; they are switched back on when the
            /// window is restored.
            /// </summary>
            public readonly List<Text> Hidden = new List<Text>();
        }
        private Win menu;
        private Win prophecy;
        private float nextFind;

        private void Awake() { instance = this; }

        private static bool hooked;
        private static int hookTries;
        private static FieldInfo fPanel;
        private static bool warned;

        private void Hook()
        {
            if (!Chainloader.PluginInfos.ContainsKey("brom8.beyond"))
            {
                // Hook runs only from the once-a-second search while the menu is unfound, so each
                // try is about a second apart.
                if (++hookTries > 60) hooked = true;    // about a minute; then it stops looking
                return;
            }
            // Set before the lookup, so a failed lookup or patch is never tried again.
            hooked = true;
            try
            {
                Type t = AccessTools.TypeByName("Beyond.Plugin.Runtime.ProphecyView");
                var build = t != null ? AccessTools.Method(t, "Build") : null;
                // Read later with a null target, so it is used as a static field.
                fPanel = t != null ? AccessTools.Field(t, "_panel") : null;
                if (build == null)
                {
                    Plugin.Log.LogWarning("Beyond prophecies: this Beyond version builds its Prophecy window differently; it keeps its own look");
                    return;
                }
                new Harmony("welnelix.cydador.beyond")
                    .Patch(build, postfix: new HarmonyMethod(typeof(BeyondSkin), nameof(AfterProphecyBuild)));
                Plugin.Log.LogInfo("Beyond: its Prophecy window gets the Path of Valheiman look.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Beyond prophecies: " + e.Message); }
        }

        // Beyond built (or rebuilt) the Prophecy window: is this the window this mod
        // knows, and can it be dressed at all right now? Anything else is left exactly
        // as Beyond made it.
        private static void AfterProphecyBuild()
        {
            try
            {
                var s = instance;
                // Beyond can rebuild before this component wakes or after it is destroyed. Those
                // builds are left alone.
                if (s == null || !On) return;
                GameObject panel = fPanel?.GetValue(null) as GameObject;
                Transform root = panel != null ? panel.transform : null;
                if (root == null)
                {
                    // The warning is static, so it is logged at most once per session however
                    // often Beyond rebuilds.
                    if (!warned) { warned = true; Plugin.Log.LogWarning("Beyond: its Prophecy window wasn't where this version keeps it; it keeps its own look."); }
                    return;
                }
                // A different panel object means the old Win's IDs and mirrors belong to the old
                // window. Its dress is undone and it starts fresh.
                if (s.prophecy != null && s.prophecy.Root != root) s.Restore(ref s.prophecy);
                if (s.prophecy == null)
                    s.prophecy = new Win { Root = root, Undo = new ThemeUndo { Root = (RectTransform)root } };
                // the window was just rebuilt, so it is dressed right away, hidden parts included
                s.Pass(s.prophecy, true, true);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Beyond prophecies: " + e.Message); }
        }

        private void LateUpdate()
        {
            // Runs every frame while off. Restore does nothing on a null Win, so after the first
            // restore this is cheap.
            if (!On) { Restore(ref menu); Restore(ref prophecy); return; }
            // The menu is searched for at most once a second, and only until it is found.
            if (menu == null && Time.unscaledTime >= nextFind)
            {
                nextFind = Time.unscaledTime + 1f;
                if (!hooked) Hook();
                GameObject gui = Jotunn.Managers.GUIManager.CustomGUIFront;
                Transform pres = gui != null ? gui.transform.Find("Beyond presentation") : null;
                Transform m = pres != null ? pres.Find("Beyond menu") : null;
                if (m != null)
                    menu = new Win { Root = m, Undo = new ThemeUndo { Root = (RectTransform)m } };
            }
            if (menu != null)
            {
                // A destroyed root compares equal to null. The Win is dropped without an undo, and
                // the next search picks up a new menu.
                if (menu.Root == null) menu = null;
                else if (!menu.Ahead)
                {
                    menu.Ahead = true;
                    using (Perf.Time("beyond ahead")) Pass(menu, true, false);
                }
                else if (menu.Root.gameObject.activeInHierarchy)
                    using (Perf.Time("beyond pass")) Pass(menu, false, false);
            }
            if (prophecy != null)
            {
                if (prophecy.Root == null) prophecy = null;
                else if (prophecy.Root.gameObject.activeInHierarchy)
                    using (Perf.Time("beyond prophecy pass")) Pass(prophecy, false, true);
            }
        }

        private static readonly List<Image> buf = new List<Image>();
        private static readonly List<Text> tbuf = new List<Text>();

        // With hidden set, inactive children are dressed too, so the menu can be
        // dressed once ahead while it is still hidden; later passes only look at what
        // is shown. A picture is dressed again only when its size has changed.
        private void Pass(Win w, bool hidden, bool prophecyWindow)
        {
            buf.Clear();
            w.Root.GetComponentsInChildren(hidden, buf);
            foreach (Image img in buf)
            {
                // The rhui_ prefix marks objects this mod added. Without the check it would dress
                // or mirror its own art.
                if (img == null || img.name.StartsWith("rhui_")) continue;
                int id = img.GetInstanceID();
                Vector2 now = img.rectTransform.rect.size;
                // Redressed only when the size moves by a unit or more. For example, 300x100 to
                // 300.5x100 gives 0.25 and is skipped.
                if (w.Done.TryGetValue(id, out Vector2 was) && (was - now).sqrMagnitude < 1f) continue;
                // A false from Dress leaves no entry, so it is retried next pass. A throwing
                // picture is recorded anyway so it is not retried every frame until its size
                // changes.
                try { if (Dress(w, img, prophecyWindow)) w.Done[id] = now; }
                catch (Exception e) { Plugin.Log.LogDebug("Beyond skin " + img.name + ": " + e.Message); w.Done[id] = now; }
            }
            // Pictures are dressed before the theme fonts load. Text mirroring waits for them.
            if (!Fonts.Ready) return;
            tbuf.Clear();
            w.Root.GetComponentsInChildren(hidden, tbuf);
            foreach (Text t in tbuf)
            {
                if (t == null || t.name.StartsWith("rhui_")) continue;
                int id = t.GetInstanceID();
                if (!w.Mirrors.TryGetValue(id, out TMP_Text m) || m == null)
                {
                    // Norse-font text and anything inside a Selectable, such as a button label,
                    // get the serif face.
                    bool serif = (t.font != null && t.font.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                 t.GetComponentInParent<Selectable>() != null;
                    m = UiUtil.NewText("rhui_text", t.transform, t.fontSize, t.color, t.alignment, Vector2.zero, serif);
                    UiUtil.Stretch(m.rectTransform, 0);
                    m.raycastTarget = false;
                    m.richText = t.supportRichText;
                    w.Mirrors[id] = m;
                    w.Hidden.Add(t);
                }
                Follow(t, m);
            }
        }

        private static void Follow(Text t, TMP_Text m)
        {
            // The original is switched off again each pass in case its owner switched it back on.
            if (t.enabled) t.enabled = false;
            if (m.gameObject.activeSelf != t.gameObject.activeSelf) m.gameObject.SetActive(t.gameObject.activeSelf);
            string txt = t.text ?? "";
            if (m.text != txt) m.text = txt;
            if (m.color != t.color) m.color = t.color;
            // Horizontal Overflow maps to no wrapping; Wrap maps to normal wrapping.
            TextWrappingModes wrap = t.horizontalOverflow == HorizontalWrapMode.Overflow ? TextWrappingModes.NoWrap : TextWrappingModes.Normal;
            if (m.textWrappingMode != wrap) m.textWrappingMode = wrap;
            if (t.resizeTextForBestFit)
            {
                if (!m.enableAutoSizing) m.enableAutoSizing = true;
                m.fontSizeMax = t.resizeTextMaxSize;
                // The minimum is clamped so it never exceeds the maximum. A minimum of 20 with a
                // maximum of 14 becomes 14.
                m.fontSizeMin = Mathf.Min(t.resizeTextMinSize, t.resizeTextMaxSize);
            }
            else
            {
                // Fixed-size text may still shrink to 75% to fit. Size 20 ranges from 15 to 20.
                if (!m.enableAutoSizing) m.enableAutoSizing = true;
                m.fontSizeMax = t.fontSize;
                m.fontSizeMin = t.fontSize * 0.75f;
            }
            // Vertical overflow is allowed, so text past the rect is drawn rather than cut.
            if (m.overflowMode != TextOverflowModes.Overflow) m.overflowMode = TextOverflowModes.Overflow;
        }

        // The window itself gets the theme's window art, a large button a tile with a
        // tint-only transition, a small one a chip, and a plain untextured panel a
        // tile; anything that already has art of its own is left alone.
        private static bool Dress(Win w, Image img, bool prophecyWindow)
        {
            Rect r = img.rectTransform.rect;
            // Returning false keeps the picture out of Done, so the next pass tries again.
            if (r.width < 2f || r.height < 2f) return false;    // not laid out yet
            var undo = w.Undo;
            // The root's own picture counts as the window. On the menu only, a sprite-less direct
            // child of at least 600x400 does too.
            bool isRoot = img.transform == w.Root ||
                          (!prophecyWindow && img.transform.parent == w.Root && img.sprite == null && r.width >= 600 && r.height >= 400);
            if (isRoot)
            {
                Sprite s = PovTheme.Window(r.width, r.height);
                // No window art for this size. Returning true records it, so nothing is tried
                // again until the size changes.
                if (s == null) return true;
                // Kept before any change, so the undo puts back the original sprite, type and
                // colour.
                undo.Keep(img);
                img.sprite = s; img.type = Image.Type.Simple; img.color = Color.white;
                foreach (Shadow sh in img.GetComponents<Shadow>()) { undo.Keep(sh); sh.enabled = false; }
                return true;
            }
            Selectable sel = img.GetComponent<Selectable>();
            // Only buttons whose transition drives this picture, or no picture at all, are
            // restyled here.
            if (sel is Button && (sel.targetGraphic == img || sel.targetGraphic == null))
            {
                // A large button keeps its outline and gets a colour-tint transition in place of
                // any sprite swap.
                if (r.width >= 160 && r.height >= 100) { Tile(img, r, undo, true); TintOnly(sel, undo); return true; }
                ThemeRules.Chip(img, sel, r, undo);
                return true;
            }
            // Returning true records these as done, so they are not looked at again each pass.
            if (img.sprite != null || sel != null) return true;     // already art, not ours
            if (r.width < 80 || r.height < 40) return true;         // too small for a tile
            Tile(img, r, undo, false);
            return true;
        }

        // A plain panel becomes a filled tile, with an edge where the theme has one
        // for its size; unless its outline is kept, its shadows are turned off.
        private static void Tile(Image img, Rect r, ThemeUndo undo, bool keepOutline)
        {
            Sprite s = PovTheme.TileFill(r.width, r.height);
            // With no fill for this size the picture is left untouched and nothing is kept for
            // undo.
            if (s == null) return;
            undo.Keep(img);
            img.sprite = s; img.type = Image.Type.Simple;
            img.color = PovTheme.HexColor(PovTheme.SlotFill);
            if (!keepOutline)
            {
                foreach (Shadow sh in img.GetComponents<Shadow>()) { undo.Keep(sh); sh.enabled = false; }
            }
            Sprite edge = PovTheme.TileEdge(r.width, r.height);
            // A tile redressed after a size change reuses the edge it already has.
            Transform old = img.transform.Find("rhui_edge");
            var e = old != null ? old.GetComponent<Image>() : null;
            if (edge == null)
            {
                // The new size has no edge, so an edge made for an earlier size is hidden.
                if (e != null) e.enabled = false;
                return;
            }
            if (e == null)
            {
                e = UiUtil.NewImage("rhui_edge", img.transform, PovTheme.SlotFrame);
                e.raycastTarget = false;
                UiUtil.Stretch(e.rectTransform, 0);
            }
            e.enabled = true;
            e.sprite = edge;
            // As first child it draws under the picture's other children, such as labels and
            // icons.
            e.transform.SetAsFirstSibling();
        }

        private static void TintOnly(Selectable sel, ThemeUndo undo)
        {
            undo.Keep(sel);
            sel.transition = Selectable.Transition.ColorTint;
            // Clears the sprite-swap states so hover and press only tint.
            sel.spriteState = default;
            ColorBlock cb = sel.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.25f, 1.2f, 1.1f, 1f);
            cb.selectedColor = Color.white;
            cb.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            cb.disabledColor = new Color(0.7f, 0.7f, 0.7f, 0.8f);
            cb.fadeDuration = 0.08f;
            sel.colors = cb;
        }

        private void Restore(ref Win w)
        {
            if (w == null) return;
            foreach (Text t in w.Hidden) if (t != null) t.enabled = true;
            // Texts are switched back on first, so a failing undo still leaves them readable.
            try { w.Undo?.Restore(); } catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Skins\\BeyondSkin.cs", 212, "Restore"); }
            // Cleared so the next pass or search starts a fresh Win.
            w = null;
        }

        private void OnDestroy()
        {
            Restore(ref menu);
            Restore(ref prophecy);
            // Cleared only if no newer instance has replaced this one.
            if (instance == this) instance = null;
        }
    }
}
