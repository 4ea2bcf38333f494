/*
 * Builds a controller context menu for the inventory item that the pad selection points at. Chosen
 * resolves the selection either through a RuneSlot's grid and cell, or through an
 * InventoryElement's parent grid and the game's private GetButtonPos. Show then collects labelled
 * actions that call the game's own Player, Inventory and InventoryGui methods, and passes them to
 * PadOptions, anchored on the selection. Delete is offered only when PovBridge is present and its
 * trash-mode type resolves; that lookup happens once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// The options menu for the inventory: whatever row the controller points
    /// at, resolved to its (inventory, item). Actions go to the game's own
    /// methods.
    /// </summary>
    internal static class InventoryOptions
    {
        /// <summary>
        /// Private game methods are looked up once; a null result disables the split option or the
        /// element path.
        /// </summary>
        private static readonly MethodInfo Split = AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog");
        private static readonly MethodInfo ButtonPos = AccessTools.Method(typeof(InventoryGrid), "GetButtonPos");

        /// <summary>The pointed item (bag/chest grid row or equipped slot).</summary>
        public static bool Chosen(out ItemDrop.ItemData item, out Inventory inv)
        {
            // On a false return, item is null, though inv may already be set.
            item = null;
            inv = null;
            GameObject go = Pad.Selected;
            RuneSlot slot = go != null ? go.GetComponent<RuneSlot>() : null;
            if (slot != null && slot.Grid != null)
            {
                // Grid is a delegate, so the slot's current grid is fetched each time.
                InventoryGrid g = slot.Grid();
                inv = g != null ? g.GetInventory() : null;
                item = inv == null ? null : inv.GetItemAt(slot.Pos.x, slot.Pos.y);
                return item != null;
            }
            InventoryElement el = go != null ? go.GetComponent<InventoryElement>() : null;
            InventoryGrid grid = el != null ? el.GetComponentInParent<InventoryGrid>() : null;
            if (grid == null) return false;
            inv = grid.GetInventory();
            if (inv == null || ButtonPos == null) return false;
            // GetButtonPos maps the element to its grid cell.
            Vector2i p = (Vector2i)ButtonPos.Invoke(grid, new object[] { el.gameObject });
            item = inv.GetItemAt(p.x, p.y);
            return item != null;
        }

        public static void Show()
        {
            Player p = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (p == null || gui == null || !Chosen(out ItemDrop.ItemData item, out Inventory inv)) return;
            GameObject anchor = Pad.Selected;
            Inventory bag = p.GetInventory();
            List<(string, Action)> options = new List<(string, Action)>();
            // Label choice: an equipped item gets Unequip, otherwise an equipable one gets Equip,
            // otherwise Use.
            options.Add((p.IsItemEquiped(item) ? "Unequip" : item.IsEquipable() ? "Equip" : "Use",
                // the game's own UseItem picks equip/consume
                () => p.UseItem(inv, item, true)));
            // Only stacks of more than one can be split.
            if (item.m_stack > 1 && Split != null) options.Add(("Split stack", () => Split.Invoke(gui, new object[] { item, inv })));
            // The chest is known only while a container is open and the private field read
            // succeeds.
            Inventory chest = gui.IsContainerOpen() ? ContainerInv(gui) : null;
            if (chest != null)
            {
                // Equipped items are never moved, and an item gets a move option only when it is
                // in the bag or in that chest.
                if (inv == bag && !p.IsItemEquiped(item)) options.Add(("Move to chest", () => chest.MoveItemToThis(bag, item)));
                else if (inv == chest) options.Add(("Move to bag", () => bag.MoveItemToThis(chest, item)));
            }
            if (!p.IsItemEquiped(item)) options.Add(("Drop", () => p.DropItem(inv, item, item.m_stack)));
            // Delete is offered only for unequipped items in the player's own bag.
            if (inv == bag && !p.IsItemEquiped(item) && PovDelete != null)
                options.Add(("Delete", () => DeleteWithPov(item)));
            PadOptions.Show(anchor, options);
        }

        private static Inventory ContainerInv(InventoryGui gui)
        {
            try
            {
                FieldInfo f = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
                Container c = f == null ? null : f.GetValue(gui) as Container;
                return c == null ? null : c.GetInventory();
            }
            catch { return null; }
        }

        private static Type trash;
        private static bool looked;
        private static Type PovDelete
        {
            get
            {
                if (!looked)
                {
                    // Set before the lookup, so a failed lookup is not repeated.
                    looked = true;
                    trash = PovBridge.Present ? AccessTools.TypeByName("PassiveTree.UI.TrashMode") : null;
                }
                return trash;
            }
        }

        /// <summary>
        /// PoV's trash mode, driven directly: entered if not active, the item
        /// toggled and the deletion confirmed.
        /// </summary>
        private static void DeleteWithPov(ItemDrop.ItemData item)
        {
            try
            {
                Type t = PovDelete;
                if (t == null) return;
                object on = AccessTools.Property(t, "Active")?.GetValue(null);
                // Enters trash mode unless Active reads as true; Toggle then marks the item and
                // Press confirms. Methods that are not found are skipped.
                if (!(on is bool b) || !b) AccessTools.Method(t, "Enter")?.Invoke(null, null);
                AccessTools.Method(t, "Toggle")?.Invoke(null, new object[] { item });
                AccessTools.Method(t, "Press")?.Invoke(null, null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Delete: " + e.Message); }
        }
    }
}
