using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    ///   Attach to a button to draw it as a CydaDor chip: a pill (or, for round icon
    ///   buttons, a circle) with a gold rim and a translucent dark fill, sized to the
    ///   button's label.
    ///   <para>The chip is drawn only under CydaDor's own look and while the optional
    ///   <see cref="When"/> provider allows it. <see cref="Selected"/> gives the warm
    ///   selected finish; <see cref="Interactable"/> returning false dims the rim; a ready,
    ///   unselected chip glows while hovered.</para>
    ///   <para>Work runs in <see cref="LateUpdate"/> so it lands after other changes to the
    ///   button within the frame, and each frame re-measures against the live rect.</para>
    /// </summary>
    public class RuneChip : MonoBehaviour
    {
        /// <summary>Optional state providers. A provider that throws reads as false.</summary>
        public Func<bool> Selected;
        public Func<bool> Interactable;
        public Func<bool> When;

        /// <summary>Round icon buttons want a circle; everything else gets the pill.</summary>
        public bool Round;

        Image fill;
        Image edge;
        RectTransform rt;
        string measured;
        /// <summary>
        /// This impossible size makes the first Measure always run.
        /// </summary>
        Vector2 measuredBox = new Vector2(-1f, -1f);
        Vector2 size;
        float glow;
        TMP_Text label;
        float nextFind;

        /// <summary>Attach (idempotent) to a CydaDor-managed button. Null rect ->
        /// null.</summary>
        public static RuneChip On(RectTransform button, Func<bool> selected = null,
                                  Func<bool> interactable = null, bool round = false)
        {
            if (button == null) return null;
            // Re-attaching reuses the existing chip and overwrites all three settings, so passing
            // null clears an earlier provider.
            RuneChip chip = button.GetComponent<RuneChip>() ?? button.gameObject.AddComponent<RuneChip>();
            chip.Selected = selected;
            chip.Interactable = interactable;
            chip.Round = round;
            return chip;
        }

        /// <summary>True while the chip's proxy images are drawn.</summary>
        public bool Showing { get { return fill != null && fill.enabled; } }

        /// <summary>True when CydaDor's own look is active and no pack theme is.</summary>
        public static bool ThemeWants
        {
            get
            {
                return UiLook.Current == UiLook.Runeheim && !PovTheme.Active;
            }
        }

        /// <summary>Build the proxy images once, behind the button's other children.</summary>
        void Build()
        {
            rt = (RectTransform)transform;
            fill = UiUtil.NewImage("rhui_chip_fill", rt, Color.clear);
            fill.raycastTarget = false;
            edge = UiUtil.NewImage("rhui_chip_edge", rt, Color.clear);
            edge.raycastTarget = false;
            foreach (Image img in new[] { edge, fill })
            {
                RectTransform ir = img.rectTransform;
                ir.pivot = ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 0.5f);
                // Edge moves first, then fill, which leaves fill at index 0 and edge at 1. The rim
                // draws over the fill, and both sit under the button's own children.
                img.transform.SetAsFirstSibling();
            }
        }

        /// <summary>Switch the proxy images off and snap the glow to 0, so a re-enable starts
        /// dark and fades in.</summary>
        void OnDisable()
        {
            // Build creates edge together with fill, so a non-null fill means edge exists.
            if (fill != null) fill.enabled = edge.enabled = false;
            glow = 0f;
        }

        void LateUpdate() // after other changes to the button so we win the frame
        {
            bool want = ThemeWants;
            // When is only asked while the theme wants the chip, and a throw hides the chip.
            try { if (want && When != null) want = When(); }
            catch (Exception ex) { RhSafe.Swallowed(ex); want = false; }
            if (!want)
            {
                if (fill != null && fill.enabled)
                    fill.enabled = edge.enabled = false;
                return;
            }
            // The images are built lazily, so buttons never shown under this look get no extra
            // children.
            if (fill == null) Build();

            Measure();
            bool selected = false, ready = true;
            try
            {
                selected = Selected != null && Selected();
                // A selected chip always counts as ready, whatever Interactable says.
                ready = selected || Interactable == null || Interactable();
            }
            catch (Exception ex) { RhSafe.Swallowed(ex); }
            // Only a ready, unselected chip can hover. A full glow fade takes max(0.05,
            // UiAnim.Quick × 1.4) seconds.
            bool hovered = ready && !selected && UiUtil.Hovered(rt);
            // The glow eases while animations are on and snaps otherwise.
            glow = UiAnim.On
                ? Mathf.MoveTowards(glow, hovered ? 1f : 0f,
                                    Time.unscaledDeltaTime / Mathf.Max(0.05f, UiAnim.Quick * 1.4f))
                : (hovered ? 1f : 0f);
            float g = glow * Appearance.Glow;

            // Both images are re-enabled every frame because OnDisable and the hidden path switch
            // them off.
            fill.enabled = edge.enabled = true;
            Color sel = UiStyle.Selected;
            fill.color = selected
                ? Appearance.Fade(new Color(sel.r * 0.25f, sel.g * 0.22f, sel.b * 0.15f, 0.55f), "OpSel")
                : Appearance.FillColor(new Color(0.024f, 0.024f, 0.028f, Mathf.Lerp(0.40f, 0.60f, Mathf.Clamp01(g))), "OpButton");
            // An unavailable chip keeps a faint outline so it still reads as a button.
            Color rim = ShapeArt.GoldBottom; // flat gold rim
            // A ready rim runs from 0.30 alpha at no glow to 0.60 at full glow (0.45 at half). An
            // unavailable rim stays at 0.15.
            edge.color = selected ? Appearance.Fade(sel, "OpSel")
                                  : new Color(rim.r, rim.g, rim.b,
                                              ready ? Mathf.Clamp01(Mathf.Lerp(0.30f, 0.60f, g)) : 0.15f);
        }

        // The cached label is reused while it stays active and enabled; otherwise the
        // children are searched again, at most every 0.5s, for the first enabled TMP text
        // with content.
        TMP_Text GetLabelTmp()
        {
            if (label != null && label.isActiveAndEnabled) return label;
            // During the 0.5 s wait this returns null, so Measure falls back to a legacy Text for
            // that frame.
            if (Time.unscaledTime < nextFind) return null;
            nextFind = Time.unscaledTime + 0.5f;
            label = null;
            foreach (TMP_Text t in GetComponentsInChildren<TMP_Text>(false))
            {
                if (t.enabled && !string.IsNullOrEmpty(t.text)) { label = t; break; }
            }
            return label;
        }

        void Measure()
        {
            Vector2 box = rt.rect.size;
            string text = null;
            float preferredW = 0f, preferredH = 0f;
            TMP_Text l = GetLabelTmp();
            if (l != null)
            {
                text = l.text;
                // The preferred size is only computed when the text or the rect has changed;
                // otherwise the early return below fires.
                if (text != measured || box != measuredBox)
                {
                    Vector2 p = l.GetPreferredValues(text);
                    preferredW = p.x;
                    preferredH = p.y;
                }
            }
            else
            {
                // Unlike the TMP search, this one includes inactive Text.
                Text u = GetComponentInChildren<Text>(true);
                if (u != null)
                {
                    text = u.text;
                    if (text != measured || box != measuredBox)
                    {
                        preferredW = u.preferredWidth;
                        preferredH = u.preferredHeight;
                    }
                }
            }
            if (text == measured && box == measuredBox) return;
            measured = text;
            measuredBox = box;

            // Height is the text height plus 8, at least 24, then held between 20 and the rect
            // height (never under 20). Text 18 px high gives 26 in a 30 px rect and 22 in a 22 px
            // rect.
            float h = Mathf.Clamp(Mathf.Max(preferredH + 8f, 24f), 20f, Mathf.Max(20f, box.y));
            float w = Round ? h
                : Mathf.Clamp(preferredW + 2f * Mathf.Max(14f, h * 0.6f), h, Mathf.Max(h, box.x - 6f));
            w = Mathf.Round(w); h = Mathf.Round(h);
            // The sprites are rebuilt only when the rounded size changes.
            if (new Vector2(w, h) == size) return;
            size = new Vector2(w, h);
            // Half the height rounds the ends fully, giving a circle when w equals h.
            float radius = h / 2f;
            fill.sprite = ShapeArt.RoundRect(w, h, radius, Color.white, Color.white);
            edge.sprite = ShapeArt.RoundRectLine(w, h, radius, 1.0f);
            fill.rectTransform.sizeDelta = edge.rectTransform.sizeDelta = size;
        }
    }
}
