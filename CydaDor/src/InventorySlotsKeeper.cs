using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace CydaDor
{
    /// <summary>
    /// Per-frame keeper for the extended inventory cells. It moves equipped items into their dedicated cells and
    /// keeps the wrist and quiver rows tidy. Charms placed in those cells are mirrored as status effects.
    /// </summary>
    public class InventorySlotsKeeper : MonoBehaviour
    {
        private void Start() {
            // Clears the talisman extension's inventory slot field, if that extension is loaded.
            try {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                    FieldInfo marker = assembly.GetType("RuneheimSouls.Talismans", false)
                        ?.GetField("InventorySlot", BindingFlags.Public | BindingFlags.Static);
                    // Only the first assembly defining the type is touched.
                    if (marker != null) { marker.SetValue(null, null); break; }
                }
            } catch (Exception ex) {
                RhSafe.Swallowed(ex, "CydaDor\\Inventory\\InventorySlots.cs", 537, "Start");
            }
        }

        /// <summary>
        /// Cell to the item seen there at the end of the previous pass. This lets an item that
        /// moved out of its cell read as an unequip rather than be snapped back.
        /// </summary>
        private readonly Dictionary<Vector2i, ItemDrop.ItemData> last = new Dictionary<Vector2i, ItemDrop.ItemData>();
        /// <summary>
        /// Name hash to the charm whose effect this keeper added. It holds only effects added here.
        /// </summary>
        private readonly Dictionary<int, ItemDrop.ItemData> charmEffects = new Dictionary<int, ItemDrop.ItemData>();
        /// <summary>
        /// Reused every frame rather than allocated.
        /// </summary>
        private readonly List<ItemDrop.ItemData> scratch = new List<ItemDrop.ItemData>();
        private readonly HashSet<int> wanted = new HashSet<int>();
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility =
            RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_utilityItem", "CydaDor\\Inventory\\InventorySlots.cs", 524);

        /// <summary>
        /// Runs the keeper once per frame. When the feature is off, there is no local player, the inventory is not
        /// extended or the player is dead, the mirrored charm effects are cleared instead.
        /// </summary>
        private void LateUpdate() {
            Player player = Player.m_localPlayer;
            Inventory inv = player != null ? player.GetInventory() : null;
            if (!InventorySlots.Enabled || inv == null || !InventorySlots.IsExtended(inv) || player.IsDead()) {
                ClearCharms(player);
                return;
            }
            try {
                Keep(player, inv);
            } catch (Exception ex) {
                // The rest of this pass is skipped, and the next frame starts over.
                Plugin.Log.LogWarning("Inventory slots: " + ex.Message);
            }
        }

        private void Keep(Player p, Inventory inv) {
            ItemDrop.ItemData utility = Utility(p);
            // Without POV, an equipped quiver in the utility slot is unequipped and moved to the quiver cell if it is free.
            if (!PovBridge.Active && InventorySlots.IsQuiverItem(utility)) {
                // The quiver is unequipped even when the quiver cell is occupied and it stays
                // where it is.
                p.UnequipItem(utility, true);
                Vector2i qc = InventorySlots.CellOf(InventorySlots.Kind.QuiverPiece, 0);
                if (inv.GetItemAt(qc.x, qc.y) == null) InventorySlots.MoveWithin(inv, utility, qc);
            }

            // The loop works on a snapshot, so the moves and unequips made while walking it do not
            // change the list being enumerated.
            scratch.Clear();
            scratch.AddRange(inv.GetAllItems());
            foreach (ItemDrop.ItemData item in scratch) {
                if (!p.IsItemEquiped(item)) continue;
                InventorySlots.Kind required = InventorySlots.EquipKindFor(item);
                if (required == InventorySlots.Kind.None) continue;         // no dedicated cell for this item
                if (required == InventorySlots.Kind.Trinket && !PovBridge.IsFirstTrinket(p, item)) continue; // only the first POV trinket gets the cell
                Vector2i cell = InventorySlots.CellOf(required, 0);
                if (item.m_gridPos.x == cell.x && item.m_gridPos.y == cell.y) continue;

                // An item that was last seen in the cell (or whose remembered item is gone) and now sits in the main grid is unequipped instead of moved back.
                ItemDrop.ItemData expelled;
                if (last.TryGetValue(cell, out expelled) &&
                    (object.ReferenceEquals(expelled, item) || !inv.ContainsItem(expelled)) && InventorySlots.IsMain(item.m_gridPos.y)) {
                    p.UnequipItem(item, true);
                    last.Remove(cell);
                    continue;
                }

                ItemDrop.ItemData occupant = inv.GetItemAt(cell.x, cell.y);
                if (occupant != null && p.IsItemEquiped(occupant)) continue; // an equipped item already holds the cell
                // A loose item in the cell is pushed to the main grid before the equipped item
                // takes its place.
                if (occupant != null) InventorySlots.MoveWithin(inv, occupant, InventorySlots.FreeMainCell(inv, false));
                InventorySlots.MoveWithin(inv, item, cell);
                // Remembering the item makes a later move out of the cell count as an unequip.
                last[cell] = item;
            }

            // Extra rows: items not allowed in a cell go to the main grid; unequipped items in equip cells are equipped,
            // or moved out if they were already seen there; the cell contents are remembered for the next frame.
            for (int y = 4; y < 6; y++) {
                // Rows 4 and 5 are the extra rows.
                for (int x = 0; x < inv.GetWidth(); x++) {
                    Vector2i cell = new Vector2i(x, y);
                    InventorySlots.Kind kind = InventorySlots.KindAt(x, y);
                    ItemDrop.ItemData item = inv.GetItemAt(x, y);
                    ItemDrop.ItemData seen;
                    last.TryGetValue(cell, out seen);

                    if (item != null && !InventorySlots.Allowed(kind, item)) {
                        InventorySlots.MoveWithin(inv, item, InventorySlots.FreeMainCell(inv, false));
                        last.Remove(cell);
                        continue;
                    }
                    if (item != null && InventorySlots.IsEquipKind(kind) && !p.IsItemEquiped(item)) {
                        // An item already in the cell last frame that is now unequipped was
                        // unequipped while in place, so it leaves the cell. An item that has just
                        // arrived is equipped instead.
                        if (object.ReferenceEquals(seen, item)) InventorySlots.MoveWithin(inv, item, InventorySlots.FreeMainCell(inv, false));
                        else p.EquipItem(item, true);
                    }
                    // Empty cells drop their entry, so the next frame does not compare against a
                    // stale item.
                    if (item != null) last[cell] = item;
                    else last.Remove(cell);
                }
            }

            // A charm alone in the second charm cell moves to the first, unless it is being dragged.
            Vector2i w0 = InventorySlots.CellOf(InventorySlots.Kind.Charm, 0);
            Vector2i w1 = InventorySlots.CellOf(InventorySlots.Kind.Charm, 1);
            ItemDrop.ItemData o = inv.GetItemAt(w1.x, w1.y);
            // The item held by a drag stays where the drag left it.
            if (o != null && inv.GetItemAt(w0.x, w0.y) == null && !object.ReferenceEquals(o, InvBridge.DragItem)) {
                InventorySlots.MoveWithin(inv, o, w0);
                last.Remove(w1);
                last[w0] = o;
            }
            // Without POV, a quiver item's equipped flag follows whether it sits in the quiver cell, unless the player has it equipped.
            if (!PovBridge.Active) {
                foreach (ItemDrop.ItemData q in scratch)
                    if (InventorySlots.IsQuiverItem(q)) {
                        bool onQuiver = InventorySlots.KindAt(q.m_gridPos.x, q.m_gridPos.y) == InventorySlots.Kind.QuiverPiece;
                        // Only the flag is written, and an item the player has equipped keeps its
                        // state.
                        if (q.m_equipped != onQuiver && !p.IsItemEquiped(q)) q.m_equipped = onQuiver;
                    }
            }

            // Ammo stacks above the maximum stack size outside the quiver cells are capped; an item being dragged is left alone.
            foreach (ItemDrop.ItemData item in scratch) {
                // The snapshot is from the start of the pass, so items no longer in the inventory
                // are skipped.
                if (InventorySlots.IsAmmo(item) && item != InvBridge.DragItem && item.m_stack > item.m_shared.m_maxStackSize
                    && inv.ContainsItem(item) && InventorySlots.KindAt(item.m_gridPos.x, item.m_gridPos.y) != InventorySlots.Kind.Quiver)
                    InventorySlots.CapStack(inv, item);
            }

            if (PovBridge.Active) PovBridge.Tick(p, inv);
            else KeepCharms(p, inv);
        }

        private void KeepCharms(Player p, Inventory inv)
        {
            // The two charm cells and the quiver cell apply their items' equip status effects, keyed by name hash.
            // Effects added here are removed once their cell no longer holds them, unless the utility item provides the same effect.
            wanted.Clear();
            SEMan man = p.GetSEMan();
            for (int i = 0; i < 3; i++) {
                // Indices 0 and 1 are the charm cells, and index 2 is the quiver cell.
                Vector2i cell = i < 2 ? InventorySlots.CellOf(InventorySlots.Kind.Charm, i) : InventorySlots.CellOf(InventorySlots.Kind.QuiverPiece, 0);
                ItemDrop.ItemData charm = inv.GetItemAt(cell.x, cell.y);
                StatusEffect effect = charm != null ? charm.m_shared.m_equipStatusEffect : null;
                if (effect == null) continue;
                int hash = effect.NameHash();
                wanted.Add(hash);
                // An effect that is already active is neither added again nor tracked, so only
                // effects this keeper added are ever removed here.
                if (!man.HaveStatusEffect(hash)) {
                    man.AddStatusEffect(effect, false, charm.m_quality, 0f, -1);
                    charmEffects[hash] = charm;
                }
            }
            ItemDrop.ItemData utility = Utility(p);
            // Zero stands for no utility effect.
            int utilityHash = utility != null && utility.m_shared.m_equipStatusEffect != null ? utility.m_shared.m_equipStatusEffect.NameHash() : 0;
            // Keys are gathered first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            List<int> drop = null;
            foreach (var pair in charmEffects)
                if (!wanted.Contains(pair.Key)) (drop ?? (drop = new List<int>())).Add(pair.Key);
            if (drop != null)
                foreach (int hash in drop) {
                    // The equipped utility item supplies this same effect, so it stays active, but
                    // the keeper stops tracking it.
                    if (hash != utilityHash) man.RemoveStatusEffect(hash, false);
                    charmEffects.Remove(hash);
                }
        }

        /// <summary>
        /// Removes every status effect this keeper added for charms and forgets them. Called from LateUpdate while the
        /// feature is inactive; with no player the tracking is simply cleared.
        /// </summary>
        private void ClearCharms(Player p)
        {
            // This runs every frame while the feature is inactive, and the empty check keeps that
            // cheap.
            if (charmEffects.Count == 0) return;
            // Without a player there is no status effect manager to remove from, so tracking is
            // only dropped.
            if (p != null) foreach (int hash in charmEffects.Keys) p.GetSEMan().RemoveStatusEffect(hash, false);
            charmEffects.Clear();
        }
    }
}
