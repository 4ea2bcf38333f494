/*
 * Fills the crafting window's requirement slots with what Path of Valheiman's salvager would
 * return for the selected item, after each recipe update. Its salvager type and members are found
 * by reflection the first time, by assembly and type name. The postfix then asks that type for the
 * returns and writes each item and amount into the next free slot, in list order.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Path of Valheiman's salvager: while it is selected the requirement slots show
    /// what salvaging the selected item returns, each item with its amount in white,
    /// looked up from Path of Valheiman itself. Nothing is changed while its
    /// runecarver mode is on.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    static class PovSalvageSlots
    {
        static readonly FieldInfo SelectedRecipe = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        static bool looked;
        static FieldInfo salvaging;
        static MethodInfo returns, runecarver;
        static PropertyInfo pairItem;

        static void Look()
        {
            // Set before the search, so a missing assembly or type is not searched for again on
            // every update; the members stay null and Postfix returns early.
            looked = true;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "PathOfValheiman")
                {
                    var cs = a.GetType("PassiveTree.CraftSalvage");
                    if (cs == null) return;
                    salvaging = cs.GetField("salvaging", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    returns = cs.GetMethod("ReturnsForTest", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    runecarver = cs.GetMethod("Runecarver", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    return;
                }
        }

        [HarmonyPriority(Priority.Low)] // after the other postfixes, so the slots are redone for these items and amounts
        static void Postfix(InventoryGui __instance, Player player)
        {
            try
            {
                if (!PovBridge.Present || player == null) return;
                if (!looked) Look();
                // `is not true` also returns when the field holds null or a non-bool value.
                if (salvaging == null || returns == null || salvaging.GetValue(null) is not true) return;
                // The runecarver check is only made when the method takes exactly one parameter;
                // with any other signature, the slots are filled as if the mode were off.
                if (runecarver != null && runecarver.GetParameters().Length == 1 &&
                    runecarver.Invoke(null, new object[] { player }) is true) return;
                var sel = SelectedRecipe?.GetValue(__instance);
                if (sel == null) return;
                // Looked up once, from the runtime type of the first selected entry, and reused
                // from then on.
                if (pairItem == null) pairItem = sel.GetType().GetProperty("ItemData");
                if (pairItem?.GetValue(sel) is not ItemDrop.ItemData d) return;
                var list = returns.Invoke(null, new object[] { d }) as System.Collections.IList;
                var slots = __instance.m_recipeRequirementList;
                if (list == null || slots == null) return;
                int n = 0;
                foreach (var item in list)
                {
                    // n counts filled slots only, so skipped entries leave no gaps: entries (wood,
                    // 3), (null, 2), (stone, 1) fill slots 0 and 1.
                    if (n >= slots.Length) break;
                    var t = item.GetType();
                    var res = t.GetField("Item1")?.GetValue(item) as ItemDrop;
                    // A missing or non-int Item2 counts as 0, and the entry is skipped.
                    var amt = t.GetField("Item2")?.GetValue(item) is int i ? i : 0;
                    if (res == null || amt <= 0) continue;
                    var req = new Piece.Requirement { m_resItem = res, m_amount = amt, m_amountPerLevel = 0 };
                    var row = slots[n].transform;
                    InventoryGui.SetupRequirement(row, req, player, false, 1, 1);
                    var amount = row.Find("res_amount")?.GetComponent<TMP_Text>();
                    if (amount != null)
                    {
                        // Replaces the amount text SetupRequirement wrote with the bare returned
                        // count.
                        amount.text = amt.ToString();
                        amount.color = Color.white;
                    }
                    n++;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Salvage slots: " + e.Message); }
        }
    }
}
