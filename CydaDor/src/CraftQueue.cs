using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// Queue several crafts of one recipe. Each item is crafted as a single press; when one finishes
/// the next one starts. Entries only run at the crafting station they were queued at.
/// </summary>
public static class CraftQueue
{
    public class Entry
    {
        public Recipe Recipe;
        public ItemDrop.ItemData Upgrade;   // the item being upgraded, or null for a new craft
        public int Left;
        public int Total;
        public string Station;          // name of the crafting station the entry was made at
    }

    /// <summary>
    /// Only the head, index 0, is ever started; entries run in the order they were pressed.
    /// </summary>
    public static readonly List<Entry> Queue = new List<Entry>();
    /// <summary>
    /// How many one press queues; it drops back to 1 when the selected recipe changes or an upgrade
    /// row is selected.
    /// </summary>
    public static int Amount = 1;
    /// <summary>
    /// Set only once the game's craft timer is running after a queued start. Settle, Remove and the
    /// stop in Press clear it.
    /// </summary>
    private static Entry inFlight;
    private static Recipe amountFor;   // the recipe Amount is for, to drop it back to 1 when another shows up
    private static int countBefore;    // carried copies of the in-flight recipe before its timer started
    private static float lastProgress; // highest craft-bar value seen while the in-flight craft was running
    private static string itemName;    // item name of the in-flight recipe

    private const GlobalKeys NoCraftCostKey = (GlobalKeys)25;

    private static readonly System.Reflection.FieldInfo fMulti = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
    private static readonly System.Reflection.FieldInfo fCraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    private static readonly System.Reflection.FieldInfo fCraftUpgrade = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");

    public static Entry Current => inFlight;

    /// <summary>
    /// Total 5 with Left 2 gives 3 made.
    /// </summary>
    public static int Done(Entry e) => e.Total - e.Left;

    /// <summary>Name of the crafting station the player is currently at.</summary>
    private static string StationName()
    {
        var s = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        return s != null ? s.m_name : "";
    }

    /// <summary>Quality level the recipe makes: 1, or the upgrade's new level.</summary>
    private static int Quality(ItemDrop.ItemData upgrade) => upgrade != null ? upgrade.m_quality + 1 : 1;

    /// <summary>Crafting is free: the no-cost cheat or the world's no-craft-cost key.</summary>
    private static bool NoCost(Player p) => p.NoCostCheat()
        || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(NoCraftCostKey));

    /// <summary>The recipe's cost check: what the game itself uses before it starts a craft.</summary>
    private static bool CanAfford(Player p, Recipe r, int quality, int amount = 1)
        => NoCost(p) || p.HaveRequirements(r, false, quality, amount);

    /// <summary>The most of the selected recipe the player can afford, up to 99. 99 with free
    /// crafting; 1 for upgrades.</summary>
    public static int Max()
    {
        InvBridge.RecipeRow r = InvBridge.Selected;
        var p = Player.m_localPlayer;
        // Upgrade rows (Item set) always give 1, as does a missing recipe or player.
        if (r.Recipe == null || p == null || r.Item != null) return 1;
        if (NoCost(p)) return 99;
        int n = 0;
        while (n < 99 && p.HaveRequirements(r.Recipe, false, 1, n + 1)) n++;
        // Never below 1, so the amount never becomes 0 even when nothing is affordable.
        return Mathf.Max(1, n);
    }

    public static void TrackSelection()
    {
        InvBridge.RecipeRow r = InvBridge.Selected;
        if (r.Recipe != amountFor) { amountFor = r.Recipe; Amount = 1; }
        if (r.Item != null) Amount = 1;   // upgrades queue as one press each
    }

    public static bool CraftingSelected()
    {
        if (!InvBridge.Crafting || InvBridge.Gui == null) return false;
        InvBridge.RecipeRow r = InvBridge.Selected;
        // Both the running recipe and its upgrade item must match the row, so an upgrade row and
        // the new-craft row of one recipe are different.
        return r.Recipe != null
            && (Recipe)fCraftRecipe.GetValue(InvBridge.Gui) == r.Recipe
            && (ItemDrop.ItemData)fCraftUpgrade.GetValue(InvBridge.Gui) == r.Item;
    }

    public static void Press()
    {
        InvBridge.RecipeRow r = InvBridge.Selected;
        if (r.Recipe == null) return;

        // Clicked on the row that's already being made: stop the whole stack.
        if (CraftingSelected())
        {
            // The whole in-flight entry goes, including its uncrafted Left. Entries behind it stay
            // queued.
            InvBridge.CancelCraft();
            if (inFlight != null) Queue.Remove(inFlight);
            inFlight = null;
            return;
        }

        int n = r.Item != null ? 1 : Mathf.Max(1, Amount);
        Entry last = Queue.Count > 0 ? Queue[Queue.Count - 1] : null;
        // A press merges only into the tail, only for new crafts of the same recipe, and never
        // into the entry in flight. Otherwise a new entry follows it.
        if (last != null && last.Recipe == r.Recipe && last.Upgrade == null && r.Item == null && last != inFlight)
        {
            last.Left += n;
            last.Total += n;
        }
        else
        {
            // The station is captured at press time. Tick starts this entry only where StationName
            // matches it again.
            Queue.Add(new Entry { Recipe = r.Recipe, Upgrade = r.Item, Left = n, Total = n, Station = StationName() });
        }

        if (InvBridge.Crafting)
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                $"Queued: {Localization.instance.Localize(r.Recipe.m_item.m_itemData.m_shared.m_name)} x{n}");
        else
            Tick();   // with nothing in flight the item starts this frame
    }

    /// <summary>Cancel or remove one entry (its whole total when in flight).</summary>
    public static void Remove(Entry e)
    {
        // With inFlight cleared first, the next Tick has nothing to Settle, so the cancelled craft
        // is never credited.
        if (e == inFlight) { InvBridge.CancelCraft(); inFlight = null; }
        Queue.Remove(e);
    }

    /// <summary>Copies of an item in the player's inventory.</summary>
    private static int Count(Player p, string name) => p == null || string.IsNullOrEmpty(name)
        ? 0 : p.GetInventory().CountItems(name);

    /// <summary>Credit the craft that just ended: an upgrade counts once the upgraded instance has
    /// left the inventory, a new item once the carried count went up. A craft that ran to the end
    /// without making anything stops the queue.</summary>
    private static void Settle()
    {
        // Cleared before any return so one craft is settled at most once.
        Entry done = inFlight;
        inFlight = null;
        if (done == null) return;
        Player p = Player.m_localPlayer;
        // A cancelled craft never got near the end of its bar, so only a craft that did counts as finished.
        if (lastProgress < 0.85f) return;   // stopped early: the game already cancelled it
        // An upgrade is made when that exact instance is gone. A new item is made when the count
        // by name rose, e.g. 4 before and 5 after.
        bool made = done.Upgrade != null
            ? p != null && !p.GetInventory().ContainsItem(done.Upgrade)
            : Count(p, itemName) > countBefore;
        if (made)
        {
            done.Left--;
            if (done.Left <= 0) Queue.Remove(done);
            return;
        }
        // The timer ran but nothing was made: inventory full or materials gave out.
        // Either way, don't grind on crediting nothing.
        string name = Localization.instance.Localize(done.Recipe.m_item.m_itemData.m_shared.m_name);
        p?.Message(MessageHud.MessageType.Center,
            "Couldn't make " + name + " (inventory full or materials missing): crafting queue stopped");
        Plugin.Log.LogWarning($"Craft queue: {done.Recipe.name} finished without making anything; queue stopped.");
        // Drops every entry, including ones queued at other stations.
        Queue.Clear();
    }

    /// <summary>Called every frame by the panel while the game inventory is open.</summary>
    public static void Tick()
    {
        // Sample before settling, so the last running frame's progress counts.
        if (inFlight != null && InvBridge.Crafting)
            lastProgress = Mathf.Max(lastProgress, InvBridge.CraftProgress);
        // Settling before starting the next craft means countBefore below already includes the
        // item just credited.
        if (!InvBridge.Crafting && inFlight != null) Settle();
        if (Queue.Count == 0 || InvBridge.Crafting || InvBridge.Gui == null) return;
        var p = Player.m_localPlayer;
        if (p == null) return;

        Entry head = Queue[0];
        // A head from another station blocks every entry behind it.
        if (head.Station != StationName()) return;   // not at the station the entry was queued at

        var rs = InvBridge.Recipes(new List<InvBridge.RecipeRow>());
        // Index into the game's list for this station; it is what SetRecipe takes.
        int target = rs.FindIndex(row => row.Recipe == head.Recipe && row.Item == head.Upgrade);
        if (target < 0) return;   // unlearned or filtered out, wait

        // Not enough to start the next one: stop the queue and tell the player.
        if (!CanAfford(p, head.Recipe, Quality(head.Upgrade)))
        {
            p.Message(MessageHud.MessageType.Center, "Not enough materials: crafting queue stopped");
            Queue.Clear();
            inFlight = null;
            return;
        }

        // Starting a craft uses the highlighted row, so highlight the queue's own item first and
        // put the highlight back where the player had it once the craft is running.
        InvBridge.RecipeRow before = InvBridge.Selected;
        // -1 when the highlighted row isn't in the list; then nothing is restored.
        int prev = rs.FindIndex(row => row.Recipe == before.Recipe && row.Item == before.Item);

        itemName = head.Recipe.m_item.m_itemData.m_shared.m_name;
        // Taken before Craft, because Settle compares against it.
        countBefore = Count(p, itemName);
        InvBridge.SetRecipe(target);
        InvBridge.Craft();
        // The queue runs its own loop, so each item is crafted as a single craft.
        try { fMulti?.SetValue(InvBridge.Gui, false); }
        catch (Exception ex) { RhSafe.Swallowed(ex); }
        // The timer reading as running right after Craft is the only sign the game accepted the
        // start.
        if (InvBridge.Crafting)
        {
            inFlight = head;
            // Reset so the previous craft's peak can't credit this one.
            lastProgress = 0f;
        }
        else
        {
            // The game didn't start the craft: stop the queue and say so.
            p.Message(MessageHud.MessageType.Center, "Crafting queue stopped: the game wouldn't start the next item");
            Plugin.Log.LogWarning($"Craft queue: {head.Recipe.name} wouldn't start; queue stopped.");
            Queue.Clear();
        }
        // Restored whether or not the craft started.
        if (prev >= 0 && prev != target) InvBridge.SetRecipe(prev);
    }
}
