using HarmonyLib;
using UnityEngine;

namespace CydaDor;

/// <summary>
/// One-click actions for the player grid. Sort/Pull and Store piggyback on Runeheim QOL's
/// engine when it's present; when it isn't, a message tells the player where the actions live.
/// </summary>
public static class InvActions
{
    /// <summary>
    /// The lookup runs once. A sibling loaded after the first call is never found.
    /// </summary>
    private static bool looked;
    private static System.Action sort, pull, store, sortChest;
    private static System.Func<Player, string, int> nearby;
    private static GameObject povButtons;
    private static float nextLook;

    /// <summary>
    /// Reports only whether Sort was found.
    /// </summary>
    public static bool Available { get { Look(); return sort != null; } }

    private static void Look()
    {
        if (looked) return;
        looked = true;
        try
        {
            // Found by name, so there is no build-time reference to the sibling.
            var qol = AccessTools.TypeByName("RuneheimQOL.InvActions");
            var log = AccessTools.TypeByName("RuneheimQOL.Logistics");
            if (qol != null) { sort = Make(qol, "Sort"); pull = Make(qol, "Pull"); store = Make(qol, "Store");
                sortChest = Make(qol, "SortChest"); }
            // The signature must be (Player, string) returning int, or CreateDelegate throws. The
            // catch then keeps the actions already found.
            var near = log != null ? AccessTools.Method(log, "NearbyForCraft", new[] { typeof(Player), typeof(string) }) : null;
            if (near != null) nearby = (System.Func<Player, string, int>)System.Delegate.CreateDelegate(typeof(System.Func<Player, string, int>), near);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Runeheim QOL link: " + e.Message); }
    }

    private static System.Action Make(System.Type t, string name)
    {
        // Parameterless methods only, bound without a target, so they have to be static.
        var m = AccessTools.Method(t, name, System.Type.EmptyTypes);
        return m != null ? (System.Action)System.Delegate.CreateDelegate(typeof(System.Action), m) : null;
    }

    private static void Run(System.Action a)
    {
        if (a != null) a();
        else Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Sort, Pull and Store are in Runeheim QOL");
    }

    public static void Sort() { Look(); Run(sort); }
    public static void Pull() { Look(); Run(pull); }
    public static void Store() { Look(); Run(store); }
    public static void SortChest() { Look(); Run(sortChest); }
    public static bool ChestSortAvailable { get { Look(); return sortChest != null; } }

    /// <summary>Copies of a recipe ingredient in nearby containers as counted by the sibling mod;
    /// 0 with the sibling mod absent.</summary>
    public static int NearbyForCraft(Player p, string name) { Look(); return nearby != null ? nearby(p, name) : 0; }

    /// <summary>While the sibling POV mod is present and the inventory is open, hide its bag
    /// buttons. No-op when Runeheim QOL is present, POV is absent or the inventory is closed.</summary>
    public static void HidePovButtons()
    {
        if (Available || !PovBridge.Present || !InventoryGui.IsVisible()) return;
        if (povButtons == null)
        {
            if (Time.unscaledTime < nextLook) return;    // re-look cheaply each half second: the
            nextLook = Time.unscaledTime + 0.5f;          // button row may be rebuilt
            povButtons = GameObject.Find("rhui_bagactions");
            if (povButtons == null) return;
        }
        if (povButtons.activeSelf) povButtons.SetActive(false);
    }

}
