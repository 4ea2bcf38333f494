using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Extra inventory rows that traders sell as permanent purchases. Every Trader
// prefab in the scene is asked what it sells; each item that raises the row
// count carries its own increment, and a player's extra rows are the sum over
// the items they own.

namespace CydaDor
{
    public static class VanillaPockets
    {
        /// <summary>
        /// Rows of the bag before any purchases.
        /// </summary>
        public const int GameRows = 4;

        static List<(string item, int add)> items;
        static int cached;

        static void Look()
        {
            // Scans only once. items stays null until ZNetScene has its prefabs, so later calls
            // retry.
            if (items != null || ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null)
                return;
            items = new List<(string, int)>();
            var seen = new HashSet<string>();
            foreach (GameObject g in ZNetScene.instance.m_prefabs)
            {
                Trader t = g != null ? g.GetComponent<Trader>() : null;
                if (t == null || t.m_items == null) continue;
                // Only trades that raise "invrows" and have a buy key and a positive amount count.
                // A buy key sold by several traders is counted once.
                foreach (Trader.TradeItem it in t.m_items)
                    if (it != null
                        && it.m_incrementKey == "invrows"
                        && !string.IsNullOrEmpty(it.m_buyKey)
                        && it.m_incrementAmount > 0
                        && seen.Add(it.m_buyKey))
                        items.Add((it.m_buyKey, it.m_incrementAmount));
            }
            Plugin.Log.LogInfo("Inventory rows sold by traders: " + items.Count + " ("
                + string.Join(", ", items.ConvertAll(i => i.item + " +" + i.add)) + ")");
        }

        // Rows a player has gained from trader purchases.
        public static int Rows(Player p)
        {
            if (p == null) return 0;
            // Several grids ask per rebuild, so the local player's count is
            // cached per frame; other players are computed fresh.
            bool local = p == Player.m_localPlayer;
            // At most one scan per frame for the local player.
            if (local && frame == Time.frameCount) return cached;
            int n = 0;
            try
            {
                Look();
                if (items != null)
                    foreach ((string item, int add) in items)
                        if (p.HaveUniqueKey(item)) n += add;
            }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Inventory\\VanillaPockets.cs", 46, "Rows"); }
            // Cached even if the lookup threw partway, so that frame keeps the partial sum.
            if (local) { frame = Time.frameCount; cached = n; }
            return n;
        }

        /// <summary>
        /// For example, 4 + 3 = 7 rows, while 4 + 8 = 12 is capped at 9.
        /// </summary>
        public static int BagRows(Player p) => Mathf.Clamp(GameRows + Rows(p), GameRows, 9);

        /// <summary>
        /// -1 never matches a frame count, so the first call always computes.
        /// </summary>
        static int frame = -1;
    }
}
