/*
 * Draws a decorated frame over the game's small minimap and keeps it lined up with the map every
 * frame. Each Tick measures the map's screen rectangle, sizes this element to match, and runs
 * Layout to rebuild the ring, compass ticks and north diamond when the size, shape or look
 * changes. It then copies the biome name, mirrors lines added by the PoV mod, and updates the wind
 * plate, clock and player arrow. Layout stores laidOutside for PovMinimapPieces, and PlacePovLine
 * sets PovLineRect before TickWind reads it, so the call order inside Tick matters. HideVanilla
 * hides the native pieces and, for the round shape, swaps the small root's plate image for a
 * masking disc, saving the old state so it can be restored.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    using static Plugin;

    public class MinimapFrame : UiElement
    {
        private RectTransform ticks;
        private Image ring, arrow, arrowShadow;
        private TMP_Text biome;
        /// <summary>
        /// Each Mirror pairs a source graphic found under the small map root by Name with a copy
        /// drawn on this frame. Key is the VanillaHider handle used to hide and later restore that
        /// source.
        /// </summary>
        private readonly Mirror weather = new Mirror { Name = "PT_WeatherSense", Key = "PoV weather line" };
        private readonly Mirror areaLevel = new Mirror { Name = "PT_AreaLevel", Key = "PoV area level" };
        /// <summary>
        /// No Name here, so Track takes the source from the minimap's wind marker image instead of
        /// searching by child name.
        /// </summary>
        private readonly Mirror windMark = new Mirror { Key = "Game wind arrow" };
        /// <summary>
        /// Must list the same strings as the Keys above, because HideVanilla(false) restores the
        /// hidden sources only through this array.
        /// </summary>
        private static readonly string[] MirrorKeys = { "PoV weather line", "PoV area level", "Game wind arrow" };

        private RectTransform wind;
        private Image windArrow, windIcon;
        private TMP_Text clock;
        private string clockText;
        private const float WindW = 150f, WindH = 58f, WindArtY = -19f;
        /// <summary>
        /// Published statically so other code can find the wind plate once Build has run.
        /// </summary>
        public static RectTransform WindRect;
        /// <summary>
        /// Reassigned on every Layout, because each layout creates a new diamond under the ticks
        /// holder.
        /// </summary>
        public static RectTransform NorthMark;
        private readonly Vector3[] c = new Vector3[4];
        private string biomeUpper = "";
        /// <summary>
        /// Starts at -1 so the first Tick sees a size difference above 0.5 and runs Layout.
        /// </summary>
        private float laidFor = -1f;
        /// <summary>
        /// Also starts at -1, which never equals a real look index, so the first Tick lays out even
        /// if the size matches.
        /// </summary>
        private int laidLook = -1;

        public override string Title => "Minimap ring";

        private static Minimap MM => Minimap.instance;
        /// <summary>
        /// Null whenever the minimap or its small map image is missing. Tick and ShouldShow both
        /// stop on null.
        /// </summary>
        private static RectTransform Map => MM != null && MM.m_mapImageSmall != null ? MM.m_mapImageSmall.rectTransform : null;

        protected override bool ShouldShow
        {
            get
            {
                // Runs as a side effect each time visibility is checked, so the small map is faded
                // out even on frames where this frame is hidden.
                HoldWhileSliding();
                RectTransform m = Map;
                // The frame hides while the inventory is open or still sliding closed. The native
                // map stays in place during that time, and HideWhileSliding only zeroes its alpha.
                return base.ShouldShow && UiStyle.CleanHud && !HideMinimap.Value && m != null && m.gameObject.activeInHierarchy && !InventoryGui.IsVisible() && !InvSlide.Closing;
            }
        }

        // While the inventory slides closed, the small map's CanvasGroup alpha is held at zero
        private CanvasGroup held;
        /// <summary>
        /// Alpha of the small root before it was zeroed, restored once the slide ends.
        /// </summary>
        private float heldAlpha;
        private void HoldWhileSliding()
        {
            GameObject small = MM != null ? MM.m_smallRoot : null;
            bool moving = small != null && Plugin.Enabled.Value && InvSlide.Closing;
            if (moving)
            {
                // The group is captured and its alpha saved only on the first frame of a slide.
                // Later frames just keep forcing zero, so the saved value stays the pre-slide
                // alpha.
                if (held == null) { held = small.GetComponent<CanvasGroup>() ?? small.AddComponent<CanvasGroup>(); heldAlpha = held.alpha; }
                held.alpha = 0f;
            }
            else if (held != null)
            {
                // The old alpha is written back only when it was above zero. Dropping the
                // reference lets the next slide capture a fresh value.
                if (heldAlpha > 0f) held.alpha = heldAlpha;
                held = null;
            }
        }

        protected override void Build()
        {
            // Placeholder size only. Tick overwrites sizeDelta with the measured map size every
            // frame.
            Rect.sizeDelta = new Vector2(188f, 188f);
            ring = UiUtil.NewImage("Ring", Rect, new Color(0f, 0f, 0f, 0.9f));
            ring.raycastTarget = false;

            ticks = UiUtil.NewRect("Ticks", Rect);
            // Zero-sized and centred, so each tick and the north mark placed under it are
            // positioned as offsets from the map centre.
            ticks.anchorMin = ticks.anchorMax = ticks.pivot = new Vector2(0.5f, 0.5f);
            ticks.sizeDelta = Vector2.zero;

            biome = UiUtil.NewText("Biome", Rect, 10, UiStyle.Rest, TextAnchor.UpperCenter, new Vector2(220f, 16f));
            // Anchored at the bottom centre with a top pivot, so the biome text hangs below the
            // frame. Layout later pushes it down by the ring inset.
            biome.rectTransform.anchorMin = biome.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            biome.rectTransform.pivot = new Vector2(0.5f, 1f);
            biome.characterSpacing = 14f;
            biome.textWrappingMode = TextWrappingModes.NoWrap;

            arrowShadow = UiUtil.NewImage("PlayerArrowShadow", Rect, new Color(0f, 0f, 0f, 0.75f));
            arrowShadow.raycastTarget = false;
            arrowShadow.sprite = ShapeArt.Arrow(19f);
            arrow = UiUtil.NewImage("PlayerArrow", Rect, UiStyle.Hover);
            arrow.raycastTarget = false;
            arrow.sprite = ShapeArt.Arrow(15f);
            // The shadow is 19 px and the arrow 15 px, so the shadow shows a 2 px dark margin on
            // each side. It is created first, so it draws underneath.
            foreach (var pair in new[] { (arrowShadow, 19f), (arrow, 15f) })
            {
                RectTransform at = pair.Item1.rectTransform;
                at.anchorMin = at.anchorMax = at.pivot = new Vector2(0.5f, 0.5f);
                at.sizeDelta = new Vector2(pair.Item2, pair.Item2);
                at.anchoredPosition = Vector2.zero;
            }

            // Wind plate with icon, arrow and the day clock under the map
            wind = UiUtil.NewRect("Wind", Rect);
            // Exposed before the plate is filled in, so the static reference exists as soon as
            // Build has run.
            WindRect = wind;
            wind.anchorMin = wind.anchorMax = new Vector2(0.5f, 0f);
            wind.pivot = new Vector2(0.5f, 1f);
            wind.sizeDelta = new Vector2(WindW, WindH);
            WindPlate(wind, WindW, WindH);
            windIcon = UiUtil.NewImage("Icon", wind, Color.white);
            windIcon.raycastTarget = false;
            windIcon.sprite = GustIcon(20f);
            windIcon.preserveAspect = true;
            RectTransform ic = windIcon.rectTransform;
            ic.anchorMin = ic.anchorMax = new Vector2(0.5f, 1f);
            ic.pivot = new Vector2(0.5f, 0.5f);
            ic.sizeDelta = new Vector2(20f, 20f);
            ic.anchoredPosition = new Vector2(-18f, WindArtY);
            windArrow = UiUtil.NewImage("Arrow", wind, Color.white);
            windArrow.raycastTarget = false;
            windArrow.sprite = GustArrow(18f);
            RectTransform wa = windArrow.rectTransform;
            wa.anchorMin = wa.anchorMax = new Vector2(0.5f, 1f);
            wa.pivot = new Vector2(0.5f, 0.5f);
            wa.sizeDelta = new Vector2(18f, 18f);
            wa.anchoredPosition = new Vector2(18f, WindArtY);
            clock = UiUtil.NewText("Clock", wind, 12, UiStyle.Rest, TextAnchor.LowerCenter, Vector2.zero);
            RectTransform c = clock.rectTransform;
            c.anchorMin = new Vector2(0f, 0f);
            c.anchorMax = new Vector2(1f, 0f);
            c.pivot = new Vector2(0.5f, 0f);
            // The offsets make a strip 14 px tall (from 5 to 19 px above the plate bottom), inset
            // 8 px from each side.
            c.offsetMin = new Vector2(8f, 5f);
            c.offsetMax = new Vector2(-8f, 19f);
            clock.alignment = TextAlignmentOptions.Bottom;
            clock.textWrappingMode = TextWrappingModes.NoWrap;
            clock.characterSpacing = 2f;
            clock.raycastTarget = false;
            // Must run after the icon, arrow and clock exist, because it captures their default
            // positions for restoring later.
            RuneChips();
        }

        /// <summary>
        /// The combined chip row is 84 + 8 + 156 = 248 px wide and 30 px tall.
        /// </summary>
        private const float RChipH = 30f, RWindChipW = 84f, RDayChipW = 156f, RGap = 8f;
        // Rune look: a wind chip (left) and a day/clock chip (right) replace the band and its rules.
        private void RuneChips()
        {
            RectTransform wc = RuneHudParts.Chip(wind, "rhui_windchip", RWindChipW, RChipH);
            // Sibling indexes 0 and 1 put the chips behind the band, icon, arrow and clock, so the
            // chips act as backgrounds.
            wc.SetSiblingIndex(0);
            RectTransform dc = RuneHudParts.Chip(wind, "rhui_daychip", RDayChipW, RChipH);
            dc.SetSiblingIndex(1);
            foreach (RectTransform r in new[] { wc, dc }) r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            wc.anchoredPosition = Vector2.zero;
            dc.anchoredPosition = new Vector2(RWindChipW + RGap, 0f);

            Transform band = wind.Find("Band");
            Transform top = wind.Find("Rule");
            Transform bottom = wind.Find("RuleBottom");
            RectTransform wi = windIcon.rectTransform, wa = windArrow.rectTransform, cr = clock.rectTransform;
            // Default placements captured once here. The look callback puts them back whenever the
            // look leaves the rune style.
            Vector2 wiPos = wi.anchoredPosition, waPos = wa.anchoredPosition;
            Vector2 crMin = cr.offsetMin, crMax = cr.offsetMax;
            Vector2 crAMin = cr.anchorMin, crAMax = cr.anchorMax, crPivot = cr.pivot;
            TextAlignmentOptions crAlign = clock.alignment;

            ThemeSwap.AddLook(wind.gameObject, delegate(int lk)
            {
                // The rune layout applies only for look 0 and only while the PoV theme is off. The
                // PoV theme's own swap in WindPlate handles its art.
                bool rune = lk == 0 && !PovTheme.Active;
                wc.gameObject.SetActive(rune);
                dc.gameObject.SetActive(rune);
                if (band != null && rune) band.gameObject.SetActive(false);
                else if (band != null) band.gameObject.SetActive(true);
                if (rune)
                {
                    if (top != null) top.gameObject.SetActive(false);
                    if (bottom != null) bottom.gameObject.SetActive(false);
                }
                else if (lk != 1)
                {
                    if (top != null) top.gameObject.SetActive(true);
                    if (bottom != null) bottom.gameObject.SetActive(true);
                }
                float w = RWindChipW + RGap + RDayChipW;
                wind.sizeDelta = rune ? new Vector2(w, RChipH) : new Vector2(WindW, WindH);
                // Centre of the wind chip relative to the plate centre: -248/2 + 84/2 = -82. The
                // icon then sits at -97 and the arrow at -67, both 15 px down.
                float cx = -w / 2f + RWindChipW / 2f;
                wi.anchoredPosition = rune ? new Vector2(cx - 15f, -RChipH / 2f) : wiPos;
                wa.anchoredPosition = rune ? new Vector2(cx + 15f, -RChipH / 2f) : waPos;
                if (rune)
                {
                    cr.anchorMin = cr.anchorMax = new Vector2(0f, 1f);
                    cr.pivot = new Vector2(0.5f, 0.5f);
                    // The clock takes the day chip with 8 px padding per side: 140 by 30, centred
                    // at x = 84 + 8 + 78 = 170.
                    cr.sizeDelta = new Vector2(RDayChipW - 16f, RChipH);
                    cr.anchoredPosition = new Vector2(RWindChipW + RGap + RDayChipW / 2f, -RChipH / 2f);
                    clock.alignment = TextAlignmentOptions.Center;
                }
                else
                {
                    cr.anchorMin = crAMin; cr.anchorMax = crAMax; cr.pivot = crPivot; cr.offsetMin = crMin; cr.offsetMax = crMax;
                    clock.alignment = crAlign;
                }
            });
        }

        protected override void ApplyTheme() { }

        private bool laidPov;
        private Plugin.MinimapShapeKind laidShape;
        /// <summary>
        /// Rebuilds the ring art, compass ticks, north diamond and biome offset for a map diameter
        /// d. It records the size, PoV state and look it was built for, which Tick compares
        /// against.
        /// </summary>
        private void Layout(float d)
        {
            laidFor = d;
            laidPov = PovTheme.Active;
            laidLook = UiLook.Current;
            float r = d / 2f;
            bool round = MinimapShape.Value == MinimapShapeKind.Round;
            // Rim thickness: 10 px for the round PoV rim, 6 px for the square PoV tile edge, and 3
            // px for the plain line art.
            float band = laidPov ? (round ? 10f : 6f) : 3f;
            Sprite povRim = laidPov ? (round ? PovTheme.RingRim(d + band) : PovTheme.TileEdge(d + band, d + band)) : null;
            // If the PoV theme has no rim sprite, the layout falls back to the plain 3 px ring so
            // the inset below stays zero.
            if (povRim == null) band = 3f;
            bool elden = laidLook == 2;
            // Look 2 uses thinner lines: a 1 px ring, or the Elden outline for the square shape.
            // Other looks get a 1.5 px ring or a rounded rectangle line.
            ring.sprite = povRim != null ? povRim
                : (round ? ShapeArt.Ring(d + 3f, elden ? 1f : 1.5f, false, false) : (elden ? EldenTheme.Outline(d + 3f, d + 3f, 1f) : ShapeArt.RoundRectLine(d + 3f, d + 3f, 3f, 1.5f)));
            ring.color = povRim != null ? PovTheme.SlotFrame : new Color(0f, 0f, 0f, 0.9f);
            // How far the PoV rim pushes outer decorations outward. For a round PoV rim, 10 / 2 +
            // 1 = 6 px.
            float ringInset = povRim != null ? band / 2f + 1f : 0f;

            ticks.gameObject.SetActive(true);
            RectTransform rt = ring.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(d + band, d + band);
            rt.anchoredPosition = Vector2.zero;

            // Old ticks are destroyed on each layout. Unity removes them at the end of the frame,
            // so they never stack up with the new set.
            foreach (Transform child in ticks) Destroy(child.gameObject);
            // Round shape only: a tick every 10 degrees, longer at the cardinals, none at north.
            for (int deg = 10; round && deg < 360; deg += 10)
            {
                bool cardinal = deg % 90 == 0;
                float len = cardinal ? 7f : 4f;
                // With d = 188 and no PoV rim, ticks start at 94 + 4 = 98 px from the centre. With
                // a round PoV rim they start at 104 px.
                float mid = r + 4f + ringInset; // ticks hang just outside the ring
                Image tick = UiUtil.NewImage("Tick", ticks, new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, cardinal ? 0.75f : 0.45f));
                tick.raycastTarget = false;
                RectTransform tk = tick.rectTransform;
                tk.anchorMin = tk.anchorMax = new Vector2(0.5f, 0.5f);
                tk.pivot = new Vector2(0.5f, 0f);
                tk.sizeDelta = new Vector2(1.2f, len);
                // The pivot is at the tick's base and the rotation is -deg, so each tick points
                // straight outward. The sin/cos position walks clockwise from the top: 90 degrees
                // lands at the right.
                tk.localRotation = Quaternion.Euler(0f, 0f, -deg);
                tk.anchoredPosition = new Vector2(Mathf.Sin(deg * Mathf.Deg2Rad), Mathf.Cos(deg * Mathf.Deg2Rad)) * mid;
            }

            // North: a small diamond above the ring
            Image diamond = UiUtil.NewImage("North", ticks, UiStyle.Hover);
            diamond.raycastTarget = false;
            RectTransform dr = diamond.rectTransform;
            dr.anchorMin = dr.anchorMax = dr.pivot = new Vector2(0.5f, 0.5f);
            dr.sizeDelta = new Vector2(6.5f, 6.5f);
            dr.localRotation = Quaternion.Euler(0f, 0f, 45f);
            // Sits 4 px beyond where the ticks start. For d = 188 that is 102 px, or 108 px with a
            // round PoV rim.
            dr.anchoredPosition = new Vector2(0f, r + 8f + ringInset); // above the compass ticks
            NorthMark = dr;
            biome.rectTransform.anchoredPosition = new Vector2(0f, -12f - ringInset);
            // Saved so PovMinimapPieces can lift the weather line clear of a thicker rim.
            laidOutside = ringInset;
        }

        /// <summary>
        /// Per-frame update. It matches the frame to the native map's screen rect, relayouts when
        /// needed, and then refreshes the text, mirrored pieces, wind plate and arrow.
        /// </summary>
        protected override void Tick()
        {
            RectTransform map = Map;
            if (map == null) return;
            // The native clip has two materials: the renderer draws the instance it created.
            // Copy the offsets and textures so that instance shows the current map.
            SyncMaskedMaterial();
            // If the map's screen corners can't be measured this frame, nothing below runs, and
            // the frame keeps its last placement.
            if (!UiUtil.ScreenCorners(map, out Vector2 spmin, out Vector2 spmax)) return;
            RectTransform parent = (RectTransform)Rect.parent;
            Vector2 min = UiUtil.ScreenToLocal(parent, spmin);
            Vector2 max = UiUtil.ScreenToLocal(parent, spmax);
            Rect.pivot = Rect.anchorMin = Rect.anchorMax = new Vector2(0.5f, 0.5f);
            // Converts from the parent's space into this element's unscaled size. The Max guards
            // against a zero scale.
            Vector2 size = (max - min) / Mathf.Max(0.0001f, Rect.localScale.x);
            Rect.sizeDelta = size;
            // ScreenToLocal gives positions in the parent's local space, whose rect centre need
            // not be zero. Subtracting it converts to an offset from the centred anchors.
            Rect.anchoredPosition = (min + max) / 2f - parent.rect.center;
            // Sizes within 0.5 px of the last layout are ignored, so small jitter does not rebuild
            // every tick. A shape or look change forces a rebuild.
            if (Mathf.Abs(size.x - laidFor) > 0.5f || laidShape != MinimapShape.Value || laidLook != UiLook.Current) { laidShape = MinimapShape.Value; Layout(size.x); }
            // Compares whether the shape is round with whether the round clip is applied. If they
            // disagree, HideVanilla is toggled off and on so the clip is added or removed to
            // match.
            if (MinimapShape.Value == MinimapShapeKind.Round != changed)
            {
                HideVanilla(false);
                HideVanilla(true);
            }

            TMP_Text srcBiome = MM != null ? MM.m_biomeNameSmall : null;
            string raw = srcBiome != null ? srcBiome.text : "";
            // The uppercase form is recomputed only when the source text changes. An absent source
            // gives an empty name.
            if (raw != biomeRaw) { biomeRaw = raw; biomeUpper = raw.ToUpperInvariant(); }
            if (biome.text != biomeUpper) biome.text = biomeUpper;
            if (Fonts.Ready && Fonts.Heading != null && biome.font != Fonts.Heading) biome.font = Fonts.Heading;

            // Order matters here. PlacePovLine sets PovLineRect, which TickWind reads to decide
            // where the wind plate goes.
            PlacePovLine();
            PovMinimapPieces();
            TickWind();

            Player p = Player.m_localPlayer;
            bool has = p != null;
            arrow.enabled = arrowShadow.enabled = has;
            LargeArrow.Ensure();
            if (has)
            {
                Vector3 f = p.transform.forward;
                // Atan2(x, z) gives the player's heading clockwise from north. UI z rotation turns
                // counterclockwise, so the angle is negated. Facing east gives 90, which rotates
                // the arrow to point right.
                Quaternion rotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg);
                arrow.rectTransform.localRotation = arrowShadow.rectTransform.localRotation = rotation;
            }
        }

        private string biomeRaw;

        // Copy of the PoV XP penalty line (PT_XpPenalty) under the biome name.
        public static RectTransform PovLineRect;
        private TMP_Text povLine, povCopy;
        private UITooltip povTip;
        /// <summary>
        /// Unscaled time before which the PT_XpPenalty line is not searched for again, limiting
        /// failed lookups to one per second.
        /// </summary>
        private float povLookAt;
        /// <summary>
        /// Ring inset from the last Layout, in pixels beyond the map edge.
        /// </summary>
        private float laidOutside;
        private void PlacePovLine()
        {
            // Cleared every call, so the static reference is non-null only while the copy is
            // actually shown this tick.
            PovLineRect = null;
            if (!PovBridge.Present || MM == null || MM.m_smallRoot == null)
            {
                if (povCopy != null) povCopy.gameObject.SetActive(false);
                return;
            }
            if (povLine == null && Time.unscaledTime >= povLookAt)
            {
                povLookAt = Time.unscaledTime + 1f;
                Transform found = MM.m_smallRoot.transform.Find("PT_XpPenalty");
                povLine = found != null ? found.GetComponent<TMP_Text>() : null;
                povTip = found != null ? found.GetComponent<UITooltip>() : null;
            }
            // Missing, inactive or empty source: the copy is hidden and the original is handed
            // back to its owner.
            if (povLine == null || !povLine.gameObject.activeInHierarchy || string.IsNullOrEmpty(povLine.text))
            {
                if (povCopy != null) povCopy.gameObject.SetActive(false);
                VanillaHider.Restore("PoV XP penalty line");
                return;
            }
            if (povCopy == null)
            {
                povCopy = UiUtil.NewText("PovXpPenalty", Rect, 15, povLine.color, TextAnchor.UpperCenter, new Vector2(320f, 22f));
                povCopy.rectTransform.anchorMin = povCopy.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                povCopy.rectTransform.pivot = new Vector2(0.5f, 1f);
                povCopy.textWrappingMode = TextWrappingModes.NoWrap;
                povCopy.alignment = TextAlignmentOptions.Top;
                // The copy shows the source line's tooltip topic and text.
                povCopy.raycastTarget = true;
                // The tooltip reads the source's topic and text through lambdas at hover time, so
                // later changes to the source tooltip are picked up.
                HoverTip.On(povCopy.gameObject, () => povTip != null ? povTip.m_topic : "", () => povTip != null ? povTip.m_text : "");
            }
            povCopy.gameObject.SetActive(true);
            // Placed 18 px below the biome name. TickWind then puts the wind plate 24 px below
            // this line.
            povCopy.rectTransform.anchoredPosition = new Vector2(0f, biome.rectTransform.anchoredPosition.y - 18f);
            if (povCopy.text != povLine.text) povCopy.text = povLine.text;
            if (povCopy.color != povLine.color) povCopy.color = povLine.color;
            VanillaHider.Hide("PoV XP penalty line", () => povLine != null ? povLine.rectTransform : null);
            PovLineRect = povCopy.rectTransform;
        }

        /// <summary>
        /// Positions the mirrored PoV weather line above the ring and the area level inside the top
        /// edge (round shape only). Each is shown only while its source is present and non-empty.
        /// </summary>
        private void PovMinimapPieces()
        {
            bool round = MinimapShape.Value == MinimapShapeKind.Round;
            Graphic w = Track(weather, PovBridge.Present);
            if (w != null)
            {
                RectTransform rt = w.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.sizeDelta = new Vector2(360f, 24f);
                // Anchored to the top edge with a bottom pivot, so the line sits 16 px above the
                // frame plus the rim inset.
                rt.anchoredPosition = new Vector2(0f, 16f + laidOutside);
                ((TMP_Text)w).alignment = TextAlignmentOptions.Bottom;
            }
            Graphic a = Track(areaLevel, PovBridge.Present && round);
            if (a != null)
            {
                RectTransform rt = a.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.localRotation = Quaternion.identity;
                rt.sizeDelta = new Vector2(120f, 22f);
                rt.anchoredPosition = new Vector2(0f, -7f);
                if (a is TMP_Text at && at.alignment != TextAlignmentOptions.Top) at.alignment = TextAlignmentOptions.Top;
            }
            // AtSource is called only when Track returns a copy.
            if (Track(windMark, false) != null) AtSource(windMark);
        }

        /// <summary>
        /// Finds the source for a Mirror (retrying at most once a second while it is missing),
        /// keeps a copy under this frame in sync, and hides the source. Returns the copy only when
        /// it should be shown, otherwise null.
        /// </summary>
        private Graphic Track(Mirror mi, bool want)
        {
            Minimap mm = MM;
            if (mi.Src == null && mm != null && mm.m_smallRoot != null && Time.unscaledTime >= mi.LookAt)
            {
                mi.LookAt = Time.unscaledTime + 1f;
                if (mi.Name != null)
                {
                    Transform t = mm.m_smallRoot.transform.Find(mi.Name);
                    mi.Src = t != null ? t.GetComponent<TMP_Text>() : null;
                }
                else
                {
                    // A Mirror without a Name takes the minimap's wind marker image as its source.
                    mi.Src = mm.m_windMarker != null ? mm.m_windMarker.GetComponent<Image>() : null;
                }
            }
            Graphic src = mi.Src;
            // Not wanted, missing, inactive, or text with nothing in it: the copy is hidden and
            // the source restored through its Key. The cached source is kept for later ticks.
            if (!want || src == null || !src.gameObject.activeInHierarchy || (src is TMP_Text stxt && string.IsNullOrEmpty(stxt.text)))
            {
                if (mi.Copy != null && mi.Copy.gameObject.activeSelf) mi.Copy.gameObject.SetActive(false);
                VanillaHider.Restore(mi.Key);
                return null;
            }

            if (mi.Copy == null)
            {
                // The copy's type follows the source: a text copy for text sources, and an image
                // copy with aspect preserved otherwise.
                if (src is TMP_Text)
                {
                    TMP_Text t = UiUtil.NewText("rhui_" + (mi.Name ?? "wind"), Rect, 15, Color.white, TextAnchor.MiddleCenter, new Vector2(200f, 24f));
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                    mi.Copy = t;
                }
                else
                {
                    Image i = UiUtil.NewImage("rhui_windmark", Rect, Color.white);
                    i.preserveAspect = true;
                    mi.Copy = i;
                }
                mi.Copy.raycastTarget = false;
            }
            if (!mi.Copy.gameObject.activeSelf) mi.Copy.gameObject.SetActive(true);

            if (src is TMP_Text srcTxt && mi.Copy is TMP_Text copyTxt)
            {
                if (copyTxt.text != srcTxt.text) copyTxt.text = srcTxt.text;
                // Approximately avoids rewriting the font size over tiny float differences. The
                // copy's layout is then rebuilt only on real changes.
                if (!Mathf.Approximately(copyTxt.fontSize, srcTxt.fontSize)) copyTxt.fontSize = srcTxt.fontSize;
            }
            else if (src is Image srcIm && mi.Copy is Image copyIm && copyIm.sprite != srcIm.sprite)
            {
                copyIm.sprite = srcIm.sprite;
            }
            if (mi.Copy.color != src.color) mi.Copy.color = src.color;
            // The lambda reads mi.Src lazily, so the hider targets whatever source is cached when
            // it runs.
            VanillaHider.Hide(mi.Key, () => mi.Src != null ? mi.Src.rectTransform : null);
            return mi.Copy;
        }

        /// <summary>
        /// Lays the copy over the exact screen area of its source. It converts the source's world
        /// corners to screen points and then into this frame's local space, and copies its rotation
        /// and text alignment.
        /// </summary>
        private void AtSource(Mirror mi)
        {
            RectTransform srcRt = mi.Src.rectTransform;
            RectTransform cpyRt = mi.Copy.rectTransform;
            Vector3[] wc = new Vector3[4];
            srcRt.GetWorldCorners(wc);
            Vector2[] loc = new Vector2[4];
            for (int i = 0; i < 4; i++) loc[i] = UiUtil.ScreenToLocal(Rect, UiUtil.WorldToScreen(srcRt, wc[i]));
            cpyRt.anchorMin = cpyRt.anchorMax = cpyRt.pivot = new Vector2(0.5f, 0.5f);
            // Unity returns corners in the order bottom-left, top-left, top-right, bottom-right.
            // So corners 1 to 2 give the width and corners 0 to 1 the height.
            cpyRt.sizeDelta = new Vector2(Vector2.Distance(loc[1], loc[2]), Vector2.Distance(loc[0], loc[1]));
            // The midpoint of the diagonal from corner 0 to corner 2 is the centre, made relative
            // to this frame's rect centre because the anchors are centred.
            cpyRt.anchoredPosition = (loc[0] + loc[2]) / 2f - Rect.rect.center;
            cpyRt.localRotation = srcRt.localRotation;
            if (mi.Src is TMP_Text srcTxt && mi.Copy is TMP_Text copyTxt && copyTxt.alignment != srcTxt.alignment) copyTxt.alignment = srcTxt.alignment;
        }

        // Wind plate under the biome name (or the PoV line): arrow points along the wind, tinted when it fills the sail; day and clock below.
        private void TickWind()
        {
            if (wind == null || EnvMan.instance == null) return;
            // The plate sits 24 px below the PoV line when that line is showing, otherwise 18 px
            // below the biome name. With a biome name at -12 the plate lands at -30.
            float stackY = PovLineRect != null && PovLineRect.gameObject.activeInHierarchy ? povCopy.rectTransform.anchoredPosition.y - 24f : biome.rectTransform.anchoredPosition.y - 18f;
            // The position is only rewritten when it moves by more than half a pixel.
            if (Mathf.Abs(wind.anchoredPosition.y - stackY) > 0.5f) wind.anchoredPosition = new Vector2(0f, stackY);
            ShipDial.Place(wind, true);
            float intensity = EnvMan.instance.GetWindIntensity();
            Vector3 dir = EnvMan.instance.GetWindDir();
            float onDeck = 0f;
            Ship ship = Ship.GetLocalShip();
            if (ship != null)
            {
                // GetWindAngle is relative to the ship; turn it into a world direction by the ship's rotation.
                try
                {
                    float angle = ship.GetWindAngle();
                    // The ship-relative angle is turned into a rotation about the vertical axis
                    // and applied to the ship's rotation, giving a world-space wind direction.
                    dir = ship.transform.rotation * (Quaternion.Euler(0f, -angle, 0f) * Vector3.forward);
                    // Full tint when the wind is dead astern of the sail's angle. It falls off
                    // linearly to none at 45 degrees: an angle of 22.5 gives 0.5.
                    onDeck = Mathf.Clamp01(1f - Mathf.Abs(Mathf.DeltaAngle(0f, angle)) / 45f);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
            dir.y = 0f;
            // Yaw of the flattened wind direction. A near-zero vector falls back to 0, which
            // points the arrow up.
            float flow = dir.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(dir).eulerAngles.y : 0f;
            windArrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -flow);
            float f = Mathf.Clamp01(intensity);
            // Arrow alpha rises with wind strength: intensity 0 gives 0.55, intensity 0.5 gives
            // 0.775, and 1 or more gives 1.
            Color at = new Color(1f, 1f, 1f, Mathf.Lerp(0.55f, 1f, f));
            windArrow.color = onDeck > 0f ? Color.Lerp(at, new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 1f), onDeck) : at;
            if (clock.color != UiStyle.Rest) clock.color = UiStyle.Rest;
            // Minutes into the day. A fraction of 0.5 gives 720, and the modulo folds a full 1440
            // back to 0.
            int fmin = Mathf.FloorToInt(EnvMan.instance.GetDayFraction() * 24f * 60f) % 1440;
            string nt = HudFormats.DayAndClock(EnvMan.instance.GetDay(), fmin);
            // Text is assigned only when the formatted string changes, which avoids rebuilding the
            // clock mesh every frame.
            if (nt != clockText) { clockText = nt; clock.text = nt; }
        }

        // Dark band with gold rules above and below; the PoV theme swaps the band for its button art and drops the rules
        private static void WindPlate(RectTransform wind, float w, float h)
        {
            Image band = UiUtil.NewImage("Band", wind, Color.white);
            band.raycastTarget = false;
            UiUtil.Stretch(band.rectTransform, 0f);
            Sprite own = ShapeArt.Custom("wind_band", w, h, (x, y, pw, ph) =>
            {
                float horiz = (x + 0.5f) / pw;
                // The ribbon fades in over the outer 22 percent of the width on each side, with a
                // smoothstep.
                float ribbon = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(horiz, 1f - horiz) / 0.22f));
                float r = 12f, dx = Mathf.Max(0f, Mathf.Max(r - x - 0.5f, x + 0.5f - (pw - r))), dy = Mathf.Max(0f, Mathf.Max(r - y - 0.5f, y + 0.5f - (ph - r)));
                // dx and dy measure how far a pixel lies past the 12 px inner rectangle. Pixels
                // farther than the radius from it drop to zero alpha, which rounds the corners
                // with a one-pixel soft edge.
                float round = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                return new Color(0.05f, 0.05f, 0.06f, 0.78f * ribbon * round);
            });
            band.sprite = own;
            Image top = UiUtil.NewImage("Rule", wind, Color.white);
            top.raycastTarget = false;
            top.sprite = ShapeArt.Custom("wind_rule", w, 1f, (x, _, pw, _h) =>
            {
                float horiz = (x + 0.5f) / pw;
                // The rule fades over the outer 30 percent of each side and peaks at alpha 0.5 in
                // the middle.
                float fade = 0.5f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(horiz, 1f - horiz) / 0.3f));
                return new Color(ShapeArt.GoldTop.r, ShapeArt.GoldTop.g, ShapeArt.GoldTop.b, fade);
            });
            RectTransform tr = top.rectTransform;
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            tr.sizeDelta = new Vector2(0f, 1f);
            tr.anchoredPosition = Vector2.zero;
            Image bottom = UiUtil.NewImage("RuleBottom", wind, Color.white);
            bottom.raycastTarget = false;
            // Shares the top rule's sprite, so both rules fade the same way.
            bottom.sprite = top.sprite;
            RectTransform br = bottom.rectTransform;
            br.anchorMin = new Vector2(0f, 0f);
            br.anchorMax = new Vector2(1f, 0f);
            br.pivot = new Vector2(0.5f, 0f);
            br.sizeDelta = new Vector2(0f, 1f);
            br.anchoredPosition = Vector2.zero;
            ThemeSwap.Add(wind.gameObject, pov =>
            {
                // When the PoV theme supplies a button sprite, it replaces the band and both rules
                // are hidden. Without one, the band's own sprite is put back.
                Sprite s = pov ? PovTheme.Button(w, h, "normal") : null;
                band.sprite = s != null ? s : own;
                top.gameObject.SetActive(s == null);
                bottom.gameObject.SetActive(s == null);
            });
        }

        // Line art on a 28px cell: the gust icon is two curled strokes around a straight one, the arrow a shaft with a head.
        private static readonly List<Vector2>[] GustLines = {
            Curl(9f, 3f, 18f, 4f, false),
            new List<Vector2> { new Vector2(5f, 15f), new Vector2(24f, 15f) },
            Curl(21f, 3f, 16f, 3.6f, true),
        };
        /// <summary>
        /// A shaft from y 25 up to y 4 with a chevron whose tip is at (14, 4). Cell y grows
        /// downward, so at zero rotation the arrow points up.
        /// </summary>
        private static readonly List<Vector2>[] ArrowLines = {
            new List<Vector2> { new Vector2(14f, 25f), new Vector2(14f, 4f) },
            new List<Vector2> { new Vector2(7.5f, 10.5f), new Vector2(14f, 4f), new Vector2(20.5f, 10.5f) },
        };
        /// <summary>
        /// Frost is the stroke core colour. FrostEdge is the darker colour blended in toward the
        /// stroke's outer edge.
        /// </summary>
        private static readonly Color Frost = new Color(0.77f, 0.89f, 0.96f, 1f);
        private static readonly Color FrostEdge = new Color(0.11f, 0.17f, 0.2f, 1f);

        // A straight run from x0 to x1, then a shrinking curl of radius r at its end
        private static List<Vector2> Curl(float y, float x0, float x1, float r, bool flip)
        {
            // 21 evenly spaced points cover the straight run, including both ends.
            List<Vector2> pts = new List<Vector2>();
            for (int i = 0; i <= 20; i++) pts.Add(new Vector2(x0 + (x1 - x0) * i / 20f, y));
            // The curl's centre sits r away from the run, below it in cell units for flip false
            // and above it for flip true. The arc's first point then lands exactly on (x1, y).
            float cy = flip ? y + r : y - r;
            for (int i = 1; i <= 40; i++)
            {
                float t = i / 40f;
                float ang = Mathf.Deg2Rad * (flip ? -90f + 270f * t : 90f - 270f * t);
                // The curl sweeps 270 degrees while its radius shrinks to 65 percent of r,
                // producing an inward spiral.
                float rad = r * (1f - 0.35f * t);
                pts.Add(new Vector2(x1 + rad * Mathf.Cos(ang), cy + rad * Mathf.Sin(ang)));
            }
            return pts;
        }

        private static Sprite GustIcon(float size) { return LineArt("rhui_gust", size, GustLines, 2.4f, 1.3f); }
        /// <summary>
        /// Widths are scaled by 20/18 because this sprite is 18 px against the icon's 20 px. That
        /// gives both strokes the same pixel width: 2.4 x 20 / 28 is about 1.71 px either way.
        /// </summary>
        private static Sprite GustArrow(float size) { return LineArt("rhui_gustarrow", size, ArrowLines, 2.4f * 20f / 18f, 1.3f * 20f / 18f); }
        private static Sprite LineArt(string key, float size, List<Vector2>[] lines, float w, float edge)
        {
            return ShapeArt.Custom(key, size, size, (x, y, pw, ph) =>
            {
                // Maps the texture pixel centre into the 28-unit cell and flips y, because texture
                // rows count upward while the cell's y counts downward.
                Vector2 p = new Vector2((x + 0.5f) / pw * 28f, 28f - (y + 0.5f) / ph * 28f);
                float d = float.MaxValue;
                foreach (List<Vector2> line in lines)
                    for (int i = 1; i < line.Count; i++) d = Mathf.Min(d, Seg(p, line[i - 1], line[i]));
                // At 20 px this is 1.4 cell units per pixel. Dividing distances by it turns them
                // into pixel-sized coverage ramps.
                float per = 28f / pw; // cell units per texture pixel
                float core = Mathf.Clamp01((w / 2f - d) / per + 0.5f);
                // core covers the stroke's half-width and dim extends it by edge. Pixels just
                // outside the core therefore take the edge colour, which draws a dark outline.
                float dim = Mathf.Clamp01((w / 2f + edge - d) / per + 0.5f);
                Color col = Color.Lerp(FrostEdge, Frost, core);
                col.a = dim;
                return col;
            });
        }
        private static float Seg(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto the segment and clamps to its ends, so the distance is measured to
            // the nearest point on the segment rather than on the infinite line.
            float f = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * f);
        }

        // The small map renders materialForRendering, which can differ from its material.
        // Copy map center, floats and textures onto that instance so it matches.
        private void SyncMaskedMaterial()
        {
            RawImage map = MM != null ? MM.m_mapImageSmall : null;
            if (map == null) return;
            Material src = map.material, dst = map.materialForRendering;
            // If the two materials are the same instance there is nothing to copy.
            if (src == null || dst == null || src == dst) return;
            foreach (string f in new[] { "_zoom", "_pixelSize", "_SharedFade" })
                if (src.HasProperty(f)) dst.SetFloat(f, src.GetFloat(f));
            if (src.HasProperty("_mapCenter")) dst.SetVector("_mapCenter", src.GetVector("_mapCenter"));
            foreach (string key in new[] { "_MainTex", "_MaskTex", "_HeightTex", "_FogTex" })
                if (src.HasProperty(key) && dst.GetTexture(key) != src.GetTexture(key))
                    dst.SetTexture(key, src.GetTexture(key));
        }

        /// <summary>
        /// True while the small root's plate has been swapped for the masking disc. Every saved
        /// old* field below belongs to that state.
        /// </summary>
        private bool changed;
        private Image plate;
        private Mask mask;
        private Sprite oldSprite;
        private Material oldMat;
        private Color oldColor;
        private bool oldEnabled;
        private Image.Type oldType;
        // Round shape while the inventory is open or sliding: the round clip stays applied
        private bool InventoryOnly => Plugin.Enabled.Value && Enabled.Value && UiStyle.CleanHud && !HideMinimap.Value
            && MinimapShape.Value == MinimapShapeKind.Round && (InventoryGui.IsVisible() || InvSlide.Closing);
        protected override void HideVanilla(bool on)
        {
            // A request to turn off is overridden while the inventory is up, unless Releasing is
            // set, so the clip does not come off and go back on around the inventory.
            if (!on && changed && InventoryOnly && !Releasing) on = true; // keep the clip while the inventory is up
            if (on && MM != null) VanillaHider.Hide("Vanilla minimap wind", () => MM.m_windMarker);
            else VanillaHider.Restore("Vanilla minimap wind");
            if (!on)
            {
                VanillaHider.Restore("PoV XP penalty line");
                // Turning off hands back the PoV line and every mirrored source, matching the keys
                // used in PlacePovLine and Track.
                foreach (string key in MirrorKeys) VanillaHider.Restore(key);
                ShipDial.Restore();
            }

            Minimap m = MM;
            if (on && m != null && m.m_smallRoot != null && Map != null && MinimapShape.Value == MinimapShapeKind.Round)
            {
                if (!changed)
                {
                    RectTransform smallRoot = (RectTransform)m.m_smallRoot.transform;
                    plate = m.m_smallRoot.GetComponent<Image>();
                    // Returning before setting changed leaves the swap undone, so the next call
                    // tries again.
                    if (plate == null) return; // no plate image yet, retry next tick
                    oldSprite = plate.sprite;
                    // A default material is stored as null. Assigning null back later returns the
                    // image to its default material.
                    oldMat = plate.material != plate.defaultMaterial ? plate.material : null;
                    oldColor = plate.color;
                    oldEnabled = plate.enabled;
                    oldType = plate.type;
                    // The disc sprite is sized from both the root width and the map width, so it
                    // clips the map area to a circle.
                    plate.sprite = ShapeArt.MaskDisc(smallRoot.rect.width, Map.rect.width);
                    plate.material = ShapeArt.ClipMaterial;
                    plate.type = Image.Type.Simple;
                    plate.color = Color.white;
                    plate.enabled = true;
                    mask = m.m_smallRoot.GetComponent<Mask>() ?? m.m_smallRoot.AddComponent<Mask>();
                    // The mask graphic itself is not drawn. The disc only clips the root's
                    // children.
                    mask.showMaskGraphic = false;
                    changed = true;
                }
                VanillaHider.Hide("Vanilla minimap biome", () => m.m_biomeNameSmall != null ? m.m_biomeNameSmall.rectTransform : null);
                VanillaHider.Hide("Vanilla minimap marker", () => m.m_smallMarker);
                // Returns before the restore code below, so the round clip stays applied while
                // this branch runs.
                return;
            }
            else if (on && m != null)
            {
                VanillaHider.Hide("Vanilla minimap biome", () => m.m_biomeNameSmall != null ? m.m_biomeNameSmall.rectTransform : null);
                VanillaHider.Hide("Vanilla minimap marker", () => m.m_smallMarker);
            }
            else
            {
                VanillaHider.Restore("Vanilla minimap biome");
                VanillaHider.Restore("Vanilla minimap marker");
            }
            // Reached only when the frame is off or the shape is not round. If the disc was
            // applied, the plate's saved state is put back and the added mask is removed.
            if (!changed) return;
            changed = false;
            if (mask != null) Destroy(mask);
            if (plate != null)
            {
                plate.sprite = oldSprite;
                plate.material = oldMat;
                plate.color = oldColor;
                plate.enabled = oldEnabled;
                plate.type = oldType;
            }
        }

        /// <summary>
        /// Per-piece mirror state. LookAt is the unscaled time before which a missing source is not
        /// searched for again.
        /// </summary>
        private class Mirror
        {
            public string Name;
            public string Key;
            public Graphic Src;
            public Graphic Copy;
            public float LookAt;
        }
    }
}
