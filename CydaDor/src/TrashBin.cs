using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// The trash bin: an 8 x 2 grid, no scrolling.
//  * Put something in   moves it out of the inventory at once; quest items are
//    refused, equipped gear is unequipped first.
//  * Take something back out   to return it to the inventory.
//  * Confirm delete   removes everything in the bin for good.
//  * Closing the bin hands everything back; what doesn't fit is dropped at
//    your feet.

namespace CydaDor
{
    public static class TrashBin
    {
        public const int W = 8, H = 2;

        /// <summary>
        /// Looked up by name. A null result makes the calls below do nothing instead of throwing.
        /// </summary>
        static readonly FieldInfo fGridInv = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
        static readonly FieldInfo fDragInv = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        static readonly MethodInfo mOnSelected = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        static readonly MethodInfo mOnReleased = AccessTools.Method(typeof(InventoryGui), "OnReleasedItem");
        static readonly MethodInfo mSetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        static readonly MethodInfo mUpdateCrafting = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

        /// <summary>
        /// One inventory for the whole session. The grid, the bin key and Ctrl+click all read and
        /// write this same object.
        /// </summary>
        public static readonly Inventory Inv = new Inventory("Trash", null, W, H);

        static InventoryGrid grid;
        // Whether the bin is open. Closing it hands everything back.
        public static bool Open { get; private set; }

        // One grid, shown by whichever panel is open. It borrows the trash bin's
        // inventory so every drag path in InventoryGui treats it the same as
        // the player or a container grid: pick up, drop, split, right click.
        public static InventoryGrid Grid
        {
            get
            {
                // Built once and cached. Until InventoryGui and its player grid exist this returns
                // null, so callers must handle that.
                if (grid != null) return grid;
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || gui.m_playerGrid == null) return null;

                // The host is inactive before the component is added, so Unity runs no Awake or
                // Update on the grid. DontDestroyOnLoad keeps it across scene loads.
                var host = new GameObject("rhui_trash_grid");
                host.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(host);
                grid = host.AddComponent<InventoryGrid>();
                fGridInv?.SetValue(grid, Inv);
                grid.m_uiGroup = gui.m_playerGrid.m_uiGroup;

                grid.m_onSelected = OnSelected;
                grid.m_onReleased = delegate (InventoryGrid g, ItemDrop.ItemData item, Vector2i pos)
                {
                    Call(mOnReleased, g, item, pos);
                };
                // Right-click pulls the item back out into the inventory.
                grid.m_onRightClick = delegate (InventoryGrid g, ItemDrop.ItemData item, Vector2i pos)
                {
                    if (item != null) ToPlayer(item);
                };
                return grid;
            }
        }

        // With nothing on the cursor, Ctrl+click (or the drop modifier) hands the
        // item back. Every other click goes through the game's own handler, like
        // any other grid.
        static void OnSelected(InventoryGrid g, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            // Only with an empty cursor. With something held, the click goes to the game, so a
            // held stack can still be dropped into a bin cell.
            if (item != null && InvBridge.DragItem == null &&
                (mod == InventoryGrid.Modifier.Move || mod == InventoryGrid.Modifier.Drop))
            {
                ToPlayer(item);
                return;
            }
            Call(mOnSelected, g, item, pos, mod);
        }

        /// <summary>
        /// Opening only sets the flag. Closing goes through Close so the contents are handed back.
        /// </summary>
        public static void Toggle() { if (Open) Close(); else Open = true; }

        // Trash bin key. With something on the cursor this drops that stack (or
        // the split amount) in, unequipping it first if the whole stack is worn;
        // otherwise it opens or closes the bin.
        public static void Press()
        {
            ItemDrop.ItemData dragged = InvBridge.DragItem;
            if (dragged == null) { Toggle(); return; }
            // The bin opens whether or not the drop below succeeds.
            Open = true;

            InventoryGui gui = InventoryGui.instance;
            Inventory from = gui != null ? fDragInv?.GetValue(gui) as Inventory : null;
            Player p = Player.m_localPlayer;
            // A stale drag, a drag from the bin itself, or no player: the cursor is cleared and
            // nothing moves.
            if (from == null || p == null || from == Inv || !from.ContainsItem(dragged))
            {
                ClearDrag();
                return;
            }
            // The item stays on the cursor and the bin stays open.
            if (dragged.m_shared.m_questItem) return;   // same rule as Ctrl+click

            // For example, a stack of 20 with a split amount of 0 moves 1, and with 50 it moves
            // all 20.
            int amount = Mathf.Clamp(InvBridge.DragAmount, 1, dragged.m_stack);
            bool whole = amount >= dragged.m_stack;
            // Only a whole stack is unequipped. A split-off part leaves the worn stack where it
            // is.
            if (whole && p.IsItemEquiped(dragged)) { p.RemoveEquipAction(dragged); p.UnequipItem(dragged, false); }

            // The room check uses a copy holding just the amount, not the full stack.
            ItemDrop.ItemData copy = dragged.Clone(); copy.m_stack = amount;
            if (!Inv.CanAddItem(copy))
            { p.Message(MessageHud.MessageType.Center, "The trash bin is full"); return; }

            // For a part, the copy is added first and the source is reduced only if that worked,
            // so a failed add loses nothing.
            if (whole) Inv.MoveItemToThis(from, dragged);
            else if (Inv.AddItem(copy)) from.RemoveItem(dragged, amount);
            ClearDrag();
        }

        // Throws everything in the bin away for good.
        public static void Confirm()
        {
            // Counted before removal so the message reports what was deleted. It is the same count
            // the panel header shows.
            int n = Inv.NrOfItemsIncludingStacks();
            if (n == 0) return;
            // An item from the bin still on the cursor is let go first:
            if (InvBridge.DragItem != null && Inv.ContainsItem(InvBridge.DragItem))
                ClearDrag();
            Inv.RemoveAll();
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                n == 1 ? "Deleted 1 item" : "Deleted " + n + " items");
        }

        // Window closed: whatever is in the bin goes back into the inventory.
        public static void Close() { Open = false; if (InvBridge.DragItem != null && Inv.ContainsItem(InvBridge.DragItem)) ClearDrag(); ReturnAll(); }

        // Everything back into the inventory, the same path as right-click.
        public static void ReturnAll()
        {
            // With no local player nothing moves and the items stay in the bin.
            if (Inv.NrOfItems() == 0) return;
            Player p = Player.m_localPlayer; if (p == null) return;
            // Iterates over a copy, because ToPlayer and RemoveItem change the bin's item list.
            foreach (ItemDrop.ItemData it in new System.Collections.Generic.List<ItemDrop.ItemData>(Inv.GetAllItems()))
            {
                ToPlayer(it);
                // Whatever still does not fit goes onto the ground at your feet
                // rather than staying hidden in a closed bin.
                if (Inv.ContainsItem(it))
                {
                    Transform t = p.transform;
                    // Dropped one unit in front of the player and one unit up.
                    ItemDrop.DropItem(it, it.m_stack, t.position + t.forward + Vector3.up, t.rotation);
                    Inv.RemoveItem(it);
                }
            }
            return;
        }

        // Right-click (or Return all) moves an item back into the player's inventory.
        static void ToPlayer(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer; if (p == null) return;
            // An item that doesn't fit stays in the bin. ReturnAll checks for that afterwards.
            p.GetInventory().MoveItemToThis(Inv, item);
            // The crafting panel is refreshed because the player's inventory changed.
            try { if (InventoryGui.instance != null) mUpdateCrafting?.Invoke(InventoryGui.instance, null); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Inventory\\TrashBin.cs", 118, "ToPlayer"); }
        }

        static void ClearDrag()
        {
            InventoryGui gui = InventoryGui.instance; if (gui == null) return;
            // A null item and inventory empty the cursor.
            try { mSetupDrag?.Invoke(gui, new object[] { null, null, 1 }); mUpdateCrafting?.Invoke(gui, null); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Inventory\\TrashBin.cs", 125, "ClearDrag"); }
        }

        /// <summary>
        /// Invokes a private InventoryGui method. Failures are logged, not thrown. The message is
        /// taken from the inner exception because reflection wraps it.
        /// </summary>
        static void Call(MethodInfo m, params object[] args)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || m == null) return;
            try { m.Invoke(gui, args); }
            catch (Exception e) { Plugin.Log.LogWarning("Trash bin: " + (e.InnerException?.Message ?? e.Message)); }
        }

        // Ctrl + left-click on the player's own grid: with the trash bin open the
        // item goes in, otherwise it moves between the main grid and its
        // equipment slot. With a container open or something on the cursor the
        // game stays in charge.
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        static class CtrlClickToBin
        {
            /// <summary>
            /// Returning false skips the game's OnSelectedItem. Returning true lets it run.
            /// </summary>
            static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
                InventoryGrid.Modifier mod)
            {
                try
                {
                    // Anything but a plain Ctrl+click with an empty cursor and no container open
                    // is left to the game.
                    if (mod != InventoryGrid.Modifier.Move || item == null
                        || InvBridge.DragItem != null || InvBridge.ContainerOpen) return true;
                    Player p = Player.m_localPlayer;
                    // Only clicks on the player's own grid are handled here. The bin's grid and
                    // other grids fall through.
                    if (p == null || grid == null || grid.GetInventory() != p.GetInventory()) return true;

                    if (Open)
                    {
                        // Quest items are refused. The click is swallowed and nothing moves.
                        if (item.m_shared.m_questItem) return false;
                        if (!Inv.CanAddItem(item))
                        { p.Message(MessageHud.MessageType.Center, "The trash bin is full"); return false; }
                        // Unequipped before the move, so the item doesn't stay worn while in the
                        // bin.
                        p.RemoveEquipAction(item); p.UnequipItem(item);
                        Inv.MoveItemToThis(p.GetInventory(), item);
                        __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                        try { mUpdateCrafting?.Invoke(__instance, null); }
                        catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Inventory\\TrashBin.cs", 163, "Prefix"); }
                        return false;        // skip the game's own handling
                    }

                    // Bin closed: an item with an equipment slot that isn't worn
                    // gets equipped; anything sitting in an equipment slot moves
                    // to a free cell of the main grid.
                    if (!InventorySlots.Enabled) return true;        // pockets off: vanilla
                    if (InventorySlots.EquipKindFor(item) != InventorySlots.Kind.None && !p.IsItemEquiped(item))
                    {
                        p.EquipItem(item);
                        __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                        return false;
                    }
                    if (InventorySlots.IsEquipKind(InventorySlots.KindAt(item.m_gridPos.x, item.m_gridPos.y)))
                    {
                        Vector2i freeCell = InventorySlots.FreeMainCell(p.GetInventory(), false);
                        // x below zero means the main grid has no free cell. The item stays in its
                        // slot.
                        if (freeCell.x < 0)
                        { p.Message(MessageHud.MessageType.Center, "$inventory_full"); return false; }
                        p.RemoveEquipAction(item); p.UnequipItem(item);
                        InventorySlots.MoveWithin(p.GetInventory(), item, freeCell);
                        __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Trash bin Ctrl+click: " + e.Message);
                    // On any error the game's own handler runs, so the click is never lost.
                    return true;
                }
            }
        }

        // Closes the bin, handing its items back, the moment the inventory UI
        // is gone, a container opens, the player is gone or the UI is disabled.
        public class Watch : MonoBehaviour
        {
            void LateUpdate()
            {
                if (!Open) return;
                // A container opening closes the bin, matching the panel, which is hidden while a
                // container is open.
                if (!InventoryGui.IsVisible() || InvBridge.ContainerOpen
                    || Player.m_localPlayer == null || !Plugin.Enabled.Value)
                    TrashBin.Close();      // hands everything back and marks it closed
            }
        }
    }
}
