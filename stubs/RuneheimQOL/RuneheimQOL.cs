// Stand-in for Runeheim QOL: the plug-in's config, its inventory actions (sort, pull, store, chest sort) and nearby chest counts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RuneheimQOL
{
    [BepInPlugin("welnelix.runeheimqol", "Runeheim QOL", "1.0.0")]
    public class QolPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ShowDiscoveries;
        public static ConfigEntry<KeyboardShortcut> FreecamKey, LogisticsKey, SortKey, PullKey, StoreKey;
        private void Awake()
        {
            ShowDiscoveries = Config.Bind("Discoveries", "Show on the map", true, "Discovered places are pinned on the map.");
            FreecamKey = Config.Bind("Freecam", "Key", new KeyboardShortcut(KeyCode.B), "Starts and ends freecam building.");
            LogisticsKey = Config.Bind("Logistics", "Toggle key", new KeyboardShortcut(KeyCode.None), "Crafting from nearby chests on / off.");
            SortKey = Config.Bind("Inventory actions", "Sort key", new KeyboardShortcut(KeyCode.None), "Sorts the bag.");
            PullKey = Config.Bind("Inventory actions", "Pull key", new KeyboardShortcut(KeyCode.None), "Tops up stacks from nearby chests.");
            StoreKey = Config.Bind("Inventory actions", "Store key", new KeyboardShortcut(KeyCode.None), "Stores into nearby chests that hold the same item.");
        }
        private void Update()
        {
            if (Player.m_localPlayer == null || !InventoryGui.IsVisible()) return;
            if (SortKey.Value.IsDown()) InvActions.Sort();
            if (PullKey.Value.IsDown()) InvActions.Pull();
            if (StoreKey.Value.IsDown()) InvActions.Store();
        }
    }

    public static class Logistics
    {
        public static float Range = 20f;
        public static IEnumerable<Inventory> Nearby(Player p) => p == null ? Enumerable.Empty<Inventory>() :
            UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c.GetInventory() != null && Vector3.Distance(c.transform.position, p.transform.position) <= Range).Select(c => c.GetInventory());
        public static int NearbyForCraft(Player p, string name) => Nearby(p).Sum(i => i.CountItems(name));
    }

    public static class InvActions
    {
        static readonly FieldInfo current = typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.NonPublic | BindingFlags.Instance);
        static Inventory Bag => Player.m_localPlayer?.GetInventory();
        static bool Loose(ItemDrop.ItemData i) => !i.m_equipped && i.m_gridPos.y > 0;

        public static void Sort() { var inv = Bag; if (inv != null) Arrange(inv, 1); }
        public static void SortChest()
        {
            var c = InventoryGui.instance != null ? current?.GetValue(InventoryGui.instance) as Container : null;
            if (c != null && c.GetInventory() != null) Arrange(c.GetInventory(), 0);
        }
        static void Arrange(Inventory inv, int firstRow)
        {
            var items = inv.GetAllItems().Where(i => !i.m_equipped && i.m_gridPos.y >= firstRow).ToList();
            foreach (var g in items.GroupBy(i => i.m_shared.m_name + "#" + i.m_quality))
            {
                var stack = g.ToList();
                for (int a = 0; a < stack.Count; a++)
                    for (int b = stack.Count - 1; b > a && stack[a].m_stack < stack[a].m_shared.m_maxStackSize; b--)
                    {
                        int n = Math.Min(stack[b].m_stack, stack[a].m_shared.m_maxStackSize - stack[a].m_stack);
                        stack[a].m_stack += n; stack[b].m_stack -= n;
                        if (stack[b].m_stack == 0) { inv.GetAllItems().Remove(stack[b]); items.Remove(stack[b]); stack.RemoveAt(b); }
                    }
            }
            var taken = new HashSet<Vector2i>(inv.GetAllItems().Where(i => !items.Contains(i)).Select(i => i.m_gridPos));
            int x = 0, y = firstRow;
            foreach (var it in items.OrderBy(i => i.m_shared.m_itemType).ThenBy(i => i.m_shared.m_name).ThenByDescending(i => i.m_quality))
            {
                while (taken.Contains(new Vector2i(x, y))) if (++x >= inv.GetWidth()) { x = 0; y++; }
                it.m_gridPos = new Vector2i(x, y);
                taken.Add(it.m_gridPos);
            }
            inv.Changed();
        }

        public static void Pull()
        {
            var inv = Bag; if (inv == null) return;
            foreach (var it in inv.GetAllItems().Where(Loose).ToList())
                foreach (var chest in Logistics.Nearby(Player.m_localPlayer))
                    foreach (var src in chest.GetAllItems().Where(s => s.m_shared.m_name == it.m_shared.m_name && s.m_quality == it.m_quality).ToList())
                    {
                        int n = Math.Min(src.m_stack, it.m_shared.m_maxStackSize - it.m_stack);
                        if (n <= 0) break;
                        it.m_stack += n;
                        chest.RemoveItem(src, n);
                    }
            inv.Changed();
        }

        public static void Store()
        {
            var inv = Bag; if (inv == null) return;
            foreach (var it in inv.GetAllItems().Where(Loose).ToList())
                foreach (var chest in Logistics.Nearby(Player.m_localPlayer))
                {
                    if (!chest.GetAllItems().Any(s => s.m_shared.m_name == it.m_shared.m_name) || !chest.CanAddItem(it)) continue;
                    chest.AddItem(it); inv.RemoveItem(it);
                    break;
                }
        }
    }
}
