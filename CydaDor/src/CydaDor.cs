/*
 * Recolours the rarity images that another patch places on inventory-grid and hotbar slots, and
 * keeps skill-dialog level numbers clear of bonus text. Harmony postfixes on the grid and hotbar
 * updates find each slot's frame, fill and glow images by name and cache them per slot. While the
 * feature switches are on, those images are made more vivid for items with a rarity name, and
 * hover overlays are added to grid slots; otherwise the stored colours and sprites are put back.
 * SkillRows and FitToText are MonoBehaviours that adjust layout every frame or every few frames.
 */
using BepInEx;
using HarmonyLib;
using RuneheimCore;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // ================ RarityKit.cs ================

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class RarityKit
    {
        /// <summary>
        /// Per-slot cache keyed by the slot element; entries stay after a switch-off so Restore can
        /// run, and destroyed keys are pruned every ten seconds.
        /// </summary>
        private static readonly Dictionary<InventoryElement, Cell> cells
            = new Dictionary<InventoryElement, Cell>();
        /// <summary>
        /// Shared scratch list for GetComponentsInChildren, reused across calls to avoid a fresh
        /// allocation per slot.
        /// </summary>
        private static readonly List<Image> buf = new List<Image>();
        /// <summary>
        /// Per-slot state: the found images, the sprites to put back, each image's colour before
        /// boosting (Base) and the colour last written (Set). NextFind throttles image lookups for
        /// hotbar slots.
        /// </summary>
        internal class Cell
        {
            public Image Frame, Fill, Glow;
            public Image Hover;
            public Image HoverLift;
            public Sprite FrameWas, FillWas;
            public float NextFind;
            public Color FrameBase, FillBase, GlowBase;
            public Color FrameSet, FillSet, GlowSet;
        }
        /// <summary>
        /// All three switches must be true for styling to apply.
        /// </summary>
        private static bool On => Plugin.Enabled.Value && PovBridge.Present && PovTheme.Active;
        /// <summary>
        /// Ordered after the named Harmony patch and at low priority, so these colour changes land
        /// on top of that patch's output in the same update.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyAfter("treextr.pathofvalheiman")]
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(InventoryGrid __instance)
        {
            // The element list is read through a field reference to the private "m_elements"; if
            // that reference could not be made, the postfix does nothing.
            var elements = __instance != null && GridElements != null
                ? GridElements(__instance) : null;
            if (elements == null)
            {
                return;
            }
            bool on = On;
            // Switched off with nothing cached means nothing to restore, so the loop is skipped.
            if (!on && cells.Count == 0)
            {
                return;
            }
            // Inventory and width lookups are guarded separately; a failure leaves inv null or
            // width 0, which later makes every item null rather than ending the update.
            Inventory inv = null;
            try { inv = __instance.GetInventory(); } catch (Exception e) { RhSafe.Swallowed(e); }
            int width = 0;
            try { width = inv != null ? inv.GetWidth() : 0; } catch (Exception e) { RhSafe.Swallowed(e); }
            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement e = elements[i];
                if (e == null)
                {
                    continue;
                }
                cells.TryGetValue(e, out var c);
                if (!on)
                {
                    if (c != null)
                    {
                        Restore(c);
                    }
                    continue;
                }
                // Lookup is repeated while neither frame nor fill has been found, since the rarity
                // images may be added to the slot after the first update.
                if (c == null || (c.Frame == null && c.Fill == null))
                {
                    c = Find(e, c);
                    cells[e] = c;
                }
                // Elements are laid out row by row, so index i maps to column i % width and row i
                // / width; with width 8, element 10 is (2, 1).
                ItemDrop.ItemData item =
                    inv != null && width > 0 ? inv.GetItemAt(i % width, i / width) : null;
                Colours(c, PovBridge.RarityKitName(item) != null);
                Hover(e, c, item != null);
            }
            if (Time.unscaledTime > nextPrune)
            {
                nextPrune = Time.unscaledTime + 10f;
                Prune();
            }
        }
        private static Cell Find(InventoryElement e, Cell old)
        {
            // The old cell is reused so its hover images and stored colours survive a fresh
            // lookup.
            Cell c = old ?? new Cell();
            buf.Clear();
            // Inactive children are included so hidden rarity images are still found; if names
            // repeat, the last match wins.
            e.GetComponentsInChildren(true, buf);
            foreach (Image i in buf)
            {
                if (i == null)
                {
                    continue;
                }
                if (i.name == "RarityFrame2")
                {
                    c.Frame = i;
                }
                else if (i.name == "RarityFill")
                {
                    c.Fill = i;
                }
                else if (i.name == "RarityGlow")
                {
                    c.Glow = i;
                }
            }
            return c;
        }
        private static void Colours(Cell c, bool on)
        {
            // A stored frame sprite is put back before recolouring, so the frame keeps its own
            // art.
            if (c.Frame != null && c.FrameWas != null)
            {
                c.Frame.sprite = c.FrameWas;
                c.FrameWas = null;
            }
            Vivid(c.Frame, ref c.FrameBase, ref c.FrameSet, on);
            // Fill alpha is multiplied by 2.4 and glow alpha by 3 for rarity items, capped at 1; a
            // glow alpha of 0.4 becomes 1.0, a fill alpha of 0.3 becomes 0.72.
            Boost(c.Fill, ref c.FillBase, ref c.FillSet, on ? 2.4f : 0f);
            Boost(c.Glow, ref c.GlowBase, ref c.GlowSet, on ? 3f : 0f);
        }
        /// <summary>
        /// Raises saturation by 1.4 and value by 1.35, each capped at 1, and forces full alpha; HSV
        /// (0.6, 0.5, 0.6) becomes (0.6, 0.7, 0.81).
        /// </summary>
        private static void Vivid(Image img, ref Color baseColor, ref Color set, bool on)
        {
            if (img == null || !img.gameObject.activeSelf)
            {
                return;
            }
            Color now = img.color;
            // A colour that differs from what was last written was changed elsewhere, so it
            // becomes the new base; without this check each update would boost the already boosted
            // colour and compound it.
            if (now != set)
            {
                baseColor = now;
            }
            Color want = baseColor;
            if (on)
            {
                Color.RGBToHSV(baseColor, out float h, out float s, out float v);
                want = Color.HSVToRGB(h, Mathf.Min(1f, s * 1.4f), Mathf.Min(1f, v * 1.35f));
                want.a = 1f;
            }
            if (now != want)
            {
                img.color = want;
            }
            // Set is recorded even when nothing was written, so the next call can tell its own
            // colour from an outside change.
            set = want;
        }
        private static void Dress(Image img, ref Sprite was, string art)
        {
            if (img == null)
            {
                return;
            }
            if (art == null)
            {
                if (was != null)
                {
                    img.sprite = was;
                    was = null;
                }
                return;
            }
            var sz = img.rectTransform.rect;
            Sprite want = PovTheme.Fit(art, sz.width, sz.height);
            if (want == null)
            {
                return;
            }
            if (img.sprite != want)
            {
                if (was == null)
                {
                    was = img.sprite;
                }
                img.sprite = want;
            }
            if (img.color != Color.white)
            {
                img.color = Color.white;
            }
        }
        /// <summary>
        /// Inactive images are skipped and keep their stored colours unchanged; with k of 0 the
        /// image returns to its base colour.
        /// </summary>
        private static void Boost(Image img, ref Color baseColor, ref Color set, float k)
        {
            if (img == null || !img.gameObject.activeSelf)
            {
                return;
            }
            Color now = img.color;
            if (now != set)
            {
                baseColor = now;
            }
            Color want = k > 0f
                ? new Color(baseColor.r, baseColor.g, baseColor.b, Mathf.Min(1f, baseColor.a * k))
                : baseColor;
            if (now != want)
            {
                img.color = want;
            }
            set = want;
        }
        private static void Hover(InventoryElement e, Cell c, bool hasItem)
        {
            var rt = e.transform as RectTransform;
            if (rt == null)
            {
                return;
            }
            bool on;
            // With a gamepad only the slot's selected marker counts as hover; with a mouse,
            // pointer events or a point-in-rect test decide.
            if (ZInput.IsExclusiveGamepadActive())
            {
                on = e.m_selected != null && e.m_selected.activeSelf;
            }
            else
            {
                // The HoverFlag component is added once per slot and then tracks pointer enter and
                // exit for it.
                var flag = e.GetComponent<HoverFlag>();
                if (flag == null)
                {
                    flag = e.gameObject.AddComponent<HoverFlag>();
                }
                RectTransform kit = e.GetElementRectTransform() ?? rt;
                // The rect test covers cases where no enter event arrived, such as a slot created
                // under a still pointer.
                on = flag.On
                    || kit.rect.Contains(kit.InverseTransformPoint(ZInput.pointerPosition));
            }
            if (!on)
            {
                if (c.Hover != null && c.Hover.enabled)
                {
                    c.Hover.enabled = false;
                }
                if (c.HoverLift != null && c.HoverLift.enabled)
                {
                    c.HoverLift.enabled = false;
                }
                return;
            }
            // Overlays are created lazily on first hover and only disabled afterwards, so later
            // hovers reuse them.
            if (c.Hover == null)
            {
                c.Hover = UiUtil.NewImage("rhui_rarityhover", rt, new Color(1f, 0.93f, 0.78f, 1f));
                c.Hover.raycastTarget = false;
                UiUtil.Stretch(c.Hover.rectTransform, 0f);
            }
            var sz = rt.rect;
            Sprite want = PovTheme.Fit("raritykit.rarity-selected-overlay", sz.width, sz.height);
            if (c.HoverLift == null)
            {
                c.HoverLift = UiUtil.NewImage(
                    "rhui_rarityhoverlift", rt, new Color(1f, 0.95f, 0.85f, 0.06f));
                c.HoverLift.raycastTarget = false;
                UiUtil.Stretch(c.HoverLift.rectTransform, 3f);
            }
            // The rounded-rect sprite is built once from the slot size minus 6, never below 4 by
            // 4, and is not rebuilt if the slot resizes.
            if (c.HoverLift.sprite == null)
            {
                c.HoverLift.sprite = ShapeArt.RoundRect(Mathf.Max(4f, sz.width - 6f),
                    Mathf.Max(4f, sz.height - 6f), 4f, Color.white, Color.white);
            }
            if (!c.HoverLift.enabled)
            {
                c.HoverLift.enabled = true;
            }
            // Without themed overlay art only the lift tint shows.
            if (want == null)
            {
                c.Hover.enabled = false;
                return;
            }
            if (c.Hover.sprite != want)
            {
                c.Hover.sprite = want;
            }
            // Moved to last sibling each time so the overlay draws over images added after it.
            c.Hover.transform.SetAsLastSibling();
            if (!c.Hover.enabled)
            {
                c.Hover.enabled = true;
            }
        }
        /// <summary>
        /// Colours are reset only where the image still shows the value last written, so changes
        /// made elsewhere since then are left alone; hover overlays are destroyed and recreated on
        /// the next hover.
        /// </summary>
        private static void Restore(Cell c)
        {
            if (c.Frame != null && c.FrameWas != null)
            {
                c.Frame.sprite = c.FrameWas;
                c.FrameWas = null;
            }
            if (c.Frame != null && c.FrameSet == c.Frame.color)
            {
                c.Frame.color = c.FrameBase;
            }
            if (c.Fill != null && c.FillWas != null)
            {
                c.Fill.sprite = c.FillWas;
                c.FillWas = null;
            }
            if (c.Fill != null && c.FillSet == c.Fill.color)
            {
                c.Fill.color = c.FillBase;
            }
            if (c.Glow != null && c.GlowSet == c.Glow.color)
            {
                c.Glow.color = c.GlowBase;
            }
            if (c.Hover != null)
            {
                UnityEngine.Object.Destroy(c.Hover.gameObject);
                c.Hover = null;
            }
            if (c.HoverLift != null)
            {
                UnityEngine.Object.Destroy(c.HoverLift.gameObject);
                c.HoverLift = null;
            }
        }
        /// <summary>
        /// Distinct type for hotbar cells so the hotbar can reach Colours through HudColours.
        /// </summary>
        internal class HudCell : Cell { }
        internal class HoverFlag : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
            UnityEngine.EventSystems.IPointerExitHandler
        {
            public bool On;
            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData d)
                => On = true;
            public void OnPointerExit(UnityEngine.EventSystems.PointerEventData d)
                => On = false;
            /// <summary>
            /// Clearing on disable stops a slot hidden while hovered from reading as hovered when
            /// shown again.
            /// </summary>
            private void OnDisable() => On = false;
        }
        internal static void HudColours(HudCell c, bool on) => Colours(c, on);
        private static float nextPrune;
        /// <summary>
        /// Unity's overloaded null check treats destroyed elements as null, yet the dictionary
        /// still holds the same reference, so Remove finds and drops it.
        /// </summary>
        private static void Prune()
        {
            List<InventoryElement> gone = null;
            foreach (var kv in cells)
            {
                if (kv.Key == null)
                {
                    (gone ?? (gone = new List<InventoryElement>())).Add(kv.Key);
                }
            }
            if (gone != null)
            {
                foreach (var e in gone)
                {
                    cells.Remove(e);
                }
            }
        }
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements
            = RhSafe.FieldRef<InventoryGrid, List<InventoryElement>>("m_elements");
    }

    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    internal static class HotbarRarity
    {
        /// <summary>
        /// Hotbar cache keyed by slot transform; pruned of destroyed keys only once it exceeds 32
        /// entries.
        /// </summary>
        private static readonly Dictionary<Transform, RarityKit.HudCell> cells
            = new Dictionary<Transform, RarityKit.HudCell>();
        private static readonly List<Image> buf = new List<Image>();
        /// <summary>
        /// Caches whether a child is a slot by its name prefix, to avoid a string check each
        /// update; cleared wholesale past 64 entries.
        /// </summary>
        private static readonly Dictionary<Transform, bool> isSlot
            = new Dictionary<Transform, bool>();
        [HarmonyPostfix]
        [HarmonyAfter("treextr.pathofvalheiman")]
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(HotkeyBar __instance, Player player)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                bool on = Plugin.Enabled.Value && PovBridge.Present && PovTheme.Active;
                if (!on && cells.Count == 0)
                {
                    return;
                }
                Inventory inv = player != null ? player.GetInventory() : null;
                // Counts only slot children, so the n-th slot maps to inventory column n in row 0.
                int slot = -1;
                Transform tr = __instance.transform;
                for (int i = 0; i < tr.childCount; i++)
                {
                    Transform ch = tr.GetChild(i);
                    if (!isSlot.TryGetValue(ch, out bool ok))
                    {
                        ok = ch.name.StartsWith("HotKeyElement");
                        isSlot[ch] = ok;
                        if (isSlot.Count > 64)
                        {
                            isSlot.Clear();
                        }
                    }
                    if (!ok)
                    {
                        continue;
                    }
                    slot++;
                    cells.TryGetValue(ch, out var c);
                    if (c == null)
                    {
                        c = new RarityKit.HudCell();
                        cells[ch] = c;
                    }
                    // Lookups are retried at most every half second while neither frame nor fill
                    // is known.
                    if (c.Frame == null && c.Fill == null && Time.unscaledTime >= c.NextFind)
                    {
                        c.NextFind = Time.unscaledTime + 0.5f;
                        buf.Clear();
                        ch.GetComponentsInChildren(true, buf);
                        foreach (Image im in buf)
                        {
                            if (im == null)
                            {
                                continue;
                            }
                            if (im.name == "RarityFrame2")
                            {
                                c.Frame = im;
                            }
                            else if (im.name == "RarityFill")
                            {
                                c.Fill = im;
                            }
                            else if (im.name == "RarityGlow")
                            {
                                c.Glow = im;
                            }
                        }
                    }
                    // When switched off the item is not read and every cached cell is restored to
                    // its base colours through the same Colours path.
                    ItemDrop.ItemData item = on && inv != null ? inv.GetItemAt(slot, 0) : null;
                    RarityKit.HudColours(c, on && PovBridge.RarityKitName(item) != null);
                }
                if (cells.Count > 32)
                {
                    var gone = new List<Transform>();
                    foreach (var kv in cells)
                    {
                        if (kv.Key == null)
                        {
                            gone.Add(kv.Key);
                        }
                    }
                    foreach (var k in gone)
                    {
                        cells.Remove(k);
                    }
                }
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
        }
    }

    // ================ SkillRows.cs ================

    public class SkillRows : MonoBehaviour
    {
        /// <summary>
        /// Minimum horizontal spacing between the level number and the bonus text, in the row's
        /// local units.
        /// </summary>
        private const float Gap = 8f;
        private float next;
        public SkillRows()
        {
        }
        private void LateUpdate()
        {
            // Layout is checked five times a second rather than every frame.
            if (Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + 0.2f;
            try
            {
                Fit();
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
        }
        private void Fit()
        {
            // Only active text objects are searched, so hidden rows are skipped.
            foreach (var bonus in GetComponentsInChildren<TMPro.TMP_Text>(false))
            {
                if (bonus.name != "bonustext")
                {
                    continue;
                }
                var level = bonus.transform.parent != null
                    ? bonus.transform.parent.Find("leveltext")?.GetComponent<TMPro.TMP_Text>()
                    : null;
                if (level == null)
                {
                    continue;
                }
                RectTransform rt = level.rectTransform;
                // The first anchored position seen is kept as home; later nudges are always
                // computed from it.
                if (!home.ContainsKey(rt))
                {
                    home[rt] = rt.anchoredPosition;
                }
                Vector2 at = home[rt];
                // Missing text in either label returns the level number to home.
                if (String.IsNullOrEmpty(bonus.text) || String.IsNullOrEmpty(level.text))
                {
                    if (rt.anchoredPosition != at)
                    {
                        rt.anchoredPosition = at;
                    }
                    continue;
                }
                RectTransform row = (RectTransform)rt.parent;
                Bounds b = bonus.textBounds, l = level.textBounds;
                // Empty text bounds mean the mesh has not been laid out yet, so the row waits for
                // a later pass.
                if (b.size.x <= 0f || l.size.x <= 0f)
                {
                    continue;
                }
                // Both edges are converted into the row's space so they can be compared directly.
                float barLeft = row.InverseTransformPoint(
                    bonus.rectTransform.TransformPoint(b.min)).x;
                Vector2 now = rt.anchoredPosition;
                // The level numeral's right edge at the default spot, undoing any nudge
                // already applied so we always measure the same baseline.
                float numRight = row.InverseTransformPoint(rt.TransformPoint(l.max)).x
                    - (now.x - at.x);
                // With home x 0, numeral right edge 100 and bonus left edge 104, 100 + 8 exceeds
                // 104 so the number moves to x −4; with no overlap it stays at home.
                float fit = numRight + Gap > barLeft ? at.x - (numRight + Gap - barLeft) : at.x;
                // The 0.5 tolerance keeps small measurement changes from moving the label on every
                // pass.
                if (Mathf.Abs(now.x - fit) > 0.5f)
                {
                    rt.anchoredPosition = new Vector2(fit, at.y);
                }
            }
        }
        /// <summary>
        /// Puts every moved label back at home when the dialog component is disabled.
        /// </summary>
        private void OnDisable()
        {
            foreach (var kv in home)
            {
                if (kv.Key != null)
                {
                    kv.Key.anchoredPosition = kv.Value;
                }
            }
        }
        private readonly Dictionary<RectTransform, Vector2> home =
            new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// Harmony picks up the method by its name Postfix; the component is added once per dialog.
        /// </summary>
        [HarmonyPatch(typeof(SkillsDialog), "Setup")]
        private static class Attach
        {
            private static void Postfix(SkillsDialog __instance)
            {
                try
                {
                    if (__instance != null && __instance.GetComponent<SkillRows>() == null)
                    {
                        __instance.gameObject.AddComponent<SkillRows>();
                    }
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e);
                }
            }
        }
    }

    // ================ FitToText.cs ================

    public class FitToText : MonoBehaviour
    {
        /// <summary>
        /// The text whose preferred size drives this object's size; nothing happens while it is
        /// unset.
        /// </summary>
        public TMPro.TMP_Text Text;
        public FitToText()
        {
        }
        private void LateUpdate()
        {
            if (Text == null)
            {
                return;
            }
            var rt = (RectTransform)transform;
            // Adds 6 units of width padding and keeps height at least 18; preferred size 50 by 12
            // gives 56 by 18.
            Vector2 size = new Vector2(Text.preferredWidth + 6f,
                Mathf.Max(18f, Text.preferredHeight));
            // Only writes when the size differs by more than one unit, avoiding a layout rebuild
            // each frame.
            if ((rt.sizeDelta - size).sqrMagnitude > 1f)
            {
                rt.sizeDelta = size;
            }
        }
    }
}
