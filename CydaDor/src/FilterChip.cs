/*
 * Draws the category filter chips of the crafting panel and keeps track of which categories are
 * switched on. The set of keys that are on is parsed lazily from the Plugin.CraftFilters setting
 * into one static set shared by every chip. Each click toggles that chip's key and writes the
 * whole set back as a comma-separated string, so the choice outlives any one panel. Create builds
 * a chip's rect, pill fill, outline, hidden selection plate and label, then returns the width for
 * row layout; Width measures the same text without keeping a chip. Each frame, LateUpdate passes
 * the chip's on state and hover flag to the static Paint, which chooses one of two theme sprite
 * sets or the plain pill.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace CydaDor
{
    /// Category filter as a pill button. ON state kept process-wide so the
    /// player's choice survives opening another station.
    public class FilterChip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Null until Load first runs; after that, this one set is read and edited by every chip.
        /// </summary>
        static HashSet<string> on;   // loaded once, not per-frame

        /// <summary>
        /// Load runs first, so a query made before any click still sees the saved setting.
        /// </summary>
        public static bool IsOn(string k) { Load(); return on.Contains(k); }

        static readonly Color ChipInk = new Color(0.07f, 0.08f, 0.11f, 1f);

        /// <summary>
        /// How far the selection plate sits inside the chip's edge on each side; Paint shrinks the
        /// themed plate by twice this amount.
        /// </summary>
        const float ChipInset = 3f;

        public static float Width(string key)
        {
            // A temporary label styled like a chip's is created under the UI root only to read its
            // preferred width, then destroyed.
            var t = UiUtil.NewText("Measure", UiRoot.Instance.transform, 10, Color.clear, TextAnchor.MiddleCenter, Vector2.zero, bold: true);
            t.text = key.ToUpperInvariant();
            t.characterSpacing = 3f; if (Fonts.Ready && Fonts.Heading != null) t.font = Fonts.Heading;
            // Same formula as Create: the text width rounded up, plus 18 units of padding, so text
            // 41.3 wide gives 60.
            float w = Mathf.Ceil(t.preferredWidth) + 18f;
            Object.Destroy(t.gameObject);
            return w;
        }

        static void Load()
        {
            // The setting is parsed only on the first call; every later call returns here.
            if (on != null) return;
            on = new HashSet<string>();
            // A null setting counts as empty, blank entries from stray commas are skipped, and
            // names are trimmed.
            foreach (var s in (Plugin.CraftFilters.Value ?? "").Split(','))
                // "Armour" and "Armor" must light the same chip.
                if (s.Trim().Length > 0) on.Add(s.Trim() == "Armour" ? "Armor" : s.Trim());
        }

        string key;
        Image fill, edge; Sprite pill;
        TMP_Text label;
        bool hover;
        Image onPlate;

        /// Returns the chip's width so the caller can lay them out in a row.
        public static float Create(RectTransform parent, string key, float x, float y)
        {
            var rt = UiUtil.NewRect("Chip " + key, parent);
            var chip = rt.gameObject.AddComponent<FilterChip>();
            chip.key = key;
            chip.label = UiUtil.NewText("Label", rt, 10, UiStyle.Rest, TextAnchor.MiddleCenter, Vector2.zero, bold: true);
            chip.label.text = key.ToUpperInvariant();
            chip.label.characterSpacing = 3f;
            chip.label.textWrappingMode = TextWrappingModes.NoWrap;
            chip.label.alignment = TextAlignmentOptions.Center;
            if (Fonts.Ready && Fonts.Heading != null) chip.label.font = Fonts.Heading;

            // Width off the TMP's own preferred width.
            float w = Mathf.Ceil(chip.label.preferredWidth) + 18f;
            float h = 24f;
            // With pivot and anchors at the top-left, x and y are measured from the parent's
            // top-left corner, with y growing downward.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);

            // The fill is the chip's own Image and its raycast target, so a click anywhere on the
            // pill reaches this component.
            chip.fill = rt.gameObject.AddComponent<Image>();
            chip.fill.raycastTarget = true;
            // A corner radius of 12 on a 24-high chip makes both ends fully round.
            chip.fill.sprite = ShapeArt.RoundRect(w, h, 12f, Color.white, Color.white);
            chip.edge = UiUtil.NewImage("Edge", rt, Color.white);
            chip.edge.raycastTarget = false;
            chip.edge.sprite = ShapeArt.RoundRectLine(w, h, 12f, 1f);
            UiUtil.Stretch(chip.edge.rectTransform, 0);

            // inset gold plate behind the label for the selected chip. A focus
            // marker, not a status badge — it goes when the filter does.
            chip.onPlate = UiUtil.NewImage("Selected", rt, Color.white);
            chip.onPlate.raycastTarget = false; chip.onPlate.enabled = false;
            UiUtil.Stretch(chip.onPlate.rectTransform, ChipInset);

            // The label was created before the edge and plate, so moving it last draws it above
            // them.
            chip.label.transform.SetAsLastSibling();
            UiUtil.Stretch(chip.label.rectTransform, 0);
            return w;
        }

        void LateUpdate()
        {
            var lit = IsOn(key);
            UiStyle.Grow(label.transform, hover);

            if (pill == null) pill = fill.sprite;   // remember it before a theme swaps the sprite
            Paint(fill, edge, onPlate, label, pill, lit, hover);
        }

        /// Paint a chip's shape: Path of Valheiman's button sprite via PovTheme.Button,
        /// Elden's via EldenTheme.Button; the stone/gold pill otherwise.
        public static void Paint(Image fill, Image edge, Image onPlate, TMP_Text label, Sprite pill, bool lit, bool hover)
        {
            var size = fill.rectTransform.rect;
            bool elden = EldenTheme.Active;
            // Either theme is asked for its "pressed" sprite when lit, else "hover" when hovered,
            // else "normal".
            Sprite skin = PovTheme.Active
                ? PovTheme.Button(size.width, size.height, lit ? "pressed" : hover ? "hover" : "normal")
                : elden ? EldenTheme.Button(size.width, size.height, lit ? "pressed" : hover ? "hover" : "normal") : null;

            if (edge.enabled != (skin == null)) edge.enabled = skin == null;   // the spritesheets carry their own rim

            if (skin != null && elden)   // the stadium's own frame and its matching ground
            {
                fill.sprite = skin;
                fill.color = new Color(1f, 1f, 1f, Appearance.Opacity(lit ? "OpSel" : hover ? "OpHover" : "OpButton"));
                if (onPlate.enabled) onPlate.enabled = false;
                // Here the theme sprite itself shows the state, so the plate stays hidden and only
                // the opacity and label colour change.
                label.color = lit ? UiStyle.Hover : hover ? Color.Lerp(UiStyle.Rest, UiStyle.Hover, 0.5f) : UiStyle.Muted;
            }
            else if (skin != null)   // Path of Valheiman button; the plate carries the state
            {
                fill.sprite = skin;
                fill.color = new Color(1f, 1f, 1f, Appearance.Opacity(hover && !lit ? "OpHover" : "OpButton"));   // between the rests
                // The plate is the chip size minus ChipInset on each side, so a 60x24 chip gets a
                // 54x18 plate, matching the inset Stretch applied in Create.
                var plate = lit ? PovTheme.ChipPlate(size.width - ChipInset * 2, size.height - ChipInset * 2) : null;
                onPlate.enabled = plate != null;
                if (plate != null)
                {
                    onPlate.sprite = plate;
                    onPlate.color = new Color(PovTheme.Gold.r, PovTheme.Gold.g, PovTheme.Gold.b, 0.5f * Appearance.Opacity("OpSel"));
                }
                label.color = plate != null ? UiStyle.Hover
                                            : hover ? UiStyle.Hover : UiStyle.Rest;
            }
            else
            {
                // Plain pill: the sprite saved in pill is restored in case a theme replaced it on
                // an earlier frame.
                if (onPlate.enabled) onPlate.enabled = false;
                if (fill.sprite != pill) fill.sprite = pill;
                // A lit chip gets a 30% tint of the selected colour; an unlit one gets a
                // near-black ground at 40%, raised to 60% on hover, each scaled by
                // Appearance.Opacity for that state.
                fill.color = lit
                    ? new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, 0.3f * Appearance.Opacity("OpSel"))
                    : new Color(0.024f, 0.024f, 0.028f, hover ? 0.6f * Appearance.Opacity("OpHover") : 0.4f * Appearance.Opacity("OpButton"));
                edge.color = lit ? Appearance.Fade(UiStyle.Selected, "OpSel")
                    : new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, hover ? 0.6f : 0.3f);
                label.color = lit ? UiStyle.Hover : hover ? Color.Lerp(UiStyle.Rest, UiStyle.Hover, 0.5f) : UiStyle.Rest;
            }
        }

        public void OnPointerEnter(PointerEventData e) { hover = true; }
        public void OnPointerExit(PointerEventData e) { hover = false; }
        /// <summary>
        /// Resetting hover and the label scale here stops a chip that was hidden under the cursor
        /// from coming back in its hover look.
        /// </summary>
        void OnDisable() { hover = false; if (label != null) label.transform.localScale = Vector3.one; }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            Load();
            // Remove returns false when the key was absent, so this one line toggles it.
            if (!on.Remove(key)) on.Add(key);
            // The whole set is written back; HashSet order is undefined, so the stored order can
            // differ from the order that was read in.
            Plugin.CraftFilters.Value = string.Join(",", on);
        }
    }
}
