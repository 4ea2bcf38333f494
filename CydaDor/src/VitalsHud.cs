/*
 * Draws the player's health, stamina and eitr as custom HUD bars, either in a classic style or in
 * a clean style that can add a rune-shield bar and overlays for reserved eitr, held health and an
 * endurance mark. Build fixes the style once. After that, every Tick reads the local player, sizes
 * all bars against one shared shrink factor through Resize and BarArt, and updates each bar
 * through Show, which drives Animate; the shield, heartbeat icons and number placement run after
 * that. Each bar keeps its state in a Bar object, and Animate rewrites Root.anchoredPosition from
 * BasePos on every Show, so layout code moves a bar by changing BasePos. Two Harmony postfixes on
 * the game's empty-bar flashes leave timestamps that TakeShakes turns into shakes, and the label
 * layout feeds NumberReach, RightReach and CurrentPosition so the element can make room for its
 * numbers and step clear of the food display.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Restyled vital bars: thin dark bar, a rune at the bar's end, the value drawn with the bar, and a delayed
    // "lag" segment that shows what the last hit cost.
    public class VitalsHud : UiElement
    {
        /// <summary>
        /// Classic-look geometry: Width is a bar's full length and RuneW the room left of it for
        /// the rune; Resize also uses Width as its slide speed in units per second, and Gap sizes
        /// the clean rune and enters MeasureReach's key.
        /// </summary>
        const float Width = 260f;
        const float Height = 18f;
        const float Gap = 10f;
        const float RuneW = 16f;

        /// <summary>
        /// The three vital bars, built by MakeBar or CleanBar; Tick and Show use them without null
        /// checks, so Build has to run first.
        /// </summary>
        Bar hp, st, eitr;

        // Clean-look geometry.
        const float CleanW = 340f;
        /// <summary>
        /// With CleanW as a clean bar's full length, CleanH is its height and CleanGap the space
        /// between rows, so one row step is 13 + 3.5 = 16.5 units.
        /// </summary>
        const float CleanH = 13f;
        const float CleanGap = 3.5f;
        /// <summary>
        /// Base colours shared by both looks; the clean look pairs each with its own dark and
        /// bright shades for the gradient.
        /// </summary>
        static readonly Color HpColor = Theme.Hex("#d63a2e"), StColor = Theme.Hex("#e8b830"),
            EitrColor = Theme.Hex("#4f8ff0");
        public override string Title { get { return "Vitals bars"; } }
        protected override bool HasCleanLayout { get { return true; } }

        /// <summary>
        /// Bound once by BindScale and read by Resize; being static, every instance shares the one
        /// entry.
        /// </summary>
        static ConfigEntry<bool> ScaleBars;
        /// <summary>
        /// UI units per point of a vital's maximum: a max of 100 asks for 128 units before any
        /// shrinking.
        /// </summary>
        const float UnitsPerPoint = 1.28f;

        Bar shield;
        /// <summary>
        /// Together with shieldSeen, detects the tick the shield becomes full; shieldSeen keeps the
        /// very first tick from counting as a fill.
        /// </summary>
        bool shieldWasFull;
        bool shieldSeen;
        /// <summary>
        /// The layout PlaceNumbers last applied, along with placed and placedCol; when none of them
        /// changed it skips the relayout.
        /// </summary>
        bool placedPov;
        bool placedOwn;
        /// <summary>
        /// The numbers layer and its holders are built lazily by FollowBars; numFollow[i],
        /// numGroup[i] and numBars[i] refer to the same bar.
        /// </summary>
        RectTransform numLayer;
        RectTransform[] numFollow;
        CanvasGroup[] numGroup;
        Bar[] numBars;
        /// <summary>
        /// Overlays made by BuildClean only when PovBridge.Present; otherwise they stay null, and
        /// only TickPov touches them.
        /// </summary>
        Image reserved;
        Image endurance;
        Image enduranceLine;
        Image heldHp;
        /// <summary>
        /// The CanvasGroup on the shield's root, the same one Show writes its fade into.
        /// </summary>
        CanvasGroup shieldGlass;
        /// <summary>
        /// Found once by CurrentPosition among UiRoot.Elements and then reused.
        /// </summary>
        FoodHud food;
        /// <summary>
        /// Created lazily by HeartBeat once a themed stamina glyph exists.
        /// </summary>
        VitalIcon[] icons;
        /// <summary>
        /// The shield rune's RuneGlow child, looked up by name in ShieldIconAt.
        /// </summary>
        GameObject shieldDisc;
        Image shieldShapeGlow;
        /// <summary>
        /// The rune sprite the shield glow was last built from, so the halo is rebuilt only when
        /// the rune art changes.
        /// </summary>
        Sprite shieldGlowFrom;
        /// <summary>
        /// Reach of the themed plate's drop shadow and how far it sits lowered; BarArt's Edge rect
        /// spends ShadowR + ShadowDrop below and 3.5 above, 5 + 1.5 + 3.5 = 10, which equals the
        /// sprite's extra height of 2 × ShadowR.
        /// </summary>
        const float ShadowR = 5f;
        const float ShadowDrop = 1.5f;

        static void BindScale()
        {
            // The null check makes a second Build reuse the same entry; Resize reads it, so it has
            // to be bound before the first Tick.
            if (ScaleBars != null) { return; }
            ScaleBars = Plugin.Instance.Config.Bind("Vitals bars", "Length follows max", true,
                "Health, stamina and eitr bars are as long as vanilla's for their max value; if the longest would "
                + "pass the space it has, all of them shorten together. Off = always full length.");
        }

        protected override void Build()
        {
            BindScale();
            // The look is chosen here and not revisited; later code tells the looks apart through
            // UiStyle.CleanHud or whether a bar has a FillBar.
            if (UiStyle.CleanHud) { BuildClean(); return; }
            // 276 = RuneW 16 + bar 260 wide; 74 = three 18-unit rows plus two 10-unit gaps (54 +
            // 20).
            Rect.sizeDelta = new Vector2(276f, 74f);
            // Health never fades; stamina and eitr pass fade=true, so Show hides them after three
            // seconds at full.
            hp = MakeBar("Health", HpColor, 0, false);
            st = MakeBar("Stamina", StColor, 1, true);
            eitr = MakeBar("Eitr", EitrColor, 2, true);
        }

        Bar MakeBar(string name, Color color, int row, bool fade)
        {
            var b = new Bar { Color = color, FadeWhenFull = fade, FullW = Width };
            b.Root = NewRect(name, Rect);
            b.Root.anchorMin = b.Root.anchorMax = b.Root.pivot = new Vector2(0f, 0f);
            b.Root.sizeDelta = new Vector2(Width, Height);
            // Rows stack up from the bottom in steps of Height + 10 = 28: health (row 0) at y 56,
            // stamina at 28, eitr at 0.
            b.Root.anchoredPosition = b.BasePos = new Vector2(RuneW, (2 - row) * (Height + 10f));

            // The trough starts white; ApplyTheme gives it the themed back sprite and sliced
            // drawing.
            b.Trough = NewImage("Trough", b.Root, Color.white);
            Stretch(b.Trough.rectTransform, -2f, -2f);            // slightly proud top and bottom of the fill

            b.Rune = NewImage("Rune", b.Root, color);
            var r = b.Rune.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(RuneW - 1f, RuneW - 1f);
            r.anchoredPosition = new Vector2(-9.5f, 0f);   // hanging off the bar's left end
            b.Rune.preserveAspect = true;

            // Lag first, fill above it; the width of each is its own anchorMax.x.
            b.Lag = NewImage("Lag", b.Root, new Color(color.r, color.g, color.b, 0.35f));
            b.Fill = NewImage("Fill", b.Root, color);
            // As a child of the fill, the glow narrows with it; Show switches it off each tick.
            b.Glow = NewImage("Glow", b.Fill.rectTransform, new Color(color.r, color.g, color.b, 0.85f));
            Stretch(b.Glow.rectTransform, -8f, -8f);              // a softer tint slightly wider than the fill
            // Both start stretched over the whole bar with zero offsets, so SetWidth can narrow
            // them by anchorMax.x alone.
            foreach (var bar in new[] { b.Lag, b.Fill })
            {
                var bt = bar.rectTransform;
                bt.anchorMin = new Vector2(0f, 0f);
                bt.anchorMax = new Vector2(1f, 1f);
                bt.offsetMax = bt.offsetMin = Vector2.zero;
                bt.pivot = new Vector2(0f, 0.5f);
            }

            // The classic label is centred across the whole bar and shows value and max together.
            b.Label = UiUtil.NewText("Label", b.Root, 12, Color.white, TextAnchor.MiddleCenter,
                new Vector2(Width, 24f), true);
            b.Label.textWrappingMode = TextWrappingModes.NoWrap;
            return b;
        }

        void BuildClean()
        {
            // 46 = 3 × 13 + 2 × 3.5; PlaceNumbers resizes this under PoV when rows or label space
            // change.
            Rect.sizeDelta = new Vector2(480f, 46f);
            hp = CleanBar("Health", "hagalaz", HpColor, Theme.Hex("#7a1610"), Theme.Hex("#f05a46"), 0, false);
            st = CleanBar("Stamina", "sowilo", StColor, Theme.Hex("#7a5a10"), Theme.Hex("#f7d860"), 1, true);
            eitr = CleanBar("Eitr", "ehwaz", EitrColor, Theme.Hex("#1a3c80"), Theme.Hex("#7fb0ff"), 2, true);
            // Without the PoV bridge the shield and all overlays stay null, and Tick never calls
            // TickPov.
            if (!PovBridge.Present) { return; }
            // Row -1 puts the shield one step above health, at y = 3 × 16.5 = 49.5, until
            // PlaceNumbers or ShieldOverHealth moves it.
            shield = CleanBar("Rune shield", "algiz", Theme.Hex("#8fd0e0"), Theme.Hex("#2a6070"),
                Theme.Hex("#c8f0f8"), -1, false);
            // Tab marks the bars that get tab-shaped track, frame and fill sprites in BarArt under
            // a themed PoV plate.
            hp.Tab = shield.Tab = true;

            // Reserved eitr and held health grow from the right end of their bar inward; Section
            // sets their width and sprite each tick.
            reserved = NewImage("Reserved", eitr.Root, new Color(0.5f, 0.69f, 1f, 0.5f));
            reserved.enabled = false;
            heldHp = NewImage("Held", hp.Root, new Color(1f, 0.55f, 0.5f, 0.45f));
            heldHp.enabled = false;
            var ht = heldHp.rectTransform;
            ht.anchorMin = new Vector2(1f, 0f);
            ht.anchorMax = new Vector2(1f, 1f);
            ht.pivot = new Vector2(1f, 0.5f);
            ht.offsetMin = ht.offsetMax = Vector2.zero;
            var rt = reserved.rectTransform;
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            // The endurance band grows from health's left end; its 1.5-unit edge line is moved to
            // the band's right end by TickPov.
            endurance = NewImage("Endurance", hp.Root, new Color(0.86f, 0.62f, 0.22f, 0.42f));
            endurance.enabled = false;
            var et = endurance.rectTransform;
            et.anchorMin = new Vector2(0f, 0f);
            et.anchorMax = new Vector2(0f, 1f);
            et.pivot = new Vector2(0f, 0.5f);
            et.offsetMin = et.offsetMax = Vector2.zero;
            enduranceLine = NewImage("Endurance edge", hp.Root, UiStyle.Hover);
            enduranceLine.enabled = false;
            var lt = enduranceLine.rectTransform;
            lt.anchorMin = new Vector2(0f, 0f);
            lt.anchorMax = new Vector2(0f, 1f);
            lt.pivot = new Vector2(0.5f, 0.5f);
            lt.offsetMin = lt.offsetMax = Vector2.zero;
            lt.sizeDelta = new Vector2(1.5f, 0f);
        }

        static bool Centered
        {
            // True only when the placement setting exists and is InsideCenter; used as the last
            // argument to HudFormats.Vital.
            get { return HudFormats.Place != null && HudFormats.Place.Value == HudFormats.VitalsPlace.InsideCenter; }
        }

        // The numbers live on their own layer above every bar, each holder copying its bar's rect and fade.
        void FollowBars()
        {
            // Built once, so the bar list is fixed at that point; BuildClean has already created
            // the shield if there is one.
            if (numLayer == null)
            {
                numLayer = new GameObject("rhui_vitalnumbers", typeof(RectTransform)).GetComponent<RectTransform>();
                numLayer.SetParent(Rect, false);
                numLayer.anchorMin = Vector2.zero;
                numLayer.anchorMax = Vector2.one;
                numLayer.offsetMin = numLayer.offsetMax = Vector2.zero;
                numBars = shield != null ? new[] { hp, st, eitr, shield } : new[] { hp, st, eitr };
                numFollow = new RectTransform[numBars.Length];
                numGroup = new CanvasGroup[numBars.Length];
                for (int i = 0; i < numBars.Length; i++)
                {
                    var follow = new GameObject("rhui_num_" + i, typeof(RectTransform)).GetComponent<RectTransform>();
                    follow.SetParent(numLayer, false);
                    numFollow[i] = follow;
                    numGroup[i] = follow.gameObject.AddComponent<CanvasGroup>();
                    numGroup[i].blocksRaycasts = false;
                    numGroup[i].interactable = false;
                    // Reparenting lifts each label out of its bar, so the bar's CanvasGroup fade
                    // no longer reaches it; the loop below copies that alpha over instead.
                    if (numBars[i].Label != null) { numBars[i].Label.transform.SetParent(follow, false); }
                }
            }
            // Moved to the end of Rect's children on every call so the numbers draw after every
            // bar root.
            numLayer.SetAsLastSibling();
            for (int i = 0; i < numBars.Length; i++)
            {
                var bar = numBars[i];
                var follow = numFollow[i];
                var root = bar.Root;
                follow.anchorMin = root.anchorMin;
                follow.anchorMax = root.anchorMax;
                follow.pivot = root.pivot;
                follow.anchoredPosition = root.anchoredPosition;
                follow.sizeDelta = root.sizeDelta;
                follow.localScale = root.localScale;
                // A bar that Show has not yet given a CanvasGroup counts as fully visible.
                var group = root.GetComponent<CanvasGroup>();
                float alpha = group != null ? group.alpha : 1f;
                // In glass mode the shield's own numbers are hidden, because ShieldOverHealth
                // appends the shield value to health's label.
                if (bar == shield && shieldGlass != null
                    && HudFormats.Shield.Value == HudFormats.ShieldLook.GlassOverHealth) { alpha = 0f; }
                // Writes only on change, so unchanged holders are not touched each frame.
                if (!Mathf.Approximately(numGroup[i].alpha, alpha)) { numGroup[i].alpha = alpha; }
            }
        }

        void PlaceNumbers()
        {
            bool pov = PovLook.On;
            // Outside PoV the place is -1, which matches no case, so the labels take the default
            // spot just right of each bar.
            var place = pov ? HudFormats.Place.Value : (HudFormats.VitalsPlace)(-1);
            // The shield gets a row of its own only in the OwnBar look and only while it has a
            // maximum above 0.5.
            bool own = shield != null && pov && HudFormats.Shield.Value == HudFormats.ShieldLook.OwnBar
                && PovBridge.ShieldMax > 0.5f;
            float col = 0f;
            // AfterLongest aligns all labels in one column past the widest bar that is still
            // visible (Alpha above 0.01).
            if (place == HudFormats.VitalsPlace.AfterLongest)
            {
                if (hp.Alpha > 0.01f) { col = Mathf.Max(col, hp.W); }
                if (st.Alpha > 0.01f) { col = Mathf.Max(col, st.W); }
                if (eitr.Alpha > 0.01f) { col = Mathf.Max(col, eitr.W); }
                if (own && shield.Alpha > 0.01f) { col = Mathf.Max(col, shield.W); }
            }
            // FollowBars runs before the early return, so the holders keep copying their bars'
            // rects and fades on every call.
            FollowBars();
            // Relayout happens only when place, PoV, own or the column moved by half a unit or
            // more; the first call always passes, since placedCol starts at -1 and col is at least
            // 0.
            if (place == placed && pov == placedPov && own == placedOwn && Mathf.Abs(col - placedCol) < 0.5f) { return; }
            placed = place;
            placedPov = pov;
            placedOwn = own;
            placedCol = col;
            // Above reserves 11 units per row for a label sitting over its bar.
            float above = place == HudFormats.VitalsPlace.Above ? 11f : 0f;
            int rows = own ? 4 : 3;
            // Four rows with Above: (13 + 11) × 4 + 3.5 × 3 = 106.5 tall; three rows without: 46.
            Rect.sizeDelta = new Vector2(480f, (CleanH + above) * rows + CleanGap * (rows - 1));
            // Listed top to bottom; with its own row the shield takes the top.
            var order = own ? new[] { shield, hp, st, eitr } : new[] { hp, st, eitr };
            for (int i = 0; i < order.Length; i++)
            {
                var bar = order[i];
                // Only y is changed and x stays CleanText; three rows without Above give health
                // 33, stamina 16.5, eitr 0.
                bar.BasePos = new Vector2(bar.BasePos.x, (order.Length - 1 - i) * (CleanH + CleanGap + above));
                bar.Root.anchoredPosition = bar.BasePos;
            }
            // Without a row of its own the shield takes health's spot, where ShieldOverHealth lays
            // it over health.
            if (!own && shield != null) { shield.BasePos = hp.BasePos; }
            foreach (var bar in new[] { hp, st, eitr, shield })
            {
                if (bar == null || bar.Label == null) { continue; }
                var lt = bar.Label.rectTransform;
                var size = new Vector2(62f, Height);
                float fontSize = 12f;
                var align = TextAlignmentOptions.MidlineLeft;
                Vector2 anchor, pivot, pos;
                switch (place)
                {
                    case HudFormats.VitalsPlace.LeftOfIcons:
                        anchor = new Vector2(0f, 0.5f);
                        pivot = new Vector2(1f, 0.5f);
                        // 24 units left of the bar; MeasureReach adds the same 24 to NumberReach.
                        pos = new Vector2(-24f, 0f);
                        size = new Vector2(160f, Height);
                        align = TextAlignmentOptions.MidlineRight;
                        break;
                    case HudFormats.VitalsPlace.InsideLeft:
                        anchor = new Vector2(0f, 0.5f);
                        pivot = new Vector2(0f, 0.5f);
                        pos = new Vector2(6f, 0f);
                        size = new Vector2(CleanW, 16f);
                        fontSize = 11f;
                        break;
                    case HudFormats.VitalsPlace.AfterLongest:
                        anchor = new Vector2(0f, 0.5f);
                        pivot = new Vector2(0f, 0.5f);
                        // col + 9 is the same offset MeasureReach uses for RightReach.
                        pos = new Vector2(col + 9f, 0f);
                        size = new Vector2(160f, Height);
                        break;
                    case HudFormats.VitalsPlace.InsideCenter:
                        anchor = new Vector2(0.5f, 0.5f);
                        pivot = new Vector2(0.5f, 0.5f);
                        pos = Vector2.zero;
                        size = new Vector2(CleanW, 16f);
                        fontSize = 11f;
                        align = TextAlignmentOptions.Midline;
                        break;
                    case HudFormats.VitalsPlace.Above:
                        anchor = new Vector2(0f, 1f);
                        pivot = new Vector2(0f, 0f);
                        pos = new Vector2(2f, 0f);
                        size = new Vector2(CleanW, 12f);
                        fontSize = 10f;
                        align = TextAlignmentOptions.BottomLeft;
                        break;
                    default:
                        anchor = new Vector2(1f, 0.5f);
                        pivot = new Vector2(0f, 0.5f);
                        pos = new Vector2(9f, 0f);
                        break;
                }
                lt.anchorMin = lt.anchorMax = anchor;
                lt.pivot = pivot;
                lt.anchoredPosition = pos;
                lt.sizeDelta = size;
                bar.Label.fontSize = fontSize;
                bar.Label.alignment = align;
                // Labels inside the bar get a light colour and a thin outline to stand out against
                // the fill; outside labels are muted and unoutlined.
                bool inside = place == HudFormats.VitalsPlace.InsideLeft || place == HudFormats.VitalsPlace.InsideCenter;
                bar.Label.outlineWidth = inside ? 0.25f : 0f;
                bar.Label.outlineColor = new Color32(0, 0, 0, 220);
                bar.Label.color = inside ? new Color(0.96f, 0.94f, 0.89f) : UiStyle.Muted;
            }
        }

        // A rounded section at a bar's edge, rebuilt only when its width (rounded to 4px) changes.
        static void Section(Image img, float width, float height, ref float shownW, Color color)
        {
            // Snapping to 4 units limits sprite rebuilds: 37 becomes 36 and 39 becomes 40.
            float w = Mathf.Round(width / 4f) * 4f;
            if (Mathf.Approximately(w, shownW)) { return; }
            shownW = w;
            // Below 4 units the image is hidden, and shownW still records the width so the hidden
            // state is cached too.
            img.enabled = w >= 4f;
            if (!img.enabled) { return; }
            // A radius of half the height gives fully rounded ends.
            img.sprite = ShapeArt.RoundRect(w, height, height / 2f, Color.white, Color.white);
            // A height of 0 keeps the anchored height, since the anchors span top to bottom; only
            // the width is set.
            img.rectTransform.sizeDelta = new Vector2(w, 0f);
        }

        // Glass look: the shield bar sits translucent over the health bar and its value joins health's readout.
        void ShieldOverHealth(Player p)
        {
            // Glass needs PoV, a shield and a clean health bar, with the GlassOverHealth look
            // selected.
            bool glass = PovLook.On && shield != null && hp != null && hp.FillBar != null
                && HudFormats.Shield.Value == HudFormats.ShieldLook.GlassOverHealth;
            if (shieldGlass == null && shield != null)
            {
                // This is the group Show writes into; TickPov calls Show first, so whatever alpha
                // is set below is the one drawn.
                shieldGlass = shield.Root.GetComponent<CanvasGroup>() ?? shield.Root.gameObject.AddComponent<CanvasGroup>();
            }
            if (!glass)
            {
                // Leaving glass mode returns a part-faded group to full opacity and turns back on
                // the pieces glass mode hid.
                if (shieldGlass != null && shieldGlass.alpha < 0.99f && shieldGlass.alpha > 0f) { shieldGlass.alpha = 1f; }
                if (shield != null && shield.FillBar != null)
                {
                    if (shield.Label != null && !shield.Label.enabled) { shield.Label.enabled = true; }
                    if (shield.Trough != null && !shield.Trough.enabled) { shield.Trough.enabled = true; }
                    if (shield.Rune != null && !shield.Rune.gameObject.activeSelf) { shield.Rune.gameObject.SetActive(true); }
                }
                return;
            }
            bool has = PovBridge.ShieldMax > 0.5f;
            // Setting BasePos as well as the position makes Animate's next write keep the shield
            // on health's spot.
            shield.BasePos = new Vector2(hp.BasePos.x, hp.BasePos.y);
            shield.Root.anchoredPosition = shield.BasePos;
            // When the shield comes earlier, moving it to health's index puts it just after
            // health, because removing it first shifts health down one, so the shield draws over
            // health.
            if (shield.Root.GetSiblingIndex() < hp.Root.GetSiblingIndex())
            {
                shield.Root.SetSiblingIndex(hp.Root.GetSiblingIndex());
            }
            // The glass shows at 62% of health's current fade, or not at all without a shield
            // maximum.
            shieldGlass.alpha = has ? 0.62f * hp.Alpha : 0f;
            shieldGlass.blocksRaycasts = false;
            if (shield.Rune != null && shield.Rune.gameObject.activeSelf) { shield.Rune.gameObject.SetActive(false); }
            if (shield.Label != null && shield.Label.enabled) { shield.Label.enabled = false; }
            if (shield.Trough != null) { shield.Trough.enabled = false; }
            if (shield.ThemeFrame != null) { shield.ThemeFrame.enabled = false; }
            // Health's readout gains the shield amount in the shield colour; the max passed
            // includes held health, as in Tick.
            if (has && PovBridge.ShieldNow >= 0.5f && hp.Label != null)
            {
                string text = HudFormats.Vital(p.GetHealth(), p.GetMaxHealth() + PovBridge.HeldHealth, Centered);
                if (text != null)
                {
                    hp.Label.text = text + " <color=#8fd0e0>+" + HudFormats.Num(PovBridge.ShieldNow) + "</color>";
                }
            }
        }

        void TickPov(Player p, float maxEitrAll, float reserve, float held, float maxHpAll)
        {
            // Uses the shrink Tick has just computed, so the shield is scaled like the other bars.
            Resize(shield, PovBridge.ShieldMax, shrink);
            Show(shield, PovBridge.ShieldNow, PovBridge.ShieldMax, PovBridge.ShieldMax > 0.5f);
            // Counts as full within 0.01 of the maximum.
            bool full = PovBridge.ShieldMax > 0.5f && PovBridge.ShieldNow >= PovBridge.ShieldMax - 0.01f;
            // Plays the flash on the tick the shield fills, never on the first tick, and only with
            // animations on; 0.8 starts a little below a hit's 1.
            if (full && !shieldWasFull && shieldSeen && UiAnim.On) { shield.HitT = 0.8f; }
            shieldWasFull = full;
            shieldSeen = true;
            ShieldOverHealth(p);
            // Reserved share of the eitr bar: width 200, reserve 30 of a 100 pool gives 60 units.
            Section(reserved, maxEitrAll > 0f ? eitr.W * reserve / maxEitrAll : 0f, CleanH, ref reservedW, Color.white);
            Section(heldHp, maxHpAll > 0f ? hp.W * held / maxHpAll : 0f, CleanH, ref heldW, Color.white);
            float at = PovBridge.EnduranceAt;
            // Endurance mark as a share of health: width 240 with the mark at 150 of 300 gives
            // 120; zero when either is not positive.
            float span = maxHpAll > 0f && at > 0f ? hp.W * Mathf.Clamp01(at / maxHpAll) : 0f;
            Section(endurance, span, CleanH, ref enduranceW, Color.white);
            enduranceLine.enabled = endurance.enabled;
            // enduranceW is the snapped width, so the line sits on the band's right edge.
            if (enduranceLine.enabled) { enduranceLine.rectTransform.anchoredPosition = new Vector2(enduranceW, 0f); }
        }

        // Clean look: each bar stands alone, a dark edge around the track and a colour fill with its own gradient.
        Bar CleanBar(string name, string rune, Color color, Color dark, Color bright, int row, bool fade)
        {
            var b = new Bar { Color = color, FadeWhenFull = fade, FullW = CleanW, Dark = dark, Bright = bright };
            b.Root = NewRect(name, Rect);
            b.Root.anchorMin = b.Root.anchorMax = b.Root.pivot = new Vector2(0f, 0f);
            b.Root.sizeDelta = new Vector2(CleanW, CleanH);
            // x = CleanText leaves room left of the bars for the rune and for numbers placed
            // before them; rows step by 16.5.
            b.Root.anchoredPosition = b.BasePos = new Vector2(CleanText, (2 - row) * (CleanH + CleanGap));
            // The edge is drawn behind the trough as a pill slightly larger than it, so it shows as a thin rim.
            float ext = 1.25f;
            b.Edge = NewImage("Edge", b.Root, Color.black);
            b.Edge.sprite = ShapeArt.Pill(CleanW + ext * 2f, CleanH + ext * 2f);
            // A negative inset grows the edge 1.25 past every side of the root.
            Stretch(b.Edge.rectTransform, -ext, -ext);
            b.Trough = NewImage("Trough", b.Root, new Color(0f, 0f, 0f, 0.6f));
            b.Trough.sprite = ShapeArt.Pill(CleanW, CleanH);
            Stretch(b.Trough.rectTransform, 0f, 0f);

            // Lag and fill are revealed through a rect mask, not stretched.
            b.Lag = Reveal("Lag", b.Root, ShapeArt.Pill(CleanW, CleanH), new Color(1f, 0.94f, 0.85f, 0.32f));
            b.Fill = Reveal("Fill", b.Root, ShapeArt.GradientPill(CleanW, CleanH, dark, color, bright), Color.white);
            // The sprites inside the masks; BarArt resizes these while Show narrows only the mask
            // panels.
            b.LagBar = b.Lag.transform.GetChild(0).GetComponent<Image>();
            b.FillBar = b.Fill.transform.GetChild(0).GetComponent<Image>();
            // Damage flash over the fill; the fill's mask clips it to the fill's own width.
            b.Flash = NewImage("Flash", b.Fill.rectTransform, Color.clear);
            var fl = b.Flash.rectTransform;
            fl.anchorMin = fl.anchorMax = fl.pivot = new Vector2(0f, 0.5f);
            fl.sizeDelta = new Vector2(CleanW, CleanH);
            fl.anchoredPosition = Vector2.zero;
            // Heal gain: the band added since the last value shown, lit through a second mask.
            b.GainMask = NewImage("Gain", b.Root, Color.clear);
            var gm = b.GainMask.rectTransform;
            gm.anchorMin = new Vector2(0f, 0f);
            gm.anchorMax = new Vector2(0f, 1f);
            gm.pivot = new Vector2(0f, 0.5f);
            gm.offsetMax = gm.offsetMin = Vector2.zero;
            // Animate sets this mask's anchors each tick to span from GainFrom to Show01.
            b.GainMask.gameObject.AddComponent<RectMask2D>();
            b.GainMask.enabled = false;
            // Full bar size; Animate shifts it left by GainFrom × W so its pixels line up with the
            // bar beneath.
            b.GainBar = NewImage("Bar", gm, Color.clear);
            var gb = b.GainBar.rectTransform;
            gb.anchorMin = gb.anchorMax = gb.pivot = new Vector2(0f, 0.5f);
            gb.sizeDelta = new Vector2(CleanW, CleanH);
            // Theme overlay above the fill, below the rune glyph.
            b.ThemeFrame = NewImage("Theme frame", b.Root, Color.white);
            Stretch(b.ThemeFrame.rectTransform, 0f, 0f);
            b.ThemeFrame.enabled = false;
            // Kept off in this look; it exists because Show switches Glow off on every bar.
            b.Glow = NewImage("Glow", b.Root, Color.clear);
            b.Glow.enabled = false;
            b.Rune = NewImage("Rune", b.Root, bright);
            b.Rune.sprite = ShapeArt.Rune(rune, 14f);
            var rr = b.Rune.rectTransform;
            rr.anchorMin = rr.anchorMax = new Vector2(0f, 0.5f);
            rr.pivot = new Vector2(1f, 0.5f);
            // The drawn rune is Gap wide by 14 tall; themed art switches to a 15 × 15 square in
            // the callback below.
            rr.sizeDelta = new Vector2(Gap, 14f);
            rr.anchoredPosition = new Vector2(-9f, 0f);
            // The theme's own rune art replaces the drawn rune when it has one.
            var ownRune = b.Rune.sprite;
            // The theme art key is vital_shield for the algiz rune and otherwise vital_ plus the
            // lowercased bar name, such as vital_health.
            string runeArt = "vital_" + (rune == "algiz" ? "shield" : name.ToLowerInvariant());
            b.Rune.preserveAspect = true;
            ThemeSwap.AddLook(b.Rune.gameObject, look =>
            {
                var themeArt = IconSkin.ThemeArt(runeArt);
                b.Rune.sprite = themeArt ?? ownRune;
                // Theme art carries its own colour; the drawn rune wants the tint.
                b.Rune.color = themeArt != null ? Color.white : bright;
                rr.sizeDelta = themeArt != null ? new Vector2(RuneW - 1f, RuneW - 1f) : new Vector2(Gap, 14f);
            });
            // A faint disc placed as the rune's first child; ShieldIconAt finds the shield's copy
            // by its RuneGlow name.
            var bg = NewImage("RuneGlow", b.Rune.rectTransform, new Color(bright.r, bright.g, bright.b, 0.25f));
            bg.sprite = ShapeArt.Disc(RuneW);
            var bgt = bg.rectTransform;
            bgt.anchorMin = bgt.anchorMax = new Vector2(0.5f, 0.5f);
            bgt.sizeDelta = new Vector2(RuneW, RuneW);
            bgt.SetAsFirstSibling();

            // Starts just right of the bar's end; under PoV, PlaceNumbers moves it onto the
            // numbers layer and repositions it.
            b.Label = UiUtil.NewText("Value", b.Root, 12, UiStyle.Muted, TextAnchor.MiddleLeft,
                new Vector2(62f, Height), true);
            var lt = b.Label.rectTransform;
            lt.anchorMin = lt.anchorMax = new Vector2(1f, 0.5f);
            lt.pivot = new Vector2(0f, 0.5f);
            lt.anchoredPosition = new Vector2(9f, 0f);   // just right of the bar's end
            b.Label.textWrappingMode = TextWrappingModes.NoWrap;
            return b;
        }
        /// <summary>
        /// Left offset where every clean bar starts; ContentRight and CurrentPosition measure from
        /// it as well.
        /// </summary>
        public const float CleanText = 70f;

        // A mask panel that opens to the right, holding a constant-size copy of the bar.
        Image Reveal(string name, RectTransform parent, Sprite bar, Color color)
        {
            var img = NewImage(name, parent, Color.clear);
            var rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMax = rt.offsetMin = Vector2.zero;
            // Left pivot: Show shrinks the panel through anchorMax.x while the child keeps its
            // CleanW width, so the sprite is cut off rather than squashed.
            rt.pivot = new Vector2(0f, 0.5f);
            img.gameObject.AddComponent<RectMask2D>();
            var fill = NewImage("Bar", rt, color);
            fill.sprite = bar;
            var inner = fill.rectTransform;
            inner.pivot = new Vector2(0f, 0.5f);
            inner.anchorMin = inner.anchorMax = new Vector2(0f, 0.5f);
            inner.sizeDelta = new Vector2(CleanW, CleanH);
            inner.anchoredPosition = Vector2.zero;
            return img;
        }

        // Swap bar sprites when the look changes.
        protected override void ApplyTheme()
        {
            // Clean bars get their sprites from BarArt instead.
            if (UiStyle.CleanHud) { return; }
            foreach (var b in new[] { hp, st, eitr })
            {
                // Set switches each image to sliced drawing so the themed sprites stretch by their
                // borders.
                Set(b.Trough, Theme.BarBackSprite);
                Set(b.Lag, Theme.BarFillSprite);
                Set(b.Fill, Theme.BarFillSprite);
                Set(b.Glow, Theme.BarGlowSprite);
                b.Rune.sprite = Theme.AlgizPlainSprite;
                b.Rune.type = Image.Type.Simple;
            }
        }

        protected override void Tick()
        {
            // Everything below is driven by this player's current and max values.
            var p = Player.m_localPlayer;
            float maxEitr = p.GetMaxEitr();
            float maxHp = p.GetMaxHealth();
            float maxSt = p.GetMaxStamina();
            float reserve = PovBridge.ReservedEitr;      // shown inside the eitr pool
            float held = PovBridge.HeldHealth;           // shown inside the health pool
            // Shrink everything proportionally when the longest bar would overshoot its track.
            float longest = Mathf.Max(maxHp + held, Mathf.Max(maxSt, maxEitr + reserve));
            if (shield != null && PovLook.On) { longest = Mathf.Max(longest, PovBridge.ShieldMax); }
            // Example: max health 300 gives 384 units; against a 340 track, shrink = 340 / 384 ≈
            // 0.885, so stamina 100 asks for about 113 and snaps to 112.
            longest *= UnitsPerPoint;
            // Track length: the MaxBar setting clamped to 160..340 under PoV, CleanW for clean
            // bars otherwise, the classic full width for classic bars.
            float track = PovLook.On && hp.FillBar != null ? Mathf.Clamp(HudFormats.MaxBar.Value, 160f, CleanW)
                : (hp.FillBar != null ? CleanW : hp.FullW);
            foreach (var bar in new[] { hp, st, eitr, shield })
            {
                // Only clean bars change their full width here; classic bars keep Width.
                if (bar != null && bar.FillBar != null) { bar.FullW = PovLook.On ? track : CleanW; }
            }
            // Shrink is 1 when everything fits, so bars then follow their max directly.
            shrink = longest > track ? track / longest : 1f;
            Resize(hp, maxHp + held, shrink);
            Resize(st, maxSt, shrink);
            Resize(eitr, maxEitr + reserve, shrink);
            // Resize rebuilds art only when a width changes, so a look change alone rebuilds all
            // three bars here.
            if (barLook != UiLook.Current && hp.FillBar != null)
            {
                barLook = UiLook.Current;
                foreach (var b in new[] { hp, st, eitr }) { BarArt(b, b.W, b.Root.sizeDelta.y); }
            }
            // Shakes are taken before Show so that Animate can start them in this same tick.
            TakeShakes();
            Show(hp, p.GetHealth(), maxHp + held, true);
            Show(st, p.GetStamina(), maxSt, true);
            // The eitr bar appears once it has substance.
            Show(eitr, p.GetEitr(), maxEitr + reserve, maxEitr + reserve > 0.5f);
            // TickPov needs the shrink set above and runs after the other Show calls.
            if (shield != null) { TickPov(p, maxEitr + reserve, reserve, held, maxHp + held); }
            HeartBeat(p);
            // Number placement runs only for clean bars under PoV; other looks keep the label spot
            // their builder gave.
            if (hp.FillBar != null && PovLook.On) { PlaceNumbers(); }
            // Runs last, after Resize set widths and PlaceNumbers set font sizes, both of which it
            // measures.
            MeasureReach(maxHp + held, maxSt, maxEitr + reserve);
        }
        #region Numbers' reach
        // How far the numbers reach beyond the bars, in UI units: to the left when they sit before the icons,
        // to the right when they follow the longest bar.
        public float NumberReach { get; private set; }
        /// <summary>
        /// Distance from the bars' left start to the right end of the numbers when they follow the
        /// longest bar; zero otherwise.
        /// </summary>
        public float RightReach { get; private set; }

        public float ContentRight
        {
            get
            {
                // The element's width, or CleanText plus RightReach when the numbers reach past
                // it.
                return Rect == null ? 0f
                    : Mathf.Max(Rect.rect.width, RightReach > 0f ? CleanText + RightReach : 0f);
            }
        }
        
        void MeasureReach(float maxHp, float maxSt, float maxEitr)
        {
            bool before = HudFormats.Place != null && HudFormats.Place.Value == HudFormats.VitalsPlace.LeftOfIcons;
            bool afterLongest = HudFormats.Place != null && HudFormats.Place.Value == HudFormats.VitalsPlace.AfterLongest;
            // Reach exists only for clean bars under an active PoV theme with the numbers left of
            // the icons or after the longest bar.
            if (!PovTheme.Active || !PovLook.On || hp == null || hp.FillBar == null || hp.Label == null
                || (!before && !afterLongest))
            {
                NumberReach = RightReach = 0f;
                // Clearing the key makes the next active call measure again.
                reachKey = int.MinValue;
                return;
            }
            float shieldMax = shield != null ? PovBridge.ShieldMax : 0f;
            bool glass = shieldMax > 0.5f && HudFormats.Shield.Value == HudFormats.ShieldLook.GlassOverHealth;
            bool own = shieldMax > 0.5f && HudFormats.Shield.Value == HudFormats.ShieldLook.OwnBar;
            // Every input that can change the measured widths is folded into one integer key with
            // factor 31; an unchanged key skips the text measuring.
            int key = Mathf.CeilToInt(maxHp);
            key = key * 31 + Mathf.CeilToInt(maxSt);
            key = key * 31 + Mathf.CeilToInt(maxEitr);
            key = key * 31 + Mathf.CeilToInt(shieldMax);
            key = key * 31 + (glass ? 1 : own ? 2 : 0);
            key = key * 31 + HudFormats.Version;
            key = key * 31 + Appearance.Version;
            key = key * 31 + UiLook.Current;
            // Font size times Gap (10) lets a half-point size change the key.
            key = key * 31 + Mathf.RoundToInt(hp.Label.fontSize * Gap);
            key = key * 31 + Mathf.RoundToInt(hp.W + st.W * 3f + eitr.W * 7f + (shield != null ? shield.W * 11f : 0f));
            if (key == reachKey) { return; }
            reachKey = key;
            // The widest readout at full values decides the reach.
            string hpText = HudFormats.Vital(maxHp, maxHp, Centered);
            if (hpText != null && glass) { hpText = hpText + " <color=#8fd0e0>+" + HudFormats.Num(shieldMax) + "</color>"; }
            float widestText = Wide(hp, hpText);
            widestText = Mathf.Max(widestText, Wide(st, HudFormats.Vital(maxSt, maxSt, Centered)));
            if (maxEitr > 0.5f) { widestText = Mathf.Max(widestText, Wide(eitr, HudFormats.Vital(maxEitr, maxEitr, Centered))); }
            if (own) { widestText = Mathf.Max(widestText, Wide(shield, HudFormats.Vital(shieldMax, shieldMax, Centered))); }
            if (before)
            {
                // 24 is the same offset PlaceNumbers uses to put labels left of the icons.
                NumberReach = widestText > 0f ? 24f + widestText : 0f;
                RightReach = 0f;
                return;
            }
            float firstBarW = Mathf.Max(hp.W, st.W);
            if (maxEitr > 0.5f) { firstBarW = Mathf.Max(firstBarW, eitr.W); }
            if (own) { firstBarW = Mathf.Max(firstBarW, shield.W); }
            NumberReach = 0f;
            // Widest bar 300 and text 50 give a right reach of 300 + 9 + 50 = 359.
            RightReach = widestText > 0f ? firstBarW + 9f + widestText : 0f;
        }
        static float Wide(Bar b, string text)
        {
            if (string.IsNullOrEmpty(text) || b == null || b.Label == null) { return 0f; }
            // TextMeshPro's preferred width for the string, plus one unit.
            return b.Label.GetPreferredValues(text).x + 1f;
        }

        // Where the base position puts the element's lower-left corner, and its scale.
        public bool BaseCorner(out Vector2 min, out float scale)
        {
            min = Vector2.zero;
            // The scale floor keeps callers from dividing by zero.
            scale = Rect != null ? Mathf.Max(0.0001f, Rect.localScale.x) : 1f;
            var parent = Rect != null ? Rect.parent as RectTransform : null;
            if (parent == null) { return false; }
            // Uses the base position, so the shift away from the food display is not included.
            min = UiUtil.LayoutMin(parent, Rect, base.CurrentPosition);
            return true;
        }

        protected override Vector2 CurrentPosition
        {
            get
            {
                var pos = base.CurrentPosition;
                // Under a PoV theme the bars move right to stay clear of the food display.
                if (!UiStyle.CleanHud || !PovTheme.Active || !PovLook.On) { return pos; }
                // Searched once; after a FoodHud is found it stays cached.
                if (food == null)
                {
                    foreach (var e in UiRoot.Elements)
                    {
                        if (e is FoodHud f) { food = f; break; }
                    }
                }
                var parent = Rect.parent as RectTransform;
                // No shift unless the food display is shown and reports where it is heading.
                if (food == null || parent == null || !food.isActiveAndEnabled || !food.IsShown
                    || !food.TargetRect(out var tmin, out var tmax)) { return pos; }
                float scale = Mathf.Max(0.0001f, Rect.localScale.x);
                var min = UiUtil.LayoutMin(parent, Rect, pos);
                float h = Rect.sizeDelta.y * scale;
                // right is the bars' left end: CleanText scaled past the element's corner.
                float right = min.x + CleanText * scale;
                // Room the numbers or rune take left of the bars, never less than 22 units.
                float fit = Mathf.Max(NumberReach, 22f) * scale;
                float outward = NumberReach > 22f ? 6f : RuneW;
                float barsLeft = right - fit;
                // The food display counts as in the way when it overlaps the bars vertically and
                // its centre lies left of the bars' start.
                bool over = tmax.y > min.y && tmin.y < min.y + h && (tmin.x + tmax.x) * 0.5f < right;
                // Example at scale 1: corner x 100 gives right 170; with no number reach, fit 22
                // and barsLeft 148; food ending at 150 gives 150 + 16 - 148 = 18 units of shift.
                float mx = tmax.x + outward - barsLeft;
                if (!over || mx <= 0.5f) { return pos; }
                return pos + new Vector2(mx, 0f);
            }
        }

        #endregion
        // Recoloured variants, cached per (sprite, colour).
        static readonly Dictionary<(Sprite, Color), Sprite> recolored = new Dictionary<(Sprite, Color), Sprite>();

        static readonly Dictionary<Sprite, Sprite> glows = new Dictionary<Sprite, Sprite>();

        // A copy of the sprite with its brightness mapped onto the tint; the brightest parts lean toward white.
        static Sprite Recolored(Sprite s, Color c)
        {
            // Cached per sprite and colour pair.
            if (recolored.TryGetValue((s, c), out var cached) && cached != null) { return cached; }
            var p = Pixels(s, out int w, out int h);
            // An unreadable sprite is returned as it is, untinted.
            if (p == null) { return s; }
            var px = new Color32[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                Color src = p[i];
                // Brightness scaled by 1.5: a grey of 0.5 gives k = 0.75 of the tint.
                float k = Mathf.Clamp01(src.grayscale * 1.5f);
                var col = new Color(c.r * k, c.g * k, c.b * k, src.a);
                // Whitening starts above k 0.9; with k capped at 1 it adds at most 10% white.
                col = Color.Lerp(col, Color.white, Mathf.Clamp01((k - 0.9f) * 2f) * 0.5f);
                // Lerp also moves alpha toward 1, so the source alpha is put back.
                col.a = src.a;
                px[i] = col;
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "rhui_recolor"
            };
            tex.SetPixels32(px);
            // Apply with makeNoLongerReadable set uploads the pixels and drops the CPU copy.
            tex.Apply(false, true);
            // Keeping the source's pixelsPerUnit keeps the copy the same size.
            return recolored[(s, c)] = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
        }

        // A sprite's halo: its alpha blurred with a box mean on a padded canvas; grow reports the padding.
        static Sprite GlowOf(Sprite s, out float grow)
        {
            var p = Pixels(s, out int w, out int h);
            grow = 1f;
            if (p == null) { return null; }
            // Example: a 60-pixel sprite gets pad 10, a 80-pixel canvas and grow 80 / 60 ≈ 1.33.
            int pad = Mathf.Max(2, w / 6);
            int bw = w + pad * 2, bh = h + pad * 2;
            grow = (float)bw / w;
            // grow is computed before the cache check so a cached halo still reports the right
            // padding.
            if (glows.TryGetValue(s, out var cached) && cached != null) { return cached; }
            var src = new float[bw * bh];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++) { src[(y + pad) * bw + x + pad] = p[y * w + x].a / 255f; }
            }
            var tmp = new float[bw * bh];
            // Two rounds, each a horizontal then a vertical box mean, which softens the edges more
            // than one round.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int y = 0; y < bh; y++)
                {
                    for (int x = 0; x < bw; x++)
                    {
                        float acc = 0f;
                        int n = 0;
                        // Kernel radius pad / 2: 11 taps for pad 10; at the borders only in-range
                        // samples count toward the mean.
                        for (int d = -pad / 2; d <= pad / 2; d++)
                        {
                            int sx = x + d;
                            if (sx >= 0 && sx < bw) { acc += src[y * bw + sx]; n++; }
                        }
                        tmp[y * bw + x] = acc / Mathf.Max(1, n);
                    }
                }
                for (int y = 0; y < bh; y++)
                {
                    for (int x = 0; x < bw; x++)
                    {
                        float acc = 0f;
                        int n = 0;
                        for (int d = -pad / 2; d <= pad / 2; d++)
                        {
                            int sy = y + d;
                            if (sy >= 0 && sy < bh) { acc += tmp[sy * bw + x]; n++; }
                        }
                        src[y * bw + x] = acc / Mathf.Max(1, n);
                    }
                }
            }
            var px = new Color32[bw * bh];
            for (int i = 0; i < px.Length; i++)
            {
                // The blurred alpha is lifted by 1.3 on a white halo; the image colour supplies
                // the tint.
                px[i] = new Color(1f, 1f, 1f, Mathf.Clamp01(src[i] * 1.3f));
            }
            var tex = new Texture2D(bw, bh, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "rhui_glow"
            };
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return glows[s] = Sprite.Create(tex, new Rect(0, 0, bw, bh), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
        }

        // A sprite's pixels cropped to its rect; unreadable textures are read back through a render texture.
        // Null when the sprite cannot be read.
        static Color32[] Pixels(Sprite s, out int w, out int h)
        {
            w = h = 0;
            if (s == null || s.texture == null) { return null; }
            var r = s.textureRect;
            w = Mathf.RoundToInt(r.width);
            h = Mathf.RoundToInt(r.height);
            // Sprites under 2 pixels in either direction are treated as unreadable.
            if (w < 2 || h < 2) { return null; }
            try
            {
                if (s.texture.isReadable)
                {
                    // The whole texture is read and the sprite's rect is copied out by index.
                    var all = s.texture.GetPixels32();
                    int srcW = s.texture.width;
                    var gotten = new Color32[w * h];
                    int x0 = Mathf.RoundToInt(r.x), y0 = Mathf.RoundToInt(r.y);
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++) { gotten[y * w + x] = all[(y0 + y) * srcW + x0 + x]; }
                    }
                    return gotten;
                }
                // An unreadable texture is drawn into a temporary render texture and read back
                // from there.
                var rt = RenderTexture.GetTemporary(s.texture.width, s.texture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(s.texture, rt);
                // The active render texture is saved and put back so other rendering is not left
                // pointing at the temporary one.
                var active = RenderTexture.active;
                RenderTexture.active = rt;
                var read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Only the sprite's rect is read, so the result is already cropped.
                read.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                read.Apply();
                RenderTexture.active = active;
                RenderTexture.ReleaseTemporary(rt);
                var px = read.GetPixels32();
                UnityEngine.Object.Destroy(read);
                return px;
            }
            catch { return null; }
        }

        // Themed icons at each bar's end that beat like a heart: faster when the bar is low, restarted by a hit.
        void HeartBeat(Player p)
        {
            // Outside PoV or in the classic look the icons are switched off and the runes and the
            // shield's normal rune spot return.
            if (!PovLook.On || hp == null || hp.FillBar == null)
            {
                if (icons != null)
                {
                    foreach (var ic in icons)
                    {
                        if (ic.Icon != null && ic.Icon.enabled)
                        {
                            ic.Icon.enabled = ic.Glow.enabled = false;
                            ic.Bar.Rune.gameObject.SetActive(true);
                        }
                    }
                }
                if (shield != null && shield.Rune != null && !shield.Rune.gameObject.activeSelf)
                {
                    shield.Rune.gameObject.SetActive(true);
                }
                ShieldIconAt(false);
                return;
            }
            // The theme's stamina glyph is the shape of all three icons, each recoloured with its
            // bar's tint.
            var staGlyph = IconSkin.ThemeArt("vital_stamina");
            ShieldIconAt(staGlyph != null && PovTheme.Active);
            // Without that glyph, the plain runes stay.
            if (staGlyph == null) { return; }
            if (icons == null) { icons = new[] { new VitalIcon { Bar = hp, Tint = HeartRed },
                new VitalIcon { Bar = st, Tint = StaminaGold }, new VitalIcon { Bar = eitr, Tint = EitrBlue } }; }
            float dt = Time.deltaTime;
            foreach (var ic in icons)
            {
                var b = ic.Bar;
                if (b == null) { continue; }
                if (ic.Icon == null)
                {
                    ic.Glow = NewImage("rhui_vitalglow", b.Root, Color.clear);
                    ic.Glow.raycastTarget = false;
                    ic.Icon = NewImage("rhui_vitalicon", b.Root, Color.white);
                    ic.Icon.raycastTarget = false;
                    foreach (var rt in new[] { ic.Glow.rectTransform, ic.Icon.rectTransform })
                    {
                        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                        rt.pivot = new Vector2(0.5f, 0.5f);
                        rt.anchoredPosition = new Vector2(-12f, 0f);
                    }
                }
                // Sprites are rebuilt only when the glyph changes.
                if (ic.From != staGlyph)
                {
                    ic.From = staGlyph;
                    ic.Icon.sprite = Recolored(staGlyph, ic.Tint);
                    ic.Icon.preserveAspect = true;
                    ic.Glow.sprite = GlowOf(staGlyph, out float grow);
                    ic.Glow.preserveAspect = true;
                    ic.Icon.rectTransform.sizeDelta = new Vector2(15f, 15f);
                    ic.Glow.rectTransform.sizeDelta = new Vector2(15f, 15f) * grow;
                }
                if (b.Rune.gameObject.activeSelf) { b.Rune.gameObject.SetActive(false); }
                ic.Icon.enabled = ic.Glow.enabled = true;
                // Before the first Show, Raw01 is -1, so the bar is treated as full.
                float f = b.Raw01 >= 0f ? b.Raw01 : 1f;
                // The phase advances one beat every 1.4 s, or every 0.7 s below a quarter.
                ic.BeatT = (ic.BeatT + dt / (f < 0.25f ? 0.7f : 1.4f)) % 1f;
                // A fresh hit restarts the beat.
                if (b == hp && hp.HitT > 0.95f) { ic.BeatT = 0.02f; }
                float sc = 1f;
                float t = ic.BeatT;
                if (UiAnim.On)
                {
                    // Beat shape: a swell to 1.18, back by 0.3, a smaller swell to 1.1, back by
                    // 0.6, then rest.
                    if (t < 0.15f) { sc = Mathf.Lerp(1f, 1.18f, UiAnim.EaseOut(t / 0.15f)); }
                    else if (t < 0.3f) { sc = Mathf.Lerp(1.18f, 1f, (t - 0.15f) / 0.15f); }
                    else if (t < 0.45f) { sc = Mathf.Lerp(1f, 1.1f, UiAnim.EaseOut((t - 0.3f) / 0.15f)); }
                    else if (t < 0.6f) { sc = Mathf.Lerp(1.1f, 1f, (t - 0.45f) / 0.15f); }
                }
                ic.Icon.rectTransform.localScale = Vector3.one * sc;
                // The halo uses the tint at 95% and alpha 0.45.
                var gc = ic.Tint * 0.95f;
                gc.a = 0.45f;
                ic.Glow.color = gc;
            }
        }

        // With themed icons, the shield's rune takes the icons' place and halo, and its disc backing is hidden.
        void ShieldIconAt(bool pov)
        {
            if (shield == null || shield.Rune == null) { return; }
            var rt = shield.Rune.rectTransform;
            // With themed icons the shield rune is centred on the icons' spot, 12 left of the bar;
            // otherwise it hangs right-pivoted 9 left, as CleanBar placed it.
            var pivot = pov ? new Vector2(0.5f, 0.5f) : new Vector2(1f, 0.5f);
            var pos = pov ? new Vector2(-12f, 0f) : new Vector2(-9f, 0f);
            if (rt.pivot != pivot) { rt.pivot = pivot; }
            if (rt.anchoredPosition != pos) { rt.anchoredPosition = pos; }
            if (pov && rt.sizeDelta != new Vector2(15f, 15f)) { rt.sizeDelta = new Vector2(15f, 15f); }
            if (shieldDisc == null)
            {
                var existing = rt.Find("RuneGlow");
                if (existing != null) { shieldDisc = existing.gameObject; }
            }
            // The disc backing is hidden exactly while the themed spot is used.
            if (shieldDisc != null && shieldDisc.activeSelf == pov) { shieldDisc.SetActive(!pov); }
            // A halo shows only for a visible shield rune that has a sprite.
            bool live = pov && shield.Rune.gameObject.activeSelf && shield.Rune.sprite != null;
            if (live && shieldShapeGlow == null)
            {
                shieldShapeGlow = NewImage("rhui_vitalglow", shield.Root, Color.clear);
                shieldShapeGlow.raycastTarget = false;
                shieldShapeGlow.preserveAspect = true;
                var st = shieldShapeGlow.rectTransform;
                st.anchorMin = st.anchorMax = new Vector2(0f, 0.5f);
                st.pivot = new Vector2(0.5f, 0.5f);
                st.anchoredPosition = new Vector2(-12f, 0f);
                // Taking the rune's index moves the rune one later, so the halo draws before it.
                shieldShapeGlow.transform.SetSiblingIndex(shield.Rune.transform.GetSiblingIndex());
            }
            if (shieldShapeGlow == null) { return; }
            if (live && shieldGlowFrom != shield.Rune.sprite)
            {
                shieldGlowFrom = shield.Rune.sprite;
                shieldShapeGlow.sprite = GlowOf(shieldGlowFrom, out float grow);
                shieldShapeGlow.rectTransform.sizeDelta = new Vector2(15f, 15f) * grow;
                var gc = shield.Color * 0.95f;
                gc.a = 0.45f;
                shieldShapeGlow.color = gc;
            }
            // A sprite GlowOf could not read leaves the halo off.
            live &= shieldShapeGlow.sprite != null;
            if (shieldShapeGlow.enabled != live) { shieldShapeGlow.enabled = live; }
        }

        static readonly Color HeartRed = new Color(0.78f, 0.14f, 0.1f);
        static readonly Color StaminaGold = new Color(0.9f, 0.68f, 0.2f);
        static readonly Color EitrBlue = new Color(0.36f, 0.52f, 1f);

        /// <summary>
        /// Per-bar heartbeat state: the tint, its icon and halo, the beat phase 0..1 and the glyph
        /// the sprites came from.
        /// </summary>
        class VitalIcon { public Bar Bar; public Color Tint; public Image Icon, Glow; public float BeatT; public Sprite From; }

        // Dark maroon to warm crimson, brightening toward the upper left.
        static readonly Color HeartDark = new Color(0.26f, 0.03f, 0.03f);
        static readonly Color HeartBright = new Color(0.66f, 0.12f, 0.1f);

        static Sprite HeartSprite(float w, float h)
        {
            return ShapeArt.Custom("rhui_heart_" + w + "x" + h, w, h, (x, y, pw, ph) =>
            {
                // Antialiased edges: each pixel covers the shape by its 3×3 sub-sample mean.
                const int n = 3;
                float cov = 0f, inner = 0f;
                for (int suby = 0; suby < n; suby++)
                {
                    for (int subx = 0; subx < n; subx++)
                    {
                        // Pixel centres map to -1..1, widened by 1.2 across and 1.25 up with a 0.1
                        // lift, to frame the heart curve.
                        float wu = ((x + (subx + 0.5f) / n) / pw * 2f - 1f) * 1.2f;
                        float v = ((y + (suby + 0.5f) / n) / ph * 2f - 1f) * 1.25f + 0.1f;
                        if (HeartIn(wu, v)) { cov++; }
                        if (HeartIn(wu / 0.84f, (v - 0.04f) / 0.84f)) { inner++; }
                    }
                }
                cov /= n * n;
                inner /= n * n;
                // Pixels none of the 9 samples hit are fully transparent.
                if (cov <= 0f) { return Color.clear; }
                float u = (float)x / pw, t = (float)y / ph;
                // Brighter toward the top (t) and the left (1 - u).
                var c = Color.Lerp(HeartDark, HeartBright, Mathf.Clamp01(t * 0.9f + (1f - u) * 0.25f));
                // Coverage becomes alpha, which smooths the edges.
                c.a = cov;
                return c;
            }, true);
        }

        // A soft halo: how many of twelve scaled hearts cover the pixel, squared.
        static Sprite HeartGlowSprite(float w, float h)
        {
            return ShapeArt.Custom("rhui_heartglow_" + w + "x" + h, w, h, (x, y, pw, ph) =>
            {
                float u = ((x + 0.5f) / pw * 2f - 1f) * 1.2f;
                float v = ((y + 0.5f) / ph * 2f - 1f) * 1.25f + 0.1f;
                int passes = 0;
                for (int i = 0; i < 12; i++)
                {
                    // Scales run from 0.55 to 1.05; a pixel only the largest hearts reach gets few
                    // passes.
                    float e = 0.55f + 0.5f * i / 11f;
                    if (HeartIn(u / e, v / e)) { passes++; }
                }
                // Example: 6 of 12 passes give 0.5, squared to 0.25.
                float a = passes / 12f;
                a *= a;
                return new Color(1f, 1f, 1f, a);
            }, true);
        }

        static bool HeartIn(float u, float v)
        {
            // The classic implicit heart curve, (u² + v² - 1)³ - u²v³ ≤ 0, inside when true.
            float a = u * u + v * v - 1f;
            return a * a * a - u * u * v * v * v <= 0f;
        }

        void Show(Bar b, float value, float max, bool exists)
        {
            // A zero or negative max reads as empty.
            float ratio = max > 0f ? Mathf.Clamp01(value / max) : 0f;
            float dt = Time.deltaTime;
            if (b.Raw01 < 0f) { b.Raw01 = ratio; b.Show01 = ratio; }   // first frame: no false gain/hit
            // A rise sweeps the gain band, a drop in health flashes.
            if (Pieces.FxGain.Value && ratio - b.Raw01 >= 0.008f)
            {
                // While a sweep runs its start is kept, so several ticks of rising extend one
                // band.
                if (b.GainT <= 0f) { b.GainFrom = Mathf.Min(b.Show01, b.Raw01); }
                b.GainT = 1f;
            }
            // Only health flashes, and only on a drop of at least 1%.
            if (Pieces.FxHit.Value && b == hp && b.Raw01 - ratio >= 0.01f) { b.HitT = 1f; }
            b.Raw01 = ratio;
            // Exponential easing: at 60 fps 1 - e^-0.3 ≈ 26% of the gap closes each frame.
            b.Show01 = Pieces.FxEase.Value ? Mathf.Lerp(b.Show01, ratio, 1f - Mathf.Exp(-dt * 18f)) : ratio;
            // Snaps the last sliver so the shown value lands exactly.
            if (Mathf.Abs(b.Show01 - ratio) < 0.0005f) { b.Show01 = ratio; }
            // A drop leaves a lag that holds before draining.
            if (ratio >= b.Lag01) { b.Lag01 = ratio; b.LagHold = 0.5f; }
            else { b.LagHold -= Time.deltaTime; if (b.LagHold <= 0f) { b.Lag01 = Mathf.MoveTowards(b.Lag01, ratio, Time.deltaTime * 0.6f); } }
            // Bars that fade when full do so after three seconds.
            b.FullFor = ratio >= 0.999f ? b.FullFor + Time.deltaTime : 0f;
            // A missing bar fades out, and so does a fading bar full for over three seconds.
            float target = !exists ? 0f : (b.FadeWhenFull && b.FullFor > 3f ? 0f : 1f);
            // Fades move at 2.5 per second, so a full fade takes 0.4 s.
            b.Alpha = Mathf.MoveTowards(b.Alpha, target, Time.deltaTime * 2.5f);

            SetWidth(b.Fill.rectTransform, b.Show01);
            // The lag is never drawn narrower than the fill.
            SetWidth(b.Lag.rectTransform, Mathf.Max(b.Lag01, b.Show01));
            Animate(b, ratio, dt);
            b.Glow.enabled = false;

            // With formats off, clean bars show the value alone and classic bars show value / max,
            // both rounded up.
            if (!HudFormats.On) { b.Label.text = UiStyle.CleanHud ? Mathf.CeilToInt(value).ToString() : $"{Mathf.CeilToInt(value)} / {Mathf.CeilToInt(max)}"; }
            else
            {
                // A null from HudFormats.Vital shows as an empty label.
                b.Label.text = HudFormats.Vital(value, max, !UiStyle.CleanHud || (Centered && PovLook.On)) ?? "";
            }
            // The group is added on first use and reused afterwards.
            var group = b.Root.GetComponent<CanvasGroup>() ?? b.Root.gameObject.AddComponent<CanvasGroup>();
            group.alpha = b.Alpha;
            group.blocksRaycasts = false;                       // never steal clicks from the world
        }

        // The bars' reactions: the heal sweep, the hit flash, the low-value pulse and the empty shake.
        void Animate(Bar b, float v01, float dt)
        {
            if (b.GainMask != null)
            {
                // A sweep lasts 0.7 s.
                b.GainT = Mathf.Max(0f, b.GainT - dt / 0.7f);
                // The band is drawn only while it has width past GainFrom.
                bool gaining = b.GainT > 0f && b.Show01 > b.GainFrom + 0.002f;
                b.GainMask.enabled = gaining;
                b.GainBar.enabled = gaining;
                if (gaining)
                {
                    var gr = b.GainMask.rectTransform;
                    gr.anchorMin = new Vector2(b.GainFrom, 0f);
                    gr.anchorMax = new Vector2(b.Show01, 1f);
                    gr.offsetMin = gr.offsetMax = Vector2.zero;
                    // Cancels the mask's offset so the band shows the bar's own pixels.
                    b.GainBar.rectTransform.anchoredPosition = new Vector2(-b.GainFrom * b.W, 0f);
                    b.GainBar.color = new Color(1f, 1f, 1f, 0.65f * b.GainT);
                }
            }
            if (b.Flash != null)
            {
                // A hit flash lasts 0.3 s, fading from 75% white.
                b.HitT = Mathf.Max(0f, b.HitT - dt / 0.3f);
                // The low pulse needs the setting, a value between 0 and a quarter, and a visible
                // bar.
                bool low = Pieces.FxLow.Value && v01 > 0f && v01 < 0.25f && b.Alpha > 0.01f;
                if (b.HitT > 0f)
                {
                    b.Flash.color = new Color(1f, 1f, 1f, 0.75f * b.HitT);
                }
                else if (low)
                {
                    var c = b.Bright;
                    // Alpha swings 0.18 to 0.40 at 4.5 rad/s, about one pulse each 1.4 s.
                    c.a = 0.18f + 0.22f * (0.5f + 0.5f * Mathf.Sin(Time.time * 4.5f));
                    b.Flash.color = c;
                }
                else if (b.Flash.color.a != 0f) { b.Flash.color = Color.clear; }
            }
            b.ShakeT = Mathf.Max(0f, b.ShakeT - dt / 0.35f);
            float x = b.ShakeT > 0f ? Mathf.Sin(Time.time * 70f) * 3.5f * b.ShakeT : 0f;
            // Position comes from BasePos plus the shake, overwriting direct writes to
            // anchoredPosition each time it runs.
            b.Root.anchoredPosition = b.BasePos + new Vector2(x, 0f);
        }

        // Stamina-empty and eitr-empty shake: follows the game's own empty-bar flashes.
        [HarmonyPatch(typeof(Hud), "StaminaBarEmptyFlash")]
        private static class StaminaEmpty
        {
            /// <summary>
            /// Only stamps the time; TakeShakes turns it into a shake.
            /// </summary>
            static void Postfix() { StaminaShakeAt = Time.time; }
        }

        [HarmonyPatch(typeof(Hud), "EitrBarEmptyFlash")]
        private static class EitrEmpty
        {
            static void Postfix() { EitrShakeAt = Time.time; }
        }

        /// <summary>
        /// -10 means no flash yet.
        /// </summary>
        internal static float StaminaShakeAt = -10f, EitrShakeAt = -10f;
        /// <summary>
        /// The stamps already taken, so each flash shakes its bar once.
        /// </summary>
        float seenStamina = -10f, seenEitr = -10f;

        void TakeShakes()
        {
            if (!Pieces.FxShake.Value) { return; }
            if (StaminaShakeAt != seenStamina)
            {
                seenStamina = StaminaShakeAt;
                // A flash more than 0.2 s old is consumed without shaking.
                if (Time.time - StaminaShakeAt < 0.2f && st != null) { st.ShakeT = 1f; }
            }
            if (EitrShakeAt != seenEitr)
            {
                seenEitr = EitrShakeAt;
                if (Time.time - EitrShakeAt < 0.2f && eitr != null) { eitr.ShakeT = 1f; }
            }
        }

        static void Resize(Bar b, float max, float shrink)
        {
            // Widths snap to 4px, at least 8px and at most the bar's full width.
            float want = ScaleBars.Value ? Mathf.Min(max * UnitsPerPoint * shrink, b.FullW) : b.FullW;
            // The full width snapped down to 4, never under 8: 340 stays 340.
            float full = Mathf.Max(8f, Mathf.Floor(b.FullW / 4f) * 4f);
            // Example: 113.3 rounds to 112; 5 becomes 8.
            float floored = Mathf.Clamp(Mathf.Round(want / 4f) * 4f, 8f, full);
            // Width changes over 4 units slide, but never on the first sizing (W of -1) or from a
            // width beyond full.
            if (Pieces.FxMax.Value && b.W > 0f && b.W <= full && Mathf.Abs(floored - b.W) > 4f)
            {
                // At least 4 units per tick, and Width (260) units per second, snapped to 4.
                floored = Mathf.Round(Mathf.MoveTowards(b.W, floored,
                    Mathf.Max(4f, Time.deltaTime * Width)) / 4f) * 4f;   // the changing bar slides toward the new maximum
            }
            float w = floored;
            // Unchanged width skips the sprite rebuilding below.
            if (Mathf.Approximately(w, b.W)) { return; }
            b.W = w;
            float h = b.Root.sizeDelta.y;
            b.Root.sizeDelta = new Vector2(w, h);
            // Clean bars keep their start at CleanText.
            if (b.FillBar != null) { b.BasePos = new Vector2(CleanText, b.BasePos.y); }
            if (b.FillBar == null) { return; }
            // Clean sprites are drawn at exact size, so each new width rebuilds them.
            BarArt(b, w, h);
        }

        // Rebuilds a clean bar's sprites at its current size for the active look: themed plate, Elden theme,
        // or the plain pill.
        static void BarArt(Bar b, float w, float h)
        {
            // A themed plate is tried only for bar look 1; null falls back to the plain pill.
            var plate = UiLook.Bars == 1
                ? PovTheme.BarFill(w, h, b.Color) : null;
            bool themed = plate != null;
            b.Edge.enabled = !themed;
            b.ThemeFrame.enabled = themed;
            b.LagBar.sprite = ShapeArt.Pill(w, h);
            b.LagBar.rectTransform.sizeDelta = new Vector2(w, h);
            b.FillBar.rectTransform.sizeDelta = new Vector2(w, h);
            // Tab sprites need the bar's Tab flag, PoV and a plate.
            bool tab = b.Tab && PovLook.On && themed;
            Sprite white;
            // The flat sprite the flash and gain band are tinted from.
            if (!EldenTheme.Active)
            {
                white = tab ? (PovTheme.TabWhite(w, h) ?? ShapeArt.Pill(w, h)) : ShapeArt.Pill(w, h);
            }
            else
            {
                white = EldenTheme.BarFill(w, h, Color.white);
            }
            foreach (var flat in new[] { b.Flash, b.GainBar })
            {
                if (flat == null) { continue; }
                flat.sprite = white;
                flat.rectTransform.sizeDelta = new Vector2(w, h);
            }
            // The Elden look replaces the track and fills and returns before the other looks.
            if (EldenTheme.Active)
            {
                b.Edge.enabled = false;
                b.Trough.sprite = EldenTheme.BarTrack(w, h);
                b.Trough.color = Appearance.Fade(Color.white, "OpTrack");
                b.LagBar.sprite = EldenTheme.BarFill(w, h, Color.white);
                b.FillBar.sprite = EldenTheme.BarFill(w, h, b.Color);
                return;
            }
            if (plate != null)
            {
                b.Edge.enabled = true;
                b.Edge.color = Color.white;
                b.Edge.sprite = BarShadow(w, h);
                var et = b.Edge.rectTransform;
                // The shadow reaches ShadowR left and right, 6.5 below and 3.5 above, so it sits
                // lowered.
                et.offsetMin = new Vector2(-ShadowR, -(ShadowR + ShadowDrop));
                et.offsetMax = new Vector2(ShadowR, 3.5f);
                b.Trough.sprite = tab ? PovTheme.TabTrack(w, h) : PovTheme.BarTrack(w, h);
                b.Trough.color = Appearance.Fade(Color.white, "OpTrack");
                b.ThemeFrame.sprite = tab ? PovTheme.TabFrame(w, h) : PovTheme.BarFrame(w, h);
                b.FillBar.sprite = tab ? PovTheme.TabFill(w, h, b.Color) : plate;
                // Tab bars use the flat shape for the lag too.
                if (tab) { b.LagBar.sprite = white; }
            }
            else
            {
                // Plain look: the dark pill rim from CleanBar, rebuilt at the new size.
                float ext = 1.25f;
                b.Edge.sprite = ShapeArt.Pill(w + ext * 2f, h + ext * 2f);
                b.Edge.color = Color.black;
                var et = b.Edge.rectTransform;
                et.offsetMin = new Vector2(-ext, -ext);
                et.offsetMax = new Vector2(ext, ext);
                b.Trough.sprite = ShapeArt.Pill(w, h);
                b.Trough.color = Appearance.Fade(new Color(0f, 0f, 0f, 0.6f), "OpTrack");
                b.FillBar.sprite = ShapeArt.GradientPill(w, h, b.Dark, b.Color, b.Bright);
            }
        }

        // A soft shadow around the bar's pill shape, fading out over ShadowR pixels.
        static Sprite BarShadow(float w, float h)
        {
            return ShapeArt.Custom("rhui_barshadow" + Mathf.RoundToInt(w) + "x" + Mathf.RoundToInt(h),
                w + ShadowR * 2f, h + ShadowR * 2f, (x, y, pw, ph) =>
            {
                // s is texture pixels per unit, so the same shape renders at any texture size.
                float s = pw / (w + ShadowR * 2f);
                float px = (x + 0.5f) / s, py = (y + 0.5f) / s;
                float r = h / 2f;
                // Nearest point on the pill's centre line, clamped between its two round ends.
                float cx = Mathf.Clamp(px, ShadowR + r, ShadowR + w - r);
                float cy = ShadowR + r;
                // Distance past the pill's edge; zero or less means inside.
                float d = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) - r;
                // 0.8 black at the edge, easing to nothing ShadowR beyond it.
                float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d / ShadowR));
                return new Color(0f, 0f, 0f, 0.8f * a);
            }, true);
        }

        // Hide the vanilla bars and the health icon while this one is up; restore otherwise.
        protected override void HideVanilla(bool on)
        {
            var hud = Hud.instance;
            if (on && hud != null)
            {
                // Each hide is keyed by a name that the matching Restore call uses.
                VanillaHider.Hide("Hud health bar", () => hud.m_healthBarRoot);
                VanillaHider.Hide("Hud stamina bar", () => hud.m_staminaBar2Root);
                VanillaHider.Hide("Hud eitr bar", () => hud.m_eitrBarRoot);
                VanillaHider.Hide("Hud health icon", () => hud.m_healthPanel == null
                    ? null : hud.m_healthPanel.transform.Find("healthicon") as RectTransform);
                // The PoV mod's own shield bar is hidden when this element shows the shield.
                if ((PovBridge.Active || PovLook.On) && shield != null
                    && hud.m_rootObject != null && hud.m_rootObject.transform.Find("PT_RuneShieldBar") != null)
                {
                    VanillaHider.Hide("PoV shield bar", () =>
                        hud.m_rootObject.transform.Find("PT_RuneShieldBar") as RectTransform);
                }
            }
            else
            {
                // All five names are restored, including the shield, whether or not it was hidden.
                VanillaHider.Restore("Hud health bar");
                VanillaHider.Restore("Hud stamina bar");
                VanillaHider.Restore("Hud eitr bar");
                VanillaHider.Restore("Hud health icon");
                VanillaHider.Restore("PoV shield bar");
            }
        }

        /// <summary>
        /// Set each Tick and reused by TickPov for the shield.
        /// </summary>
        float shrink = 1f;
        /// <summary>
        /// -1 together with placedCol -1 makes the first PlaceNumbers call lay out.
        /// </summary>
        HudFormats.VitalsPlace placed = (HudFormats.VitalsPlace)(-1);
        float placedCol = -1f;
        /// <summary>
        /// -1 so the first Section call applies even at width 0.
        /// </summary>
        float reservedW = -1f;
        float enduranceW = -1f;
        float heldW = -1f;
        /// <summary>
        /// int.MinValue means MeasureReach has no valid measurement.
        /// </summary>
        int reachKey = int.MinValue;
        /// <summary>
        /// -1 forces the art rebuild on the first Tick of a clean bar.
        /// </summary>
        int barLook = -1;

        /// <summary>
        /// Per-bar state: the UI pieces, the ratios Show eases and the animation timers Animate
        /// runs down.
        /// </summary>
        class Bar
        {
            public RectTransform Root;
            public Image Trough, Lag, Fill, Glow, Rune, Edge, LagBar, FillBar, ThemeFrame;
            public Color Dark, Bright;
            public float FullW;
            public TMP_Text Label;
            public Color Color;
            public float W = -1f;   // last width pushed — don't rewrite sprites every frame
            /// <summary>
            /// Ratios from 0 to 1; -1 for Show01 and Raw01 marks a bar not yet shown, Lag01 starts
            /// full and Alpha visible.
            /// </summary>
            public float Lag01 = 1f, LagHold, Alpha = 1f, Show01 = -1f, Raw01 = -1f, FullFor;
            public bool FadeWhenFull;
            // Damage flash and low pulse; the gain mask reveals the band gained since the last value shown.
            public Image Flash;
            public Image GainMask, GainBar;
            /// <summary>
            /// GainT, HitT and ShakeT run from 1 down to 0; GainFrom is the band's start as a
            /// ratio.
            /// </summary>
            public float GainFrom, GainT, HitT, ShakeT;
            public Vector2 BasePos;
            public bool Tab;
        }

        static void SetWidth(RectTransform rt, float v01)
        {
            // The floor keeps a tiny positive width at zero instead of collapsing the rect.
            rt.anchorMax = new Vector2(Mathf.Max(0.0001f, v01), 1f);
        }

        static void Set(Image img, Sprite s)
        {
            img.sprite = s;
            // Sliced drawing stretches the sprite by its borders.
            img.type = Image.Type.Sliced;
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static Image NewImage(string name, Transform parent, Color color)
        {
            var img = NewRect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            // Raycasts are off so bar images never take clicks.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Positive values inset the rect on each side and negative values grow it.
        /// </summary>
        static void Stretch(RectTransform rt, float x, float y)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(x, y);
            rt.offsetMax = new Vector2(-x, -y);
        }
    }
}
