using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Valheiman.Api;

namespace CydaDor
{
    // The items on Path of Valheiman's tool bar, its open tool cells in order.
    internal static class PovTools
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ItemDrop.ItemData> Tools(Player p)
        {
            var list = new List<ItemDrop.ItemData>();
            if (p == null) return list;
            for (int i = 0; i < 8; i++)
            {
                string id = "tool." + i;
                if (!Equipment.IsOpen(p, id)) continue;
                var it = Equipment.ItemIn(p, id);
                if (it != null) list.Add(it);
            }
            return list;
        }
    }
}
