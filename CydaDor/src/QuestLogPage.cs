/*
 * Builds and keeps up the quest log as a tab of the journal's compendium, showing the traders from
 * ItQuests, the chosen trader's quests and the chosen quest's steps, rewards and action buttons.
 * Register hands the compendium Build, Refresh and Hide callbacks, and EnsurePatched adds a
 * Harmony prefix so the game's own open-log call opens this tab instead. All state is static: the
 * widgets made by Build, the chosen trader and quest, and `drawn`, a fingerprint of the last drawn
 * state, so Refresh redraws only when it changes. Anything that changes the selection or a quest
 * clears `drawn` before calling Refresh. Build must run before Relayout or Refresh, which read its
 * widgets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    // Where a trader's quests live: a sheet in the journal's tab box. Traders on
    // one side, their quests on the other, the chosen quest's steps and reward
    // at the foot.
    public static class QuestLogPage
    {
        /// <summary>
        /// Used both as the registered page title and as the key passed to CompendiumPages.Open in
        /// the prefix, so the two lookups only meet while this is one string.
        /// </summary>
        private const string Title = "Quest Log";

        /// <summary>
        /// Widget references set by Build; they stay null until the page is first built, which is
        /// why Relayout and Refresh check `page` first.
        /// </summary>
        private static RectTransform page, traderList, questList;
        private static TMP_Text traderName, repLine, details, hint;
        private static Image repFill;
        /// <summary>
        /// Recreated by Relayout whenever the button width changes, so other code must not hold on
        /// to an older instance.
        /// </summary>
        private static PlateButton accept, abort, track;

        /// <summary>
        /// Id of the chosen trader; null until Build or Refresh picks one.
        /// </summary>
        private static string trader;
        /// <summary>
        /// The chosen quest object, kept only while it still appears in the chosen trader's quest
        /// list.
        /// </summary>
        private static object quest;
        /// <summary>
        /// Fingerprint of what is on screen; null means the next Refresh redraws everything.
        /// </summary>
        private static string drawn;
        /// <summary>
        /// Set on the first EnsurePatched call that finds ItQuests available, so the hook is tried
        /// at most once.
        /// </summary>
        private static bool patched;

        /// <summary>
        /// SideW is the trader column width in the wide layout, Pad an inner margin, Row a trader
        /// row height and QRow a quest row height.
        /// </summary>
        private const float SideW = 250f;
        private const float Pad = 10f;
        private const float Row = 44f;
        private const float QRow = 40f;

        // Held for the width watch - these anchor on the tab box, and the one box
        // has to be told a different story when the journal is half-width.
        private static RectTransform traderBox, rightArea, detailsBox;
        /// <summary>
        /// btnW is the width the current buttons were built at, laidW the page width last laid out.
        /// </summary>
        private static float btnW, laidW;

        /// <summary>
        /// True only when the plugin's Enabled setting is on and ItQuests reports itself available.
        /// </summary>
        public static bool On => Plugin.Enabled.Value && ItQuests.Available;

        public static void Register()
        {
            // Build also picks a starting trader, but only when none is chosen, so the choice
            // survives a rebuild. Refresh errors become one warning line instead of escaping, and
            // Hide clears the fingerprint so the next showing redraws in full.
            RhCompendium.Register(new RhCompendium.Page
            {
                Title = Title,
                Order = 10,
                Available = () => ItQuests.Available,
                Build = area => { Build(area); if (trader == null) trader = FirstTrader(); },
                Refresh = () => { try { Refresh(); } catch (System.Exception e) { Plugin.Log.LogWarning("Quest log: " + e.Message); } },
                Hide = () => drawn = null,
            });
        }

        public static void EnsurePatched()
        {
            // The flag is set before the method lookup, so a null method or a failed patch is not
            // retried on later calls.
            if (patched || !ItQuests.Available) return;
            patched = true;
            var m = ItQuests.OpenLogMethod;
            if (m == null) return;
            try
            {
                // A Harmony prefix runs before the original method; OpenLogPrefix's bool return
                // decides whether the original still runs.
                new Harmony("welnelix.cydador.questlog").Patch(m,
                    prefix: new HarmonyMethod(typeof(QuestLogPage), nameof(OpenLogPrefix)));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Quest log hook: " + e.Message); }
        }

        /// <summary>
        /// Returning false skips the game's own log. It lets the original run when the feature is
        /// off, when there is no local player or inventory screen, when CompendiumPages.Open
        /// returns false, or when opening throws.
        /// </summary>
        private static bool OpenLogPrefix()
        {
            if (!On || Player.m_localPlayer == null || InventoryGui.instance == null) return true;
            try { return !CompendiumPages.Open(Title); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Quest log open: " + e.Message); return true; }
        }

        // The first trader with an active quest, else the first of them all.
        private static string FirstTrader()
        {
            // With traders A, B and C where only B has an active quest, B is returned; with none
            // active, A; with no traders at all, null.
            var traders = ItQuests.Traders();
            return traders.FirstOrDefault(t => ItQuests.Quests(t.Id).Any(q => ItQuests.StateOf(q) == ItQuests.State.Active))?.Id
                ?? traders.FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Builds the whole widget tree inside the area the compendium gives, then lays it out once
        /// for the current width.
        /// </summary>
        private static void Build(RectTransform area)
        {
            page = area;

            // Left: the traders.
            traderList = ScrollList(page, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(SideW, 0f));
            // ScrollList returns the Content rect, whose parent is View and whose grandparent is
            // the outer List rect, so this is the box Relayout moves between the side and top
            // positions.
            traderBox = (RectTransform)traderList.parent.parent;

            // Right: the chosen trader's word on you, and their quests.
            var right = rightArea = UiUtil.NewRect("Right", page);
            right.anchorMin = Vector2.zero;
            right.anchorMax = Vector2.one;
            // 280 is SideW plus a 30 px gap, the same figure the wide branch of Relayout uses for
            // its available width.
            right.offsetMin = new Vector2(280f, 0f);
            right.offsetMax = Vector2.zero;

            traderName = UiUtil.NewText("Trader", right, 22, UiStyle.Hover, TextAnchor.UpperLeft, Vector2.zero, true);
            Top(traderName.rectTransform, 0f, 30f);
            traderName.textWrappingMode = TextWrappingModes.NoWrap;

            repLine = UiUtil.NewText("Reputation", right, 14, UiStyle.Rest, TextAnchor.UpperRight, Vector2.zero, false);
            Top(repLine.rectTransform, 6f, 22f);
            repLine.alignment = TextAlignmentOptions.Right;

            // The drawn margin rule, with reputation as its fill.
            var bar = UiUtil.NewImage("RepBar", right, new Color(1f, 1f, 1f, 0.1f));
            Top(bar.rectTransform, 36f, 2f);
            repFill = UiUtil.NewImage("Fill", bar.rectTransform, ShapeArt.GoldBottom);
            var f = repFill.rectTransform;
            // The fill is pinned to the bar's left edge with zero width; Refresh then sets
            // anchorMax.x to the reputation fraction, so its width becomes that share of the bar.
            f.anchorMin = Vector2.zero;
            f.anchorMax = new Vector2(0f, 1f);
            f.pivot = new Vector2(0f, 0.5f);
            f.sizeDelta = Vector2.zero;

            // The quest list takes the upper 48% of the right area, less 48 px at the top for the
            // name, reputation line and bar.
            questList = ScrollList(right, new Vector2(0f, 0.52f), new Vector2(1f, 1f),
                new Vector2(0f, 0f), new Vector2(0f, -48f));

            // Details at the foot, with the accept/abort/track buttons under them.
            var dbox = ScrollList(right, new Vector2(0f, 0f), new Vector2(1f, 0.52f),
                new Vector2(0f, 46f), new Vector2(0f, -8f));
            // Kept so Relayout can change its bottom offset, which leaves room for the buttons
            // and, when narrow, for the hint above them.
            detailsBox = (RectTransform)dbox.parent.parent;
            details = UiUtil.NewText("Details", dbox, 15, UiStyle.Rest, TextAnchor.UpperLeft, Vector2.zero, false);
            var dr = details.rectTransform;
            dr.anchorMin = new Vector2(0f, 1f);
            dr.anchorMax = new Vector2(1f, 1f);
            dr.pivot = new Vector2(0.5f, 1f);
            dr.offsetMin = new Vector2(Pad, 0f);
            dr.offsetMax = new Vector2(-Pad, 0f);
            details.textWrappingMode = TextWrappingModes.Normal;
            details.richText = true;
            // FitHeight sizes this label and the scroll content to the text each frame, so long
            // details scroll instead of clipping.
            details.gameObject.AddComponent<FitHeight>();

            hint = UiUtil.NewText("Hint", right, 13, UiStyle.Muted, TextAnchor.MiddleLeft, Vector2.zero, false);
            var hr = hint.rectTransform;
            hr.anchorMin = new Vector2(0f, 0f);
            hr.anchorMax = new Vector2(1f, 0f);
            hr.pivot = new Vector2(0f, 0f);
            // A starting spot only; Relayout sets the hint's real offsets right after.
            hr.offsetMin = new Vector2(394f, 6f);
            hr.offsetMax = new Vector2(0f, 36f);
            hint.alignment = TextAlignmentOptions.BottomLeft;

            // Buttons sized to the width actually there - narrower the journal,
            // narrower they go - and the hint moved above them when it would
            // crowd them.
            btnW = 0f;
            // laidW of -1 means the first Relayout never skips, and btnW of 0 differs from any
            // clamped width, so the buttons get built.
            laidW = -1f;
            // WidthWatch calls Relayout on every size change of the page.
            page.gameObject.AddComponent<WidthWatch>();
            Relayout();
        }

        // Lay the tab out for the width that's there, once per width - this runs
        // from the watch below, on every resize of the one box.
        private static void Relayout()
        {
            // Resize callbacks can arrive before Build has set these.
            if (page == null || rightArea == null) return;
            var width = page.rect.width;
            // Skips widths of 1 px or less, before the page is laid out, and changes under half a
            // pixel, so each width is laid out once.
            if (width <= 1f || Mathf.Abs(width - laidW) < 0.5f) return;
            laidW = width;

            // The one box, told its shape per width.
            bool narrow = width < 600f;
            // Below 600 px the trader list takes the top third across the full width, and the
            // right area fills the rest, 12 px below it.
            if (narrow)
            {
                traderBox.anchorMin = new Vector2(0f, 0.66f);
                traderBox.anchorMax = Vector2.one;
                traderBox.offsetMin = traderBox.offsetMax = Vector2.zero;
                rightArea.anchorMin = Vector2.zero;
                rightArea.anchorMax = new Vector2(1f, 0.66f);
                rightArea.offsetMin = Vector2.zero;
                rightArea.offsetMax = new Vector2(0f, -12f);
            }
            else
            {
                traderBox.anchorMin = Vector2.zero;
                traderBox.anchorMax = new Vector2(0f, 1f);
                traderBox.offsetMin = Vector2.zero;
                traderBox.offsetMax = new Vector2(SideW, 0f);
                rightArea.anchorMin = Vector2.zero;
                rightArea.anchorMax = Vector2.one;
                rightArea.offsetMin = new Vector2(280f, 0f);
                rightArea.offsetMax = Vector2.zero;
            }

            // Width left for the right side: all of it when narrow, else the page width less the
            // 250 px column and the 30 px gap.
            float avail = narrow ? width : width - SideW - 30f;

            // Three across, narrower as the width falls away.
            float btn = Mathf.Floor(Mathf.Clamp((avail - 16f) / 3f, 60f, 120f));
            // Rebuilds only when the width has really changed or no buttons exist yet; the new
            // buttons start disabled until DrawDetails sets them.
            if (Mathf.Abs(btn - btnW) > 0.5f || accept == null)
            {
                if (accept != null)
                {
                    Object.Destroy(accept.gameObject);
                    Object.Destroy(abort.gameObject);
                    Object.Destroy(track.gameObject);
                }

                btnW = btn;
                accept = Button(rightArea, "Accept", 0, btn);
                abort = Button(rightArea, "Abort", 1, btn);
                track = Button(rightArea, "Track", 2, btn);
                accept.Interactable = () => false;
                abort.Interactable = () => false;
                track.Interactable = () => false;
            }

            // Span taken by the buttons plus a margin: at width 120 it is 3 × 128 + 10 = 394, the
            // same as Build's starting hint offset.
            float reserved = 3f * (btn + 8f) + Pad;

            var hr = hint.rectTransform;
            // With 600 px available and 120 px buttons, 206 px remain, so the hint sits beside
            // them; with 400 available only 6 remain, so it moves up.
            if (avail - reserved >= 140f)
            {
                // Beside the buttons.
                hr.offsetMin = new Vector2(reserved, 6f);
                hr.offsetMax = new Vector2(0f, 36f);
                detailsBox.offsetMin = new Vector2(0f, 46f);
            }
            else
            {
                // No room there: the hint moves up, above the buttons, which sit
                // a fixed line at the foot.
                hr.offsetMin = new Vector2(4f, 42f);
                // The details box then rises to 66 px so the hint line above the buttons doesn't
                // cover it.
                hr.offsetMax = new Vector2(0f, 62f);
                detailsBox.offsetMin = new Vector2(0f, 66f);
            }

            // Clearing the fingerprint makes Refresh redraw, which gives freshly built buttons
            // their state and click actions.
            drawn = null;
            Refresh();
        }

        /// <summary>
        /// Stretches r across its parent's width, h tall, with its top y pixels down from the
        /// parent's top. For y 6 and h 22 the offsets are -28 and -6.
        /// </summary>
        private static void Top(RectTransform r, float y, float h)
        {
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            r.offsetMin = new Vector2(0f, -y - h);
            r.offsetMax = new Vector2(0f, -y);
        }

        // A scrolling column; returns its content.
        private static RectTransform ScrollList(RectTransform parent, Vector2 aMin, Vector2 aMax,
            Vector2 oMin, Vector2 oMax)
        {
            // Builds List (background image, rounded backing, ScrollRect) over View (masked, 4 px
            // inset) over Content. Content starts at zero height, so callers must set its height
            // for scrolling to work.
            var scroll = UiUtil.NewRect("List", parent);
            scroll.anchorMin = aMin;
            scroll.anchorMax = aMax;
            scroll.offsetMin = oMin;
            scroll.offsetMax = oMax;
            var h = scroll.gameObject.AddComponent<Image>();
            h.color = new Color(0.024f, 0.024f, 0.028f, 0.45f);
            // The background catches pointer events, so wheel and drag scroll the list even over
            // empty space between rows.
            h.raycastTarget = true;
            scroll.gameObject.AddComponent<RoundBack>();

            var viewport = UiUtil.NewRect("View", scroll);
            UiUtil.Stretch(viewport, 4f);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = UiUtil.NewRect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;

            // Vertical-only, clamped so content can't be dragged past its ends.
            var sr = scroll.gameObject.AddComponent<ScrollRect>();
            sr.content = content;
            sr.viewport = viewport;
            sr.horizontal = false;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 30f;
            return content;
        }

        /// <summary>
        /// Pins a 32 px tall button to the bottom-left, 6 px up, at x = i × (width + 8); for width
        /// 120 the three sit at 0, 128 and 256.
        /// </summary>
        private static PlateButton Button(RectTransform parent, string text, int i, float width)
        {
            var b = PlateButton.Create(parent, text, new Vector2(width, 32f), null, 13f);
            var p = (RectTransform)b.transform;
            p.pivot = new Vector2(0f, 0f);
            p.anchorMax = p.anchorMin = new Vector2(0f, 0f);
            p.anchoredPosition = new Vector2(i * (width + 8f), 6f);
            return b;
        }

        // ------------------------------------------------------------------
        // Refresh
        // ------------------------------------------------------------------

        private static void Refresh()
        {
            // Does nothing while the tab is hidden or there is no local player.
            if (page == null || !page.gameObject.activeInHierarchy || Player.m_localPlayer == null) return;

            var traders = ItQuests.Traders();

            // Falls back to the first trader when the chosen one is no longer listed; with no
            // traders at all nothing is drawn.
            if (trader == null || traders.All(t => t.Id != trader)) trader = traders.FirstOrDefault()?.Id;
            if (trader == null) return;

            var quests = ItQuests.Quests(trader);
            // A quest gone from the trader's list is dropped, so the default pick below runs.
            if (quest != null && !quests.Contains(quest)) quest = null;

            // The quest to detail: the one in progress, else the first offer.
            if (quest == null)
                quest = quests.FirstOrDefault(q => ItQuests.StateOf(q) == ItQuests.State.Active)
                    ?? quests.FirstOrDefault(q => ItQuests.StateOf(q) == ItQuests.State.Available && !ItQuests.RepLocked(q));

            // Gathers everything the screen shows that can change: trader, chosen quest's title,
            // each trader's standing and done count, each quest's state, step and tracking, the
            // active step's text, and current reputation. When it matches the last draw nothing is
            // rebuilt.
            var sig = new StringBuilder(trader).Append('|').Append(quest != null ? ItQuests.Title(quest) : "");
            foreach (var t in traders)
                sig.Append(ItQuests.StandingOf(t.Id).ToString())
                    .Append(ItQuests.Quests(t.Id).Count(q => ItQuests.StateOf(q) == ItQuests.State.Done));
            foreach (var q in quests)
                sig.Append((int)ItQuests.StateOf(q)).Append(ItQuests.Step(q)).Append(ItQuests.Tracked(q) ? 't' : 'f');
            if (quest != null && ItQuests.StateOf(quest) == ItQuests.State.Active)
                sig.Append(ItQuests.StepLine(quest, ItQuests.Step(quest)));
            var rep = ItQuests.Reputation(trader);
            sig.Append(rep.current);
            var fingerprint = sig.ToString();
            if (fingerprint == drawn) return;
            drawn = fingerprint;

            DrawTraders(traders);
            DrawQuests(quests);

            var standing = ItQuests.StandingOf(trader);
            // Safe to use First here because the check above ensures `trader` is in the list.
            traderName.text = traders.First(t => t.Id == trader).Name.ToUpperInvariant();
            repLine.text = standing == ItQuests.Standing.NotFound
                ? "Not found yet"
                : $"Reputation {rep.rank}  <color=#c9a96e>◆</color>  {rep.name}   <color=#8a8478>{rep.current} / {rep.need}</color>";
            // Fraction of the next rank reached, clamped to 0..1; a need of 0 or less gives an
            // empty fill.
            repFill.rectTransform.anchorMax = new Vector2(
                Mathf.Clamp01(rep.need > 0 ? (float)rep.current / rep.need : 0f), 1f);

            DrawDetails(standing);
        }

        /// <summary>
        /// Recreates one row per trader; clicking a row picks that trader and clears the quest so
        /// Refresh chooses its default.
        /// </summary>
        private static void DrawTraders(List<ItQuests.Trader> traders)
        {
            Clear(traderList);
            float y = 0f;
            foreach (var t in traders)
            {
                var standing = ItQuests.StandingOf(t.Id);
                var qs = ItQuests.Quests(t.Id);
                var done = qs.Count(q => ItQuests.StateOf(q) == ItQuests.State.Done);
                var active = qs.Count(q => ItQuests.StateOf(q) == ItQuests.State.Active);
                var sub = standing == ItQuests.Standing.NotFound ? "Not found"
                    : standing == ItQuests.Standing.Locked ? "Locked"
                    : qs.Count == 0 ? "No quests"
                    : $"{done} / {qs.Count} done" + (active > 0 ? $"  <color=#c9a96e>◆ {active} active</color>" : "");
                // Copied to a local so each row's closure keeps its own trader id.
                var id = t.Id;
                RowButton(traderList, y, Row, t.Name, sub, id == trader, standing == ItQuests.Standing.NotFound, () =>
                {
                    trader = id;
                    quest = null;
                    drawn = null;
                    Refresh();
                });
                y += Row;
            }

            // Content height is rows × Row; five traders make it 220 px.
            traderList.sizeDelta = new Vector2(0f, y);
        }

        private static void DrawQuests(List<object> quests)
        {
            Clear(questList);
            float y = 0f;
            // Quests stay hidden until the trader has been found.
            if (ItQuests.StandingOf(trader) == ItQuests.Standing.NotFound)
            {
                Note(questList, "Find this trader to see their quests.");
                questList.sizeDelta = new Vector2(0f, QRow);
                return;
            }
            if (quests.Count == 0)
            {
                Note(questList, "This trader has no quests to give.");
                questList.sizeDelta = new Vector2(0f, QRow);
                return;
            }

            foreach (var q in quests)
            {
                var state = ItQuests.StateOf(q);
                // Locked quests show as a dim, unclickable placeholder row with no title.
                if (state == ItQuests.State.Locked)
                {
                    RowButton(questList, y, QRow, "? ? ?", "Not yet revealed", false, true, null);
                    y += QRow;
                    continue;
                }

                // Available but short on reputation: drawn dim, yet still clickable so its details
                // can be read.
                bool locked = state == ItQuests.State.Available && ItQuests.RepLocked(q);
                var steps = ItQuests.Steps(q).Count;
                var mark = state == ItQuests.State.Done ? "<color=#82ad63>✓</color> "
                    : state == ItQuests.State.Active ? "<color=#f0c46a>◆</color> "
                    : "<color=#8a8478>◇</color> ";
                var sub = locked ? $"Needs reputation {ItQuests.NeededRep(q)}"
                    : state == ItQuests.State.Done ? "Completed"
                    : state == ItQuests.State.Active ? $"In progress  ·  step {Mathf.Min(ItQuests.Step(q) + 1, steps)} of {steps}"
                        + (ItQuests.Tracked(q) ? "  ·  tracked" : "")
                    : "Available";
                var captured = q;
                // Quest rows match the chosen quest by reference.
                RowButton(questList, y, QRow, mark + ItQuests.Title(q), sub, q == quest, locked, () =>
                {
                    quest = captured;
                    drawn = null;
                    Refresh();
                });
                y += QRow;
            }

            questList.sizeDelta = new Vector2(0f, y);
        }

        // The chosen quest, in full: what it asks at each step, and what it pays.
        private static void DrawDetails(ItQuests.Standing standing)
        {
            // Resets all three buttons to disabled and clears the hint on every call, then enables
            // only what the quest's state allows.
            var sb = new StringBuilder();

            accept.Interactable = () => false;
            abort.Interactable = () => false;
            track.Interactable = () => false;
            hint.text = "";

            if (quest == null || standing == ItQuests.Standing.NotFound)
            {
                details.text = standing == ItQuests.Standing.NotFound
                    ? "<color=#8a8478>You haven't found this trader yet. Explore, and their camp shows on the map once you've been near it.</color>"
                    : "<color=#8a8478>No quest to show. Finish what this trader asked of you, or earn more reputation with contracts and cargo.</color>";
                return;
            }

            var state = ItQuests.StateOf(quest);
            var steps = ItQuests.Steps(quest);
            // Clamped to the last step index, and to 0 when there are no steps; step 5 of a
            // three-step quest reads as index 2.
            var step = Mathf.Min(ItQuests.Step(quest), Mathf.Max(0, steps.Count - 1));

            sb.Append("<size=19><color=#f0c46a>").Append(ItQuests.Title(quest)).Append("</color></size>\n");
            var desc = ItQuests.Description(quest);
            if (!string.IsNullOrEmpty(desc)) sb.Append('\n').Append(desc).Append('\n');

            // The steps, showing where you stand — and only the next step of an
            // untaken quest; the rest are your business once you've accepted.
            if (steps.Count > 0)
            {
                sb.Append("\n<color=#c9a96e>STEPS</color>\n");
                for (int i = 0; i < steps.Count; i++)
                {
                    bool done = state == ItQuests.State.Done || (state == ItQuests.State.Active && i < step);
                    bool current = state == ItQuests.State.Active && i == step;
                    // An untaken quest shows only its first step and then a count: four steps give
                    // "3 more steps", two give "1 more step".
                    if (state == ItQuests.State.Available && i > 0)
                    {
                        sb.Append("<color=#8a8478>  ◇  ").Append(steps.Count - 1).Append(" more step")
                            .Append(steps.Count > 2 ? "s" : "").Append(" once you accept</color>\n");
                        break;
                    }

                    // The current step uses StepLine, which may carry live progress, and falls
                    // back to the plain step text when it returns null.
                    var line = current ? ItQuests.StepLine(quest, i) ?? steps[i] : steps[i];
                    sb.Append(done ? "<color=#82ad63>  ✓  " : current ? "<color=#f0c46a>  ◆  " : "<color=#8a8478>  ◇  ")
                        .Append(line).Append("</color>\n");
                }
            }

            var rewards = ItQuests.Rewards(quest);
            if (rewards.Count > 0)
            {
                sb.Append("\n<color=#c9a96e>REWARDS</color>\n  ");
                // Rewards are joined by three spaces, with a quantity shown only when it is above
                // 1.
                sb.Append(string.Join("   ", rewards.Select(r => ItemName(r.prefab) + (r.qty > 1 ? " x" + r.qty : ""))));
            }

            details.text = sb.ToString();

            // What you can do with it.
            var q = quest;
            if (state == ItQuests.State.Available && !ItQuests.RepLocked(q))
            {
                // Accepting is allowed only when TraderPosition returns true; otherwise the hint
                // says why. The view redraws only when Accept reports success.
                bool here = ItQuests.TraderPosition(trader, out _);
                accept.SetText("Accept");
                accept.Interactable = () => here;
                accept.OnClick = () => { if (ItQuests.Accept(q, trader)) { drawn = null; Refresh(); } };
                if (!here) hint.text = "Visit the trader's camp once to accept from here.";
            }
            else if (state == ItQuests.State.Active)
            {
                abort.Interactable = () => true;
                abort.OnClick = () => { ItQuests.Abort(q); drawn = null; Refresh(); };
                bool tracked = ItQuests.Tracked(q);
                // The label and the toggle both use the tracked state read now; the redraw after
                // the click reads it again.
                track.SetText(tracked ? "Untrack" : "Track");
                track.Interactable = () => true;
                track.OnClick = () => { ItQuests.Track(q, !tracked); drawn = null; Refresh(); };
            }
            else if (state == ItQuests.State.Done)
            {
                hint.text = "Completed.";
            }
        }

        // A prefab's name, for the rewards line.
        private static string ItemName(string prefab)
        {
            // Falls back to the raw prefab name when there is no ObjectDB, no such prefab or no
            // ItemDrop on it.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
        }

        // ------------------------------------------------------------------
        // Shared rows
        // ------------------------------------------------------------------

        private class WidthWatch : UIBehaviour
        {
            /// <summary>
            /// Unity calls this when the page's rect changes size; errors go to RhSafe.Swallowed so
            /// a layout fault doesn't break the UI event.
            /// </summary>
            protected override void OnRectTransformDimensionsChange()
            {
                try { Relayout(); } catch (System.Exception e) { RhSafe.Swallowed(e); }
            }
        }

        private static void Clear(RectTransform content)
        {
            // Object.Destroy takes effect at the end of the frame, so new rows built right after
            // sit beside the old ones until then.
            foreach (Transform child in content) Object.Destroy(child.gameObject);
        }

        private static void Note(RectTransform content, string text)
        {
            var t = UiUtil.NewText("Note", content, 14, UiStyle.Muted, TextAnchor.UpperLeft, Vector2.zero, false);
            Top(t.rectTransform, 8f, 30f);
            t.rectTransform.offsetMin += new Vector2(Pad, 0f);
            t.textWrappingMode = TextWrappingModes.Normal;
            t.text = text;
        }

        // A whole-row button: name and a line beneath, dim when grey, the gold
        // diamond on the chosen one. `click` may be null for a row that can't be
        // chosen.
        private static void RowButton(RectTransform content, float y, float h,
            string title, string sub, bool chosen, bool dim, System.Action click)
        {
            // The row background is faintly lit when chosen and takes pointer events only when
            // there is a click action.
            var row = UiUtil.NewRect("Row", content);
            Top(row, y, h);
            var bg = row.gameObject.AddComponent<Image>();
            bg.color = new Color(1f, 1f, 1f, chosen ? 0.06f : 0f);
            bg.raycastTarget = click != null;

            var name = UiUtil.NewText("Name", row, 15, chosen ? UiStyle.Hover : dim ? UiStyle.Muted : UiStyle.Rest,
                TextAnchor.UpperLeft, Vector2.zero, false);
            var np = name.rectTransform;
            np.anchorMin = new Vector2(0f, 1f);
            np.anchorMax = new Vector2(1f, 1f);
            np.pivot = new Vector2(0f, 1f);
            // The name fills the band 4 to 24 px down; the 22 px indent leaves room for the
            // diamond at x 11.
            np.offsetMin = new Vector2(22f, -24f);
            np.offsetMax = new Vector2(-6f, -4f);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.overflowMode = TextOverflowModes.Ellipsis;
            name.richText = true;
            name.text = title;

            var subText = UiUtil.NewText("Sub", row, 12, UiStyle.Muted, TextAnchor.UpperLeft, Vector2.zero, false);
            var sp = subText.rectTransform;
            sp.anchorMin = new Vector2(0f, 1f);
            sp.anchorMax = new Vector2(1f, 1f);
            sp.pivot = new Vector2(0f, 1f);
            // The sub line runs from 24 px down to 2 px above the row's bottom.
            sp.offsetMin = new Vector2(22f, -h + 2f);
            sp.offsetMax = new Vector2(-6f, -24f);
            subText.textWrappingMode = TextWrappingModes.NoWrap;
            subText.richText = true;
            subText.text = sub;

            if (chosen)
            {
                var d = UiUtil.NewImage("Diamond", row, UiStyle.Hover);
                d.raycastTarget = false;
                var dr = d.rectTransform;
                dr.anchorMin = dr.anchorMax = new Vector2(0f, 1f);
                dr.sizeDelta = new Vector2(6f, 6f);
                dr.anchoredPosition = new Vector2(11f, -14f);
                // A 6 px square turned 45 degrees makes the diamond.
                dr.localRotation = Quaternion.Euler(0f, 0f, 45f);
            }

            // RowClick reads the Image in its Awake, which runs on AddComponent, so the background
            // must already be added and coloured here.
            if (click != null) row.gameObject.AddComponent<RowClick>().Click = click;
        }

        // ------------------------------------------------------------------
        // The journal button
        // ------------------------------------------------------------------

        public static void HideButton()
        {
            // Hides the game's own quest-log button on the info panel by making it invisible and
            // ignoring input rather than removing it.
            if (!On) return;
            var panel = InventoryGui.instance != null ? InventoryGui.instance.m_infoPanel : null;
            var btn = panel != null ? panel.Find("IT_QuestLog") : null;
            if (btn == null) return;
            var cg = btn.GetComponent<CanvasGroup>() ?? btn.gameObject.AddComponent<CanvasGroup>();
            // Writes only when the button isn't already hidden.
            if (cg.alpha != 0f) { cg.alpha = 0f; cg.blocksRaycasts = false; cg.interactable = false; }
        }

        // A label's height fitted to its text with a little padding, and its
        // parent sized to hold it.
        private class FitHeight : MonoBehaviour
        {
            private TMP_Text t;
            private void Awake() { t = GetComponent<TMP_Text>(); }
            /// <summary>
            /// Each frame sets the label to its preferred height plus 12 and its parent to that
            /// plus 8; preferred 300 gives a 312 px label and 320 px content.
            /// </summary>
            private void LateUpdate()
            {
                var r = (RectTransform)transform;
                float h = t.preferredHeight + 12f;
                if (Mathf.Abs(r.sizeDelta.y - h) > 0.5f)
                {
                    r.sizeDelta = new Vector2(r.sizeDelta.x, h);
                    if (r.parent is RectTransform p) p.sizeDelta = new Vector2(0f, h + 8f);
                    // Keeps the label 6 px below the content's top after each resize.
                    r.anchoredPosition = new Vector2(r.anchoredPosition.x, -6f);
                }
            }
        }

        /// <summary>
        /// Invokes Click on left clicks only; hover raises the background alpha to at least 0.04,
        /// and leaving restores the alpha read at Awake, so chosen rows at 0.06 don't change.
        /// </summary>
        private class RowClick : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            public System.Action Click;
            private Image bg;
            private float rest;
            private void Awake() { bg = GetComponent<Image>(); rest = bg.color.a; }
            public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Click?.Invoke(); }
            public void OnPointerEnter(PointerEventData e) { bg.color = new Color(1f, 1f, 1f, Mathf.Max(rest, 0.04f)); }
            public void OnPointerExit(PointerEventData e) { bg.color = new Color(1f, 1f, 1f, rest); }
        }

        // The list's backing drawn as a rounded rectangle of whatever size it
        // shows, redrawn whenever that size changes.
        private class RoundBack : MonoBehaviour
        {
            private Vector2 size;
            /// <summary>
            /// Skips widths under 4 px and size changes under 1 px (squared distance below 1), then
            /// makes a new rounded sprite with an 8 px radius at the new size; the Image colour
            /// tints the white sprite.
            /// </summary>
            private void LateUpdate()
            {
                var s = ((RectTransform)transform).rect.size;
                if (s.x < 4f || (s - size).sqrMagnitude < 1f) return;
                size = s;
                GetComponent<Image>().sprite = ShapeArt.RoundRect(s.x, s.y, 8f, Color.white, Color.white);
            }
        }
    }
}
