/*
 * Extends the local player's inventory grid with two rows of typed cells under the four storage
 * rows, and adds bonus storage rows below those, using Harmony patches on the game's Player,
 * Humanoid and Inventory code. A Player.Awake postfix grows the inventory and registers it in the
 * extended set. Most patches check that set and leave other inventories to the game. Slot searches
 * and free-slot counts are redirected to the main rows. AddItem prefixes enforce the cell rules
 * and merge coins into the wallet and arrows into the quiver up to QuiverStack. The Loading flag,
 * set around Player.Load, lets saved items bypass the cell rules, and CapStack splits oversized
 * ammo stacks when they reach a grave or another inventory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;

// Adds two rows under the inventory's storage grid: an equipment row (helmet, chest,
// legs, cape, belt, trinket, quiver and a quiver piece) and a row with two charm
// cells, a key cell, a wallet and three food cells. Bonus storage rows continue the
// grid below them.
namespace CydaDor
{
    public static class InventorySlots
    {
        /// <summary>
        /// Cell types for the extra rows. None marks a cell that takes no item, and Pov a cell
        /// decided by PovBridge. IsEquipKind depends on the declared order from Helmet to Quiver,
        /// so QuiverPiece, declared last, falls outside that range.
        /// </summary>
        public enum Kind
        {
            None, Helmet, Chest, Legs, Cape, Belt, Trinket, Quiver, Talisman, Charm, Key, Wallet, Food, Pov,
            QuiverPiece
        }

        public const int MainRows = 4;
        public const int ExtraRows = 2;           // equipment row, then charms, key, wallet and food
        /// <summary>
        /// Upper bound for BonusSlots, which is four rows of eight.
        /// </summary>
        private const int MaxBonusSlots = 32;
        /// <summary>
        /// The quiver cell can hold up to this many of one ammo type, above the item's own max
        /// stack size. CapStack splits such stacks back down when they leave.
        /// </summary>
        public const int QuiverStack = 300;

        /// <summary>
        /// Indexed [row, column]. Row 0 is grid row MainRows (4) and row 1 is grid row 5, and the
        /// column is the grid x. The last cell of row 1 is None, so nothing can be dropped there.
        /// </summary>
        private static readonly Kind[,] cells = {
            { Kind.Helmet, Kind.Chest, Kind.Legs, Kind.Cape, Kind.Belt, Kind.Trinket, Kind.Quiver, Kind.QuiverPiece },
            { Kind.Charm, Kind.Charm, Kind.Key, Kind.Wallet, Kind.Food, Kind.Food, Kind.Food, Kind.None }
        };

        /// <summary>
        /// Holds the inventories that PlayerAwake grew. Membership is what switches on the
        /// Inventory patches below, and Player.OnDestroy removes the entry.
        /// </summary>
        private static readonly HashSet<Inventory> extended = new HashSet<Inventory>();
        /// <summary>
        /// Direct access to Inventory's private item list. Edits made through it skip AddItem's
        /// rules, so the code here calls Changed after writing to it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items = RhSafe.FieldRef<Inventory, List<ItemDrop.ItemData>>("m_inventory");
        /// <summary>
        /// Inventory.Changed found by reflection. If it is missing this stays null and
        /// Changed(Inventory) does nothing.
        /// </summary>
        private static readonly MethodInfo mChanged = AccessTools.Method(typeof(Inventory), "Changed");

        // True while the player's saved data is loading.
        public static bool Loading;

        // Storage slots beyond the 32 base slots: the server's inventory size, a worn
        // backpack and the bag rows, capped at MaxBonusSlots.
        public static int BonusSlots
        {
            get
            {
                // Gives no bonus rows while the feature is off or the server's inventory size is
                // not yet known.
                if (!Enabled || InvServer.ServerInvSize == null) return 0;
                // Example: a server size of 48 gives 48 - 32 = 16, clamped to 0..24, plus a
                // backpack's 8 and one bag row's 8, which is 32. A server size of 60 gives 28,
                // clamped to 24, plus 8 for a backpack, which is also 32, the cap.
                return Mathf.Min(MaxBonusSlots,
                    Mathf.Clamp(Mathf.RoundToInt(InvServer.ServerInvSize.Value - 32f), 0, 24)
                    + BackpackSlots + 8 * PovBridge.ExtraBagRows
                    + 8 * VanillaPockets.Rows(Player.m_localPlayer));
            }
        }
        // One extra storage row of eight while a backpack is equipped.
        public static int BackpackSlots
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null) return 0;
                // Only the two exact prefab names count. The first match returns, so at most 8
                // slots are added however many are worn.
                foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                {
                    string prefab = it?.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                    if (prefab == "COAH_Backpack3" || prefab == "COAH_Backpack4") return 8;
                }
                return 0;
            }
        }
        /// <summary>
        /// Rounds up. For example, 20 bonus slots give 3 rows, and IsMain(x, y) masks the four
        /// unused cells of the last row.
        /// </summary>
        public static int BonusRows => (BonusSlots + 7) / 8;   // eight items a row
        /// <summary>
        /// First row past the bonus rows. With no bonus slots this is 6, just below the two extra
        /// rows.
        /// </summary>
        private static int StorageEnd => MainRows + ExtraRows + BonusRows;

        // Rows the grid renders; with PoV live at least 15.
        public static int Height => PovBridge.Active ? Mathf.Max(StorageEnd, 15) : StorageEnd;

        // Storage row or one of the bonus rows under it: are main slots.
        public static bool IsMain(int y) => y < MainRows || (y >= MainRows + ExtraRows && y < StorageEnd);
        /// <summary>
        /// For bonus rows, the cell index counts from the first bonus row. With BonusSlots = 20,
        /// row 6 allows x 0..7, while row 8 gives 16 + x &lt; 20, so only x 0..3 pass. IsMain(y)
        /// alone accepts the whole row.
        /// </summary>
        public static bool IsMain(int x, int y) => y < MainRows ? x >= 0 && x < 8
            : (IsMain(y) && x >= 0 && x < 8 && (y - MainRows - ExtraRows) * 8 + x < BonusSlots);

        // Storage rows, then the bonus rows below the extra rows.
        public static IEnumerable<int> MainRowOrder()
        {
            // Yields rows 0..3, then jumps over the two extra rows to the bonus rows, so callers
            // never see a typed cell.
            for (int y = 0; y < MainRows; y++) yield return y;
            for (int y = MainRows + ExtraRows; y < StorageEnd; y++) yield return y;
        }

        // On with the setting; with PoV present only while it is wanted or active.
        public static bool Enabled => Plugin.ExtraSlots != null && Plugin.ExtraSlots.Value
            && (!PovBridge.Present || PovBridge.Wanted || PovBridge.Active);
        /// <summary>
        /// Main rows return None here. Callers tell storage apart with IsMain, not with KindAt.
        /// </summary>
        public static Kind KindAt(int x, int y)
        {
            // The extra rows are checked before PovBridge, so a PovBridge cell can never override
            // them.
            if (y >= MainRows && y < MainRows + ExtraRows && x >= 0 && x < 8) return cells[y - MainRows, x];
            if (PovBridge.IsCell(x, y)) return Kind.Pov;
            return Kind.None;
        }
        /// <summary>
        /// Pov cells are decided by PovBridge. Every other cell goes through Allowed, which accepts
        /// a null item, so checks with no item pass.
        /// </summary>
        public static bool AllowedAt(int x, int y, ItemDrop.ItemData it)
        {
            Kind k = KindAt(x, y);
            return k == Kind.Pov ? PovBridge.Accepts(x, y, it) : Allowed(k, it);
        }
        /// <summary>
        /// Finds the nth cell of a kind in row-major order, because the post-decrement compares
        /// before counting down. CellOf(Kind.Charm, 1) gives (1, 5). A kind with no cell, such as
        /// Talisman, or an nth past the last match, such as Food 3, gives (-1, -1).
        /// </summary>
        public static Vector2i CellOf(Kind k, int nth = 0)
        {
            for (int r = 0; r < ExtraRows; r++)
                for (int c = 0; c < 8; c++)
                    if (cells[r, c] == k && nth-- == 0) return new Vector2i(c, MainRows + r);
            return new Vector2i(-1, -1);
        }
        public static bool IsExtended(Inventory inv) => inv != null && extended.Contains(inv);
        public static Inventory PlayerInv => Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;

        public static void Changed(Inventory inv)
        {
            // Calls Inventory.Changed with two false arguments. Any exception goes to
            // RhSafe.Swallowed instead of reaching the caller.
            try { mChanged?.Invoke(inv, new object[] { false, false }); } catch (Exception ex) { RhSafe.Swallowed(ex); }
        }

        /// <summary>
        /// Matches on the shared name token, so every item with that name counts as coins.
        /// </summary>
        public static bool IsCoins(ItemDrop.ItemData it) => it != null && it.m_shared.m_name == "$item_coins";

        /// <summary>
        /// The item needs the Consumable type and at least one positive food, stamina or eitr
        /// value.
        /// </summary>
        public static bool IsFood(ItemDrop.ItemData it) =>
            it != null && (it.m_shared.m_food > 0f || it.m_shared.m_foodStamina > 0f || it.m_shared.m_foodEitr > 0f) && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;

        /// <summary>
        /// Case-insensitive substring test: the name must contain "key" and must not contain
        /// "fragment".
        /// </summary>
        public static bool IsKey(ItemDrop.ItemData it) =>
            it != null && it.m_shared.m_name.ToLowerInvariant().Contains("key") && !it.m_shared.m_name.ToLowerInvariant().Contains("fragment");

        /// <summary>
        /// A utility item counts as a charm when its equip effect is SE_Demister or SE_Finder, or
        /// when its prefab is named Demister or Wishbone.
        /// </summary>
        public static bool IsCharm(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return false;
            StatusEffect se = it.m_shared.m_equipStatusEffect;
            if (se is SE_Demister || se is SE_Finder) return true;
            string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            return prefab == "Demister" || prefab == "Wishbone";
        }

        public static bool IsAmmo(ItemDrop.ItemData it) => it != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;

        // Arrows the quiver cell can still take on top of a matching stack.
        private static int QuiverRoom(Inventory inv, ItemDrop.ItemData item)
        {
            // Looks only at the quiver cell. Example: 250 arrows of the same type there leave 50
            // of room, and an empty cell or a different ammo type leaves 0. Mathf.Max keeps a
            // stack already above QuiverStack from giving negative room.
            Vector2i quiverCell = CellOf(Kind.Quiver);
            ItemDrop.ItemData q = inv.GetItemAt(quiverCell.x, quiverCell.y);
            return q != null && item != null && q.IsSameType(item) ? Mathf.Max(0, QuiverStack - q.m_stack) : 0;
        }

        // Splits a stack above its max stack size into extra stacks; what fits nowhere
        // is dropped at the local player's feet.
        public static void CapStack(Inventory inv, ItemDrop.ItemData it)
        {
            // Example: a stack of 250 with a max of 100 gives extra = 150. The original keeps 100,
            // and clones of 100 and 50 follow. The max < 1 check stops the loop before
            // Mathf.Min(extra, 0) could leave extra unchanged forever.
            int max = it.m_shared.m_maxStackSize, extra = it.m_stack - max;
            if (extra <= 0 || max < 1) return;
            it.m_stack = max;
            Player p = Player.m_localPlayer;
            for (; extra > 0; )
            {
                // Clone copies the equipped flag, so it is cleared to keep split parts from
                // counting as worn.
                ItemDrop.ItemData rest = it.Clone();
                rest.m_stack = Mathf.Min(extra, max);
                rest.m_equipped = false;
                // The remaining amount is updated before the add attempt, so the loop ends
                // whatever AddItem does.
                extra -= rest.m_stack;
                // The part first tries this inventory. If that fails and this is not the local
                // player's own inventory, it tries the player's inventory. If that also fails, the
                // part is dropped one unit ahead of and above the player.
                if (!inv.AddItem(rest) && (p == null || inv == p.GetInventory() || !p.GetInventory().AddItem(rest)) && p != null)
                    ItemDrop.DropItem(rest, rest.m_stack, p.transform.position + p.transform.forward + Vector3.up, p.transform.rotation);
            }
        }

        // Utility items that are no charm and carry "quiver" in their prefab or name.
        public static bool IsQuiverItem(ItemDrop.ItemData it)
        {
            // Charms are excluded first, so a charm never counts as a quiver item even if its name
            // contains "quiver".
            if (it == null || it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || IsCharm(it)) return false;
            string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            return prefab.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0
                || it.m_shared.m_name.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool Allowed(Kind k, ItemDrop.ItemData it)
        {
            // A null item is accepted for every kind, None included, before the switch is reached.
            if (it == null) return true;
            var t = it.m_shared.m_itemType;
            switch (k)
            {
                case Kind.Helmet:  return t == ItemDrop.ItemData.ItemType.Helmet;
                case Kind.Chest:   return t == ItemDrop.ItemData.ItemType.Chest;
                case Kind.Legs:    return t == ItemDrop.ItemData.ItemType.Legs;
                case Kind.Cape:    return t == ItemDrop.ItemData.ItemType.Shoulder;
                // While PoV is active, PovBridge decides what goes in the belt cell. Otherwise a
                // belt takes utility items that are neither charms nor quiver items, which keeps
                // the belt, charm and quiver piece sets apart.
                case Kind.Belt:    return PovBridge.Active ? PovBridge.AcceptsCell("belt", it)
                    : (t == ItemDrop.ItemData.ItemType.Utility && !IsCharm(it) && !IsQuiverItem(it));
                // The quiver piece cell is closed whenever PoV is active.
                case Kind.QuiverPiece: return !PovBridge.Active && IsQuiverItem(it);
                case Kind.Trinket: return t == ItemDrop.ItemData.ItemType.Trinket;
                // Any ammo fits, and so does whatever PovBridge accepts for "quiver", whether or
                // not it is active.
                case Kind.Quiver:  return t == ItemDrop.ItemData.ItemType.Ammo || PovBridge.AcceptsCell("quiver", it);
                case Kind.Charm:   return IsCharm(it);
                case Kind.Key:     return IsKey(it);
                case Kind.Wallet:  return IsCoins(it);
                case Kind.Food:    return IsFood(it);
                default: return false;
            }
        }

        /// <summary>
        /// Covers the seven kinds from Helmet through Quiver by enum order. QuiverPiece and the
        /// row-two kinds are not equipment here.
        /// </summary>
        public static bool IsEquipKind(Kind k) => k >= Kind.Helmet && k <= Kind.Quiver;
        /// <summary>
        /// Returns the first kind whose rule accepts the item, in this order, so Belt is tried
        /// before Quiver.
        /// </summary>
        public static Kind EquipKindFor(ItemDrop.ItemData it)
        {
            if (it == null) return Kind.None;
            foreach (Kind k in new[] { Kind.Helmet, Kind.Chest, Kind.Legs, Kind.Cape, Kind.Belt, Kind.Trinket, Kind.Quiver })
                if (Allowed(k, it)) return k;
            return Kind.None;
        }

        /// <summary>
        /// By default the search starts at the last bonus row and works upward. topFirst starts at
        /// row 0 instead. Within a row cells are scanned left to right, IsMain limits x to 0..7,
        /// and a full grid gives (-1, -1).
        /// </summary>
        public static Vector2i FreeMainCell(Inventory inv, bool topFirst = false)
        {
            var rows = new List<int>(MainRowOrder());
            if (!topFirst) rows.Reverse();
            foreach (int y in rows)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (IsMain(x, y) && inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        // Sizes the local player's inventory to Height and moves items out of rows
        // that no longer hold them into free storage cells.
        public static void ApplySize()
        {
            try
            {
                Player player = Player.m_localPlayer;
                Inventory inv = player != null ? player.GetInventory() : null;
                // Only inventories registered by PlayerAwake are resized.
                if (inv == null || !IsExtended(inv)) return;
                int h = Height;
                // The grid grows before any moves, so items keep valid positions while they are
                // moved.
                if (inv.GetHeight() < h) inv.SetHeight(h);
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(Items.Invoke(inv)))
                {
                    Vector2i gp = it.m_gridPos;
                    // An item stays put when it is above the new height and sits in an extra row,
                    // a usable main cell or a Pov cell. Anything else moves, such as an item in a
                    // bonus cell that IsMain now masks because the backpack came off.
                    if (gp.y < h && (gp.y < MainRows + ExtraRows || IsMain(gp.x, gp.y)
                        || PovBridge.IsCell(gp.x, gp.y))) continue;
                    Vector2i to = FreeMainCell(inv, true);
                    // With no free cell the method stops before shrinking. The height stays at its
                    // old value and the remaining items keep their places until the player makes
                    // room.
                    if (to.x < 0)
                    {
                        player.Message(MessageHud.MessageType.Center, "Inventory is shrinking: make room for the items in the last rows");
                        return;
                    }
                    it.m_gridPos = to;
                }
                // Shrinking happens only after every out-of-range item has moved. Example: Height
                // drops from 8 to 7, row 7's items go to top-first free cells, and then
                // SetHeight(7) runs.
                if (inv.GetHeight() != h) inv.SetHeight(h);
                Changed(inv);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Inventory size: " + ex.Message); }
        }

        // Move within one inventory by taking the item out first, so AddItem never
        // stacks with it or bounces off a rule. Returns false when `to` is unusable.
        public static bool MoveWithin(Inventory inv, ItemDrop.ItemData it, Vector2i to)
        {
            // Only grid positions are rewritten: no AddItem call is made and no cell rule is
            // checked, so callers must pick a legal target. This returns true for any usable
            // target, including the cell the item already holds.
            if (inv == null || it == null || to.x < 0) return false;
            ItemDrop.ItemData sitting = inv.GetItemAt(to.x, to.y);
            if (sitting == it) return true;
            // When the target is occupied, the occupant takes the mover's old cell, so the two
            // items swap.
            if (sitting != null) sitting.m_gridPos = it.m_gridPos;   // swap: it takes its place
            it.m_gridPos = to;
            Changed(inv);
            return true;
        }

        /// <summary>
        /// Capacity is 32 storage slots plus BonusSlots, minus the items in main cells. Example: 20
        /// bonus slots and 40 stored items leave 12, and typed cells never count.
        /// </summary>
        private static int MainFree(Inventory inv)
        {
            int used = 0;
            foreach (ItemDrop.ItemData it in Items.Invoke(inv))
                if (IsMain(it.m_gridPos.x, it.m_gridPos.y)) used++;
            return MainRows * 8 + BonusSlots - used;
        }

        // A charm in a charm cell, or a quiver item in the quiver piece cell.
        public static bool IsWornCharm(ItemDrop.ItemData it)
        {
            // Judged by grid position, not by the item's equipped flag.
            if (it == null) return false;
            Kind k = KindAt(it.m_gridPos.x, it.m_gridPos.y);
            return k == Kind.Charm ? IsCharm(it) : k == Kind.QuiverPiece && IsQuiverItem(it);
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwake
        {
            /// <summary>
            /// PovBridge.ApplyChoice runs only while no local player exists yet, before Postfix
            /// reads Enabled and Height.
            /// </summary>
            private static void Prefix()
            {
                if (Player.m_localPlayer == null) PovBridge.ApplyChoice();
            }

            private static void Postfix(Player __instance)
            {
                if (!Enabled) return;
                Inventory inv = __instance.GetInventory();
                if (inv == null) return;
                // With PoV present, at least 15 rows are used even when it is not active. Height
                // alone only adds that minimum while PoV is active.
                int h = PovBridge.Present ? Mathf.Max(Height, 15) : Height;
                if (inv.GetHeight() < h) inv.SetHeight(h);
                // The inventory is registered only after it has grown, which enables every check
                // that uses IsExtended.
                extended.Add(inv);
            }
        }

        // Keeps the row count from dropping below Height or under any stored item.
        [HarmonyPatch(typeof(Player), "SetInventorySize")]
        private static class KeepRows
        {
            /// <summary>
            /// Raises the requested row count to Height and to one past the lowest stored item.
            /// Example: a request for 4 with Height 7 and an item at y 8 becomes 9. When PovBridge
            /// is present the request is left as it is.
            /// </summary>
            private static void Prefix(Player __instance, ref int rows)
            {
                if (!IsExtended(__instance.GetInventory())) return;
                if (PovBridge.Present) return;
                int floor = Height;
                foreach (ItemDrop.ItemData it in Items.Invoke(__instance.GetInventory()))
                    floor = Mathf.Max(floor, it.m_gridPos.y + 1);
                if (rows < floor) rows = floor;
            }
        }

        [HarmonyPatch(typeof(Player), "Load")]
        private static class LoadFlag
        {
            /// <summary>
            /// The Finalizer runs even if Load throws, so Loading never stays stuck on true.
            /// </summary>
            private static void Prefix() => Loading = true;
            private static void Finalizer() => Loading = false;
        }

        // Grows the inventory so no item counts as out of bounds.
        [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
        private static class KeepHeight
        {
            /// <summary>
            /// Uses the same floor as KeepRows but sets the height directly, before the game checks
            /// which items are in bounds.
            /// </summary>
            private static void Prefix(Humanoid __instance)
            {
                Inventory inv = __instance.GetInventory();
                if (!IsExtended(inv)) return;
                int floor = Height;
                foreach (ItemDrop.ItemData it in Items.Invoke(inv))
                    floor = Mathf.Max(floor, it.m_gridPos.y + 1);
                if (inv.GetHeight() < floor) inv.SetHeight(floor);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SizeOnSpawn
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player is resized, since ApplySize works on Player.m_localPlayer.
                if (__instance == Player.m_localPlayer) ApplySize();
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerDestroy
        {
            private static void Postfix(Player __instance) => extended.Remove(__instance.GetInventory());
        }

        // Free slots are searched in the storage and bonus rows only.
        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        private static class FindEmpty
        {
            private static void Postfix(Inventory __instance, bool topFirst, ref Vector2i __result)
            {
                // A main cell from the game is kept. Any other result, such as an extra row, a Pov
                // cell or a masked bonus cell, is replaced by a search in the same direction,
                // which may give (-1, -1).
                if (!IsExtended(__instance) || IsMain(__result.x, __result.y)) return;
                __result = FreeMainCell(__instance, topFirst);
            }
        }

        [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
        private static class EmptySlots
        {
            private static void Postfix(Inventory __instance, ref int __result)
            {
                // Typed cells are left out, so an empty wallet or charm cell never counts as room.
                if (IsExtended(__instance)) __result = MainFree(__instance);
            }
        }

        [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
        private static class HaveEmpty
        {
            private static void Postfix(Inventory __instance, ref bool __result)
            {
                if (IsExtended(__instance)) __result = MainFree(__instance) > 0;
            }
        }

        // Room counts free stack space, free main slots and the quiver; coins always fit.
        [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class CanAdd
        {
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                // Inventories not registered in extended keep the game's answer, and so does a
                // null item.
                if (!IsExtended(__instance) || item == null) return;
                // Coins are reported as fitting whatever the room.
                if (IsCoins(item)) { __result = true; return; }
                // A stack of zero or less means the item's whole stack.
                if (stack <= 0) stack = item.m_stack;
                // Example: arrows with a max of 100, 30 of free stack space, 1 free main slot and
                // 50 of quiver room give 30 + 100 + 50 = 180, enough for a stack of up to 180.
                __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                    + MainFree(__instance) * item.m_shared.m_maxStackSize
                    + (IsAmmo(item) ? QuiverRoom(__instance, item) : 0) >= stack;
            }
        }

        // Drops into the extra rows: only fitting items, and the wallet and quiver
        // stack onto what they hold, the quiver up to QuiverStack.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        private static class AddAt
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, int x, int y, ref bool __result)
            {
                // Main cells and saved-data loading go straight to the game's AddItem, so loaded
                // items keep their positions.
                if (!IsExtended(__instance) || IsMain(x, y) || item == null || Loading) return true;
                // A bonus-row cell that IsMain(x, y) masks is refused outright.
                if (IsMain(y)) { __result = false; return false; }
                Kind k = KindAt(x, y);
                if (k == Kind.None || !AllowedAt(x, y, item)) { __result = false; return false; }
                // Typed cells other than the wallet, and the quiver with ammo, pass to the game
                // once the rule check has passed.
                if (k != Kind.Wallet && !(k == Kind.Quiver && IsAmmo(item))) return true;
                ItemDrop.ItemData sitting = __instance.GetItemAt(x, y);
                // An empty cell or a different item type is placed by the game.
                if (sitting == null || !sitting.IsSameType(item)) return true;
                int wanted = Mathf.Min(amount, item.m_stack);
                // Example: 280 arrows in the quiver and 50 offered give wanted 50 and moved 20.
                // The quiver reaches 300, the item keeps 30, and the result is false because only
                // part moved.
                int moved = k == Kind.Quiver ? Mathf.Min(wanted, QuiverStack - sitting.m_stack) : wanted;
                if (moved <= 0) { __result = false; return false; }
                sitting.m_stack += moved;
                item.m_stack -= moved;
                Changed(__instance);
                __result = moved == wanted;
                return false;
            }

            // An oversized quiver stack moved into another inventory is split up there.
            private static void Postfix(Inventory __instance, int x, int y)
            {
                // Runs only for inventories not registered in extended, such as a container, and
                // only with a local player present, since CapStack drops leftovers at that
                // player's feet. A null cell fails IsAmmo.
                if (IsExtended(__instance) || Player.m_localPlayer == null) return;
                ItemDrop.ItemData it = __instance.GetItemAt(x, y);
                if (IsAmmo(it) && it.m_stack > it.m_shared.m_maxStackSize) CapStack(__instance, it);
            }
        }

        // Picked-up arrows fill the quiver first.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new Type[] { typeof(ItemDrop.ItemData) })]
        private static class AddArrows
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!IsExtended(__instance) || !IsAmmo(item) || item.m_stack <= 0) return true;
                // A positive room means the quiver cell holds the same ammo type, so the GetItemAt
                // below is not null.
                int moved = Mathf.Min(item.m_stack, QuiverRoom(__instance, item));
                if (moved <= 0) return true;
                Vector2i cell = CellOf(Kind.Quiver);
                __instance.GetItemAt(cell.x, cell.y).m_stack += moved;
                item.m_stack -= moved;
                // Arrows that are left over continue into the game's AddItem with the reduced
                // stack. The original is skipped only when the quiver took them all.
                if (item.m_stack > 0) return true;
                Changed(__instance);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch]
        private static class LoadQuiver
        {
            private static MethodBase Target
            {
                get
                {
                    // Picks the first declared AddItem overload whose first two parameters are int
                    // and whose fourth is Vector2i. Prepare skips the patch when none is found.
                    foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
                    {
                        ParameterInfo[] p = m.GetParameters();
                        if (m.Name == "AddItem" && p.Length >= 4 && p[0].ParameterType == typeof(int)
                            && p[1].ParameterType == typeof(int) && p[3].ParameterType == typeof(Vector2i))
                            return m;
                    }
                    return null;
                }
            }
            private static bool Prepare() => Target != null;
            private static MethodBase TargetMethod() => Target;
            /// <summary>
            /// __1 and __3 are the second and fourth arguments by position.
            /// </summary>
            private static void Postfix(Inventory __instance, int __1, Vector2i __3)
            {
                // Acts only while loading, and only on an ammo item placed in the quiver cell of a
                // registered inventory.
                if (!Loading || !IsExtended(__instance) || KindAt(__3.x, __3.y) != Kind.Quiver) return;
                ItemDrop.ItemData it = __instance.GetItemAt(__3.x, __3.y);
                // When the second argument is larger than the stack the item ended up with, the
                // stack is raised to it, capped at QuiverStack.
                if (IsAmmo(it) && __1 > it.m_stack) it.m_stack = Mathf.Min(__1, QuiverStack);
            }
        }

        // A quiver piece is not left equipped in the grave, and oversized ammo stacks
        // are split to the normal stack size there.
        [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave")]
        private static class GraveStacks
        {
            /// <summary>
            /// Runs on the source inventory: a quiver item worn in the quiver piece cell is
            /// unequipped before the move.
            /// </summary>
            private static void Prefix(Inventory original)
            {
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(Items.Invoke(original)))
                    if (it.m_equipped && IsQuiverItem(it) && KindAt(it.m_gridPos.x, it.m_gridPos.y) == Kind.QuiverPiece)
                        it.m_equipped = false;
            }

            /// <summary>
            /// Runs on the inventory that received the items, splitting every ammo stack above its
            /// max size.
            /// </summary>
            private static void Postfix(Inventory __instance)
            {
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(Items.Invoke(__instance)))
                    if (IsAmmo(it)) CapStack(__instance, it);
            }
        }

        // Ammo leaves an extended inventory at most one normal stack at a time.
        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        private static class DropStack
        {
            private static void Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref int amount)
            {
                // With a null inventory argument the humanoid's own inventory is checked. Example:
                // dropping 250 arrows with a max of 100 lets only 100 leave per drop.
                if (IsAmmo(item) && IsExtended(inventory ?? __instance.GetInventory()))
                    amount = Mathf.Min(amount, item.m_shared.m_maxStackSize);
            }
        }

        // Coins merge into wallet's single item rather than each pile taking a slot.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new Type[] { typeof(ItemDrop.ItemData) })]
        private static class AddCoins
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only coins with a positive stack going into a registered inventory are handled
                // here.
                if (!IsExtended(__instance) || !IsCoins(item) || item.m_stack <= 0) return true;
                Vector2i cell = CellOf(Kind.Wallet);
                ItemDrop.ItemData wallet = __instance.GetItemAt(cell.x, cell.y);
                if (wallet != null && !wallet.IsSameType(item)) return true;   // something else sits in the wallet
                // When the wallet already holds coins, the stack is added there and the incoming
                // item is not placed in the list.
                if (wallet != null) wallet.m_stack += item.m_stack;
                else
                {
                    // When the wallet is empty, the incoming item object itself moves into the
                    // wallet cell through the raw list, skipping the game's AddItem.
                    item.m_gridPos = cell;
                    Items.Invoke(__instance).Add(item);
                }
                Changed(__instance);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class EquipCharm
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Handles only the local player's charms and quiver items while PoV is inactive.
                // Returning false skips the game's EquipItem, so these items are worn by position
                // alone.
                if (!Enabled || PovBridge.Active || item == null || __instance != Player.m_localPlayer
                    || !(IsCharm(item) || IsQuiverItem(item))) return true;
                Inventory inv = __instance.GetInventory();
                if (!IsExtended(inv) || !inv.ContainsItem(item)) return true;

                // Toggle: a worn quiver piece goes back to storage, bottom-first, and reports not
                // equipped. Otherwise it moves into the piece cell, swapping out any occupant. If
                // storage is full, MoveWithin rejects (-1, -1) and the item stays put.
                if (IsQuiverItem(item))
                {
                    Vector2i cell = CellOf(Kind.QuiverPiece, 0);
                    bool worn = item.m_gridPos.x == cell.x && item.m_gridPos.y == cell.y;
                    MoveWithin(inv, item, worn ? FreeMainCell(inv) : cell);
                    __result = !worn;
                    return false;
                }
                if (KindAt(item.m_gridPos.x, item.m_gridPos.y) == Kind.Charm)
                {   // second click: back to the storage grid, same as a head slot
                    MoveWithin(inv, item, FreeMainCell(inv));
                    __result = false;
                    return false;
                }
                // Fills the first empty charm cell, left before right.
                for (int n = 0; n < 2; n++)
                {
                    Vector2i cell = CellOf(Kind.Charm, n);
                    if (inv.GetItemAt(cell.x, cell.y) == null) { MoveWithin(inv, item, cell); __result = true; return false; }
                }
                // With both charm cells full, the first charm swaps into the clicked item's old
                // cell.
                Vector2i first = CellOf(Kind.Charm, 0);
                MoveWithin(inv, item, first);   // both carried: the click swaps the first
                __result = true;
                return false;
            }
        }
    }
}
