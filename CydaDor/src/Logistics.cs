/*
 * Lets the local player craft and build with materials held in nearby containers, and holds the
 * mod's logistics and server switches. Containers add themselves to a shared list when they wake.
 * Nearby filters that list by distance, validity, privacy, ward access and in-use state, and sorts
 * it nearest first. Harmony postfixes on the requirement checks add chest totals, taken from a
 * short-lived cache, so recipes and pieces can count as affordable, and the requirement labels
 * show the combined count. ConsumeResources is wrapped: the prefix records inventory counts, and
 * the postfix takes whatever the inventory could not cover from chests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CydaDor;

public static class Logistics
{
    /// <summary>
    /// Player-side entries; the Server entries bound in Init carry IsAdminOnly and are pushed to
    /// clients through Sync.
    /// </summary>
    public static ConfigEntry<bool> Master;
    public static ConfigEntry<bool> CraftFromChests;
    public static ConfigEntry<bool> BuildFromChests;
    public static ConfigEntry<bool> Automation;
    public static ConfigEntry<bool> IncludeCarts;
    public static ConfigEntry<float> Range;
    public static ConfigEntry<KeyboardShortcut> ToggleKey;
    public static ConfigEntry<bool> ServerCraft;
    public static ConfigEntry<bool> ServerBuild;
    public static ConfigEntry<bool> ServerAutomation;
    public static ConfigEntry<bool> ServerPullStore;
    public static ConfigEntry<bool> ServerFreecam;
    public static ConfigEntry<bool> ServerCatchUp;
    public static ConfigEntry<float> ServerCatchUpHours;
    public static ConfigEntry<bool> ServerPortalOres;
    public static ConfigEntry<string> ServerPortalExtra;
    public static ConfigEntry<float> ServerFreecamRange;
    public static ConfigEntry<float> FreecamSpeed;
    public static ConfigEntry<float> ServerInvSize;
    public static ConfigEntry<bool> Freecam;
    public static ConfigEntry<KeyboardShortcut> FreecamKey;

    /// <summary>
    /// Looked up by reflection; when the method isn't found this is null and Sync does nothing.
    /// </summary>
    static readonly MethodInfo mSync = AccessTools.Method(typeof(Jotunn.Managers.SynchronizationManager), "SynchronizeChangedConfig");
    /// <summary>
    /// Every Container that has woken, except tombstones; destroyed entries are removed lazily when
    /// Nearby walks the list.
    /// </summary>
    internal static readonly List<Container> All = new();
    /// <summary>
    /// Accessors for private Container members; Load is invoked after claiming ownership so the
    /// inventory is re-read before items are removed.
    /// </summary>
    static readonly AccessTools.FieldRef<Container, ZNetView> CView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    static readonly AccessTools.FieldRef<Container, Piece> CPiece = AccessTools.FieldRefAccess<Container, Piece>("m_piece");
    static readonly MethodInfo CLoad = AccessTools.Method(typeof(Container), "Load");

    /// <summary>
    /// Binds every entry and hooks the change handlers; it must run once before any gate property
    /// is read, because the static fields are null until then.
    /// </summary>
    public static void Init(ConfigFile c)
    {
        // Builds a description flagged admin-only, so ConfigurationManager treats the entry as a
        // server setting.
        static ConfigDescription Admin(string f) => new(f, null, new ConfigurationManagerAttributes { IsAdminOnly = true });
        Master = c.Bind("Logistics", "Enabled", true, "Master switch for the gameplay features: crafting/building from chests, machine automation and away catch-up, freecam building, close placement, smoke through structures, discovery markers, boss-unlocked portal ores and loot from player kills only. Off = none of them run. Inventory pull/store and the trash bin aren't affected.");
        CraftFromChests = c.Bind("Logistics", "Craft from chests", true, "Crafting at a station also uses materials from nearby chests (your inventory first).");
        BuildFromChests = c.Bind("Logistics", "Build from chests", true, "Building with the hammer, hoe or cultivator also uses materials from nearby chests (your inventory first).");
        Automation = c.Bind("Logistics", "Machine automation", true, "Shift+E on a machine (smelter, kiln, fermenter, beehive...) opens its automation menu; machines then pull inputs from and push outputs to nearby chests.");
        IncludeCarts = c.Bind("Logistics", "Use carts and ships", false, "Also take materials from carts and ship storage nearby.");
        Range = c.Bind("Logistics", "Chest range", 20f, new ConfigDescription("How far (metres) from the crafting station, or from you when building, chests are used.", new AcceptableValueRange<float>(5f, 50f)));
        ToggleKey = c.Bind("Logistics", "Toggle key", new KeyboardShortcut(KeyCode.None), "Turns crafting and building from chests on / off in game (none by default).");
        ServerCraft = c.Bind("Server", "Allow craft from chests", true, Admin("Server: players may craft with materials from nearby chests."));
        ServerBuild = c.Bind("Server", "Allow build from chests", true, Admin("Server: players may build with materials from nearby chests."));
        ServerAutomation = c.Bind("Server", "Allow machine automation", true, Admin("Server: machine automation (Shift+E menus) and chest renaming."));
        ServerPullStore = c.Bind("Server", "Allow inventory pull and store", true, Admin("Server: the inventory's Pull and Store buttons (taking from / putting into nearby chests)."));
        ServerPortalOres = c.Bind("Server", "Boss-unlocked portal ores", false, Admin("Server: once a biome's boss is defeated, that biome's ores and metals may go through portals (Elder: copper, tin, bronze; Bonemass: iron; Moder: silver and dragon eggs; Yagluth: black metal; Fader: flametal). Off by default."));
        ServerPortalExtra = c.Bind("Server", "Extra portal unlocks", "", Admin("Server: other mods' items a boss unlocks for portals, as boss: prefab, prefab; boss: ... (bosses: elder, bonemass, moder, yagluth, queen, fader). Example: moder: MyModSilverBar; fader: MyModFlameOre"));
        ServerCatchUp = c.Bind("Server", "Allow away catch-up", true, Admin("Server: automated machines catch up on the time nobody was near them (refill from chests, produce, store), as if they had kept running."));
        ServerCatchUpHours = c.Bind("Server", "Max catch-up time", 24f, new ConfigDescription("Server: the most time (hours) a machine catches up on at once.", new AcceptableValueRange<float>(1f, 168f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        ServerFreecam = c.Bind("Server", "Allow freecam building", true, Admin("Server: players may detach the camera to build (BuildCam)."));
        ServerFreecamRange = c.Bind("Server", "Freecam range", 30f, new ConfigDescription("Server: how far (metres) the freecam may fly from the crafting station it started at.", new AcceptableValueRange<float>(10f, 80f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        ServerInvSize = c.Bind("Server", "Inventory size", 32f,
            new ConfigDescription("Server: inventory slots for every player, one at a time (32 = vanilla, up to 56). The extra slots sit after the gear rows, so nothing saved moves. Needs the extra slots.",
                new AcceptableValueRange<float>(32f, 56f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Only an admin pushes the change to clients, but every client reapplies the slot count
        // locally.
        ServerInvSize.SettingChanged += (_, _) => { if (IsAdmin) Sync(); InventorySlots.ApplySize(); };
        Freecam = c.Bind("Freecam", "Enabled", true, "Freecam building: with a hammer, hoe or cultivator out near a crafting station, the key detaches the camera to build from anywhere around your base.");
        FreecamKey = c.Bind("Freecam", "Key", new KeyboardShortcut(KeyCode.B), "Starts and ends freecam building.");
        FreecamSpeed = c.Bind("Freecam", "Speed", 1.2f, new ConfigDescription("How fast the freecam flies (1 = your walking / running speed; 1.2 by default, 20% faster).", new AcceptableValueRange<float>(0.5f, 4f)));
        var speedRev = c.Bind("Freecam", "Speed revision", 0, new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
        if (speedRev.Value < 1) // one time: raise the old 1.0 default once, keep anything else a player set
        {
            // Compares with a tolerance because the stored float may not be exactly 1; e.g. 1.0
            // becomes 1.2, while 1.5 stays 1.5.
            if (Mathf.Abs(FreecamSpeed.Value - 1f) < 0.0001f) FreecamSpeed.Value = 1.2f;
            // Setting the revision makes this migration run once per config file, so a player who
            // later picks 1.0 keeps it.
            speedRev.Value = 1;
        }
        // On a non-admin client these handlers do nothing beyond the value change itself.
        foreach (var s in new[] { ServerCraft, ServerBuild, ServerAutomation, ServerPullStore, ServerFreecam }) s.SettingChanged += (_, _) => { if (IsAdmin) Sync(); };
        ServerFreecamRange.SettingChanged += (_, _) => { if (IsAdmin) Sync(); };
    }

    public static void Sync()
    {
        // A failed reflective call is logged as a warning rather than thrown, so a settings change
        // never breaks its caller.
        try { mSync?.Invoke(Jotunn.Managers.SynchronizationManager.Instance, null); }
        catch (Exception e) { Plugin.Log.LogWarning("Server settings sync: " + e.Message); }
    }

    public static bool IsAdmin => RuneheimCore.RhServer.IsAdmin;

    /// <summary>
    /// Non-admins only see an on-screen message and the entry keeps its value; for an admin the
    /// assignment fires SettingChanged and so Sync for entries that have a handler.
    /// </summary>
    public static void SetServer(ConfigEntry<bool> entry, bool value)
    {
        if (!IsAdmin) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Only a server admin can change this"); return; }
        entry.Value = value;
    }

    /// <summary>
    /// Each gate is recomputed on every read: master switch, player choice, server allowance, and a
    /// PovBridge flag that turns the feature off while it is set.
    /// </summary>
    public static bool CraftOn => Master.Value && CraftFromChests.Value && ServerCraft.Value && !PovBridge.PovCrafts;
    public static bool BuildOn => Master.Value && BuildFromChests.Value && ServerBuild.Value && !PovBridge.PovBuilds;
    public static bool AutomationOn => Master.Value && Automation.Value && ServerAutomation.Value;
    public static bool RenameOn => AutomationOn;
    public static bool WorldRulesOn => Master.Value;
    /// <summary>
    /// Pull/store ignores Master, as its description states.
    /// </summary>
    public static bool PullStoreOn => ServerPullStore.Value && !PovBridge.PovStores;

    /// <summary>
    /// Called with whether the player is typing, so the toggle key doesn't fire inside text fields.
    /// </summary>
    public static void Tick(bool typing)
    {
        if (typing || Player.m_localPlayer == null) return;
        if (!Keys.Down(ToggleKey.Value)) return;
        // Turns both on if either is off, and turns both off only when both are on; e.g. craft on,
        // build off gives both on.
        var on = !CraftFromChests.Value || !BuildFromChests.Value;
        CraftFromChests.Value = BuildFromChests.Value = on;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, on ? "Crafting from chests: on" : "Crafting from chests: off");
    }

    public static ZNetView View(Container c) => c == null ? null : CView(c);

    /// <summary>
    /// Returns usable containers within range of pos, nearest first; with no local player the list
    /// is empty.
    /// </summary>
    public static List<Container> Nearby(Vector3 pos, float range, ICollection<ZDOID> only = null)
    {
        var result = new List<Container>();
        var p = Player.m_localPlayer;
        if (p == null) return result;
        var pid = p.GetPlayerID();
        var r2 = range * range;
        // Walks backwards so RemoveAt on destroyed containers doesn't skip the next entry.
        for (var i = All.Count - 1; i >= 0; i--)
        {
            var c = All[i];
            // Unity's null check also catches destroyed containers, which are pruned here.
            if (c == null) { All.RemoveAt(i); continue; }
            // Squared distances avoid a square root; range 20 gives r2 = 400.
            if ((c.transform.position - pos).sqrMagnitude > r2) continue;
            var nv = CView(c);
            if (nv == null || !nv.IsValid()) continue;
            // A null or empty collection means no restriction; otherwise only the listed ZDO ids
            // pass.
            if (only != null && only.Count > 0 && !only.Contains(nv.GetZDO().m_uid)) continue;
            // Carts and ships pass only when IncludeCarts is on; any other container must belong
            // to a placed Piece.
            if (c.GetComponentInParent<Vagon>() != null || c.GetComponentInParent<Ship>() != null ? !IncludeCarts.Value : CPiece(c) == null) continue;
            if (!MayUse(c, nv, pid)) continue;
            result.Add(c);
        }
        // Nearest first, so Take empties the closest chests before farther ones.
        result.Sort((a, b) => (a.transform.position - pos).sqrMagnitude.CompareTo((b.transform.position - pos).sqrMagnitude));
        return result;
    }

    static bool MayUse(Container c, ZNetView nv, long pid)
    {
        // A container flagged in use is skipped unless it is the one the local player has open in
        // the inventory window.
        if (!(InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen()
              && Traverse.Create(InventoryGui.instance).Field("m_currentContainer").GetValue<Container>() == c)
            && nv.GetZDO().GetInt(ZDOVars.s_inUse) == 1)
            return false;
        if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position)) return false;
        // Private containers serve only their creator and Public ones everyone; any other privacy
        // setting is refused.
        switch (c.m_privacy)
        {
            case Container.PrivacySetting.Private:
                var piece = CPiece(c);
                return piece != null && piece.GetCreator() == pid;
            case Container.PrivacySetting.Public:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Takes network ownership so this client may change the inventory; Take skips the container
    /// when this returns false. Exceptions from Load are swallowed.
    /// </summary>
    public static bool Claim(Container c)
    {
        var nv = CView(c);
        if (nv == null || !nv.IsValid()) return false;
        if (!nv.IsOwner()) nv.ClaimOwnership();
        try { CLoad?.Invoke(c, null); } catch { }
        return nv.IsOwner();
    }

    /// <summary>
    /// Totals per item name around cachePos; cacheTime -1 forces a rebuild on the next count.
    /// </summary>
    static float cacheTime = -1f;
    static readonly Dictionary<string, int> cache = new();
    static Vector3 cachePos;

    /// <summary>
    /// Called after Take so the next count reflects the removed items.
    /// </summary>
    public static void Invalidate() => cacheTime = -1f;

    public static int CountNearby(string name, Vector3 pos)
    {
        // Rebuilds when the cache is older than half a second or pos moved more than one metre
        // (squared distance 1); e.g. 0.6 s later or 1.5 m away.
        if (Time.time - cacheTime > 0.5f || (pos - cachePos).sqrMagnitude > 1f)
        {
            cache.Clear();
            cacheTime = Time.time;
            cachePos = pos;
            // Always searches Range.Value around pos and sums stacks by shared item name.
            foreach (var c in Nearby(pos, Range.Value))
                foreach (var it in c.GetInventory().GetAllItems())
                    cache[it.m_shared.m_name] = (cache.TryGetValue(it.m_shared.m_name, out var n) ? n : 0) + it.m_stack;
        }
        // Names not found in any chest count as 0.
        return cache.TryGetValue(name, out var t) ? t : 0;
    }

    /// <summary>
    /// Removes up to amount from usable containers, nearest first, and returns how many were
    /// removed, which can be less when chests hold too little or can't be claimed; e.g. ask 10,
    /// nearest has 4, next has 9: takes 4, then 6.
    /// </summary>
    public static int Take(string name, int amount, Vector3 pos, float range, ICollection<ZDOID> only = null)
    {
        var taken = 0;
        foreach (var c in Nearby(pos, range, only))
        {
            if (taken >= amount) break;
            var inv = c.GetInventory();
            var have = inv.CountItems(name);
            if (have <= 0) continue;
            if (!Claim(c)) continue;
            var n = Mathf.Min(have, amount - taken);
            inv.RemoveItem(name, n);
            taken += n;
        }
        Invalidate();
        return taken;
    }

    /// <summary>
    /// The crafting station's position when the player is at one, otherwise the player's own
    /// position.
    /// </summary>
    public static Vector3 Origin(Player p)
    {
        var st = p.GetCurrentCraftingStation();
        return st != null ? st.transform.position : p.transform.position;
    }

    /// <summary>
    /// 0 whenever crafting from chests is off.
    /// </summary>
    public static int NearbyForCraft(Player p, string name) => CraftOn ? CountNearby(name, Origin(p)) : 0;

    [HarmonyPatch(typeof(Container), "Awake")]
    static class ContainerAwake
    {
        static void Postfix(Container __instance)
        {
            // Tombstones are left out, so loot from a player's death is never drawn on; any
            // exception is ignored.
            try { if (__instance != null && __instance.GetComponent<TombStone>() == null) All.Add(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    static class HaveRecipeItems
    {
        /// <summary>
        /// Only raises a false result to true, never the reverse; discovery checks, other players
        /// and the feature being off keep the original result.
        /// </summary>
        static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            try
            {
                if (__result || discover || !CraftOn || __instance != Player.m_localPlayer || piece == null) return;
                var station = __instance.GetCurrentCraftingStation();
                var onlyOne = false;
                foreach (var r in piece.m_resources)
                {
                    if (r.m_resItem == null) continue;
                    // At a station, only resources whose upgrade flag matches the station's
                    // upgrader flag count; with no station, upgrade resources are skipped.
                    if (station != null && station.m_upgrader != r.m_upgraderResource) continue;
                    if (station == null && r.m_upgraderResource) continue;
                    // The amount needed scales with quality and crafted amount, and is checked
                    // against inventory plus nearby chests.
                    var have = Have(__instance, r.m_resItem.m_itemData.m_shared.m_name, true) >= r.GetAmount(qualityLevel) * amount;
                    // For one-ingredient recipes the first available ingredient is enough;
                    // otherwise any shortfall leaves the result false.
                    if (piece.m_requireOnlyOneIngredient) { if (have) { onlyOne = true; break; } continue; }
                    if (!have) return;
                }
                __result = !piece.m_requireOnlyOneIngredient || onlyOne;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Craft from chests: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    static class HavePieceItems
    {
        static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            try
            {
                // IsKnown checks keep the original result; building only lifts material
                // shortfalls.
                if (__result || mode == Player.RequirementMode.IsKnown || !BuildOn || __instance != Player.m_localPlayer || piece == null) return;
                // The piece's build station must still be in range unless the NoWorkbench global
                // key is set.
                if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
                if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;
                foreach (var r in piece.m_resources)
                {
                    if (r.m_resItem == null || r.m_amount <= 0) continue;
                    var have = Have(__instance, r.m_resItem.m_itemData.m_shared.m_name, false);
                    // CanAlmostBuild needs at least one of each resource; other modes need the
                    // full amount.
                    if (mode == Player.RequirementMode.CanAlmostBuild ? have <= 0 : have < r.m_amount) return;
                }
                __result = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Build from chests: " + e.Message); }
        }
    }

    /// <summary>
    /// Inventory count plus chest count around Origin, the chest part counted only when the
    /// matching feature is on.
    /// </summary>
    static int Have(Player p, string name, bool craft) =>
        p.GetInventory().CountItems(name) + ((craft ? CraftOn : BuildOn) ? CountNearby(name, Origin(p)) : 0);

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    static class Consume
    {
        static void Prefix(Player __instance, Piece.Requirement[] requirements, out Dictionary<string, int> __state)
        {
            __state = null;
            try
            {
                // Records inventory counts before the original consumes anything; __state stays
                // null, and the postfix does nothing, for other players or when the feature is
                // off.
                if (__instance != Player.m_localPlayer || requirements == null || !(__instance.InPlaceMode() ? BuildOn : CraftOn)) return;
                __state = new Dictionary<string, int>();
                foreach (var r in requirements)
                    if (r.m_resItem != null)
                        __state[r.m_resItem.m_itemData.m_shared.m_name] = __instance.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name);
            }
            catch (Exception e) { __state = null; Plugin.Log.LogWarning("Chests (before use): " + e.Message); }
        }

        static void Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier, Dictionary<string, int> __state)
        {
            if (__state == null) return;
            try
            {
                var station = __instance.GetCurrentCraftingStation();
                // Building draws from chests around the player, crafting from chests around the
                // station.
                var pos = __instance.InPlaceMode() ? __instance.transform.position : Origin(__instance);
                foreach (var r in requirements)
                {
                    if (r.m_resItem == null) continue;
                    if (station != null && station.m_upgrader != r.m_upgraderResource) continue;
                    if (station == null && r.m_upgraderResource) continue;
                    var name = r.m_resItem.m_itemData.m_shared.m_name;
                    var need = r.GetAmount(qualityLevel) * multiplier;
                    // The part the pre-consumption inventory could cover; e.g. need 10 with 6
                    // recorded gives 6 from the inventory, and 4 are taken from chests.
                    var fromInv = Mathf.Min(need, __state.TryGetValue(name, out var left) ? left : 0);
                    // Lowers the recorded count so a later requirement for the same item doesn't
                    // count the same inventory twice.
                    __state[name] = Mathf.Max(0, left - fromInv);
                    if (need - fromInv > 0) Take(name, need - fromInv, pos, Range.Value);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Chests (use): " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    static class ShowCounts
    {
        static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
        {
            try
            {
                if (!__result || req == null || req.m_resItem == null || player == null || player != Player.m_localPlayer) return;
                var build = player.InPlaceMode();
                if (!(build ? BuildOn : CraftOn)) return;
                var label = elementRoot.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
                if (label == null) return;
                var need = req.GetAmount(quality) * craftMultiplier;
                if (need <= 0) return;
                var have = Have(player, req.m_resItem.m_itemData.m_shared.m_name, !build);
                // Shows the combined total; e.g. 3 in the inventory plus 12 in chests against a
                // need of 5 reads "15/5".
                label.text = have + "/" + need;
                // Recoloured only when the total covers the need; otherwise the colour set earlier
                // stays.
                if (have >= need) label.color = Color.white;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Chest counts: " + e.Message); }
        }
    }
}
