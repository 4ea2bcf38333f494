/*
 * Draws the character page of the strip-window UI. Every tick it updates the header, and at most
 * twice a second it rebuilds the body. It first asks an external row provider for string rows of
 * group, name, value, note and optional progress, and lays them out as text cells and bars. If it
 * gets no rows, it draws a grid of the player's skills instead. Both layouts share one scroll
 * content rect and pool their UI objects by index, so each layout hides or blanks the other's
 * leftovers before drawing. Build must run before Tick, because Tick uses the header and content
 * it sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // The character screen: stat rows from RuneheimSouls laid out in two columns under their
    // group banners, with vanilla skills appended under "Skills" while that panel is up.
    // RuneheimSouls' method is read by reflection. Rows with a fifth element carry a progress
    // value and get a bar. Without any rows the screen falls back to a skills page.
    public class PlayerDataWindow : StripPageWindow
    {
        public override string Title => "Character";
        public override StripPage Kind => StripPage.Character;
        /// <summary>
        /// Open and Toggle both go through StripPages keyed by StripPage.Character, the same value
        /// Kind reports.
        /// </summary>
        public static bool Open => StripPages.Is(StripPage.Character);
        public static void Toggle() => StripPages.Toggle(StripPage.Character);

        #region Build

        /// <summary>
        /// This is both the height of every text cell and the vertical step after a normal row.
        /// Banner rows step by 22 instead.
        /// </summary>
        private const float RowH = 24f;                       // line pitch

        /// <summary>
        /// Every pooled cell, bar, skill row and the total line is parented here. Its height is
        /// reset after each layout so the scroll range matches what was drawn.
        /// </summary>
        private RectTransform content;
        private HeaderLine header;                            // name on the left, page on the right
        /// <summary>
        /// Tick skips the rebuild until unscaled time passes this value. Unscaled time keeps the
        /// refresh going even when the game's time scale is zero.
        /// </summary>
        private float nextRefresh;
        private readonly List<TMP_Text[]> lines = new List<TMP_Text[]>();   // per row: three text cells
        /// <summary>
        /// This list runs parallel to lines by index. A slot stays null until a row at that index
        /// first needs a bar.
        /// </summary>
        private readonly List<RuneBar> bars = new List<RuneBar>();          // per row: bar, if any

        protected override void Build()
        {
            // Header is read only after BuildChrome has run.
            BuildChrome();
            header = Header;
            content = ScrollArea(RowH, 52f, W - 48f, H - 52f - 24f, out _);   // 24 = footer
            StaggerTarget = content;
        }

        #endregion

        #region Refresh

        private static MethodInfo souls; private static bool soulsLooked;
        private const float ColBarX = 118f;       // bar's x from a column's left edge

        // Groups flow down two columns. Group names get a banner line.
        protected override void Tick()
        {
            var p = Player.m_localPlayer;
            header.Set(p.GetPlayerName(), "Character");
            // The header is set on every tick, before the throttle, so the name stays current even
            // though the body refreshes only every 0.5 s.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.5f;

            var rows = Rows(p);
            // Without provider rows the skills grid takes over. HideSkills runs only on this path,
            // so the two layouts never show together.
            if (rows == null) { SkillsPage(p); return; }
            HideSkills();
            float total = W - 48f;
            // For example, with W = 700 the total is 652 and each column is (652 - 26) / 2 = 313
            // wide.
            float gap = 26f, colW = (total - gap) / 2f;
            // y holds each column's bottom edge, and top is the running y in the current column.
            // Both start 4 px below the content's top.
            var y = new float[] { 4, 4 };
            int n = 0, colOf = 0;
            float top = 4f;

            foreach (var r in rows)
            {
                var cells = Line(n++);
                // An empty name element marks a banner row, whose first element is the group name.
                bool banner = string.IsNullOrEmpty(r[1]);
                cells[0].gameObject.SetActive(true);
                if (banner)
                {
                    // The current column's height is saved before switching, so the shorter-column
                    // test compares real bottoms. Ties go left. For example, with y = {100, 52}
                    // the banner goes right at 52, plus a 12 px gap, so at 64.
                    y[colOf] = top;
                    colOf = y[0] <= y[1] ? 0 : 1;       // banner into the shorter column
                    float bx = colOf * (colW + gap); top = y[colOf];
                    // The 12 px gap is skipped only for a banner at the very top of a column.
                    if (top > 4) top += 12f;
                    // A banner never has a bar, so any bar pooled at this index by an earlier
                    // layout is hidden.
                    HideBar(n - 1);
                    Set(cells[0], r[0].ToUpperInvariant(), 10, ShapeArt.GoldBottom, bx, top, colW, true, 14f);
                    // The other two cells may still hold text from an earlier layout at this
                    // index.
                    cells[1].text = ""; cells[2].text = ""; cells[0].raycastTarget = false;
                    top += 22f;
                }
                else
                {
                    // The fifth element is the progress value that ShowBar parses.
                    bool hasBar = r.Length >= 5;
                    // The value cell takes 42% of the column, e.g. about 131 px of 313.
                    float vw = colW * 0.42f;
                    float vGap = colOf == 1 ? 22f : 6f;     // keep numbers clear of the scrollbar
                    // A name on a bar row is fixed at 104 px, so starting at +8 it ends at 112, 6
                    // px before the bar at ColBarX. Other names run up to 14 px short of the value
                    // cell.
                    Set(cells[0], r[1], 14, UiStyle.Rest, colOf * (colW + gap) + 8, top, hasBar ? 104f : colW - vw - 14f, false, 0f);
                    if (hasBar) ShowBar(n - 1, colOf * (colW + gap), top, r, colW);
                    else HideBar(n - 1);
                    Set(cells[1], r[2], 14, UiStyle.Hover, colOf * (colW + gap) + colW - vw - vGap, top, vw, false, 0f);
                    cells[1].alignment = TextAlignmentOptions.MidlineRight;
                    cells[2].text = "";
                    // These locals are captured by the hover closures below.
                    string rowName = r[1], note = r[3];
                    cells[0].raycastTarget = false;
                    // the name alone hovers for its note: a transparent target its width so
                    // the value stays clear of the tip.
                    var cap = cells[0].transform.Find("rhui_hit");
                    // The hit image is made once per pooled cell and found again by name on later
                    // refreshes.
                    if (cap == null)
                    {
                        var hit = UiUtil.NewImage("rhui_hit", cells[0].transform, Color.clear);
                        hit.rectTransform.anchorMin = hit.rectTransform.anchorMax = hit.rectTransform.pivot = new Vector2(0, .5f);
                        hit.gameObject.AddComponent<FitToText>().Text = cells[0];     // wide as the text
                        cap = hit.transform;
                    }
                    // A row without a note gets no pointer raycasts on its hit image, so its empty
                    // tip cannot open.
                    cap.GetComponent<Image>().raycastTarget = !string.IsNullOrEmpty(note);
                    HoverTip.On(cap.gameObject, () => rowName, () => note);
                    top += RowH;
                }
            }
            // The last column's bottom is saved, and the content height becomes the taller column
            // plus 8.
            y[colOf] = top;
            top = Mathf.Max(y[0], y[1]);
            // Pooled lines past this layout's row count are blanked and their bars hidden, in case
            // an earlier layout had more rows.
            for (int i = n; i < lines.Count; i++) { foreach (var c in lines[i]) c.text = ""; HideBar(i); }
            content.sizeDelta = new Vector2(0, top + 8f);
        }

        /// <summary>
        /// This tolerates an index past the list or a null slot. It calls SetActive only when the
        /// state actually changes.
        /// </summary>
        private void HideBar(int i) { if (i < bars.Count && bars[i] != null && bars[i].gameObject.activeSelf) bars[i].gameObject.SetActive(false); }

        /// <summary>
        /// The list is padded with nulls up to i. The bar is created once, at a width from the colW
        /// passed that first time, and later calls do not resize it. With colW 313 the width is 313
        /// - 118 - 131.46 - 30 ≈ 33.5 px.
        /// </summary>
        private void ShowBar(int i, float x0, float y, string[] row, float colW)
        {
            while (bars.Count <= i) bars.Add(null);
            if (bars[i] == null) bars[i] = RuneBar.Create(content, colW - ColBarX - colW * 0.42f - 30f, RowH);
            var b = bars[i];
            if (!b.gameObject.activeSelf) b.gameObject.SetActive(true);
            b.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(x0 + ColBarX, -y);
            // Invariant culture matches the "0.####" invariant format WithSkills writes, so the
            // decimal point parses in any locale.
            b.Set(float.Parse(row[4], CultureInfo.InvariantCulture));   // draws each tick
        }

        /// <summary>
        /// Three cells per row index are created lazily until index i exists. Cells are never
        /// destroyed, only blanked or reused.
        /// </summary>
        private TMP_Text[] Line(int i)
        {
            while (lines.Count <= i)
            {
                var c = new TMP_Text[3];
                for (int k = 0; k < 3; k++)
                {
                    var t = UiUtil.NewText("Cell", content, 14, UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero, true);
                    t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
                    t.alignment = TextAlignmentOptions.MidlineLeft; c[k] = t;
                }
                lines.Add(c);
            }
            return lines[i];
        }

        private static void Set(TMP_Text t, string text, int size, Color c, float x, float y, float w,
            bool heading, float spacing)
        {
            // Text is assigned only when it differs, so an unchanged row does not force
            // TextMeshPro to re-layout.
            if (t.text != text) t.text = text;
            t.fontSize = size; t.color = c; t.characterSpacing = spacing;
            var f = heading ? Fonts.Heading : Fonts.Body;
            // The font is swapped only once Fonts reports ready, and only when it differs.
            if (Fonts.Ready && f != null && t.font != f) t.font = f;
            var rt = t.rectTransform;
            // The top-left pivot and anchors make x and y offsets from the content's top-left
            // corner, with y growing downward through the negation.
            rt.pivot = new Vector2(0, 1f);
            rt.anchorMin = rt.anchorMax = rt.pivot;
            rt.sizeDelta = new Vector2(w, RowH);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        // Content comes from RuneheimSouls, looked up once by reflection. Null when it is
        // absent, in combat-only mode or has no rows yet; the screen retries each refresh.
        private static List<string[]> Rows(Player p)
        {
            // The assembly scan runs once per process, even when the type is never found, because
            // soulsLooked is static and set before the search. The first assembly that defines the
            // type wins.
            if (!soulsLooked)
            {
                soulsLooked = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType("RuneheimSouls.PlayerReport", false);
                    if (t != null) { souls = t.GetMethod("Rows", BindingFlags.Public | BindingFlags.Static); break; }
                }
            }
            // If the method is missing, combat-only mode is on, the call throws or it returns an
            // empty list, the method returns null and Tick falls back to the skills page.
            if (souls != null && !SoulsCounter.SoulsCombatOnly) try
            {
                var r = souls.Invoke(null, null) as List<string[]>;
                // The provider's list is copied, so appending skill rows never changes the
                // caller's list.
                if (r != null && r.Count > 0) return WithSkills(p, new List<string[]>(r));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Character: " + (e.InnerException?.Message ?? e.Message)); }

            return null;
        }

        // The Skills page: two columns of rows, name left and value right above a single fill bar
        // that reveals progress toward the next level. The description shows on hover.
        private sealed class SkillRow
        {
            public RectTransform Root;
            public TMP_Text Name, Value;
            public RectTransform Reveal;
            public float W;
        }
        private readonly List<SkillRow> skillRows = new List<SkillRow>();
        private TMP_Text totalText;
        private const float SkillBarH = 12f;      // the bar's height

        private void HideSkills()
        {
            foreach (var r in skillRows) if (r.Root.gameObject.activeSelf) r.Root.gameObject.SetActive(false);
            if (totalText != null && totalText.gameObject.activeSelf) totalText.gameObject.SetActive(false);
        }

        // Lists every skill except None and All, and any type the enum does not define.
        private void SkillsPage(Player p)
        {
            // Every pooled stat line is blanked and its bar hidden before the grid is drawn over
            // the same content.
            for (int i = 0; i < lines.Count; i++) { foreach (var t in lines[i]) t.text = ""; HideBar(i); }
            var skills = p.GetSkills();
            var list = new List<Skills.Skill>();
            foreach (var s in skills.GetSkillList())
                switch (s.m_info.m_skill)
                {
                    case Skills.SkillType.None:
                    case Skills.SkillType.All:
                        continue;
                    default:
                        if (Enum.IsDefined(typeof(Skills.SkillType), s.m_info.m_skill)) list.Add(s);
                        break;

                }

            // Here top is the visible height, H - 52 - 24, and the grid is sized to fit it.
            float total = W - 48f, gap = 32f, colW = (total - gap) / 2f, top = H - 52f - 24f;
            // This is half the count rounded up, and at least 1, so step never divides by zero.
            // With 15 skills it gives 8 rows per column.
            int rowsPerCol = Mathf.Max(1, (list.Count + 1) / 2);
            // For example, with H = 600 the visible height is 524, so (524 - 42) / 8 ≈ 60 and step
            // caps at 46.
            float step = Mathf.Min(46f, (top - 4f - 30f - 8f) / rowsPerCol);   // 30 for the total line under

            for (int i = 0; i < list.Count; i++)
            {
                var s = list[i];
                var r = SkillLine(i, colW);
                // The first rowsPerCol skills fill the left column. With 15 skills, indices 0–7 go
                // left and 8–14 go right at rows 0–6.
                int col = i < rowsPerCol ? 0 : 1, rowIdx = i < rowsPerCol ? i : i - rowsPerCol;
                r.Root.anchoredPosition = new Vector2(col * (colW + gap), -(4f + rowIdx * step));

                var t = s.m_info.m_skill;
                string name = Localization.instance.Localize("$skill_" + t.ToString().ToLower());
                // When the effective level differs from the base, both are shown with the signed
                // difference. A base of 20 with an effective 25 reads "20 (+5)".
                string lvl = skills.GetSkillLevel(t) is float lv && lv != s.m_level
                    ? $"{(int)s.m_level} ({(lv - s.m_level):+0;-0})"
                    : ((int)s.m_level).ToString();
                if (r.Name.text != name) r.Name.text = name;
                if (r.Value.text != lvl) r.Value.text = lvl;
                float f = Mathf.Clamp01(s.GetLevelPercentage());
                // For example, with W 300 and 37% progress the reveal is round(111) = 111 px wide.
                r.Reveal.sizeDelta = new Vector2(Mathf.Round(r.W * f), SkillBarH);
                string note = Localization.instance.Localize(s.m_info.m_description ?? "");
                note = (note.Length > 0 ? note + "\n\n" : "") + $"To next level: {Mathf.FloorToInt(f * 100)}%";
                HoverTip.On(r.Root.gameObject, () => name, () => note);      // card's heading, description
                if (!r.Root.gameObject.activeSelf) r.Root.gameObject.SetActive(true);
            }
            // Pooled skill rows past this count are hidden.
            for (int i = list.Count; i < skillRows.Count; i++) if (skillRows[i].Root.gameObject.activeSelf) skillRows[i].Root.gameObject.SetActive(false);

            // total under the columns
            if (totalText == null)
            {
                totalText = UiUtil.NewText("rhui_skilltotal", content, 16, UiStyle.Hover, TextAnchor.MiddleCenter, new Vector2(total, 30f), true);
                totalText.alignment = TextAlignmentOptions.Midline; totalText.raycastTarget = false;
                totalText.rectTransform.pivot = new Vector2(0, 1f);
                totalText.rectTransform.anchorMin = totalText.rectTransform.anchorMax = totalText.rectTransform.pivot;
            }
            totalText.rectTransform.sizeDelta = new Vector2(total, 30f);
            // The total line sits 6 px below the left column's last row slot, which is the taller
            // column.
            totalText.rectTransform.anchoredPosition = new Vector2(0, -(4f + rowsPerCol * step + 6f));
            if (!totalText.gameObject.activeSelf) totalText.gameObject.SetActive(true);
            string tl = $"Total level  {skills.GetTotalSkill():0} / {skills.GetTotalSkillCap():0}";
            if (totalText.text != tl) totalText.text = tl;
            if (Fonts.Ready && Fonts.Heading != null && totalText.font != Fonts.Heading) totalText.font = Fonts.Heading;
            // The content height is held just under the visible height, so this page never
            // scrolls.
            content.sizeDelta = new Vector2(0, top - 2f);   // no spare scroll
        }

        /// <summary>
        /// A row is built once per index, with sizes taken from the colW of its first call. The
        /// track and the fill are both full width W.
        /// </summary>
        private SkillRow SkillLine(int i, float colW)
        {
            while (skillRows.Count <= i)
            {
                var r = new SkillRow { W = colW - 8f };
                r.Root = UiUtil.NewRect("rhui_skill", content);
                r.Root.pivot = r.Root.anchorMin = r.Root.anchorMax = new Vector2(0, 1f); r.Root.sizeDelta = new Vector2(colW, 38f);
                // A clear image that receives raycasts makes the whole row the hover target, while
                // every child has raycasts off.
                var blk = r.Root.gameObject.AddComponent<Image>(); blk.color = Color.clear; blk.raycastTarget = true;

                r.Name = UiUtil.NewText("Name", r.Root, 15, UiStyle.Rest, TextAnchor.MiddleLeft, new Vector2(colW * 0.7f, 20f), false);
                r.Name.rectTransform.pivot = r.Name.rectTransform.anchorMin = r.Name.rectTransform.anchorMax = new Vector2(0, 1f);
                r.Name.rectTransform.anchoredPosition = new Vector2(4f, 0);
                r.Name.alignment = TextAlignmentOptions.MidlineLeft; r.Name.textWrappingMode = TextWrappingModes.NoWrap; r.Name.raycastTarget = false;
                r.Value = UiUtil.NewText("Value", r.Root, 15, UiStyle.Hover, TextAnchor.MiddleRight, new Vector2(colW * 0.3f, 20f), false);
                r.Value.rectTransform.pivot = r.Value.rectTransform.anchorMin = r.Value.rectTransform.anchorMax = new Vector2(1, 1f);
                r.Value.rectTransform.anchoredPosition = new Vector2(-4f, 0);
                r.Value.alignment = TextAlignmentOptions.MidlineRight; r.Value.raycastTarget = false;

                var track = UiUtil.NewImage("Track", r.Root, new Color(0, 0, 0, 0.6f));
                track.raycastTarget = false; track.sprite = ShapeArt.Pill(r.W, SkillBarH);
                var trt = track.rectTransform;
                trt.pivot = trt.anchorMin = trt.anchorMax = new Vector2(0, 1f);
                trt.sizeDelta = new Vector2(r.W, SkillBarH); trt.anchoredPosition = new Vector2(4f, -22f);

                r.Reveal = UiUtil.NewRect("Reveal", r.Root);       // resize to reveal progress toward the next level
                r.Reveal.pivot = r.Reveal.anchorMin = r.Reveal.anchorMax = new Vector2(0, 1f);
                r.Reveal.anchoredPosition = new Vector2(4f, -22f);
                r.Reveal.sizeDelta = new Vector2(0, SkillBarH);
                // RectMask2D clips the full-width gradient fill, so widening Reveal uncovers more
                // of a fixed gradient instead of stretching it.
                r.Reveal.gameObject.AddComponent<RectMask2D>();
                var rb = UiUtil.NewImage("Fill", r.Reveal, Color.white); rb.raycastTarget = false;
                rb.sprite = ShapeArt.GradientPill(r.W, SkillBarH, ShapeArt.GoldBottom, UiStyle.Selected, UiStyle.Hover);
                var frt = rb.rectTransform;
                frt.pivot = frt.anchorMin = frt.anchorMax = new Vector2(0, 1f);
                frt.sizeDelta = new Vector2(r.W, SkillBarH); frt.anchoredPosition = Vector2.zero;
                if (Fonts.Ready && Fonts.Body != null) { r.Name.font = Fonts.Body; r.Value.font = Fonts.Body; }
                skillRows.Add(r);
            }
            return skillRows[i];
        }

        // Appends a Skills group to RuneheimSouls' rows while the vanilla skills panel is showing:
        // a total line, then each skill with its level, description and progress for a bar.
        private static List<string[]> WithSkills(Player p, List<string[]> rows)
        {
            // Skill rows are added only while the inventory GUI's info panel has an active child
            // named "Skills". Otherwise the rows come back unchanged.
            var panel = InventoryGui.instance != null ? InventoryGui.instance.m_infoPanel : null;
            var skillsPanel = panel != null ? panel.Find("Skills") : null;
            if (skillsPanel == null || !skillsPanel.gameObject.activeSelf) return rows;

            var s = p.GetSkills();
            // The empty name makes Tick treat this row as the group's banner.
            rows.Add(new[] { "Skills", "", "", "" });
            rows.Add(new[] { "Skills", "Total", $"{s.GetTotalSkill():0} / {s.GetTotalSkillCap():0}", "" });
            // Unlike SkillsPage, this adds every entry from GetSkillList without filtering None,
            // All or undefined types.
            foreach (var sk in s.GetSkillList())
            {
                var t = sk.m_info.m_skill;
                var lvl = s.GetSkillLevel(t);
                string lv = $"{(int)sk.m_level}" + (lvl != sk.m_level ? $" ({(lvl - sk.m_level):+0;-0})" : "");
                string name = Localization.instance.Localize("$skill_" + t.ToString().ToLower());
                string desc = Localization.instance.Localize(sk.m_info.m_description ?? "");
                desc = (desc.Length > 0 ? desc + "\n\n" : "") + $"To next level: {Mathf.FloorToInt(sk.GetLevelPercentage() * 100)}%";
                // Progress is written with invariant culture and at most four decimals, so 0.5
                // becomes "0.5" and ShowBar parses it back.
                rows.Add(new[] { "Skills", name, lv, desc, sk.GetLevelPercentage().ToString("0.####", CultureInfo.InvariantCulture) });
            }
            return rows;
        }
        #endregion
    }
}
