/*
 * Builds and drives a three-tab character window (skill board, stats wheel, appearance page) and
 * the hexagon cells of its board. Build lays out the frame, tab chips and three page rectangles
 * once. Tick then runs every frame: it eases the frame and page in, shows only the active page,
 * and either hands the frame to the wheel or appearance page or repaints the board. Board repaints
 * are throttled through the seen nonce, which the chip, hover, click, drop and take-off handlers
 * reset to -1 to force an early repaint. Each PovHexSlot forwards pointer and drag events to its
 * owning window, and a static dragging field carries a board drag's source cell to the slot it is
 * dropped on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using PassiveTree.Gems;

namespace CydaDor
{
    /// CydaDor-owned character page with three tabs: the gem skill board,
    /// the stats wheel and the appearance page.
    public class PovCharacterWindow : CleanWindow
    {
        /// <summary>
        /// Reflection handle to the inventory GUI's SetupDragItem, looked up once. If the lookup
        /// finds nothing the field is null and ClearDrag does nothing.
        /// </summary>
        private static readonly MethodInfo mSetupDrag = AccessTools.Method(
            typeof(InventoryGui), "SetupDragItem", null, null);

        /// <summary>
        /// Window width, height and side padding. Line uses P, so text starts 24 in and spans W -
        /// 2P = 612 units.
        /// </summary>
        private const float W = 660f, H = 556f, P = 24f;
        private const float BoardTop = 140f;  // below chips and the budget lines
        private const float Sqrt3 = 1.7320508f;
        private const float RowH = 24f;
        /// <summary>
        /// R is the hex radius used by CentreOf. HexGap trims each slot so neighbours leave a seam:
        /// side = 2R - gap = 97.
        /// </summary>
        private const float R = 50f;
        private const float HexGap = 3f;

        private HeaderLine header;
        private int lastFrame;
        private float openedAt, pageAt;
        private CanvasGroup frameFade, boardFade, lookFade;
        private PovAppearancePage looks;
        private RectTransform lookPage, boardPage, statsPage;
        private RectTransform links;
        /// <summary>
        /// tab is the chip the player selected; pageTab is the tab the page animation last started
        /// for, so Animate restarts the page fade when they differ. Both start on the stats tab.
        /// </summary>
        private int tab = 1, pageTab = 1;
        private RectTransform statsHost;
        private PovStatsWheel wheel;
        private TMP_Text budget, banner;
        private readonly Dictionary<string, PovHexSlot> hexes = new Dictionary<string, PovHexSlot>();
        /// <summary>
        /// Line images are reused across repaints. The pool only grows, and images beyond the count
        /// drawn in a pass are disabled rather than destroyed.
        /// </summary>
        private readonly List<Image> linkPool = new List<Image>();
        /// <summary>
        /// Tooltip items keyed by the gem's Raw value. LateUpdate requests the tip every frame, so
        /// each gem's item is built only once; a null result is cached too.
        /// </summary>
        private readonly Dictionary<string, ItemDrop.ItemData> gemItems = new Dictionary<string, ItemDrop.ItemData>();
        private int seen = -1;            // nonce of the data on screen
        /// <summary>
        /// Unscaled time after which Tick repaints the board even if the nonce has not moved.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// Cell id under the pointer, or null; BannerText reads it to explain that cell.
        /// </summary>
        private string hover;
        private Image ghost;            // gem drag preview

        public override string Title => "Character page";
        protected override bool Extra => PovPage.Open && PovBridge.Active;

        /// Clears the item the inventory is dragging.
        internal static void ClearDrag()
        {
            // Passes two nulls and 1 to SetupDragItem. Any exception goes to RhSafe.Swallowed
            // instead of propagating.
            try { mSetupDrag?.Invoke(InventoryGui.instance, new object[] { null, null, 1 }); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\PovCharacterWindow.cs", 57, "ClearDrag"); }
        }

        protected override void HideVanilla(bool on)
        {
            // Only the off case acts, calling the appearance page's Leave. The null check covers
            // calls before Build has created looks.
            if (!on) looks?.Leave();
        }

        /// Follows the position and scale of an open crafting panel.
        protected override Vector2 CurrentPosition
        {
            // This getter has a side effect. The first CraftPanel among UiRoot's elements that has
            // a Rect supplies both position and scale, so the window sits over it. Without one,
            // the stored Position is used and the current scale is left unchanged.
            get
            {
                foreach (UiElement e in UiRoot.Elements)
                {
                    CraftPanel p = e as CraftPanel;
                    if (p != null && p.Rect != null)
                    {
                        Rect.localScale = p.Rect.localScale;  // match the panel's scale
                        return p.Rect.anchoredPosition;
                    }
                }
                return Position.Value;
            }
        }

        /// <summary>
        /// Creates everything once: header, close button, three chips, then three page rectangles
        /// stretched over the frame. Board and appearance pages get their own CanvasGroup for the
        /// page fade; the stats page has none, so it fades only with the whole frame.
        /// </summary>
        protected override void Build()
        {
            MakeFrame(new Vector2(W, H));
            header = HeaderLine.Create(Frame, W - 48f, 12f, 432f, 30f);
            RectTransform hr = (RectTransform)header.transform;
            hr.pivot = hr.anchorMin = hr.anchorMax = new Vector2(0.5f, 1f);
            hr.anchoredPosition = new Vector2(0f, -16f);

            // Close reuses PovPage.Toggle rather than hiding the window itself.
            PlateButton close = PlateButton.Create(Frame, "Close", new Vector2(70f, 26f), PovPage.Toggle, 12f);
            close.Eased = true;
            Place((RectTransform)close.transform, 566f, 12f, 70f, 26f);

            // Chips sit 118 units apart (110 wide plus an 8 gap) at x 24, 142 and 260. The index
            // is the tab value each one selects.
            Chip("Skill board", 0, 24f);
            Chip("Stats", 1, 142f);
            Chip("Appearance", 2, 260f);

            frameFade = Frame.gameObject.AddComponent<CanvasGroup>();
            boardPage = UiUtil.NewRect("Board page", Frame);
            UiUtil.Stretch(boardPage, 0f);
            boardFade = boardPage.gameObject.AddComponent<CanvasGroup>();
            lookPage = UiUtil.NewRect("Appearance page", Frame);
            UiUtil.Stretch(lookPage, 0f);
            lookFade = lookPage.gameObject.AddComponent<CanvasGroup>();
            statsPage = UiUtil.NewRect("Stats page", Frame);
            UiUtil.Stretch(statsPage, 0f);

            BuildBoard();
            BuildStats();
            looks = PovAppearancePage.Create(lookPage);
        }

        private void Chip(string text, int index, float x)
        {
            PlateButton chip = PlateButton.Create(Frame, text, new Vector2(110f, 28f), () =>
            {
                tab = index;
                seen = -1;  // repaint the board's clickability for the new page
            }, 12f);
            // The selected chip reports progress 0 and the others -1.
            chip.Progress = () => tab == index ? 0f : -1f;
            chip.Eased = true;
            Place((RectTransform)chip.transform, x, 46f, 110f, 28f);
        }

        private void BuildBoard()
        {
            // The budget text takes two lines at y 84. The banner at y 120 explains the hovered
            // cell or the next step.
            budget = Line(boardPage, 84f, 36f, 13);
            banner = Line(boardPage, 120f, 18f, 12);

            links = UiUtil.NewRect("Links", boardPage);
            UiUtil.Stretch(links, 0f);

            // side = 2*50 - 3 = 97. Each slot is a square of that size centred on its cell, so the
            // corner passed to Place is the centre minus 48.5 on each axis.
            const float side = R * 2f - HexGap;
            Sprite artFill = HexArt.Get(side), artRim = HexArt.Get(side, true);
            // Board centre is (330, 341): horizontally centred and 201 below BoardTop. Link
            // recomputes the same centre, so the two must change together.
            Vector2 centre = new Vector2(W / 2f, BoardTop + 201f);
            foreach (Cell c in GemBoard.Cells)
            {
                Vector2 at = CentreOf(c, centre);
                RectTransform r = UiUtil.NewRect("Hex " + c.Id, boardPage);
                Place(r, at.x - side / 2f, at.y - side / 2f, side, side);
                PovHexSlot h = r.gameObject.AddComponent<PovHexSlot>();
                h.Init(this, c.Id, artFill, artRim, side);
                hexes[c.Id] = h;
            }
        }

        private static Vector2 CentreOf(Cell c, Vector2 centre)
        {
            // Converts axial (Q, R) to pixels for a point-top layout, with y measured down from
            // the top edge (Link negates it). Example: Q=1, R=0 gives (+86.6, 0); Q=0, R=1 gives
            // (+43.3, +75), so each row shifts half a cell.
            return centre + new Vector2(Sqrt3 * R * (c.Q + c.R / 2f), R * 1.5f * c.R);
        }

        private TMP_Text Line(RectTransform parent, float y, float h, int size)
        {
            TMP_Text t = UiUtil.NewText("Line", parent, size, UiStyle.Rest, TextAnchor.MiddleCenter, Vector2.zero);
            t.alignment = TextAlignmentOptions.Center;
            t.richText = true;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.Normal;
            Place(t.rectTransform, P, y, W - P * 2f, h);
            return t;
        }

        private void BuildStats()
        {
            // The wheel gets a host kept inactive under an inner "Hidden" rect of the window. Only
            // statsHost itself is deactivated.
            statsHost = UiUtil.NewRect("PoV sheet (hidden)", UiUtil.NewRect("Hidden", Rect));
            statsHost.gameObject.SetActive(false);
            wheel = PovStatsWheel.Create(statsPage, W, 80f, H, statsHost);
        }

        protected override void Tick()
        {
            // Requires Player.m_localPlayer to be set, since its name is read at once.
            Player player = Player.m_localPlayer;
            header.Set(player.GetPlayerName(), "Character");
            Animate();
            // Exactly one page is active per tab. Away from the appearance tab, Leave is called
            // every frame, not just once.
            boardPage.gameObject.SetActive(tab == 0);
            statsPage.gameObject.SetActive(tab == 1);
            lookPage.gameObject.SetActive(tab == 2);
            if (tab != 2) looks.Leave();
            // The stats and appearance pages update every frame and skip the board refresh.
            if (tab == 1)
            {
                wheel.Tick(player);
                return;
            }
            if (tab == 2)
            {
                looks.Tick(player);
                return;
            }
            // The board repaints only when GemPlayer.Changes differs from seen or half a second
            // has passed since the last repaint. Setting seen to -1 forces a repaint on the next
            // Tick, as long as the nonce itself is not -1.
            if (GemPlayer.Changes == seen && Time.unscaledTime < nextRefresh) return;
            seen = GemPlayer.Changes;
            nextRefresh = Time.unscaledTime + 0.5f;
            Refresh(player);
        }

        // Eased open: the plate rises a little and everything fades over ~200ms.
        private void Animate()
        {
            float now = Time.unscaledTime;
            // A re-open restarts the animation.
            if (Time.frameCount - lastFrame > 1)
            {
                // More than one frame since the last Tick means the window was not ticked last
                // frame. Both the open and page animations then restart from now.
                openedAt = pageAt = now;
            }
            lastFrame = Time.frameCount;
            // Switching chips restarts only the page animation, not the frame's.
            if (tab != pageTab)
            {
                pageTab = tab;
                pageAt = now;
            }
            // Progress is elapsed time over duration: 0.1 s into opening gives 0.5 before easing.
            // Values past 1 are passed to PovEase.Out as they are.
            float open = PovEase.Out((now - openedAt) / 0.20f);
            float page = PovEase.Out((now - pageAt) / 0.24f);
            frameFade.alpha = open;
            // The frame and board page are offset by -8 times one minus the eased value, so they
            // start 8 units low and reach 0 when it is 1. The appearance page copies the board
            // page's offset.
            Frame.anchoredPosition = new Vector2(0f, -8f * (1f - open));
            boardFade.alpha = page;
            boardPage.anchoredPosition = new Vector2(0f, -8f * (1f - page));
            lookFade.alpha = page;
            lookPage.anchoredPosition = boardPage.anchoredPosition;
        }

        private void Refresh(Player p)
        {
            // Rewrites both text lines, has every slot repaint from the same state and scheme,
            // then redraws the links.
            BoardState st = GemPlayer.State;
            Scheme sc = GemPlayer.Scheme;

            // Used is rounded up and capacity down, so 7.2 used of 9.9 shows "8 / 9" in red over
            // capacity, gold otherwise. Surcharges are fractions shown as percents: 0.15 shows
            // +15%.
            string capacityColour = sc.OverCapacity ? "#d9564a" : "#e8c06a";
            budget.text =
                string.Format("Capacity: <color={0}>{1} / {2}</color>    Reserved eitr: <color=#7fb8ff>{3}</color>\n",
                    capacityColour, Mathf.CeilToInt(sc.CapacityUsed), Mathf.FloorToInt(sc.Capacity), Mathf.CeilToInt(sc.Reserved)) +
                string.Format("Attack stamina: <color=#e8c06a>+{0}%</color>    Block stamina: <color=#e8c06a>+{1}%</color>",
                    Mathf.RoundToInt(sc.AttackSurcharge * 100f), Mathf.RoundToInt(sc.BlockSurcharge * 100f));

            banner.text = BannerText(p, st, sc);

            foreach (KeyValuePair<string, PovHexSlot> kv in hexes) kv.Value.Show(st, sc);
            DrawLinks(sc);
        }

        private string BannerText(Player p, BoardState st, Scheme sc)
        {
            Node here;
            // Picks the first case that applies: the hovered node's reasons, a locked hovered
            // cell, over capacity, queued items, then a hint that depends on whether a gem is
            // lifted.
            if (hover != null && sc.Nodes.TryGetValue(hover, out here) && here.Why.Count > 0)
            {
                return string.Join("  ·  ", here.Why);
            }
            if (hover != null && !st.IsOpen(hover))
            {
                // The locked hint changes wording when the player holds at least one chisel.
                return GemPlayer.Chisels(p) > 0
                    ? "Locked cell: pick up an Awakening Chisel and click here to open it."
                    : "Locked cell: an Awakening Chisel opens it.";
            }
            if (sc.OverCapacity)
            {
                return "Over capacity: the board does not work until gems leave it or capacity grows.";
            }
            if (GemPlayer.Queued(p) > 0) return GemPlayer.Queued(p) + " items wait for room in the bag";
            return GemHand.Lifted == null
                ? "Pick up a gem in the bag and click a cell. Right-click a gem to take it off the board."
                : "Left-click a cell to put the gem there.";
        }

        private void DrawLinks(Scheme sc)
        {
            // used counts pool images taken in this pass. Each node draws a line from its input
            // cell and one to each node in its Supporting list. A line is live only when both ends
            // work.
            int used = 0;
            foreach (Node n in sc.Nodes.Values)
            {
                if (n.Input != null) Link(ref used, n.Input.Cell, n.Cell, GemCatalog.Colour(n.Input.Def), n.Works && n.Input.Works);
                // A line to a Supporting entry takes that entry's colour when its Def has Gifts
                // set, otherwise the colour of n.
                foreach (Node s in n.Supporting) Link(ref used, n.Cell, s.Cell, GemCatalog.Colour(s.Def.Gifts ? s.Def : n.Def), n.Works && s.Works);
            }
            // Hides images left from an earlier, larger pass; the enabled check skips images
            // already off.
            for (int i = used; i < linkPool.Count; i++) if (linkPool[i].enabled) linkPool[i].enabled = false;
        }

        private void Link(ref int used, Cell a, Cell b, Color c, bool live)
        {
            // Adds one image when every pooled image is in use. Lines are anchored top-left of the
            // links rect and pivot on their middle, so their position is the segment midpoint.
            if (used >= linkPool.Count)
            {
                Image l = UiUtil.NewImage("Link", links, Color.white);
                l.raycastTarget = false;
                RectTransform r = l.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
                r.pivot = new Vector2(0.5f, 0.5f);
                linkPool.Add(l);
            }
            Image line = linkPool[used++];
            // Same centre as BuildBoard, so link ends land on hex centres.
            Vector2 centre = new Vector2(W / 2f, BoardTop + 201f);
            Vector2 p1 = CentreOf(a, centre), p2 = CentreOf(b, centre);
            Vector2 d = p2 - p1;
            RectTransform rr = line.rectTransform;
            rr.sizeDelta = new Vector2(d.magnitude, live ? 4f : 2f);
            rr.anchoredPosition = new Vector2((p1.x + p2.x) / 2f, -(p1.y + p2.y) / 2f);
            // Example: from (330, 341) to (416.6, 341) gives length 86.6, position (373.3, -341)
            // and angle 0. Position and angle negate y because board coordinates grow downward and
            // UI coordinates grow upward.
            rr.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            // Live links are 4 units thick in near-opaque gem colour. Others are 2 units, darkened
            // to 60% and about half transparent.
            line.color = live ? new Color(c.r, c.g, c.b, 0.95f) : new Color(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, 0.55f);
            line.enabled = true;
        }

        internal void Hover(string cell, bool on)
        {
            // Exit clears hover only if it still names this cell, so an exit arriving after the
            // next cell's enter keeps the new hover.
            if (on) hover = cell;
            else if (hover == cell) hover = null;
            seen = -1;
        }

        internal void ShowTip(string cell)
        {
            BoardState st = GemPlayer.State;
            // A cell whose gem is lifted counts as empty and shows the open-cell tip.
            GemInstance g = GemHand.Lifted == cell ? null : st.At(cell);
            if (g != null)
            {
                ItemDrop.ItemData item;
                if (!gemItems.TryGetValue(g.Raw, out item))
                {
                    item = GemItems.ItemOf(g);
                    gemItems[g.Raw] = item;
                }
                if (item != null) ItemTooltip.Show(item);
                return;
            }
            if (!st.IsOpen(cell)) UiTooltip.Show("Locked cell", "Pick up an Awakening Chisel and click here to open it.");
            else UiTooltip.Show("Open cell", "Pick up a gem in the bag and click here.");
        }

        internal void Click(string cell, PointerEventData.InputButton button)
        {
            if (Player.m_localPlayer == null) return;
            BoardState st = GemPlayer.State;
            ItemDrop.ItemData drag = InvBridge.DragItem;

            // Right-click returns a lifted gem to its own cell whichever cell was clicked, or
            // lifts this cell's gem when nothing is held or dragged. Left-click, in order: place a
            // lifted gem in an open cell, pass a dragged bag item to TakeDragged, refuse a locked
            // cell, then act on the gem there.
            if (button == PointerEventData.InputButton.Right)
            {
                if (GemHand.Lifted != null) GemHand.PlaceAt(GemHand.Lifted);
                else if (st.At(cell) != null && drag == null) GemHand.Lift(cell);
                seen = -1;
                return;
            }
            if (button != PointerEventData.InputButton.Left) return;

            if (GemHand.Lifted != null && st.IsOpen(cell))
            {
                GemHand.PlaceAt(cell);
                seen = -1;
                return;
            }

            if (drag != null)
            {
                TakeDragged(cell);
                return;
            }

            if (!st.IsOpen(cell))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The cell is locked: an Awakening Chisel opens it");
                return;
            }
            GemInstance at = st.At(cell);
            // Toggles an aura gem, or cycles a support gem's input when it has more than one
            // option. Other gems and empty cells only force a repaint.
            if (at != null && at.Def.IsAura) GemPlayer.Toggle(cell);
            else if (at != null && at.Def.Role == Role.Support && GemPlayer.InputOptions(cell) > 1) GemPlayer.NextInput(cell);
            seen = -1;
        }

        /// A gem dragged from the bag onto a cell lands in the board and the
        /// item leaves the bag. A chisel dragged onto a locked cell opens it.
        internal void TakeDragged(string cell)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData d = InvBridge.DragItem;
            if (p == null || d == null) return;
            BoardState st = GemPlayer.State;
            // A chisel on an open cell changes nothing. Unlock gets a key of "u", the cell id, "@"
            // and the board revision: cell a3 at revision 7 gives "ua3@7". A gem is inserted, and
            // the drag cleared when Insert returns null.
            if (GemItems.IsChisel(d))
            {
                if (!st.IsOpen(cell)) GemPlayer.Unlock(cell, "u" + cell + "@" + st.Revision);
                // The drag is cleared only once the dragged chisel item is gone from the
                // inventory; while it is still there it stays in hand.
                if (!p.GetInventory().ContainsItem(d)) ClearDrag();
            }
            else if (GemItems.IsGem(d) && GemPlayer.Insert(d, cell) == null) ClearDrag();
            seen = -1;
        }

        internal void BeginGhost(string cell)
        {
            GemInstance g = GemPlayer.State.At(cell);
            if (g == null) return;
            // The ghost is made once under Frame and reused. SetAsLastSibling keeps it drawn above
            // the pages.
            if (ghost == null)
            {
                ghost = UiUtil.NewImage("Drag", Frame, Color.white);
                ghost.raycastTarget = false;
                ghost.preserveAspect = true;
                ghost.rectTransform.sizeDelta = new Vector2(65f, 65f);
            }
            ghost.sprite = GemArt.Cut(g.Def);
            ghost.transform.SetAsLastSibling();
            ghost.enabled = true;
        }

        internal void MoveGhost(PointerEventData e)
        {
            if (ghost == null) return;
            Vector2 local;
            // Leaves the ghost in place when the pointer cannot be mapped into the parent's plane.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    ghost.transform.parent as RectTransform, e.position, e.pressEventCamera, out local)) return;
            RectTransform r = ghost.rectTransform;
            // Centre anchors and pivot put the ghost's middle at the mapped point.
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = local;
        }

        internal void EndGhost()
        {
            // Hides the ghost without destroying it, so the next drag reuses it.
            if (ghost != null) ghost.enabled = false;
        }

        /// Move a gem between cells on the board.
        internal void MoveGem(string from, string to)
        {
            GemPlayer.Move(from, to);
            seen = -1;
        }

        /// A gem dragged off the board and released outside the window comes
        /// off the board.
        internal void TakeOff(string cell, PointerEventData e)
        {
            // A release anywhere over the window's rect keeps the gem; only a release outside
            // removes it.
            if (RectTransformUtility.RectangleContainsScreenPoint(Rect, e.position, e.pressEventCamera)) return;
            GemPlayer.Remove(cell);
            seen = -1;
        }
    }

    /// One cell of the character page's skill board. Left-drag moves a gem to
    /// another cell.
    public class PovHexSlot : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler,
                              IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IItemDropTarget, ICanvasRaycastFilter
    {
        private PovCharacterWindow page;
        private string cell;
        private Image fill, rim, icon;
        private Sprite ownFill, ownRim;
        private float size;
        private TMP_Text rank, label;
        private bool hover;
        /// <summary>
        /// Static, so all slots share it. It holds the source cell of the board drag in progress,
        /// so the drop slot can read it, and it blocks clicks and tooltips while set.
        /// </summary>
        private static string dragging;

        /// <summary>
        /// Accepts a point only inside the hexagon. The point is taken relative to the rect centre,
        /// then must pass both |x| &lt;= halfW and the slanted bound |x|/2 + |y|*S &lt;= halfW.
        /// Slot squares overlap their neighbours (centres 86.6 apart, 97 wide), so rejecting the
        /// corners gives the pointer to the hexagon actually under it.
        /// </summary>
        public bool IsRaycastLocationValid(Vector2 screen, Camera cam)
        {
            RectTransform r = (RectTransform)transform;
            Vector2 v;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(r, screen, cam, out v)) return false;
            v -= r.rect.center;
            // A point-top hexagon of width W: |x| <= W/2 and the slanted sides.
            float halfW = r.rect.height * 0.5f * HexMath.S;
            float ax = Mathf.Abs(v.x), ay = Mathf.Abs(v.y);
            return Mathf.Max(ax, ax * 0.5f + ay * HexMath.S) <= halfW;
        }

        public void Init(PovCharacterWindow owner, string id, Sprite fillArt, Sprite rimArt, float side)
        {
            page = owner;
            cell = id;
            ownFill = fillArt;
            ownRim = rimArt;
            size = side;
            RectTransform r = (RectTransform)transform;
            // The fill sits on the slot's own object and is its only raycast target. Rim, icon and
            // texts pass pointers through, so the filter above decides hits.
            fill = gameObject.AddComponent<Image>();
            fill.sprite = fillArt;

            rim = UiUtil.NewImage("Rim", r, Color.white);
            rim.sprite = rimArt;
            UiUtil.Stretch(rim.rectTransform, 0f);
            rim.raycastTarget = false;

            icon = UiUtil.NewImage("Gem", r, Color.white);
            UiUtil.Stretch(icon.rectTransform, side * 0.2f);
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.enabled = false;

            rank = UiUtil.NewText("Rank", r, 11, UiStyle.Hover, TextAnchor.LowerCenter, Vector2.zero);
            UiUtil.Stretch(rank.rectTransform, 0f);
            rank.rectTransform.offsetMin = new Vector2(0f, side * 0.1f);
            rank.alignment = TextAlignmentOptions.Bottom;
            rank.raycastTarget = false;

            label = UiUtil.NewText("Label", r, 8,
                new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.32f), TextAnchor.MiddleCenter, Vector2.zero, true);
            UiUtil.Stretch(label.rectTransform, 0f);
            label.alignment = TextAlignmentOptions.Midline;
            label.characterSpacing = 8f;
            label.raycastTarget = false;
            label.text = "LOCKED";
        }

        public void Show(BoardState st, Scheme sc)
        {
            bool open = st.IsOpen(cell);
            // A lifted gem is drawn as absent from its cell, matching ShowTip.
            GemInstance g = GemHand.Lifted == cell ? null : st.At(cell);
            Node node;
            sc.Nodes.TryGetValue(cell, out node);

            label.enabled = !open;
            icon.enabled = g != null;
            // Rank shows as dots clamped to 1..5: rank 0 draws one dot, rank 7 draws five.
            rank.text = g != null ? new string('•', Mathf.Clamp(g.Rank, 1, 5)) : "";

            // While PovTheme is active, themed sprites replace the art given to Init, and the
            // background goes through HexColor.
            bool pov = PovTheme.Active;
            fill.sprite = pov ? PovTheme.HexFill(size) : ownFill;
            rim.sprite = pov ? PovTheme.HexRim(size) : ownRim;

            Color bg, border;
            // Locked cells are near black with a muted border. Open empty cells get a theme or
            // gold border. Occupied cells depend on whether the scheme's node works.
            if (!open) { bg = pov ? new Color(0.05f, 0.06f, 0.07f, 0.97f) : new Color(0.03f, 0.03f, 0.035f, 0.97f); border = new Color(0.3f, 0.27f, 0.24f, 0.7f); }
            else if (g == null) { bg = pov ? new Color(0.10f, 0.13f, 0.15f, 0.97f) : new Color(0.06f, 0.06f, 0.07f, 0.97f); border = pov ? PovTheme.SlotFrame : new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.6f); }
            else
            {
                icon.sprite = GemArt.Cut(g.Def);
                Color c = GemCatalog.Colour(g.Def);
                // A working gem gets a background at 32% of its colour and a full-colour border.
                // Otherwise the icon is greyed and the border is red for over capacity or
                // conflict, blue for suppressed, and the colour at 55% for any other state or a
                // missing node.
                bool works = node != null && node.Works;
                bg = works ? new Color(c.r * 0.32f, c.g * 0.32f, c.b * 0.32f, 0.97f) : new Color(0.08f, 0.08f, 0.09f, 0.97f);
                border = works ? c : node != null && (node.State == NodeState.OverCapacity || node.State == NodeState.Conflict) ? new Color(0.85f, 0.34f, 0.29f) : node != null && node.State == NodeState.Suppressed ? new Color(0.45f, 0.65f, 1f) : new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f);
                icon.color = works ? Color.white : new Color(0.62f, 0.62f, 0.62f, 1f);
            }

            fill.color = pov ? PovTheme.HexColor(bg) : bg;
            // Hover lightens the border 45% of the way to white.
            rim.color = hover ? Color.Lerp(border, Color.white, 0.45f) : border;
        }

        private void LateUpdate()
        {
            // While the pointer rests on the slot and no bag or board drag runs, the tooltip is
            // re-shown every frame.
            if (hover && InvBridge.DragItem == null && dragging == null) page.ShowTip(cell);
        }

        /// <summary>
        /// Clears the highlight flag when the slot is disabled, as when the board page is hidden.
        /// </summary>
        private void OnDisable() { hover = false; }

        public void OnPointerEnter(PointerEventData e) { hover = true; page.Hover(cell, true); }
        public void OnPointerExit(PointerEventData e) { hover = false; page.Hover(cell, false); }
        /// <summary>
        /// Clicks are ignored while a board drag is in progress.
        /// </summary>
        public void OnPointerClick(PointerEventData e) { if (dragging == null) page.Click(cell, e.button); }

        /// IItemDropTarget for items dragged onto this cell from the bag.
        public void TakeDragged() { page.TakeDragged(cell); }

        public void OnBeginDrag(PointerEventData e)
        {
            // Only a left drag from an occupied cell starts a board move. Any other drag leaves
            // dragging null, so OnDrag, OnEndDrag and OnDrop do nothing.
            if (e.button != PointerEventData.InputButton.Left || GemPlayer.State.At(cell) == null) return;
            dragging = cell;
            page.BeginGhost(cell);
            page.MoveGhost(e);
        }

        public void OnDrag(PointerEventData e) { if (dragging != null) page.MoveGhost(e); }

        public void OnEndDrag(PointerEventData e)
        {
            // Unity delivers the drop to the target before the end-drag to the source, so after a
            // move onto another cell OnDrop has already cleared dragging. Otherwise the release
            // was on this slot or off the board; anything that is not a slot goes to TakeOff,
            // which still keeps the gem inside the window.
            if (dragging == null) return;
            string from = dragging;
            dragging = null;
            page.EndGhost();
            GameObject under = e.pointerCurrentRaycast.gameObject;
            if (under == null || under.GetComponentInParent<PovHexSlot>() == null) page.TakeOff(from, e);
        }

        public void OnDrop(PointerEventData e)
        {
            // Dropping a cell onto itself does nothing here; OnEndDrag then resets the drag.
            if (dragging == null || dragging == cell) return;
            string from = dragging;
            dragging = null;
            page.EndGhost();
            page.MoveGem(from, cell);
        }
    }
}
