using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    ///   HUD parts beyond the chips: a fixed-size chip proxy, the recess plate behind the
    ///   dock and the round socket with its optional progress arc and label.
    /// </summary>
    public static class RuneHudParts
    {
        // Chip fill: a touch lighter than the panel back so a chip lifts off its plate.
        public static readonly Color ChipFill = new Color(0.024f, 0.024f, 0.028f, 0.60f);

        // Recess plate fill.
        public static readonly Color PlateFill = new Color(0.030f, 0.035f, 0.05f, 0.82f);

        /// <summary>Pill proxy: tinted fill + gold rim, matching <see cref="RuneChip"/>'s
        /// look, for buttons whose own fixed size must not follow the label.</summary>
        public static RectTransform Chip(RectTransform parent, string name, float w, float h)
        {
            // The sprites are baked at w × h, and the rect gets the same size, so the art matches
            // at creation.
            RectTransform rt = UiUtil.NewRect(name, parent);
            rt.sizeDelta = new Vector2(w, h);
            Image fill = UiUtil.NewImage("Fill", rt, Appearance.FillColor(ChipFill, "OpButton"));
            fill.raycastTarget = false;
            UiUtil.Stretch(fill.rectTransform, 0f);
            fill.sprite = ShapeArt.RoundRect(w, h, h / 2f, Color.white, Color.white);
            Color g = ShapeArt.GoldBottom;
            Image rim = UiUtil.NewImage("Rim", rt, new Color(g.r, g.g, g.b, 0.6f));
            rim.raycastTarget = false;
            UiUtil.Stretch(rim.rectTransform, 0f);
            rim.sprite = ShapeArt.RoundRectLine(w, h, h / 2f, 1.0f);
            return rt;
        }

        /// <summary>Dark rounded plate with a gold rim, placed behind the other children.
        /// <paramref name="w"/>/<paramref name="h"/> are sizeDelta px.</summary>
        public static void Plate(RectTransform r, float w, float h, float radius = 8f)
        {
            // The sprites take w and h rather than r's live size, so pass r's actual size to keep
            // the corners matching.
            Image fill = UiUtil.NewImage("PlateFill", r, Appearance.FillColor(PlateFill, "OpBack"));
            fill.raycastTarget = false;
            UiUtil.Stretch(fill.rectTransform, 0f);
            fill.sprite = ShapeArt.RoundRect(w, h, radius, Color.white, Color.white);
            // The fill moves to index 0 before the rim exists, so the rim's SetSiblingIndex(1)
            // below lands directly above it.
            fill.transform.SetAsFirstSibling();

            Color g = ShapeArt.GoldBottom;
            Image rim = UiUtil.NewImage("PlateRim", r, new Color(g.r, g.g, g.b, 0.7f));
            rim.raycastTarget = false;
            UiUtil.Stretch(rim.rectTransform, 0f);
            rim.sprite = ShapeArt.RoundRectLine(w, h, radius, 1.0f);
            rim.transform.SetSiblingIndex(1); // just above the fill, under every icon/host
        }

        // ---- socket -------------------------------------------------------------------

        public class Socket
        {
            public RectTransform Root;   // the pointer target, drawn disc and icon anchor
            public Image Floor;
            public Image Ring;
            public Image Arc;
            public Image Icon;
            public TMP_Text Under;
        }

        /// <summary>
        ///   A round socket: recess floor, gold ring, optional progress arc
        ///   (<paramref name="arc"/>), inscribed icon, optional label just beneath.
        ///   The root carries an invisible Image so the whole disc is the hit area.
        /// </summary>
        public static Socket MakeSocket(RectTransform parent, string name,
                                        float size, bool arc, bool under,
                                        float underW = 0f)
        {
            Socket s = new Socket();
            s.Root = UiUtil.NewRect(name, parent);
            s.Root.sizeDelta = new Vector2(size, size);

            s.Floor = UiUtil.NewImage("Floor", s.Root, Color.white);
            s.Floor.raycastTarget = false;
            UiUtil.Stretch(s.Floor.rectTransform, 0f);
            s.Floor.sprite = ShapeArt.RadialDisc(size,
                new Color(0.10f, 0.090f, 0.075f, 0.92f),
                new Color(0.020f, 0.02f, 0.022f, 0.92f));

            Color g = ShapeArt.GoldBottom;
            s.Ring = UiUtil.NewImage("Ring", s.Root, new Color(g.r, g.g, g.b, 0.85f));
            s.Ring.raycastTarget = false;
            UiUtil.Stretch(s.Ring.rectTransform, 0f);
            s.Ring.sprite = ShapeArt.Ring(size, 1.5f);

            if (arc)
            {
                // The arc ring is a square 8 px larger than the socket, centred on it.
                float arcSize = size + 8f;
                s.Arc = UiUtil.NewImage("Arc", s.Root, UiStyle.Hover);
                s.Arc.raycastTarget = false;
                s.Arc.sprite = ShapeArt.Ring(arcSize, 2.5f);
                RectTransform ar = s.Arc.rectTransform;
                ar.pivot = ar.anchorMin = ar.anchorMax = new Vector2(0.5f, 0.5f);
                ar.sizeDelta = new Vector2(arcSize, arcSize);
                // Filled/Radial360, starting at 12 o'clock going clockwise.
                s.Arc.type = Image.Type.Filled;
                s.Arc.fillMethod = Image.FillMethod.Radial360;
                s.Arc.fillOrigin = (int)Image.Origin360.Top;
                s.Arc.fillClockwise = true;
            }

            s.Icon = UiUtil.NewImage("Icon", s.Root, Color.white);
            s.Icon.raycastTarget = false;
            s.Icon.preserveAspect = true;
            UiUtil.Stretch(s.Icon.rectTransform, size * 0.17f); // -> size*0.83 inscribed

            if (under)
            {
                s.Under = UiUtil.NewText("Under", s.Root, 12, UiStyle.Rest,
                                         TextAnchor.UpperCenter,
                                         new Vector2(underW > 0f ? underW : size + 40f, 16f), true);
                // Auto-sizing between 8 and 12 lets a long label shrink, since it never wraps.
                s.Under.enableAutoSizing = true;
                s.Under.fontSizeMin = 8; s.Under.fontSizeMax = 12;
                RectTransform ur = s.Under.rectTransform;
                // The label is anchored to the socket's bottom edge with a top pivot, so it hangs
                // below the socket.
                ur.anchorMin = ur.anchorMax = new Vector2(0.5f, 0f);
                ur.pivot = new Vector2(0.5f, 1f);
                // With an arc the gap grows to 6 px to clear the arc's 4 px overhang.
                ur.anchoredPosition = new Vector2(0f, arc ? -6f : -3f);
                // No wrapping: a long label keeps its full width below the socket.
                s.Under.alignment = TextAlignmentOptions.Top;
                s.Under.textWrappingMode = TextWrappingModes.NoWrap;
                s.Under.raycastTarget = false;
            }

            // This Image sits on the root itself, so it draws behind every child. Its clear colour
            // keeps it invisible while it still catches the pointer over the full root rect.
            Image hit = s.Root.gameObject.AddComponent<Image>();
            hit.color = Color.clear;
            hit.raycastTarget = true;
            return s;
        }

        /// <summary>Arc color as the meter empties: the hover colour above half, blending
        /// from amber toward red down to 0.2, red below that.</summary>
        public static Color ArcColor(float left)
        {
            // The test is strictly above half; at exactly 0.5 the blend below gives full amber.
            if (left > 0.5f) return UiStyle.Hover;
            // The blend runs from red at 0.2 to amber at 0.5, so a value of 0.35 sits halfway.
            if (left > 0.2f) return Color.Lerp(new Color(0.86f, 0.27f, 0.22f), new Color(0.90f, 0.58f, 0.25f), (left - 0.2f) / 0.3f);
            return new Color(0.86f, 0.27f, 0.22f);
        }
    }
}
