/*
 * Each frame GridView pulls its InventoryGrid through the Grid delegate, rebuilds its SlotViews
 * only when the inventory's width or height differs from the last build, then pushes each slot's
 * item, equipped state and drag-source state into SlotView.Show. SlotView draws the panel, icon,
 * count, quality and durability bar, and turns pointer input into InvBridge calls: a left press
 * selects, a left release on another slot releases there, a dragged release over no slot and
 * outside any InventoryWindow drops outside, and a right click goes to RightClick. The hover flag
 * from enter and exit events feeds Show, which re-requests the tooltip every frame while the
 * pointer stays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// One inventory grid. The slot count follows the bound inventory's width and height,
    /// so capacity changes show automatically; the view rebuilds only when the size changes.
    /// Input on the slots goes through InvBridge.
    /// </summary>
    public class GridView : MonoBehaviour
    {
        /// <summary>
        /// Slot edge and spacing in UI units; a slot's top-left corner sits at multiples of 70 (64
        /// + 6).
        /// </summary>
        public const float Slot = 64f, Gap = 6f;

        /// <summary>Bound every frame: station grids come and go when windows spawn.</summary>
        public Func<InventoryGrid> Grid;
        public bool HotbarNumbers; // number badges on the top row

        private RectTransform rt;
        /// <summary>
        /// Starting at -1 means the first inventory seen never matches, so the first LateUpdate
        /// always runs Rebuild.
        /// </summary>
        private int w = -1, h = -1;
        public readonly List<SlotView> Slots = new List<SlotView>();

        /// <summary>
        /// Gaps only between slots: 8 columns by 4 rows gives 8*64 + 7*6 = 554 wide and 4*64 + 3*6
        /// = 274 high.
        /// </summary>
        public Vector2 SizeFor(int cols, int rows) => new Vector2(cols * Slot + (cols - 1) * Gap, rows * Slot + (rows - 1) * Gap);
        /// <summary>
        /// Before the first Rebuild, w is -1, so Size reports an 8 by 4 grid.
        /// </summary>
        public Vector2 Size => w <= 0 ? SizeFor(8, 4) : SizeFor(w, h);

        /// <summary>
        /// Create is where rt is set; Rebuild sizes and parents slots through rt.
        /// </summary>
        public static GridView Create(RectTransform parent, Func<InventoryGrid> grid, bool hotbarNumbers)
        {
            RectTransform root = UiUtil.NewRect("Grid", parent);
            GridView view = root.gameObject.AddComponent<GridView>();
            view.rt = root; view.Grid = grid; view.HotbarNumbers = hotbarNumbers;
            return view;
        }

        private void LateUpdate()
        {
            // A missing delegate, grid or inventory skips the frame and leaves the current slots
            // as they are.
            InventoryGrid grid = Grid?.Invoke();
            Inventory inv = grid != null ? grid.GetInventory() : null;
            if (inv == null) return;
            // Rebuild runs only when the size changes, so items moving within the same grid just
            // re-render through Show below.
            if (inv.GetWidth() != w || inv.GetHeight() != h) Rebuild(inv.GetWidth(), inv.GetHeight());
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData drag = InvBridge.DragItem;
            for (int i = 0; i < Slots.Count; i++)
            {
                var s = Slots[i];
                var item = inv.GetItemAt(s.Pos.x, s.Pos.y);
                // Equipped needs a local player; the faint drag source is matched by reference to
                // the carried item.
                s.Show(grid, item, player != null && item != null && player.IsItemEquiped(item),
                    item != null && item == drag); // faint source while carrying
            }
        }

        private void Rebuild(int cols, int rows)
        {
            // Unity's overloaded null check skips slots already destroyed elsewhere.
            foreach (var s in Slots) if (s != null) UnityEngine.Object.Destroy(s.gameObject);
            Slots.Clear();
            w = cols; h = rows;
            rt.sizeDelta = SizeFor(cols, rows);
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++)
                {
                    // Only the top row gets badges, numbered from 1, so column 0 shows "1".
                    SlotView s = SlotView.Create(rt, this, new Vector2i(x, y), HotbarNumbers && y == 0 ? (x + 1).ToString() : null);
                    RectTransform srt = (RectTransform)s.transform;
                    // Top-left pivot and anchor with negative y lay rows downward; slot (2,1)
                    // lands at (140, -70).
                    srt.pivot = new Vector2(0f, 1f);
                    srt.anchorMax = srt.anchorMin = new Vector2(0f, 1f);
                    srt.anchoredPosition = new Vector2(x * (Slot + Gap), -y * (Slot + Gap));
                    Slots.Add(s);
                }
        }
    }

    /// <summary>
    /// One slot: the slot panel, icon, count, quality, and the durability bar the
    /// stock HUD shows. Pointer input drives InvBridge.
    /// </summary>
    public class SlotView : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler,
        UnityEngine.EventSystems.IPointerUpHandler, UnityEngine.EventSystems.IPointerClickHandler, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        private static readonly Color Good = Theme.Hex("#82ad63");
        private static readonly Color Bad = Theme.Hex("#b9473d");

        public static SlotView Create(RectTransform parent, GridView owner, Vector2i pos, string hotkey)
        {
            RectTransform root = UiUtil.NewRect($"Slot {pos.x},{pos.y}", parent);
            root.sizeDelta = new Vector2(GridView.Slot, GridView.Slot);
            SlotView s = root.gameObject.AddComponent<SlotView>();
            s.Owner = owner; s.Pos = pos;
            // The background sits on the root object, so the whole 64x64 slot receives pointer
            // events.
            s.bg = root.gameObject.AddComponent<Image>();
            s.bg.type = Image.Type.Sliced;
            s.bg.raycastTarget = true; // receives the pointer events

            s.icon = UiUtil.NewImage("Icon", root, Color.white);
            UiUtil.Stretch(s.icon.rectTransform, 7f);
            s.icon.preserveAspect = true;

            s.durBack = UiUtil.NewImage("DurBack", root, new Color(0f, 0f, 0f, 0.65f));
            var dbr = s.durBack.rectTransform; // 3px tall bar at the bottom, inset like stock
            dbr.anchorMin = new Vector2(0f, 0f); dbr.anchorMax = new Vector2(1f, 0f);
            dbr.offsetMin = new Vector2(7f, 5f); dbr.offsetMax = new Vector2(-7f, 8f);
            s.durFill = UiUtil.NewImage("DurFill", s.durBack.rectTransform, Good);
            // Show sets anchorMax.x to the durability fraction; with the left pivot and zero
            // offsets the fill shrinks from the right.
            var dfr = s.durFill.rectTransform; // anchorMax.x = fraction
            dfr.anchorMin = Vector2.zero; dfr.anchorMax = new Vector2(1f, 1f);
            dfr.offsetMin = dfr.offsetMax = Vector2.zero; dfr.pivot = new Vector2(0f, 0.5f);

            s.count = UiUtil.NewText("Count", root, 13, Theme.Text, TextAnchor.LowerRight, Vector2.zero, true);
            RectTransform rc = s.count.rectTransform; UiUtil.Stretch(rc, 0f);
            rc.offsetMin = new Vector2(4f, 3f); rc.offsetMax = new Vector2(-5f, -3f);

            s.quality = UiUtil.NewText("Quality", root, 12, Theme.Accent, TextAnchor.UpperRight, Vector2.zero, true);
            RectTransform rq = s.quality.rectTransform; UiUtil.Stretch(rq, 0f);
            rq.offsetMin = new Vector2(4f, 3f); rq.offsetMax = new Vector2(-5f, -3f);

            if (hotkey != null)
            {
                s.num = UiUtil.NewText("Num", root, 12, Theme.Muted, TextAnchor.UpperLeft, Vector2.zero, true);
                RectTransform rn = s.num.rectTransform; UiUtil.Stretch(rn, 0f);
                rn.offsetMin = new Vector2(6f, 3f); rn.offsetMax = new Vector2(-4f, -3f);
                s.num.text = hotkey;
            }
            return s;
        }

        public GridView Owner;
        public Vector2i Pos;
        private Image bg, icon, durBack, durFill;
        private TMPro.TMP_Text count, num, quality;
        private bool hover;
        private InventoryGrid grid;
        private ItemDrop.ItemData item;

        public void Show(InventoryGrid g, ItemDrop.ItemData it, bool equipped, bool dragging)
        {
            grid = g; item = it;
            // Equipped wins over hover: an equipped slot keeps the equipped sprite while hovered.
            UiUtil.Look(bg, equipped || hover ? KitDraw.Look.Selected : KitDraw.Look.Plain,
                equipped ? Theme.SlotEquippedSprite : hover ? Theme.SlotHoverSprite : Theme.SlotSprite);
            // Only a hovered, unequipped slot drops to 0.75 alpha.
            bg.color = hover && !equipped ? new Color(1f, 1f, 1f, 0.75f) : Color.white; // lit by the cursor's presence

            bool has = it != null;
            icon.enabled = has;
            if (has)
            {
                icon.sprite = it.GetIcon();
                icon.color = dragging ? new Color(1f, 1f, 1f, 0.35f) : Color.white; // faint source (stock)
                var sh = it.m_shared;
                // Unstackable items show no count even when m_stack is 1.
                count.text = sh.m_maxStackSize > 1 ? it.m_stack.ToString() : "";
                quality.text = sh.m_maxQuality > 1 ? it.m_quality.ToString() : "";
                // True for any item using durability with a positive maximum, so full items show a
                // bar too.
                bool hasDurability = sh.m_useDurability && it.GetMaxDurability() > 0f;
                durBack.enabled = durFill.enabled = hasDurability;
                if (hasDurability)
                {
                    // The clamp keeps the fraction in 0..1 and Max keeps anchorMax above zero, so
                    // an empty item still shows a bar.
                    float f = Mathf.Clamp01(it.GetDurabilityPercentage());
                    durFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, f), 1f);
                    // Above 0.5 is green, above 0.25 the accent colour, otherwise red; 0.3 shows
                    // accent and 0.25 exactly shows red.
                    durFill.color = f > 0.5f ? Good : f > 0.25f ? Theme.Accent : Bad;
                }
            }
            else { count.text = ""; quality.text = ""; durBack.enabled = durFill.enabled = false; }

            // No tooltip while carrying; when PovItemTip.Show returns false the floating tooltip
            // is used instead.
            if (hover && has && InvBridge.DragItem == null && !PovItemTip.Show(it)) // POV tip is richer than the floating native one
                UiTooltip.Show(Localization.instance.Localize(it.m_shared.m_name), SafeTooltip(it));
        }

        /// <summary>Native tooltip that can't throw mid-LateUpdate (would kill the redraw loop).</summary>
        private static string SafeTooltip(ItemDrop.ItemData it)
        {
            // Any exception from building the tooltip yields an empty body rather than escaping.
            try { return Localization.instance.Localize(it.GetTooltip(-1)); } catch { return ""; }
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) => hover = true;
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) => hover = false;
        /// <summary>
        /// Clearing hover on disable keeps a hidden slot from coming back lit or showing a tooltip.
        /// </summary>
        private void OnDisable() => hover = false;

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e)
        {
            // Left press selects this slot in InvBridge; a slot not yet shown has no grid and
            // ignores it.
            if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left && grid != null) InvBridge.Select(grid, Pos);
        }

        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData e)
        {
            // Only a left release while InvBridge holds an item does anything.
            if (e.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left || InvBridge.DragItem == null) return;
            // The drop target: a grid slot under the cursor, or nothing.
            SlotView onto = e.pointerCurrentRaycast.gameObject != null
                ? e.pointerCurrentRaycast.gameObject.GetComponentInParent<SlotView>() : null;
            // Releasing onto the source slot itself, or onto a slot with no grid, falls through to
            // nothing.
            if (onto != null && onto != this && onto.grid != null)
                InvBridge.Release(onto.grid, onto.Pos);
            else if (onto == null && e.dragging && !OverOurWindow(e))
                InvBridge.DropOutside(); // released outside our windows → drop
        }

        private static bool OverOurWindow(UnityEngine.EventSystems.PointerEventData e)
        {
            GameObject hit = e.pointerCurrentRaycast.gameObject;
            // Any InventoryWindow ancestor of the hit object counts as our window, blocking the
            // outside drop.
            return hit != null && hit.GetComponentInParent<InventoryWindow>() != null;
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {
            // Right click is read on click rather than press, unlike the left-button selection.
            if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right && grid != null) InvBridge.RightClick(grid, Pos);
        }
    }
}
