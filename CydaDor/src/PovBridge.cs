using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CydaDor
{
  // All the places where we lean on Path of Valheiman: its equipment rows in our inventory,
  // who runs the chest and freecam features, its enemy bar, its tooltips, reserves and
  // quick stack, and its loot filter page.
  public static class PovBridge
  {
    public const string PovGuid = "treextr.pathofvalheiman";

    // the inventory rows Path of Valheiman's slots occupy
    public const int FirstRow = 10;
    public const int Rows = 5;
    /// <summary>
    /// With FirstRow 10 and Rows 5 this is 15, so the rows are 10 to 14.
    /// </summary>
    public const int EndRow = FirstRow + Rows;
    private static ConfigEntry<bool> tookEnemyBar;

    // whether Runeheim's inventory holds Path of Valheiman's equipment; the switch takes
    // effect the next time a character loads
    public static ConfigEntry<bool> Hold;

    // whether the Appearance tab also lists looks that are not unlocked yet
    public static ConfigEntry<bool> ShowLockedLooks;

    // our inventory holds Path of Valheiman's slots
    public static bool Active { get; private set; }

    // Path of Valheiman is installed
    public static bool Present { get; private set; }

    // per feature, who runs it
    public enum Owner { PathOfValheiman, CydaDor }
    public static ConfigEntry<Owner> ChestCraft, ChestBuild, PullStore, Freecam;

    public static bool PovFlies
    {
      get { return Present && Freecam != null && Freecam.Value == Owner.PathOfValheiman && PovHas("HuginsFlight"); }
    }
    public static bool PovCrafts
    {
      get { return Present && ChestCraft.Value == Owner.PathOfValheiman
          && PovHas("CraftFromChests", "ChestsWeapons", "ChestsArmor", "ChestsAmmo", "ChestsCooking", "ChestsBrewing", "ChestsBuilding"); }
    }
    public static bool PovBuilds
    {
      get { return Present && ChestBuild.Value == Owner.PathOfValheiman && PovHas("CraftFromChests", "ChestsBuilding"); }
    }
    public static bool PovStores
    {
      get { return Present && PullStore.Value == Owner.PathOfValheiman && PovHas("TidyPack"); }
    }

    // True when any of the given stats is open on this character. Once a read has failed,
    // Path of Valheiman is trusted with the feature from then on.
    private static bool statsFailed;
    /// <summary>
    /// Returns false for an empty list. After any failed read it returns true for every call.
    /// </summary>
    private static bool PovHas(params string[] stats)
    {
      if (statsFailed) return true;
      try
      {
        foreach (var n in stats) if (PovLink.HasStat(n)) return true;
        return false;
      }
      catch (Exception e)
      {
        statsFailed = true;
        Plugin.Log.LogWarning("Path of Valheiman stats: " + e.Message);
        return true;
      }
    }

    private static bool snacksFailed;
    public static bool Wanted
    {
      // Also requires the interface as a whole to be on and PovLook to be off.
      get { return Present && Plugin.Enabled.Value && Hold.Value && !PovLook.On; }
    }

    public static void Init(ConfigFile c)
    {
      // Without Path of Valheiman nothing is bound and Present stays false, so every member here
      // checks Present before reading its settings.
      if (!Chainloader.PluginInfos.ContainsKey(PovGuid)) return;
      Present = true;
      Hold = c.Bind("Path of Valheiman", "Use Runeheim slots", true,
        "Path of Valheiman's equipment lives in our inventory. Off (or the whole interface off) gives its own Character window back the next time a character loads.");
      ShowLockedLooks = c.Bind("Path of Valheiman", "Appearance shows locked looks", false,
        "The Appearance tab also lists looks you haven't unlocked yet, dimmed (the Show locked button there).");
      tookEnemyBar = c.Bind("Path of Valheiman", "Enemy bar switched off by us", false,
        "Internal: remembers that Runeheim enemy bars turned off Path of Valheiman's enemy bar, so it can be put back.");
      ChestCraft = c.Bind("Path of Valheiman", "Crafting from nearby chests", Owner.PathOfValheiman,
        "Who handles it. Path of Valheiman: earned with its skill tree nodes, ours stands down. CydaDor: Runeheim QOL's runs, as set there.");
      ChestBuild = c.Bind("Path of Valheiman", "Building from nearby chests", Owner.PathOfValheiman,
        "Who handles it. Path of Valheiman: earned with its skill tree nodes, ours stands down. CydaDor: Runeheim QOL's runs, as set there.");
      Freecam = c.Bind("Path of Valheiman", "Freecam building", Owner.PathOfValheiman,
        "Who handles it. Path of Valheiman: its Hugin's Flight, earned on the skill tree, and our freecam stands down. CydaDor: Runeheim QOL's runs, as set there.");
      PullStore = c.Bind("Path of Valheiman", "Moving items to and from nearby chests", Owner.PathOfValheiman,
        "Who handles it. Path of Valheiman: its quick stack, earned on the skill tree, and our Pull and Store buttons stand down. CydaDor: Runeheim QOL's Pull and Store work.");
      Plugin.Enabled.SettingChanged += (s, e) => OnChoice();
      Hold.SettingChanged += (s, e) => OnChoice();
      PovLook.Bind(c);
      PovPreview.Bind(c);
      PovLook.Setting.SettingChanged += (s, e) => OnChoice();
      Pieces.EnemyBars.SettingChanged += (s, e) => ApplyEnemyBars();
      // At startup no character is loaded yet, so this applies the saved choice directly.
      ApplyChoice();
      ApplyEnemyBars();
    }

    // Registers with Path of Valheiman, or releases its slots, only while no character is
    // loaded; with a character in the world the change waits for the next load.
    public static void ApplyChoice()
    {
      // With a character in the world nothing changes here. OnChoice tells the player it waits for
      // the next load.
      if (!Present || Player.m_localPlayer != null) return;
      try
      {
        if (Wanted && !Active)
        {
          // Active takes Register's result, so a refused registration leaves the slots unheld.
          Active = PovLink.Register();
        }
        else if (!Wanted && Active)
        {
          PovLink.Release();
          // If Release throws, Active stays true and the catch only logs it.
          Active = false;
        }
      }
      catch (Exception e)
      {
        Plugin.Log.LogWarning("Path of Valheiman link: " + e.Message);
      }
    }

    private static void OnChoice()
    {
      // The interface switch also changes whether our enemy bars want Path of Valheiman's bar off.
      ApplyEnemyBars();
      var p = Player.m_localPlayer;
      if (p == null) { ApplyChoice(); return; }
      // No message when the setting ends up where it already was.
      if (Wanted == Active) return;
      // giving the slots back: move their items into the main rows right away
      if (!Wanted) EmptyRows(p);
      p.Message(MessageHud.MessageType.Center, "Path of Valheiman's equipment switches the next time you load a character");
    }

    // move the items out of Path of Valheiman's rows into free cells of the main rows, and
    // say so when there's no room left
    private static void EmptyRows(Player p)
    {
      var inv = p.GetInventory();
      // A copy is iterated because MoveWithin changes the inventory's item list.
      foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
        if (it.m_gridPos.y >= PovBridge.FirstRow)
        {
          var free = InventorySlots.FreeMainCell(inv, false);
          // Stops at the first item with no free cell. Items already moved stay in the main rows.
          if (free.x < 0) { p.Message(MessageHud.MessageType.Center, "Make room in your bag: some Path of Valheiman slots could not be emptied"); return; }
          InventorySlots.MoveWithin(inv, it, free);
        }
    }

    // While our enemy bars are on, Path of Valheiman's enemy ailment bar is switched off,
    // remembering the change so it can be put back when ours go off. Builds without the
    // option are left alone.
    private static void ApplyEnemyBars()
    {
      PluginInfo info;
      if (!Present || !Chainloader.PluginInfos.TryGetValue(PovGuid, out info) || info.Instance == null) return;
      ConfigEntry<bool> entry;
      if (!info.Instance.Config.TryGetEntry<bool>(new ConfigDefinition("5. Controls", "Enemy ailment bar"), out entry)) return;
      bool want = Plugin.Enabled.Value && Pieces.EnemyBars.Value;
      // The entry is only switched off while it is on, and the flag is saved in our config so the
      // restore still happens after a restart.
      if (want && entry.Value)
      {
        entry.Value = false;
        tookEnemyBar.Value = true;
      }
      else if (!want && tookEnemyBar.Value)
      {
        entry.Value = true;
        tookEnemyBar.Value = false;
      }
    }

    // the bag rows to add under our own inventory (0 unless we hold the slots)
    public static int ExtraBagRows { get { return Active ? PovLink.ExtraRows() : 0; } }

    public static bool IsCell(int x, int y) { return Active && PovLink.IsCell(x, y); }
    public static bool Accepts(int x, int y, ItemDrop.ItemData it) { return Active && PovLink.Accepts(x, y, it); }
    public static bool AcceptsCell(string id, ItemDrop.ItemData it) { return Active && PovLink.AcceptsCell(id, it); }

    public static bool Glows(Vector2i pos) { return Active && PovLink.Glows(pos); }
    public static bool TakeOff(Vector2i pos) { return Active && PovLink.TakeOff(pos); }

    public static bool IsFirstTrinket(Player p, ItemDrop.ItemData it)
    {
      // Without our hold on the slots every item counts as the first trinket.
      return !Active || PovLink.IsFirstTrinket(p, it);
    }

    public static void Tick(Player p, Inventory inv) { if (Active) PovLink.Tick(p, inv); }

    // the Path of Valheiman slots our grid shows
    public static List<Shown> OpenCells(Player p) { return Active ? PovLink.OpenCells(p) : new List<Shown>(); }

    public struct Shown
    {
      public string Id;
      public string Name;
      public string Key;
      public Vector2i Pos;
      public bool Worn;
    }

    public static PovMarks MarksOf(ItemDrop.ItemData it)
    {
      if (!Active || it == null) return null;
      return PovLink.MarksOf(it);
    }

    // the item's rarity name as Path of Valheiman gives it; null where it has none
    public static string RarityKitName(ItemDrop.ItemData it)
    {
      // Once a read has failed, that feature answers null for the rest of the session.
      if (!Present || it == null || broken.Contains("rarity")) return null;
      try { return PovLink.RarityKitName(it); }
      catch (Exception e) { Broke("rarity", e); return null; }
    }

    public static bool Hearty(Player p, string food)
    {
      if (!Present || broken.Contains("hearty")) return false;
      try { return PovLink.Hearty(p, food); }
      catch (Exception e) { Broke("hearty", e); return false; }
    }

    public static string HeartyBadge { get { return Present ? Safe("hearty", PovLink.HeartyBadge, "") : ""; } }

    public static bool InFlight(ItemDrop.ItemData it)
    {
      if (!Present || it == null || broken.Contains("thrown")) return false;
      try { return PovLink.InFlight(it); }
      catch (Exception e) { Broke("thrown", e); return false; }
    }

    // Path of Valheiman's colour and time for the item's mark; false when it has none, and
    // the caller falls back to its own.
    public static bool ForgeMark(ItemDrop.ItemData it, out Color color, out float reviving)
    {
      color = Color.clear;
      reviving = 0f;
      if (!Present || it == null || broken.Contains("forge")) return false;
      try { return PovLink.ForgeMark(it, out color, out reviving); }
      catch (Exception e) { Broke("forge", e); color = Color.clear; reviving = 0f; return false; }
    }

    // fills the list with Path of Valheiman's active snacks; after a failed read it stays empty
    public static void Snacks(List<PovSnack> into)
    {
      into.Clear();
      if (!Present || snacksFailed) return;
      try { PovLink.Snacks(into); }
      catch (Exception e) { snacksFailed = true; Plugin.Log.LogWarning("Snacks: " + e.Message); }
    }
    public static void Dress(ItemDrop.ItemData it, ref string name, ref string type, ref string body)
    { if (Active) PovLink.Dress(it, ref name, ref type, ref body); }

    /// <summary>
    /// The values below are also read while PovLook is on, even without our hold on the slots.
    /// </summary>
    private static bool Reads { get { return Active || PovLook.On; } }

    public static float ReservedEitr { get { return Reads ? Safe("reserve", PovLink.ReservedEitr, 0f) : 0f; } }
    public static float ShieldNow { get { return Reads ? PovLink.ShieldNow() : 0f; } }
    public static float ShieldMax { get { return Reads ? PovLink.ShieldMax() : 0f; } }
    public static float HeldHealth { get { return Reads ? Safe("reserve", PovLink.HeldHealth, 0f) : 0f; } }
    public static float EnduranceAt { get { return Reads ? Safe("endurance", PovLink.EnduranceAt, 0f) : 0f; } }

    // Path of Valheiman's quick stack, when we hold its slots
    public static bool CanQuickStack { get { return Active && PovLink.CanQuickStack(); } }
    public static string QuickStackKey { get { return Active ? PovLink.QuickStackKey() : ""; } }
    public static void QuickStack() { if (Active) PovLink.DoQuickStack(); }

    // -- Path of Valheiman's windows: the loot filter page and the screens ------------------

    // features whose reads failed on this Path of Valheiman build; they stay off
    private static readonly HashSet<string> broken = new HashSet<string>();

    private static void Broke(string feature, Exception e)
    {
      // Each feature is logged only on its first failure.
      if (!broken.Add(feature)) return;
      Plugin.Log.LogWarning("Path of Valheiman " + feature + ": this PoV version changed what we read (" + e.GetType().Name + ": " + e.Message + "); that part is off until CydaDor is updated");
    }

    // Path of Valheiman's loot filter icon in the inventory's info panel
    public static RectTransform LootFilterIcon
    {
      get
      {
        return InventoryGui.instance != null && InventoryGui.instance.m_infoPanel != null
          ? InventoryGui.instance.m_infoPanel.Find("PT_LootFilter") as RectTransform : null;
      }
    }

    // whether Path of Valheiman's custom map icons are on; a build without the option counts
    // as on
    private static ConfigEntry<bool> povMapIcons;
    private static bool povMapIconsLooked;
    public static bool MapIconsTakeOver
    {
      get
      {
        if (!Present) return false;
        // The lookup runs once. If the entry is not found then, the options count as on from then
        // on.
        if (!povMapIconsLooked)
        {
          povMapIconsLooked = true;
          PluginInfo pi;
          if (Chainloader.PluginInfos.TryGetValue(PovGuid, out pi) && pi.Instance != null)
            pi.Instance.Config.TryGetEntry("5. Controls", "Custom map icons", out povMapIcons);
        }
        return povMapIcons == null || povMapIcons.Value;
      }
    }
    /// <summary>
    /// Needs our hold on the slots, while LootFilterUp below needs only the add-on installed. Both
    /// share the lootfilter failure flag.
    /// </summary>
    public static bool LootFilterOpen { get { return Active && Safe("lootfilter", PovLink.LootFilterOpen, false); } }
    public static bool LootFilterUp { get { return Present && Safe("lootfilter", PovLink.LootFilterOpen, false); } }
    public static bool ScreenOpen { get { return Present && Safe("screens", PovLink.ScreenOpen, false); } }

    private static T Safe<T>(string feature, Func<T> read, T fallback)
    {
      if (broken.Contains(feature)) return fallback;
      try { return read(); }
      catch (Exception e) { Broke(feature, e); return fallback; }
    }

    public static void OpenLootFilter()
    {
      var btn = LootFilterIcon != null ? LootFilterIcon.GetComponent<Button>() : null;
      // Opens the page by clicking Path of Valheiman's own icon; does nothing when the icon or its
      // button is absent.
      if (btn != null) btn.onClick.Invoke();
    }
  }

  // Path of Valheiman's marks on an item
  public class PovMarks
  {
    public bool Frame;
    public bool Corrupted;
    public bool Influenced;
    public bool Unidentified;
    public bool Transmogged;
    public Color FrameColor;
    public readonly List<Color> Sockets = new List<Color>();
  }

  // one of Path of Valheiman's active snacks
  public class PovSnack
  {
    public ItemDrop.ItemData Item;
    public float Health;
    public float Stamina;
    public float Eitr;
    public float Left;
    public float Fraction;
  }
}
