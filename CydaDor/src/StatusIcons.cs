/*
 * Reads the local player's HUD status effects each tick, keeps those the subclass's Accept
 * approves, optionally regroups timed and untimed effects, and draws them in one of four layouts.
 * With the clean HUD off it uses a grid of slot icons with a radial sweep. With it on, it picks
 * compact cells on one shared plate, rune sockets, or banner lines, and remembers the mode in
 * lastMode so that a switch hides the previous layout's elements. Each layout keeps a pool that
 * grows to the shown count and is never shrunk; surplus entries are only deactivated. Build resets
 * every pool and cache, and the abstract members set size, columns, direction and filter.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Base for the active-effect icon rows. Each one is drawn with its own sweep, border and time text.
    public abstract class StatusIcons : UiElement
    {
        /// <summary>
        /// One grid entry made by Make: the slot background, the effect image, a dark radial sweep
        /// over it and a time label hanging below.
        /// </summary>
        sealed class Icon { public Image Bg, Img, Sweep; public TMP_Text Time; }
        /// <summary>
        /// A banner line used by TickClean; Root is the row's own transform, cached so it is cast
        /// only once.
        /// </summary>
        sealed class Line { public RectTransform Root; public BannerRow Row; }

        /// <summary>
        /// Drives Gap, the grid cell size and the time font size of the grid layout.
        /// </summary>
        protected abstract float IconSize { get; }
        /// <summary>
        /// Column count for the grid and compact layouts; both divide by it, so it must be above
        /// zero.
        /// </summary>
        protected abstract int PerRow { get; }
        protected abstract bool RightToLeft { get; }
        protected abstract bool Accept(StatusEffect se);

        /// <summary>
        /// Spacing scales with the icon: an IconSize of 40 gives a 7.2 px gap.
        /// </summary>
        float Gap => IconSize * 0.18f;
        protected virtual bool ShowTimeText => true;
        /// <summary>
        /// Reserves a 15 px band under each grid row for the time label, or nothing when time text
        /// is hidden.
        /// </summary>
        float TextH => ShowTimeText ? 15f : 0f;

        protected override bool HasCleanLayout { get { return true; }}
        protected override bool LayoutByLook { get { return true; }}
        const float ListW = 230f;

        /// <summary>
        /// Pool for the grid layout; index i always shows shown[i].
        /// </summary>
        readonly List<Icon> icons = new List<Icon>();
        /// <summary>
        /// Scratch buffer the game fills each tick; it is cleared first so old effects never leak
        /// through.
        /// </summary>
        readonly List<StatusEffect> all = new List<StatusEffect>();
        /// <summary>
        /// Filtered and ordered effects for this tick; every layout reads its entries by index.
        /// </summary>
        readonly List<StatusEffect> shown = new List<StatusEffect>();

        // Environment effects like rest, wet, cold and shelter should never occupy the status list.
        public static readonly HashSet<string> EnvNames = new HashSet<string>
            { "Rested","Resting","Wet","Cold","Freezing","Shelter","CampFire","Warm" };

        /// <summary>
        /// Socket edge length handed to MakeSocket; the column step in TickSockets is a separate 62
        /// px.
        /// </summary>
        const float SockSize = 40f;
        const float SockGap = 22f;
        // Rune row: up to five per row; the panel follows the count.
        const float SockRowH = 70f;
        /// <summary>
        /// Seven effects make two socket rows, so the panel is 140 px tall.
        /// </summary>
        const int SockPerRow = 5;
        readonly List<Line> lines = new List<Line>();
        readonly List<RuneHudParts.Socket> sockets = new List<RuneHudParts.Socket>();
        /// <summary>
        /// Vertical step between banner lines, and the panel height per line.
        /// </summary>
        protected virtual float LineH { get { return 37f; }}
        protected virtual float GemSize { get { return 32f; }}

        /// <summary>
        /// Each line is parented to Rect and anchored top-left, so a negative y in anchoredPosition
        /// stacks it downward.
        /// </summary>
        Line MakeLine(int n)
        {
            var ln = new Line();
            ln.Row = BannerRow.Create(Rect, ListW, GemSize, BannerRow.Kind.Status);
            ln.Root = (RectTransform)ln.Row.transform;
            ln.Root.anchorMin = ln.Root.anchorMax = ln.Root.pivot = new Vector2(0f, 1f);
            return ln;
        }

        /// <summary>
        /// Grows the line pool to the shown count, then places and fills each active line from
        /// shown.
        /// </summary>
        void TickClean()
        {
            while (lines.Count < shown.Count) lines.Add(MakeLine(lines.Count));
            // The panel keeps at least one line of height even with no effects: three effects give
            // 3 × 37 = 111 px.
            Rect.sizeDelta = new Vector2(ListW, Mathf.Max(1, shown.Count) * LineH);
            for (int i = 0; i < lines.Count; i++)
            {
                var ln = lines[i];
                bool on = i < shown.Count;
                // Visibility is toggled only on a change, so the Appear animation plays once when
                // a line first becomes active, not every frame.
                if (ln.Root.gameObject.activeSelf != on)
                {
                    ln.Root.gameObject.SetActive(on);
                    if (on) Appear.Play(ln.Root, 0.8f);
                }
                if (!on) continue;
                var se = shown[i];
                ln.Root.anchoredPosition = new Vector2(0f, -i * LineH);
                ln.Row.Icon.sprite = se.m_icon;
                // The sine of Time.time × 10 is positive for half of each period of about 0.63 s,
                // so a flashing effect blinks red-tinted for roughly 0.31 s on and 0.31 s off.
                ln.Row.Icon.color = se.m_flashIcon && Mathf.Sin(Time.time * 10f) > 0f
                    ? new Color(1f, 0.5f, 0.45f) : Color.white;
                string nm = Localization.instance.Localize(se.m_name);
                string tm = StatusRow.NoTimer(se) ? "" : StatusRow.TimeText(se);
                // Text is written only when it differs, so the label is not marked for a rebuild
                // each frame.
                if (ln.Row.Name.text != nm) ln.Row.Name.text = nm;
                if (ln.Row.Value.text != tm) ln.Row.Value.text = tm;
                float ttl = se.m_ttl;
                // frac is the share of the duration used: with a ttl of 10 and 4 s elapsed, frac
                // is 0.4 and the run bar gets 0.6; untimed effects pass -1.
                float frac = ttl > 0f ? Mathf.Clamp01(se.GetDuration() / ttl) : 0f;
                ln.Row.SetRun(ttl > 0f && !StatusRow.NoTimer(se) ? 1f - frac : -1f);
                if (UiUtil.Hovered(ln.Root))
                {
                    // If the tooltip text throws, tip stays empty and the tooltip still shows the
                    // effect name.
                    string tip = ""; try { tip = Localization.instance.Localize(se.GetTooltipString()); } catch (System.Exception e) { RhSafe.Swallowed(e, "CydaDor\\Hud\\StatusIcons.cs", 85, "TickClean"); }
                    UiTooltip.Show(nm, tip);
                }
            }
        }

        /// <summary>
        /// Rune-look layout: sockets in rows of five on a fixed 296 px wide panel, mirrored when
        /// RightToLeft.
        /// </summary>
        void TickSockets()
        {
            while (sockets.Count < shown.Count)
            {
                var s = RuneHudParts.MakeSocket(Rect, "SE" + sockets.Count, SockSize, true, true, 58f);
                // Sockets hang from the top-right corner when RightToLeft and from the top-left
                // otherwise, matching the sign flip of sx below.
                s.Root.anchorMin = s.Root.anchorMax = s.Root.pivot = RightToLeft
                    ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
                sockets.Add(s);
            }
            // Panel is glass behind the runes; it grows with the number of rows.
            {
                // A ceiling division with a floor of one row: 0 to 5 effects give one row, 6 give
                // two.
                int rows = Mathf.Max(1, Mathf.CeilToInt(shown.Count / (float)SockPerRow));
                Rect.sizeDelta = new Vector2(296f, rows * SockRowH);
            }
            for (int i = 0; i < sockets.Count; i++)
            {
                var s = sockets[i];
                bool on = i < shown.Count;
                if (s.Root.gameObject.activeSelf != on)
                {
                    s.Root.gameObject.SetActive(on);
                    if (on) Appear.Play(s.Root, 0.8f);
                }
                if (!on) continue;
                var se = shown[i];
                int row = i / SockPerRow, col = i % SockPerRow;
                // Column 2 sits at 4 + 2 × 62 = 128 px, or at -128 when laid out right to left.
                float sx = (RightToLeft ? -1 : 1) * (4f + col * 62f);
                // Row 1 sits 4 + 70 = 74 px down from the top.
                s.Root.anchoredPosition = new Vector2(sx, -(4f + row * SockRowH));
                if (s.Icon.sprite != se.m_icon) s.Icon.sprite = se.m_icon;
                s.Icon.color = se.m_flashIcon && Mathf.Sin(Time.time * 10f) > 0f
                    ? new Color(1f, 0.5f, 0.45f) : Color.white;
                float ttl = se.m_ttl;
                float frac = ttl > 0f ? Mathf.Clamp01(se.GetDuration() / ttl) : 0f;
                float left = 1f - frac;                             // what's left
                // The arc is shown only for effects with a positive ttl that StatusRow does not
                // mark as untimed; its fill shrinks as time runs out.
                bool has = ttl > 0f && !StatusRow.NoTimer(se);
                if (s.Arc.enabled != has) s.Arc.enabled = has;
                if (has)
                {
                    s.Arc.fillAmount = left;
                    s.Arc.color = RuneHudParts.ArcColor(left);
                }
                string tm = ShowTimeText && !StatusRow.NoTimer(se) ? StatusRow.TimeText(se) : "";
                if (s.Under.text != tm) s.Under.text = tm;
                // A label that does not start with a digit gets the hover colour; an empty label
                // or a numeric one gets the rest colour.
                Color uc = tm.Length > 0 && !char.IsDigit(tm[0]) ? UiStyle.Hover : UiStyle.Rest;
                if (s.Under.color != uc) s.Under.color = uc;
                if (UiUtil.Hovered(s.Root))
                {
                    string tip = ""; try { tip = Localization.instance.Localize(se.GetTooltipString()); } catch (System.Exception e) { RhSafe.Swallowed(e, "CydaDor\\Hud\\StatusIcons.cs", 131, "TickSockets"); }
                    UiTooltip.Show(Localization.instance.Localize(se.m_name), tip);
                }
            }
        }

        // Stacked compact cells: icon, time, ONE shared panel behind the
        // whole stack - no per-cell crystal frame.
        protected virtual bool Compact { get { return false; }}
        /// <summary>
        /// Column width of a compact cell and the horizontal step between cells.
        /// </summary>
        const float CmpCell = 38f;     // upright cell: icon up top, time below
        const float CmpIcon = 22f;
        const float CmpRowH = 46f;    // one row: icon over time
        const float CmpPadX = 10f;
        const float CmpPadY = 4f;

        sealed class Cell { public RectTransform Root; public Image Img; public TMP_Text Time; }
        readonly List<Cell> cells = new List<Cell>();
        Image cmpPlate, cmpRim;
        /// <summary>
        /// Size and theme last used to draw the plate; the -1 forces a draw on the first tick with
        /// effects.
        /// </summary>
        Vector2 cmpDrawn;
        int cmpLook = -1;

        /// <summary>
        /// Cells are anchored top-right, so they are laid out leftward from the panel's right edge.
        /// </summary>
        Cell MakeCell(int n)
        {
            var c = new Cell();
            c.Root = UiUtil.NewRect("Cell" + n, Rect);
            c.Root.anchorMin = c.Root.anchorMax = c.Root.pivot = new Vector2(1f, 1f);
            c.Root.sizeDelta = new Vector2(CmpCell, CmpRowH);
            // A transparent full-cell image gives the cell a raycast surface, because the icon and
            // text below have raycasts turned off.
            var hit = UiUtil.NewImage("Hit", c.Root, Color.clear);
            hit.raycastTarget = true;
            UiUtil.Stretch(hit.rectTransform, 0f);
            c.Img = UiUtil.NewImage("Icon", c.Root, Color.white);
            c.Img.raycastTarget = false;
            c.Img.preserveAspect = true;                          // icons are square - no stretch
            var ir = c.Img.rectTransform;
            ir.pivot = new Vector2(0.5f, 1f);
            ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 1f);
            ir.sizeDelta = new Vector2(CmpIcon, CmpIcon);
            ir.anchoredPosition = new Vector2(0f, -7f);           // kept off the panel's top edge
            c.Time = UiUtil.NewText("Time", c.Root, 11, UiStyle.Rest, TextAnchor.UpperCenter,
                new Vector2(CmpCell + 6f, 14f), true); // wide enough that nothing trims
            c.Time.rectTransform.pivot = new Vector2(0.5f, 1f);
            c.Time.rectTransform.anchorMin = c.Time.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            c.Time.rectTransform.anchoredPosition = new Vector2(0f, -30f);  // below the icon
            c.Time.textWrappingMode = TextWrappingModes.NoWrap;
            c.Time.raycastTarget = false;
            return c;
        }

        /// <summary>
        /// Deactivates every pooled element of every layout plus the compact plate and rim; null
        /// checks skip any entries whose objects were destroyed.
        /// </summary>
        void HideAll()
        {
            foreach (var ln in lines) if (ln.Root != null) ln.Root.gameObject.SetActive(false);
            foreach (var s in sockets) if (s.Root != null) s.Root.gameObject.SetActive(false);
            foreach (var c in cells) if (c.Root != null) c.Root.gameObject.SetActive(false);
            if (cmpPlate != null) cmpPlate.gameObject.SetActive(false);
            if (cmpRim != null) cmpRim.gameObject.SetActive(false);
        }

        /// <summary>
        /// Compact layout: cells laid out from the right in rows of PerRow, all on one plate that
        /// is sized and themed to fit them.
        /// </summary>
        void TickCompact()
        {
            while (cells.Count < shown.Count) cells.Add(MakeCell(cells.Count));
            int n = shown.Count;
            // With seven effects and a PerRow of 4 this gives four columns and two rows, so the
            // size is 172 × 100. With no effects it gives one column and one row, so the size is
            // 58 × 54.
            int cols = Mathf.Clamp(n, 1, PerRow), rows = Mathf.Max(1, Mathf.CeilToInt(n / (float)PerRow));
            var size = new Vector2(Mathf.Round(cols * CmpCell + CmpPadX * 2f),
                                   Mathf.Round(rows * CmpRowH + CmpPadY * 2f));
            if (Rect.sizeDelta != size) Rect.sizeDelta = size;
            // Plate and rim are made once and moved to sibling indexes 0 and 1, so they draw
            // behind every cell.
            if (cmpPlate == null)
            {                                          // shared plate, behind every cell
                cmpPlate = UiUtil.NewImage("Plate", Rect, Color.white); cmpPlate.raycastTarget = false;
                cmpPlate.transform.SetAsFirstSibling();
                cmpRim = UiUtil.NewImage("Rim", Rect, Color.white); cmpRim.raycastTarget = false;
                cmpRim.transform.SetSiblingIndex(1);
                foreach (var img in new[] { cmpPlate, cmpRim })
                {
                    var r = img.rectTransform;
                    r.anchorMin = r.anchorMax = r.pivot = new Vector2(1f, 1f);
                    r.anchoredPosition = Vector2.zero;
                }
            }
            bool any = n > 0;
            if (cmpPlate.gameObject.activeSelf != any) cmpPlate.gameObject.SetActive(any);
            int look = PovTheme.Active ? UiLook.Pov : UiLook.Runeheim;                   // swap the plate when the theme changes
            // Sprites are rebuilt only when the panel size or the theme changes, not on every
            // tick.
            if (any && (size != cmpDrawn || look != cmpLook))
            {
                cmpDrawn = size; cmpLook = look;
                cmpRim.rectTransform.sizeDelta = cmpPlate.rectTransform.sizeDelta = size;
                // In the Pov look, a null from TallButton falls through to the rounded-rectangle
                // plate.
                var tall = look == UiLook.Pov ? PovTheme.TallButton(size.x, size.y, 54f) : null;
                if (tall != null)
                {                                          // the themed plate
                    cmpPlate.sprite = tall;
                    cmpPlate.color = Color.white;
                    cmpRim.gameObject.SetActive(false);    // its own border
                }
                else
                {
                    // The corner radius is capped at 12 px and at half the height: a 54 px tall
                    // panel gets 12.
                    float rad = Mathf.Min(12f, size.y / 2f);
                    cmpPlate.sprite = ShapeArt.RoundRect(size.x, size.y, rad, Color.white, Color.white);
                    cmpPlate.color = Appearance.FillColor(RuneHudParts.ChipFill, "OpButton");
                    var gb = ShapeArt.GoldBottom;
                    cmpRim.gameObject.SetActive(true);
                    cmpRim.sprite = ShapeArt.RoundRectLine(size.x, size.y, rad, 1f);
                    cmpRim.color = new Color(gb.r, gb.g, gb.b, 0.6f);
                }
            }
            else if (!any && cmpRim.gameObject.activeSelf) cmpRim.gameObject.SetActive(false);
            for (int i = 0; i < cells.Count; i++)
            {
                var c = cells[i];
                bool on = i < n;
                if (c.Root.gameObject.activeSelf != on)
                {
                    c.Root.gameObject.SetActive(on);
                    if (on) Appear.Play(c.Root, 0.8f);
                }
                if (!on) continue;
                var se = shown[i];
                int row = i / PerRow, col = i % PerRow;
                // Column 1 of row 0 sits at x = -(10 + 38) = -48 and y = -4.
                c.Root.anchoredPosition = new Vector2(-(CmpPadX + col * CmpCell), -(CmpPadY + row * CmpRowH));
                if (c.Img.sprite != se.m_icon) c.Img.sprite = se.m_icon;
                c.Img.color = se.m_flashIcon && Mathf.Sin(Time.time * 10f) > 0f
                    ? new Color(1f, 0.5f, 0.45f) : Color.white;
                string tm = StatusRow.NoTimer(se) ? "" : StatusRow.TimeText(se);
                if (c.Time.text != tm) c.Time.text = tm;
                Color uc = tm.Length > 0 && !char.IsDigit(tm[0]) ? UiStyle.Hover : UiStyle.Rest;
                if (c.Time.color != uc) c.Time.color = uc;
                if (UiUtil.Hovered(c.Root))
                {
                    string tip = ""; try { tip = Localization.instance.Localize(se.GetTooltipString()); } catch (System.Exception e) { RhSafe.Swallowed(e, "CydaDor\\Hud\\StatusIcons.cs", 217, "TickCompact"); }
                    UiTooltip.Show(Localization.instance.Localize(se.m_name), tip);
                }
            }
        }

        /// <summary>
        /// Builds one grid slot anchored to the top corner on the RightToLeft side, with a
        /// clockwise radial sweep starting at the top.
        /// </summary>
        Icon Make(int n)
        {
            var ic = new Icon();
            ic.Bg = UiUtil.Slot(Rect, "SE" + n, IconSize, out ic.Img);
            UiUtil.Look(ic.Bg, KitDraw.Look.Slot, Theme.SlotSprite);
            var bg = ic.Bg.rectTransform;
            bg.anchorMin = bg.anchorMax = bg.pivot = RightToLeft ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
            ic.Sweep = UiUtil.NewImage("Sweep", bg, new Color(0f, 0f, 0f, 0.55f));
            UiUtil.Stretch(ic.Sweep.rectTransform, IconSize * 0.08f);
            ic.Sweep.sprite = Theme.CircleSprite;
            ic.Sweep.type = Image.Type.Filled;
            ic.Sweep.fillMethod = Image.FillMethod.Radial360;
            ic.Sweep.fillOrigin = (int)Image.Origin360.Top;
            ic.Sweep.fillClockwise = true;
            // The font is 30% of the icon size, kept within 10 to 13: a 40 px icon gives 12, and a
            // 30 px icon gives 9, which is raised to 10.
            int fs = Mathf.RoundToInt(Mathf.Clamp(IconSize * 0.3f, 10f, 13f));
            ic.Time = UiUtil.NewText("Time", bg, fs, Theme.Text, TextAnchor.UpperCenter,
                new Vector2(IconSize + Gap * 2f, 15f), true);
            // Anchored to the slot's bottom centre with a top pivot, so the label hangs below the
            // icon into the TextH band.
            ic.Time.rectTransform.anchorMin = ic.Time.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            ic.Time.rectTransform.pivot = new Vector2(0.5f, 1f);
            ic.Time.rectTransform.anchoredPosition = new Vector2(0f, -1f);
            return ic;
        }

        /// <summary>
        /// Empties every pool and resets the compact caches; lastMode 0 matches no clean mode, so
        /// the next clean-HUD Tick always runs HideAll before drawing.
        /// </summary>
        protected override void Build()
        {
            icons.Clear(); lines.Clear(); sockets.Clear(); cells.Clear();
            cmpPlate = cmpRim = null; cmpDrawn = Vector2.zero; cmpLook = -1;
            lastMode = 0;
            Rect.sizeDelta = UiStyle.CleanHud
                ? new Vector2(ListW, LineH)
                : new Vector2(PerRow * (IconSize + Gap) - Gap, IconSize + TextH);
        }
        /// <summary>
        /// Re-skins only the grid icons; the compact plate redraws through its own theme check, and
        /// the other layouts set their look when they are made.
        /// </summary>
        protected override void ApplyTheme()
        {
            foreach (var ic in icons)
            {
                UiUtil.Look(ic.Bg, KitDraw.Look.Slot, Theme.SlotSprite);
                ic.Sweep.sprite = Theme.CircleSprite;
            }
        }

        // The row changes layout with the look; switching modes hides the old rows.
        int lastMode;
        /// <summary>
        /// Rebuilds shown, then hands off to one clean-HUD layout or draws the grid itself.
        /// </summary>
        protected override void Tick()
        {
            all.Clear(); shown.Clear();
            // Depends on a local player existing at tick time.
            Player.m_localPlayer.GetSEMan().GetHUDStatusEffects(all);
            foreach (var se in all)
                if (se != null && Accept(se)) shown.Add(se);
            // FindAll keeps the game's order within each group, so the regrouping only moves timed
            // effects as a block.
            if (Plugin.StatusOrder.Value != Plugin.StatusOrderKind.Game)
            {                                              // one side for timed, the other for permanents
                bool timedFirst = Plugin.StatusOrder.Value == Plugin.StatusOrderKind.TimedFirst;
                var timed = shown.FindAll(StatusRow.Timed);
                var untimed = shown.FindAll(x => !StatusRow.Timed(x));
                shown.Clear();
                if (timedFirst) { shown.AddRange(timed); shown.AddRange(untimed); }
                else { shown.AddRange(untimed); shown.AddRange(timed); }
            }
            // Clean HUD on? Pick the mode and tick it. Crossing modes hides the old rows -
            // panel sizes differ, and stale ones would sit over the new.
            if (UiStyle.CleanHud)
            {
                // Mode codes: 3 is compact, 2 is sockets and 1 is banner lines; Compact takes
                // priority over the rune look.
                int want = Compact ? 3 : UiElement.RuneheimLook ? 2 : 1;
                // Hiding everything on a switch stops elements of the old layout from staying on
                // screen over the new one.
                if (want != lastMode) { lastMode = want; HideAll(); }
                if (want == 3) { TickCompact(); return; }
                if (want == 2) { TickSockets(); return; }
                TickClean(); return;
            }

            while (icons.Count < shown.Count) icons.Add(Make(icons.Count));
            int rows = Mathf.Max(1, Mathf.CeilToInt(shown.Count / (float)PerRow));
            // With a PerRow of 6, an IconSize of 32 (gap 5.76) and time text shown, the width is 6
            // × 37.76 - 5.76 = 220.8. Eight effects make two rows, 2 × 52.76 - 5.76 = 99.76 high.
            Rect.sizeDelta = new Vector2(PerRow * (IconSize + Gap) - Gap, rows * (IconSize + TextH + Gap) - Gap);
            for (int i = 0; i < icons.Count; i++)
            {
                var ic = icons[i];
                bool on = i < shown.Count;
                if (ic.Bg.gameObject.activeSelf != on)
                {
                    ic.Bg.gameObject.SetActive(on);
                    if (on) Appear.Play(ic.Bg.transform, 0.8f);
                }
                if (!on) continue;
                var se = shown[i];
                int r = i / PerRow, c = i % PerRow;
                // Column c steps by IconSize + Gap, negated when RightToLeft so icons run leftward
                // from the right anchor.
                float sx = (RightToLeft ? -1 : 1) * c * (IconSize + Gap);
                ic.Bg.rectTransform.anchoredPosition = new Vector2(sx, -r * (IconSize + TextH + Gap));
                ic.Img.sprite = se.m_icon;
                ic.Img.color = se.m_flashIcon && Mathf.Sin(Time.time * 10f) > 0f
                    ? new Color(1f, 0.5f, 0.45f) : Color.white;
                float ttl = se.m_ttl;
                float frac = ttl > 0f ? Mathf.Clamp01(se.GetDuration() / ttl) : 0f;
                ic.Sweep.enabled = ttl > 0f && !StatusRow.NoTimer(se);
                // For cooldown-style icons the dark sweep shrinks as time passes; otherwise it
                // grows from empty to full.
                ic.Sweep.fillAmount = se.m_cooldownIcon ? 1f - frac : frac;
                // HudFormats.On chooses StatusRow's formatting over the game's own icon text; null
                // or empty text disables the label.
                string tm = ShowTimeText && !StatusRow.NoTimer(se) ? (HudFormats.On ? StatusRow.TimeText(se) : se.GetIconText()) : null;
                ic.Time.enabled = !string.IsNullOrEmpty(tm);
                if (ic.Time.enabled) ic.Time.text = tm;
                if (UiUtil.Hovered(ic.Bg.rectTransform))
                {
                    string tip = ""; try { tip = Localization.instance.Localize(se.GetTooltipString()); } catch (System.Exception e) { RhSafe.Swallowed(e, "CydaDor\\Hud\\StatusIcons.cs", 290, "Tick"); }
                    UiTooltip.Show(Localization.instance.Localize(se.m_name), tip);
                }
            }
        }

        /// <summary>
        /// Removes the "(Clone)" suffix Unity adds to instantiated object names and trims spaces,
        /// so "Wet(Clone)" becomes "Wet".
        /// </summary>
        protected static string PrefabName(StatusEffect se)
        {
            return se.name.Replace("(Clone)", "").Trim();
        }
    }
}
