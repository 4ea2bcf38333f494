/*
 * Builds and animates stat tiles. PovRow holds one stat's texts, an optional fill fraction and a
 * tooltip builder, and PovSection groups rows under a heading. PovStatTile.Create assembles a tile
 * with a background, an outline, three single-line texts and a masked fill bar, and it sets every
 * reference the other members use, so it must run first. Show binds a row and a resting position,
 * and Reveal sets when the fade-in starts. Each LateUpdate eases the hover highlight and the
 * pop-in, picks themed or built-in art, and rebuilds the tooltip from the row while the tile is
 * hovered.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>One row of stats, with its own tooltip.</summary>
    public class PovRow
    {
        public string Label;
        public string Value;
        public string Sub;
        /// <summary>
        /// Called every frame while the tile is hovered; if it throws, the tooltip shows the label
        /// with an empty body.
        /// </summary>
        public Func<string> Tip;
        /// <summary>
        /// Fraction of the bar to fill, clamped to 0..1 by Show; any negative value, including the
        /// default, hides the bar.
        /// </summary>
        public float Fill = -1f;
    }

    public class PovSection
    {
        public string Heading;
        public readonly List<PovRow> Rows = new List<PovRow>();

        public PovSection(string h)
        {
            Heading = h;
        }
    }

    /// <summary>
    /// One stat tile: value, label, side note and an optional fill bar, with a tooltip on hover.
    /// </summary>
    public class PovStatTile : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Built-in background tints for rest and full hover, blended when the theme supplies no
        /// sprite.
        /// </summary>
        private static readonly Color RestBack = new Color(0.024f, 0.024f, 0.028f, 0.80f);
        private static readonly Color LitBack = new Color(0.075f, 0.066f, 0.052f, 0.92f);
        private static readonly Color PovRest = new Color(0.10f, 0.13f, 0.15f, 0.97f);
        private static readonly Color PovLit = new Color(0.17f, 0.17f, 0.14f, 0.97f);
        private const float BarH = 3f;
        private TMP_Text value;
        private TMP_Text label;
        private TMP_Text sub;
        private RectTransform barMask;
        private Image barTrack;
        private PovRow row;
        private bool hover;
        /// <summary>
        /// Bar length: the tile width minus a 10 px margin on each side, set once in Create.
        /// </summary>
        private float width;

        /// <summary>Build a tile of the given size under <paramref name="parent"/>.</summary>
        public static PovStatTile Create(RectTransform parent, float w, float h)
        {
            var root = UiUtil.NewRect("Stat", parent);
            var rect = root.GetComponent<RectTransform>();
            // A top-left pivot and anchors make anchoredPosition, set later from home, the tile's
            // top-left corner measured from the parent's top-left.
            rect.pivot = new Vector2(0f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(w, h);

            var tile = root.gameObject.AddComponent<PovStatTile>();
            tile.width = w - 20f;
            tile.rect = rect;
            tile.group = root.gameObject.AddComponent<CanvasGroup>();
            // the whole tile hits - the glyphs and bar are non-raycast, so without this
            // the hover and its tooltip only fire in a small region around the text
            tile.back = root.gameObject.AddComponent<Image>();
            tile.back.sprite = ShapeArt.RoundRect(w, h, 7f, Color.white, Color.white);
            tile.back.color = RestBack;
            tile.back.raycastTarget = true;
            tile.outline = UiUtil.NewImage("Outline", root, Color.clear);
            tile.outline.sprite = ShapeArt.RoundRectLine(w, h, 7f, 1f);
            tile.outline.raycastTarget = false;
            UiUtil.Stretch(tile.outline.rectTransform);
            // Kept so LateUpdate can fall back to the built-in art whenever the theme gives no
            // fill sprite.
            tile.ownBack = tile.back.sprite;
            tile.ownLine = tile.outline.sprite;
            // The value and the right-aligned side note share the top line, split 62/38, and the
            // label sits 30 px down; at w = 200 the value is 124 px wide and the note starts at x
            // = 134, 56 px wide.
            tile.value = T(root, 17, UiStyle.Hover, true, 10f, 6f, w * 0.62f, 22f, TextAlignmentOptions.MidlineLeft);
            tile.sub = T(root, 11, UiStyle.Muted, false, w * 0.62f + 10f, 8f, w * 0.38f - 20f, 18f,
                TextAlignmentOptions.MidlineRight);
            tile.label = T(root, 12, UiStyle.Rest, false, 10f, 30f, w - 20f, 16f, TextAlignmentOptions.MidlineLeft);

            // The track is the Rest colour at 16% opacity, and its top edge sits 8 px above the
            // tile's bottom.
            tile.barTrack = UiUtil.NewImage("Track", root, new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.16f));
            tile.barTrack.raycastTarget = false;
            tile.barTrack.sprite = ShapeArt.Pill(tile.width, BarH);
            var track = tile.barTrack.rectTransform;
            track.pivot = new Vector2(0f, 1f);
            track.anchorMin = track.anchorMax = new Vector2(0f, 1f);
            track.sizeDelta = new Vector2(tile.width, BarH);
            track.anchoredPosition = new Vector2(10f, -h + 8f);
            // The bar is drawn at full length inside a RectMask2D that starts at zero width; Show
            // widens the mask, so the gradient is revealed rather than squeezed.
            tile.barMask = UiUtil.NewRect("Fill", track);
            tile.barMask.gameObject.AddComponent<RectMask2D>();
            tile.barMask.pivot = new Vector2(0f, 0.5f);
            tile.barMask.anchorMin = tile.barMask.anchorMax = new Vector2(0f, 0.5f);
            tile.barMask.sizeDelta = new Vector2(0f, BarH);
            var bar = UiUtil.NewImage("Bar", tile.barMask, Color.white);
            bar.raycastTarget = false;
            bar.sprite = ShapeArt.GradientPill(tile.width, BarH, ShapeArt.GoldBottom, UiStyle.Selected, UiStyle.Hover);
            var barRect = bar.rectTransform;
            barRect.pivot = barRect.anchorMin = barRect.anchorMax = new Vector2(0f, 0.5f);
            barRect.sizeDelta = new Vector2(tile.width, BarH);
            return tile;
        }

        /// <summary>
        /// Makes one non-wrapping, non-raycast text that ends in an ellipsis when too long, with
        /// its top-left corner x right and y down from the parent's top-left.
        /// </summary>
        private static TMP_Text T(RectTransform p, int size, Color c, bool heading, float x, float y, float w,
            float h, TextAlignmentOptions a)
        {
            var t = UiUtil.NewText("Text", p, size, c, TextAnchor.MiddleLeft, Vector2.zero, heading);
            t.alignment = a;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            var r = t.rectTransform;
            r.pivot = new Vector2(0f, 1f);
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x, -y);
            return t;
        }

        private RectTransform rect;
        private Image back;
        private Image outline;
        private Sprite ownBack;
        private Sprite ownLine;
        private float lit;
        private float appearAt;
        private Vector2 home;
        private CanvasGroup group;

        public void Reveal(float at)
        {
            appearAt = at;
        }

        /// <summary>
        /// Binds a non-null row and its resting position, assigning each text only when it differs,
        /// and shows a null Sub as blank; with width 180, Fill 0.5 gives a 90 px mask and Fill 1.7
        /// clamps to 180.
        /// </summary>
        public void Show(PovRow r, Vector2 at)
        {
            row = r;
            home = at;
            if (value.text != r.Value) value.text = r.Value;
            if (label.text != r.Label) label.text = r.Label;
            var sb = r.Sub ?? "";
            if (sub.text != sb) sub.text = sb;
            bool showBar = r.Fill >= 0f;
            if (barTrack.gameObject.activeSelf != showBar) barTrack.gameObject.SetActive(showBar);
            if (showBar)
            {
                barMask.sizeDelta = new Vector2(width * Mathf.Clamp01(r.Fill), BarH);
            }
        }

        private void LateUpdate()
        {
            // Capping the step at 0.05 s stops one long frame from jumping the animation, and
            // unscaled time ignores the time scale.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // A rate of dt / 0.14 takes lit from 0 to 1 in 0.14 s of hover, and back down in the
            // same time.
            lit = Mathf.MoveTowards(lit, hover ? 1f : 0f, dt / 0.14f);
            float t = PovEase.Smooth(lit);
            // Pop-in progress over 0.26 s drives both the opacity and an 8 px slide up into home.
            float popT = PovEase.Out((Time.unscaledTime - appearAt) / 0.26f);
            group.alpha = popT;
            var tr = back.rectTransform.rect;
            // Theme art is used only when the theme is active and returns a fill sprite for this
            // size; otherwise sprites and colours all fall back to the built-in set together.
            var povB = PovTheme.Active ? PovTheme.TileFill(tr.width, tr.height) : null;
            back.sprite = povB != null ? povB : ownBack;
            outline.sprite = povB != null ? PovTheme.TileEdge(tr.width, tr.height) : ownLine;
            back.color = povB != null
                ? PovTheme.HexColor(Color.Lerp(PovRest, PovLit, t))
                : Color.Lerp(RestBack, LitBack, t);
            // Without the theme, the outline is invisible at rest and reaches 75% opacity at full
            // hover.
            outline.color = povB != null
                ? Color.Lerp(PovTheme.SlotFrame, PovTheme.Gold, t)
                : new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.75f * t);
            var slide = home + new Vector2(0f, -8f * (1f - popT));
            if (rect.anchoredPosition != slide) rect.anchoredPosition = slide;
            // Rebuilding the tooltip each frame lets Tip report live values.
            if (hover && row != null)
            {
                string tip = "";
                try
                {
                    tip = row.Tip != null ? row.Tip() : "";
                }
                catch (Exception ex)
                {
                    RhSafe.Swallowed(ex);
                }

                UiTooltip.Show(row.Label, tip ?? "");
            }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            hover = true;
        }

        public void OnPointerExit(PointerEventData e)
        {
            hover = false;
        }

        /// <summary>
        /// Clears the hover and snaps the highlight off, so a re-enabled tile starts unlit and
        /// shows no tooltip left over from an earlier hover.
        /// </summary>
        private void OnDisable()
        {
            hover = false;
            lit = 0f;
        }
    }
}
