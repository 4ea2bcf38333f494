/*
 * Shows the game's compendium topics in a window with a topic list on the left and a text or page
 * area on the right. Each time the window opens, Tick calls Reload: it makes the game's
 * TextsDialog rebuild its topic list through reflection, copies that list, and makes one clickable
 * row per topic. Layout then places the rows that are showing, hiding mod guides while their fold
 * is closed, and Pick shows either the topic's text, measured so it scrolls, or a registered page
 * in a separate host that does not scroll. The static wantTopic and lastTopic carry the topic to
 * pick across openings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// A reader for vanilla's compendium: a topic list on the left, the selected topic's text on the right.
    /// It reads the vanilla TextsDialog (base-game help plus anything other mods added). Runeheim's own pages
    /// register through CompendiumPages.
    /// </summary>
    public class CompendiumWindow : StripPageWindow
    {
        /// <summary>
        /// Pixel sizes: the list column width, the gap between the columns, and the step between
        /// rows.
        /// </summary>
        const float ListW = 196f;
        const float Gap = 16f;
        const float RowH = 30f;
        /// <summary>
        /// Reflection handles to the game's private list builder and its topic list; Reload checks
        /// that the method was found before calling it.
        /// </summary>
        static readonly MethodInfo UpdateList = AccessTools.Method(typeof(TextsDialog), "UpdateTextsList");
        static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> Texts = RhSafe.FieldRef<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");
        readonly List<TextsDialog.TextInfo> topics = new List<TextsDialog.TextInfo>();
        readonly List<(RectTransform row, TMP_Text label, TextsDialog.TextInfo t)> rows = new List<(RectTransform, TMP_Text, TextsDialog.TextInfo)>();
        /// <summary>
        /// Static, so a topic asked for through Select, or the last one viewed, is still known at
        /// the next Reload.
        /// </summary>
        static string wantTopic, lastTopic;

        RectTransform listContent, textContent, pageHost, textView;
        TMP_Text body;
        ScrollRect textScroll;
        TextsDialog.TextInfo selected;
        bool wasOpen;
        /// <summary>
        /// Starts at -1, which matches neither fold state (0 or 1), so the first Tick while open
        /// always runs Layout.
        /// </summary>
        float foldShown = -1f;

        public override string Title => "Compendium";
        public override StripPage Kind => StripPage.Compendium;

        /// <summary>
        /// Takes effect at the next Reload, where it takes priority over the last viewed topic and
        /// is then cleared.
        /// </summary>
        public static void Select(string topic) => wantTopic = topic;

        protected override void Build()
        {
            BuildChrome();
            // The list starts 24 px in and 52 px down and keeps a 24 px bottom margin, giving a
            // height of H - 76.
            listContent = ScrollArea(24f, 52f, ListW, H - 52f - 24f, out _);
            StaggerTarget = listContent;

            // With ListW 196 and Gap 16, the text column starts at x = 236 and spans the rest of
            // the window minus a 24 px right margin.
            var textX = 24f + ListW + Gap;
            var textW = W - textX - 24f;
            // A sunken plate behind the text column, so the topic's letter has a surface.
            var host = UiUtil.NewImage("Well", Frame, Color.white);
            host.raycastTarget = false;
            host.sprite = ShapeArt.RoundRect(textW, H - 52f - 24f, 8f, new Color(0.024f, 0.024f, 0.028f, 0.35f), new Color(0.024f, 0.024f, 0.028f, 0.35f));
            CleanWindow.Place(host.rectTransform, textX, 52f, textW, H - 52f - 24f);

            // The scroll area sits 12 px inside the well on each side and 10 px from its top and
            // bottom.
            textContent = ScrollArea(textX + 12f, 52f + 10f, textW - 24f, H - 52f - 24f - 20f, out textScroll);
            textView = (RectTransform)textContent.parent;
            body = Text(textContent, "Text", 15, UiStyle.Rest, false, TextAlignmentOptions.TopLeft);
            body.textWrappingMode = TextWrappingModes.Normal;
            body.raycastTarget = true;
            body.richText = true;
            var bodyRt = body.rectTransform;
            // The body is anchored across the top and pivots at its top edge, so Pick only has to
            // set its height for the text to grow downward.
            bodyRt.anchorMin = new Vector2(0f, 1f);
            bodyRt.anchorMax = new Vector2(1f, 1f);
            bodyRt.pivot = new Vector2(0.5f, 1f);
            bodyRt.offsetMin = bodyRt.offsetMax = Vector2.zero;
            body.gameObject.AddComponent<CompendiumGuides.GuideLinks>();

            // A registered page sits where the text sits. It lives beside the scroll area rather than inside it,
            // so it never scrolls.
            pageHost = UiUtil.NewRect("PageHost", Frame);
            CleanWindow.Place(pageHost, textX + 8f, 60f, textW - Gap, H - 52f - 24f - Gap);
            pageHost.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reload runs only on the frame the page goes from closed to open, not on every frame.
        /// </summary>
        protected override void Tick()
        {
            var open = StripPages.Is(Kind);
            if (open && !wasOpen) Reload();
            wasOpen = open;
            if (open)
            {
                Header.Set("Compendium", selected != null ? CleanWindow.Strip(Localization.instance.Localize(selected.m_topic)) : "");
                // Layout runs again only when the mods fold state differs from the state last laid
                // out.
                var f = CompendiumGuides.Open ? 1f : 0f;
                if (f != foldShown) { foldShown = f; Layout(); }
            }
        }

        protected override void HideVanilla(bool on)
        {
            base.HideVanilla(on);
            // Closed: forget the shown page so it is drawn fresh the next time it opens.
            if (!on && wasOpen) { wasOpen = false; CompendiumPages.HideShown(); }
        }

        void Reload()
        {
            // If the inventory GUI is not up, the topic list stays empty and Pick(null) shows the
            // placeholder text.
            var d = InventoryGui.instance != null ? InventoryGui.instance.m_textsDialog : null;
            topics.Clear();
            if (d != null && UpdateList != null)
            {
                try
                {
                    // The list builder is invoked first so the copy taken next holds the current
                    // topics; errors thrown inside it come back wrapped, hence the InnerException
                    // message in the log.
                    UpdateList.Invoke(d, null);
                    topics.AddRange(Texts(d));
                }
                catch (Exception e) { Plugin.Log.LogWarning("Compendium: " + (e.InnerException?.Message ?? e.Message)); }
            }

            // Rows from the previous opening are destroyed before new ones are built, so rows are
            // never doubled.
            foreach (var r in rows) if (r.row != null) Destroy(r.row.gameObject);
            rows.Clear();
            foreach (var t in topics)
            {
                var row = UiUtil.NewRect("Topic", listContent);
                var back = row.gameObject.AddComponent<Image>();
                back.sprite = ShapeArt.RoundRect(ListW - 8f, RowH - 2f, 5f, Color.white, Color.white);
                back.color = Color.clear;
                back.raycastTarget = true;
                var mod = CompendiumGuides.IsMod(t); // a guide sits one step in, under its header, until that header is opened
                var label = Text(row, "Name", mod ? 13 : 14, UiStyle.Rest, !mod, TextAlignmentOptions.MidlineLeft);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.text = CleanWindow.Strip(Localization.instance.Localize(t.m_topic));
                // A mod guide's label starts 26 px in instead of 10 px and is 16 px narrower, so
                // both kinds end 18 px short of the list's right edge.
                At(label.rectTransform, mod ? 26f : 10f, 0f, ListW - (mod ? 44f : 28f), RowH - 2f);

                var click = row.gameObject.AddComponent<ClickRow>();
                click.Label = label;
                click.Back = back;
                // Each lambda holds its own topic from this pass of the loop, so clicking a row
                // selects that topic.
                click.Selected = () => ReferenceEquals(selected, t);
                click.On = () =>
                {
                    // Clicking the mods header flips the fold and also selects the header itself;
                    // Tick then notices the fold change and re-lays out the list.
                    if (ReferenceEquals(t, CompendiumGuides.ModsHeader)) CompendiumGuides.Open = !CompendiumGuides.Open;
                    Pick(t);
                };
                if (ReferenceEquals(t, CompendiumGuides.ModsHeader))
                {
                    var arrow = UiUtil.NewImage("Fold", row, UiStyle.Selected);
                    arrow.raycastTarget = false;
                    arrow.sprite = ShapeArt.Arrow(10f);
                    At(arrow.rectTransform, ListW - 26f, 9f, 10f, 10f);
                    var ar = arrow.rectTransform;
                    ar.pivot = new Vector2(0.5f, 0.5f);
                    // The pivot is moved to the center so the rotation in Layout turns the arrow
                    // in place, and the 5 px shift keeps the arrow where it sat before the pivot
                    // moved.
                    ar.anchoredPosition += new Vector2(5f, -5f);
                }
                rows.Add((row, label, t));
            }
            // Resetting the mark lets the next Tick run Layout again, which picks up the fold
            // being opened below.
            foldShown = -1f;
            Layout();

            var want = wantTopic ?? lastTopic;
            wantTopic = null;
            // Topics are matched by their stripped, localized titles. When nothing is asked for or
            // nothing matches, the first topic is used, and an empty list gives null.
            var pick = topics.FirstOrDefault(t => want != null && CleanWindow.Strip(Localization.instance.Localize(t.m_topic)) == want) ?? topics.FirstOrDefault();
            // A mod guide is hidden behind the fold, so the fold is opened to make the selected
            // row visible.
            if (pick != null && CompendiumGuides.IsMod(pick)) CompendiumGuides.Open = true;
            Pick(pick);
        }

        /// <summary>Shows the rows; the mod guides sit behind a foldable header.</summary>
        void Layout()
        {
            // Each shown row takes RowH (30 px) starting from y = 2. Hidden rows take no space, so
            // five shown rows end at y = 152 and the content height is 156.
            var y = 2f;
            foreach (var r in rows)
            {
                var show = !CompendiumGuides.IsMod(r.t) || CompendiumGuides.Open;
                if (r.row.gameObject.activeSelf != show) r.row.gameObject.SetActive(show);
                if (show)
                {
                    At(r.row, 0f, y, ListW - 8f, RowH - 2f);
                    var fold = r.row.Find("Fold");
                    // The arrow points one way when the fold is open (180°) and another when
                    // closed (-90°).
                    if (fold != null) fold.localRotation = Quaternion.Euler(0f, 0f, CompendiumGuides.Open ? 180f : -90f);
                    y += RowH;
                }
            }
            listContent.sizeDelta = new Vector2(0f, y + 4f);
        }

        void Pick(TextsDialog.TextInfo t)
        {
            selected = t;
            // A null topic hides any registered page and shows the placeholder text instead.
            if (t == null) { ShowPage(false); body.text = "Nothing here yet."; return; }
            // Remembered as the stripped title so the next Reload can find the same topic by name.
            lastTopic = CleanWindow.Strip(Localization.instance.Localize(t.m_topic));
            if (CompendiumPages.IsPage(t))
            {
                ShowPage(true);
                CompendiumPages.ShowIn(t, pageHost);
                return;
            }
            ShowPage(false);
            // Leaving a registered page also clears CompendiumPages' shown page before plain text
            // is drawn.
            CompendiumPages.HideShown();
            var text = Localization.instance.Localize(t.m_text ?? "");
            body.text = text;
            // Before the first layout pass the view can report a width near zero, so the width is
            // worked out from the window size instead: W - 236 - 48, the same as the text column
            // width less 24.
            var w = textView.rect.width > 10f ? textView.rect.width : W - (24f + ListW + Gap) - 24f - 24f;
            var h = body.GetPreferredValues(text, w, 0f).y;
            // The body gets 8 px and the content 16 px below the measured height, which gives the
            // scroll view its range.
            body.rectTransform.sizeDelta = new Vector2(0f, h + 8f);
            textContent.sizeDelta = new Vector2(0f, h + Gap);
            // 1 is the top in a ScrollRect, so each newly picked topic starts at its first line.
            textScroll.verticalNormalizedPosition = 1f;
        }

        void ShowPage(bool page)
        {
            // The page host and the text view are always set to opposite states, so only one of
            // them shows at a time.
            pageHost.gameObject.SetActive(page);
            textView.gameObject.SetActive(!page);
        }
    }
}
