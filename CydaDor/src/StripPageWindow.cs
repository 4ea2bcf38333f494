/*
 * Strip-page windows that share one chrome, with two concrete pages: a trophy grid and an
 * achievement list. StripPageWindow builds the frame, a header line and a close word. It also
 * supplies scroll-area, text and placement helpers. The window takes its size and screen spot from
 * the stock crafting panel in pov look; otherwise it follows the mod's own CraftPanel. Each page
 * builds its widgets once in Build and refreshes them in Tick, reusing rows or cells from a pool
 * that grows on demand, with extras hidden. ClickRow recolours a label and backing every frame
 * from hover and selection state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Jotunn.Managers;
using Jotunn.Utils;

namespace CydaDor
{
    /// Shared chrome for the new windows: frame, header line with a close
    /// word, content column.
    public abstract class StripPageWindow : CleanWindow
    {
        /// <summary>Target the stagger animation plays on when the window is shown.</summary>
        protected RectTransform StaggerTarget;

        /// <summary>
        /// Ties the window to StripPages: Extra and HideVanilla both ask StripPages.Is(Kind)
        /// whether this page is the one open.
        /// </summary>
        public abstract StripPage Kind { get; }

        protected override void OnShown()
        {
            // Subclasses set StaggerTarget in Build; if it is left null the window shows without
            // the stagger.
            if (StaggerTarget != null) StaggerIn.On(StaggerTarget).PlaySoon(false);
        }
        /// <summary>
        /// P is the inner padding and Top the band reserved for the header and close word; the
        /// pages start their scroll areas at Top.
        /// </summary>
        protected const float P = 24f;
        protected const float Top = 52f;

        /// <summary>
        /// Filled the first time a plate with both sides over 200 is measured; nothing here resets
        /// it, so later windows reuse that size.
        /// </summary>
        static Vector2? povSize;
        protected static float W => Size.x;
        protected static float H => Size.y;

        // The plate the page replaces keeps its footprint in pov look; each
        // page reads that size when the window opens.
        static Vector2 Size
        {
            get
            {
                // Outside pov look the size is fixed; in it, a plate rect of 612.4 by 700.6 is
                // cached as 612 by 701.
                if (!PovLook.On) return new Vector2(660f, 556f);
                if (povSize != null) return povSize.Value;
                var plate = PovPanel;
                if (plate != null && plate.rect.width > 200f && plate.rect.height > 200f)
                    povSize = new Vector2(Mathf.Round(plate.rect.width), Mathf.Round(plate.rect.height));
                // A missing or too-small plate gives the fallback without caching it, so the next
                // read measures again.
                return povSize ?? new Vector2(590f, 660f);
            }
        }

        /// <summary>
        /// Null whenever no InventoryGui instance exists, which makes Size and OverPovPanel fall
        /// back.
        /// </summary>
        static RectTransform PovPanel => InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null;

        protected HeaderLine Header;

        protected override bool Extra => StripPages.Is(Kind);
        protected override bool InventoryOurs => Plugin.OwnInventory || PovLook.On;
        internal bool Usable => Plugin.Enabled.Value && Enabled != null && Enabled.Value && (Plugin.OwnInventory || PovLook.On) && UiStyle.CleanHud;
        /// <summary>
        /// In pov look the scale comes from povScale, set by OverPovPanel, and slide and animation
        /// are turned off so the window lands exactly on the plate.
        /// </summary>
        protected override float CurrentScale => PovLook.On ? povScale : base.CurrentScale;
        protected override Vector2 SlideOffset => PovLook.On ? Vector2.zero : base.SlideOffset;
        protected override bool Animated => !PovLook.On && base.Animated;
        /// <summary>
        /// Starts at 1 and changes only when OverPovPanel measures a plate at least 10 units wide.
        /// </summary>
        float povScale = 1f;

        /// <summary>
        /// Must run before Tick, which calls Header.Set. With W at 660 the close word sits at x 556
        /// and is 80 wide, so its right edge meets the right padding at 636.
        /// </summary>
        protected void BuildChrome()
        {
            MakeFrame(new Vector2(W, H));
            Header = HeaderLine.Create(Frame, W - P * 2f, 12f, W - P * 2f - 180f, 30f);
            var headerRect = (RectTransform)Header.transform;
            headerRect.pivot = headerRect.anchorMin = headerRect.anchorMax = new Vector2(0.5f, 1f);
            headerRect.anchoredPosition = new Vector2(0f, -16f);
            var close = Word(Frame, "Close", StripPages.Close, 80f);
            Place((RectTransform)close.transform, W - P - 80f, 12f, 80f, 26f);
        }

        /// Scissor viewport with a slim scroll column.
        protected RectTransform ScrollArea(float x, float y, float w, float h, out ScrollRect scroll)
        {
            var view = UiUtil.NewRect("View", Frame);
            Place(view, x, y, w, h);
            var img = view.gameObject.AddComponent<Image>();
            img.color = Color.clear;
            img.raycastTarget = true;
            view.gameObject.AddComponent<RectMask2D>();
            scroll = view.gameObject.AddComponent<ScrollRect>();

            var content = UiUtil.NewRect("Content", view);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            // Content spans the view's width and starts with zero height; callers set sizeDelta.y
            // after filling it, and the scroll range follows that height.
            content.offsetMin = content.offsetMax = Vector2.zero;
            scroll.content = content;
            scroll.horizontal = false;
            // Clamped stops the list from being dragged past either end.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            SmoothScroll.On(scroll);
            return content;
        }

        // In pov look it opens on the stock crafting panel's footprint; else
        // it takes the crafting panel's place and scale.
        protected override Vector2 CurrentPosition
        {
            get
            {
                // Pov look places the window over the stock plate. Otherwise the first CraftPanel
                // with a Rect lends its position, and this getter also copies that panel's scale
                // onto the window. If neither applies, the saved Position is used.
                if (PovLook.On && OverPovPanel(out var at)) return at;
                foreach (var e in UiRoot.Elements)
                {
                    if (e is CraftPanel cp && cp.Rect != null)
                    {
                        Rect.localScale = cp.Rect.localScale;
                        return cp.Rect.anchoredPosition;
                    }
                }
                return Position.Value;
            }
        }

        /// <summary>
        /// Maps the plate's screen corners into the parent's local space and sets povScale from the
        /// width ratio. For example, a plate spanning x -300 to 300 with W 660 gives a scale of
        /// about 0.909. It then picks the point of that rectangle at the window's pivot fraction.
        /// Finally it subtracts the parent point the anchors refer to, because anchoredPosition is
        /// measured from there.
        /// </summary>
        bool OverPovPanel(out Vector2 at)
        {
            at = Position.Value;
            var plate = PovPanel;
            var parent = Rect != null ? Rect.parent as RectTransform : null;
            if (plate == null || parent == null || !UiUtil.ScreenCorners(plate, out var lo, out var hi)) return false;
            var a = UiUtil.ScreenToLocal(parent, lo);
            var c = UiUtil.ScreenToLocal(parent, hi);
            float width = c.x - a.x;
            // A degenerate plate returns false, leaving povScale untouched and `at` at the saved
            // Position.
            if (width < 10f) return false;
            povScale = width / W;
            var center = new Vector2(Mathf.Lerp(a.x, c.x, Rect.pivot.x), Mathf.Lerp(a.y, c.y, Rect.pivot.y));
            var ps = parent.rect;
            // With a parent rect from -960 to 960 and anchorMin.x 0.5, the origin x is 0, so `at`
            // equals the plate point.
            var parentOrigin = new Vector2(ps.xMin + ps.width * Rect.anchorMin.x, ps.yMin + ps.height * Rect.anchorMin.y);
            at = center - parentOrigin;
            return true;
        }

        protected override void HideVanilla(bool on)
        {
            // The panel went away underneath us as well, close beside it.
            if (!InventoryGui.IsVisible() && StripPages.Is(Kind)) StripPages.Close();
            var gui = InventoryGui.instance;
            // Restoring only when no strip page stays open keeps the vanilla panel from flashing
            // while switching pages. Hide and Restore must use the same label string.
            if (on && gui != null) VanillaHider.Hide("Vanilla crafting panel (strip page)", () => gui.m_crafting);
            else if (!StripPages.AnyOpen) VanillaHider.Restore("Vanilla crafting panel (strip page)");
        }

        /// <summary>
        /// Text never takes raycasts, so clicks fall through to the rows beneath. The heading or
        /// body font replaces the default only once Fonts reports ready.
        /// </summary>
        protected static TMP_Text Text(Transform parent, string name, int size, Color c, bool heading, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            var t = UiUtil.NewText(name, parent, size, c, TextAnchor.MiddleLeft, Vector2.zero, heading);
            t.alignment = align;
            t.raycastTarget = false;
            var f = heading ? Fonts.Heading : Fonts.Body;
            if (Fonts.Ready && f != null) t.font = f;
            return t;
        }

        /// <summary>
        /// Anchors and pivot sit at the parent's top-left, and y counts downward, so At(r, 24, 52,
        /// w, h) puts the top-left corner 24 right of and 52 below the parent's corner.
        /// </summary>
        protected static void At(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x, -y);
        }
    }

    /// Whole-row click with a hover tell.
    public class ClickRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// On fires for left clicks only; Selected is polled every frame rather than pushed.
        /// </summary>
        public System.Action On;
        public System.Func<bool> Selected;
        public TMP_Text Label;
        public Image Back;
        bool hover;

        void LateUpdate()
        {
            bool sel = Selected != null && Selected();
            if (Label != null)
            {
                // Colours are recomputed each frame but assigned only when they differ, avoiding
                // needless graphic rebuilds.
                var c = sel || hover ? UiStyle.Hover : UiStyle.Rest;
                if (Label.color != c) Label.color = c;
            }
            if (Back != null)
            {
                // The backing's alpha is 0.55 when selected, 0.30 when hovered and 0 otherwise, so
                // an idle row is invisible.
                var c = new Color(0.024f, 0.024f, 0.028f, sel ? 0.55f : hover ? 0.30f : 0f);
                if (Back.color != c) Back.color = c;
            }
        }
        public void OnPointerEnter(PointerEventData e) => hover = true;
        public void OnPointerExit(PointerEventData e) => hover = false;
        /// <summary>
        /// Clears hover on disable, since a hidden row gets no exit event and would come back lit.
        /// </summary>
        void OnDisable() => hover = false;
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) On?.Invoke(); }
    }

    /// Valheim's trophies as a collection: each item's own trophy icon in a
    /// well, its name and lore in a tooltip.
    public class TrophiesWindow : StripPageWindow
    {
        /// <summary>
        /// -1 means not yet counted; once a count is stored it is reused for every trophy window.
        /// </summary>
        static int totalCache = -1;
        const int Cols = 6;
        const float CellH = 112f;
        RectTransform content;
        TMP_Text empty;
        readonly List<(RectTransform r, Image icon, TMP_Text label)> cells = new List<(RectTransform, Image, TMP_Text)>();
        /// <summary>
        /// The joined trophy keys last rendered; the grid is rebuilt only when they change, while
        /// the header updates every tick.
        /// </summary>
        string shownSig;

        public override string Title => "Trophies";
        public override StripPage Kind => StripPage.Trophies;

        protected override void Build()
        {
            BuildChrome();
            // With W 660 and H 556 the grid area is 612 wide and 480 tall.
            content = ScrollArea(P, Top, W - P * 2f, H - Top - P, out _);
            StaggerTarget = content;
            empty = Text(Frame, "Empty", 15, UiStyle.Muted, false, TextAlignmentOptions.Center);
            At(empty.rectTransform, P, 172f, W - P * 2f, 60f);
            empty.text = "No trophies yet.\nDefeat creatures and pick up what they drop.";
        }

        protected override void Tick()
        {
            var have = Player.m_localPlayer.GetTrophies();
            string sig = string.Join("|", have);
            int total = TotalTrophies();
            // Max keeps the shown total from falling below the owned count, e.g. 3 / 3 while
            // TotalTrophies returns 0 before ObjectDB exists.
            Header.Set("Trophies", have.Count + " / " + Mathf.Max(total, have.Count) + " collected");
            if (sig == shownSig) return;
            shownSig = sig;

            var drops = new List<ItemDrop>();
            foreach (var key in have)
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Keys without a prefab or ItemDrop are skipped, so the grid and the empty message
                // follow drops, not have.
                if (drop != null) drops.Add(drop);
            }
            // Sorted by each item's trophyPos, y first and then x, so rows read in that layout
            // order.
            drops = drops.OrderBy(d => d.m_itemData.m_shared.m_trophyPos.y).ThenBy(d => d.m_itemData.m_shared.m_trophyPos.x).ToList();
            empty.gameObject.SetActive(drops.Count == 0);

            // With W 660 each of the six columns is (660 - 48 - 12) / 6 = 100 wide.
            float cellW = (W - P * 2f - 12f) / Cols;
            for (int i = 0; i < drops.Count; i++)
            {
                var cell = Cell(i, cellW);
                var data = drops[i].m_itemData;
                cell.icon.sprite = data.GetIcon();
                string name = Localization.instance.Localize(data.m_shared.m_name);
                // Only a localized name ending in exactly " trophy" is trimmed; other names show
                // whole.
                if (name.EndsWith(" trophy")) name = name.Substring(0, name.Length - " trophy".Length);
                cell.label.text = name;
                string lore = Localization.instance.Localize(data.m_shared.m_name + "_lore");
                string heading = name;
                HoverTip.On(cell.r.gameObject, () => heading, () => lore);
                // Index 7 lands in column 1, row 1: x = 6 + 100 = 106, y = -(4 + 112) = -116.
                cell.r.anchoredPosition = new Vector2(6f + (i % Cols) * cellW, -(4f + (i / Cols) * CellH));
                cell.r.gameObject.SetActive(true);
            }
            // Surplus cells are hidden rather than destroyed so a later rebuild can reuse them.
            for (int i = drops.Count; i < cells.Count; i++) cells[i].r.gameObject.SetActive(false);
            // Seven trophies need ceil(7 / 6) = 2 rows, giving a height of 8 + 224 = 232.
            content.sizeDelta = new Vector2(0f, 8f + Mathf.CeilToInt(drops.Count / (float)Cols) * CellH);
        }

        (RectTransform r, Image icon, TMP_Text label) Cell(int i, float cellW)
        {
            // Creates cells until index i exists; the width passed in is applied only when a cell
            // is created.
            while (cells.Count <= i)
            {
                var r = UiUtil.NewRect("Trophy", content);
                At(r, 0f, 0f, cellW, CellH - 6f);
                var hit = r.gameObject.AddComponent<Image>();
                hit.color = Color.clear;
                hit.raycastTarget = true;
                var well = UiUtil.NewImage("Well", r, Color.white);
                well.raycastTarget = false;
                var wellColor = new Color(0.024f, 0.024f, 0.028f, 0.45f);
                well.sprite = ShapeArt.RoundRect(64f, 64f, 8f, wellColor, wellColor);
                // With a 100-wide cell the 64 well sits 18 from the left, and the 52 icon sits 24
                // in and 10 down, inside the well with 6 to spare on each side.
                At(well.rectTransform, (cellW - 64f) * 0.5f, 4f, 64f, 64f);
                var icon = UiUtil.NewImage("Icon", r, Color.white);
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                At(icon.rectTransform, (cellW - 52f) * 0.5f, 10f, 52f, 52f);
                var label = Text(r, "Name", 13, UiStyle.Rest, false, TextAlignmentOptions.Top);
                label.textWrappingMode = TextWrappingModes.Normal;
                label.overflowMode = TextOverflowModes.Ellipsis;
                At(label.rectTransform, 2f, 72f, cellW - 4f, 34f);
                cells.Add((r, icon, label));
            }
            return cells[i];
        }

        /// <summary>
        /// Counts every ObjectDB item whose type is Trophy. With no ObjectDB it returns 0 without
        /// caching, so a later call counts again.
        /// </summary>
        static int TotalTrophies()
        {
            if (totalCache >= 0) return totalCache;
            if (ObjectDB.instance == null) return 0;
            int n = 0;
            foreach (var go in ObjectDB.instance.m_items)
            {
                var d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) n++;
            }
            return totalCache = n;
        }
    }

    /// The achievement list regrouped into Valheim's sequences. Secrets stay
    /// hidden until earned.
    public class AchievementsWindow : StripPageWindow
    {
        const float RowH = 60f;
        RectTransform content;
        TMP_Text cheat;
        ScrollRect scroll;
        readonly List<(RectTransform r, Image icon, TMP_Text name, TMP_Text desc)> rows = new List<(RectTransform, Image, TMP_Text, TMP_Text)>();
        /// <summary>
        /// Refresh runs at most once a second on unscaled time, so it keeps going while game time
        /// is paused.
        /// </summary>
        float nextRefresh;

        public override string Title => "Achievements";
        public override StripPage Kind => StripPage.Achievements;

        protected override void Build()
        {
            BuildChrome();
            cheat = Text(Frame, "Cheated", 13, new Color(0.85f, 0.45f, 0.35f, 1f), false);
            At(cheat.rectTransform, P, 48f, W - P * 2f, 20f);
            // Content starts 18 below Top to leave room for the cheat line placed at y 48.
            content = ScrollArea(P, Top + 18f, W - P * 2f, H - Top - 18f - P, out scroll);
            StaggerTarget = content;
        }

        protected override void Tick()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 1f;

            var all = Ordered();
            int done = all.Count(a => a.m_unlocked);
            Header.Set("Achievements", done + " / " + all.Count);
            cheat.text = CheatText();

            float w = W - P * 2f - 14f;
            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i];
                var (r, icon, name, desc) = Row(i, w);
                // Earned or non-secret entries show their own text; locked secrets show the
                // generic secret strings.
                bool seen = a.m_unlocked || !a.m_isSecret;
                icon.sprite = a.m_unlocked ? a.m_icon : a.m_iconLocked;
                name.text = seen ? Localization.instance.Localize(a.m_name) : Localization.instance.Localize("$inventory_achievement_secret");
                desc.text = seen ? Localization.instance.Localize(a.m_description) : Localization.instance.Localize("$inventory_achievement_secret_description");
                float alpha = a.m_unlocked ? 1f : 0.45f;
                icon.color = new Color(1f, 1f, 1f, alpha);
                name.color = a.m_unlocked ? UiStyle.Hover : UiStyle.Rest;
                desc.alpha = a.m_unlocked ? 0.9f : 0.55f;
                // Row 3 sits at y = -(4 + 180) = -184; each row is RowH tall with 4 left as a gap.
                r.anchoredPosition = new Vector2(0f, -(4f + i * RowH));
                r.gameObject.SetActive(true);
            }
            for (int i = all.Count; i < rows.Count; i++) rows[i].r.gameObject.SetActive(false);
            content.sizeDelta = new Vector2(0f, 8f + all.Count * RowH);
        }

        /// <summary>
        /// Buckets achievements by a leading two-digit number in the locked icon's name. A name
        /// starting with 03 goes to bucket 3, and one starting with 12 is out of range and joins
        /// the unkeyed in bucket 9. Within a bucket the source list order is kept. With no
        /// Achievements instance the result is empty.
        /// </summary>
        static List<Achievement> Ordered()
        {
            var buckets = new List<List<Achievement>>();
            for (int i = 0; i <= 9; i++) buckets.Add(new List<Achievement>());
            if (Achievements.m_instance == null) return new List<Achievement>();
            foreach (var list in Achievements.m_instance.m_achievementLists)
                foreach (var a in list.m_achievements)
                {
                    // The sequence digit rides in the icon file name when
                    // there is one.
                    if (a.m_iconLocked != null && a.m_iconLocked.name.Length >= 2 && int.TryParse(a.m_iconLocked.name.Substring(0, 2), out int key) && key >= 0 && key <= 9) buckets[key].Add(a);
                    else buckets[9].Add(a);
                }
            var all = new List<Achievement>();
            // Buckets 0 to 9 reach the list, in that order. Unkeyed achievements sit at the end
            // with bucket 9.
            for (int i = 0; i <= 9; i++) all.AddRange(buckets[i]);
            return all;
        }

        /// <summary>
        /// Cheat states are checked in precedence: bypass flag with any cheat source, then world,
        /// then character, then inventory items. Any exception, such as calling GetInventory with
        /// no local player, yields an empty line.
        /// </summary>
        static string CheatText()
        {
            try
            {
                var p = Player.m_localPlayer;
                var prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                string key = null;
                if (PlayerProfile.s_bypassCheatChecks && (Achievements.IsWorldCheated() || (prof != null && prof.m_usedCheats) || p.GetInventory().AnyCheatedItem()))
                    key = "$achievements_permanently_cheated_bypass";
                else if (Achievements.IsWorldCheated()) key = "$achievements_permanently_cheated_world";
                else if (prof != null && prof.m_usedCheats) key = "$achievements_permanently_cheated_character";
                else if (p.GetInventory().AnyCheatedItem()) key = "$achievements_temporarily_cheated";
                return key != null ? Localization.instance.Localize(key) : "";
            }
            catch { return ""; }
        }

        (RectTransform, Image, TMP_Text, TMP_Text) Row(int i, float w)
        {
            // Grows the row pool up to index i. Each row carries a 1-unit faint divider along its
            // bottom, a 44 icon at (6, 6), and a name and description column starting at x 64.
            while (rows.Count <= i)
            {
                var r = UiUtil.NewRect("Achievement", content);
                At(r, 0f, 0f, w, RowH - 4f);
                var line = UiUtil.NewImage("Line", r, new Color(0.79f, 0.66f, 0.43f, 0.12f));
                line.raycastTarget = false;
                var rt = line.rectTransform;
                rt.anchorMin = new Vector2(0f, 0f);
                rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.sizeDelta = new Vector2(0f, 1f);
                rt.anchoredPosition = Vector2.zero;
                var icon = UiUtil.NewImage("Icon", r, Color.white);
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                At(icon.rectTransform, 6f, 6f, 44f, 44f);
                var name = Text(r, "Name", 15, UiStyle.Rest, true);
                name.textWrappingMode = TextWrappingModes.NoWrap;
                name.overflowMode = TextOverflowModes.Ellipsis;
                name.characterSpacing = 2f;
                At(name.rectTransform, 64f, 6f, w - 70f, 22f);
                var desc = Text(r, "Description", 13, UiStyle.Rest, false, TextAlignmentOptions.TopLeft);
                desc.textWrappingMode = TextWrappingModes.Normal;
                desc.overflowMode = TextOverflowModes.Ellipsis;
                At(desc.rectTransform, 64f, 28f, w - 70f, 26f);
                rows.Add((r, icon, name, desc));
            }
            return rows[i];
        }
    }

}
