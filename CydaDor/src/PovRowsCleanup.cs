using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// On the Path of Valheiman layout, before the player's items are equipped:
    /// puts the bag back to the rows bought from traders when the saved size is
    /// smaller, and shrinks a bag that still carries the extra rows of Path of
    /// Valheiman's equipment area, unless an item lies where shrinking could drop it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    static class PovRowsCleanup
    {
        const string Done = "rhui.povrows.cleaned";
        const string RowStart = "valheiman.equipment.v1.rowStart";
        const string TalentRows = "valheiman.equipment.v1.talentRows";
        public const string Raised = "rhui.povrows.raised";
        const int GameRows = 4;

        // runs early, so that others reading the bag rows see the corrected size
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !PovLook.On) return;
                var d = __instance.m_customData;
                if (d == null) return;
                // Markers from earlier runs are cleared each time the items are equipped, even
                // when nothing below changes.
                d.Remove(Done);
                d.Remove(Raised);

                // Without a recorded equipment row start, the bag size is left alone.
                if (!d.TryGetValue(RowStart, out var s) || !int.TryParse(s, out int rowStart)) return;
                // No saved size counts as the game's 4 rows.
                int cur = __instance.TryGetUniqueKeyValue("invrows", out var it) && int.TryParse(it, out int iv) ? iv : GameRows;

                // the rows the skill tree put the equipment down for
                int talentMove = d.TryGetValue(TalentRows, out var tm) && int.TryParse(tm, out int tmv) ? Math.Max(0, tmv) : 0;

                // the game's rows plus those bought from traders
                int baseRows = VanillaPockets.BagRows(__instance);
                // A smaller saved size is raised to the bought rows and nothing more happens this
                // run. With baseRows 6 and cur 4, the bag becomes 6 rows.
                if (cur < baseRows)
                {
                    __instance.AddUniqueKeyValue("invrows", baseRows.ToString());
                    Plugin.Log.LogInfo($"Bag rows bought from traders: {baseRows - GameRows}; the saved bag size was {cur}, set back to {baseRows}");
                    return;
                }

                // Here cur can only equal baseRows. Equipment rows within base plus talent rows
                // need no cleanup: base 4, talent 2, row start 6 stays.
                if (cur <= baseRows && rowStart <= baseRows + talentMove) return;

                // Any item at row rowStart + 8 or further down, or between the bought rows and the
                // equipment rows when the bag would shrink, stops the cleanup, and the talent
                // marker stays too.
                foreach (var item in __instance.GetInventory().GetAllItems())
                    if (item.m_gridPos.y >= rowStart + 8 || (cur > baseRows && item.m_gridPos.y >= baseRows && item.m_gridPos.y < rowStart))
                    {
                        Plugin.Log.LogWarning($"Path of Valheiman layout: bag left at {cur} rows: an item ({item.m_shared.m_name}) lies below the equipment rows, shrinking could drop it");
                        return;
                    }

                // Only ever shrinks. An equal size is left, but the talent marker is still
                // removed.
                if (cur > baseRows)
                    __instance.AddUniqueKeyValue("invrows", baseRows.ToString());
                d.Remove(TalentRows);
                Plugin.Log.LogInfo($"Path of Valheiman layout: bag was {cur} rows with equipment rows at {rowStart} (talent rows {talentMove}); reset to the game's {baseRows} + its skill tree's rows");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bag size check: " + ex.Message); }
        }
    }
}
