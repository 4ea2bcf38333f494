// Stand-in for the game (assembly_valheim): the host's handle on the game's world data (world start, player actions, spawns).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public static partial class GameHost
{
    public static GameObject Main, Prefabs;
    static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();
    public static Sprite Icon(string name)
    {
        if (s_icons.TryGetValue(name, out var s) && s != null) return s;
        var t = new Texture2D(64, 64) { name = name };
        s = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)); s.name = name;
        return s_icons[name] = s;
    }
    static GameObject Child(GameObject parent, string name) { var g = new GameObject(name); if (parent != null) g.transform.SetParent(parent.transform, false); return g; }
    public static ItemDrop AddItem(string prefab, string label, ItemDrop.ItemData.ItemType type, int stack = 1, float weight = 1f, Action<ItemDrop.ItemData.SharedData> more = null)
    {
        var g = Child(Prefabs, prefab);
        var d = g.AddComponent<ItemDrop>();
        var sh = d.m_itemData.m_shared;
        sh.m_name = "$item_" + prefab.ToLowerInvariant(); sh.m_description = sh.m_name + "_description"; sh.m_itemType = type; sh.m_maxStackSize = stack; sh.m_weight = weight;
        sh.m_icons = new[] { Icon(prefab) };
        more?.Invoke(sh);
        d.m_itemData.m_dropPrefab = g; d.m_itemData.m_durability = d.m_itemData.GetMaxDurability();
        ObjectDB.instance.m_items.Add(g); ZNetScene.instance.m_prefabs.Add(g);
        Localization.instance.AddWord(sh.m_name, label);
        return d;
    }
    public static Recipe AddRecipe(string item, string station, int amount, params (string item, int n)[] res)
    {
        var r = ScriptableObject.CreateInstance<Recipe>(); r.name = "Recipe_" + item;
        r.m_item = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(); r.m_amount = amount;
        r.m_craftingStation = station != null ? Stations[station] : null;
        r.m_resources = res.Select(x => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(x.item).GetComponent<ItemDrop>(), m_amount = x.n }).ToArray();
        ObjectDB.instance.m_recipes.Add(r);
        return r;
    }
    public static readonly Dictionary<string, CraftingStation> Stations = new Dictionary<string, CraftingStation>();
    public static StatusEffect AddStatus(string name, string label, float ttl)
    {
        var se = ScriptableObject.CreateInstance<SE_Stats>(); se.name = name; se.m_name = "$se_" + name.ToLowerInvariant(); se.m_ttl = ttl; se.m_icon = Icon(name);
        se.m_tooltip = se.m_name + "_tooltip";
        Localization.instance.AddWord(se.m_name, label);
        ObjectDB.instance.m_StatusEffects.Add(se);
        return se;
    }
    public static void EnterWorld(string worldName)
    {
        Main = new GameObject("_GameMain");
        foreach (var t in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(EnvMan), typeof(ZoneSystem), typeof(DLCMan), typeof(Game), typeof(Achievements) }) Main.AddComponent(t);
        ZNet.m_worldName = worldName;
        Prefabs = Child(Main, "_Prefabs"); Prefabs.SetActive(false);
        var wb = Child(Prefabs, "piece_workbench").AddComponent<CraftingStation>(); wb.m_name = "$piece_workbench"; wb.m_icon = Icon("piece_workbench"); Stations["Workbench"] = wb;
        var forge = Child(Prefabs, "forge").AddComponent<CraftingStation>(); forge.m_name = "$piece_forge"; forge.m_icon = Icon("forge"); Stations["Forge"] = forge;
        Localization.instance.AddWord("$piece_workbench", "Workbench"); Localization.instance.AddWord("$piece_forge", "Forge");
        var T = ItemDrop.ItemData.ItemType.Material;
        AddItem("Wood", "Wood", T, 50, 2f); AddItem("Stone", "Stone", T, 50, 2f); AddItem("Resin", "Resin", T, 50, 0.3f); AddItem("Flint", "Flint", T, 50, 0.5f);
        AddItem("CopperOre", "Copper ore", T, 30, 10f); AddItem("Copper", "Copper", T, 30, 10f); AddItem("Coal", "Coal", T, 50, 2f);
        AddItem("AxeStone", "Stone axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, s => { s.m_useDurability = true; s.m_maxDurability = 100f; s.m_skillType = Skills.SkillType.Axes; s.m_damages.m_slash = 12f; s.m_damages.m_chop = 15f; s.m_maxQuality = 4; });
        AddItem("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, s => { s.m_useDurability = true; s.m_maxDurability = 100f; s.m_skillType = Skills.SkillType.Clubs; s.m_damages.m_blunt = 12f; s.m_maxQuality = 4; });
        AddItem("ArmorLeatherChest", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, 1, 5f, s => { s.m_useDurability = true; s.m_maxDurability = 1000f; s.m_armor = 2f; s.m_armorPerLevel = 2f; s.m_maxQuality = 4; });
        AddItem("Honey", "Honey", ItemDrop.ItemData.ItemType.Consumable, 50, 0.2f, s => { s.m_food = 8f; s.m_foodStamina = 35f; s.m_foodBurnTime = 900f; s.m_foodRegen = 1f; });
        AddItem("RawMeat", "Boar meat", T, 50, 1f);
        AddItem("CookedMeat", "Cooked boar meat", ItemDrop.ItemData.ItemType.Consumable, 20, 1f, s => { s.m_food = 30f; s.m_foodStamina = 10f; s.m_foodBurnTime = 1200f; s.m_foodRegen = 2f; });
        AddItem("Mushroom", "Mushroom", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, s => { s.m_food = 15f; s.m_foodStamina = 15f; s.m_foodBurnTime = 900f; s.m_foodRegen = 1f; });
        AddItem("Raspberry", "Raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, s => { s.m_food = 7f; s.m_foodStamina = 20f; s.m_foodBurnTime = 600f; s.m_foodRegen = 1f; });
        AddItem("Torch", "Torch", ItemDrop.ItemData.ItemType.Torch, 1, 1f, s => { s.m_useDurability = true; s.m_maxDurability = 20f; s.m_maxQuality = 2; s.m_variants = 2; s.m_icons = new[] { Icon("Torch"), Icon("Torch_1") }; });
        var hammer = AddItem("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f, s => { s.m_useDurability = true; s.m_maxDurability = 100f; });
        AddItem("TrophyBoar", "Boar trophy", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, s => s.m_trophyPos = new Vector2Int(0, 0));
        AddItem("TrophyDeer", "Deer trophy", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, s => s.m_trophyPos = new Vector2Int(1, 0));
        AddRecipe("AxeStone", null, 1, ("Wood", 5), ("Stone", 4));
        AddRecipe("Club", null, 1, ("Wood", 6));
        AddRecipe("Torch", null, 1, ("Wood", 1), ("Resin", 2)).m_maxQuality = 2;
        AddRecipe("Hammer", null, 1, ("Wood", 3), ("Stone", 2));
        AddRecipe("ArmorLeatherChest", "Workbench", 1, ("Wood", 2), ("RawMeat", 6));
        AddRecipe("CookedMeat", "Workbench", 1, ("RawMeat", 1), ("Coal", 1));
        var table = Child(Prefabs, "_HammerPieceTable").AddComponent<PieceTable>(); hammer.m_itemData.m_shared.m_buildPieces = table;
        var bench = Child(Prefabs, "piece_workbench_piece").AddComponent<Piece>(); bench.m_name = "$piece_workbench"; bench.m_icon = Icon("piece_workbench"); bench.m_category = Piece.PieceCategory.Crafting;
        bench.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
        table.m_pieces.Add(bench.gameObject);
        var wall = Child(Prefabs, "woodwall").AddComponent<Piece>(); wall.m_name = "$piece_woodwall"; wall.m_icon = Icon("woodwall"); wall.m_category = Piece.PieceCategory.BuildingWorkbench;
        wall.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 } };
        table.m_pieces.Add(wall.gameObject);
        AddStatus("Rested", "Resting", 480f); AddStatus("Wet", "Wet", 60f); AddStatus("Cold", "Cold", 0f); AddStatus("Burning", "Burning", 5f);
        var cam = new GameObject("GameCamera"); cam.tag = "MainCamera"; cam.AddComponent<Camera>(); cam.AddComponent<GameCamera>();
        var go = new GameObject("Player");
        go.AddComponent<ZNetView>();
        var p = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        p.Load(Game.instance.GetPlayerProfile());
        p.SetLocalPlayer();
        p.OnSpawned();
        foreach (var r in ObjectDB.instance.m_recipes) p.AddKnownRecipe(r);
        foreach (var (t, lv) in new[] { (Skills.SkillType.Axes, 12.4f), (Skills.SkillType.Clubs, 3f), (Skills.SkillType.WoodCutting, 15f), (Skills.SkillType.Run, 7f), (Skills.SkillType.Jump, 2f) })
        { var sk = p.GetSkills().GetSkill(t); sk.m_level = Mathf.Floor(lv); sk.m_accumulator = (lv - sk.m_level) * sk.GetNextLevelRequirement(); sk.m_info.m_description = "$skill_" + t.ToString().ToLowerInvariant() + "_description"; sk.m_info.m_icon = Icon("skill_" + t); }
        var list = new Achievements.AchievementList { m_name = "$achievements_general" };
        foreach (var (n, got, secret) in new[] { ("first_tree", true, false), ("first_boss", false, false), ("hidden_cave", false, true), ("00_first_fire", false, false) })
            list.m_achievements.Add(new Achievement { m_name = "$achievement_" + n, m_description = "$achievement_" + n + "_description", m_unlocked = got, m_isSecret = secret, m_icon = Icon("achievement_" + n), m_iconLocked = Icon(n.StartsWith("00") ? n : "achievement_locked") });
        Achievements.m_instance.m_achievementLists.Add(list);
        p.AddKnownText("Hammer", "Use the hammer to build. Right-click opens the build menu."); p.AddKnownText("Workbench", "A workbench lets you craft and repair tools.");
    }
    static ItemDrop Prefab(string item)
    {
        var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        if (pf == null) throw new ArgumentException("no item prefab " + item);
        return pf.GetComponent<ItemDrop>();
    }
    public static void Give(string item, int n = 1)
    {
        var p = Player.m_localPlayer;
        var d = Prefab(item);
        p.GetInventory().AddItem(item, n, 1, 0, 0, "");
        p.AddKnownItem(d.m_itemData);
    }
    public static void Equip(string item)
    {
        var p = Player.m_localPlayer;
        var it = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item);
        if (it == null) { Give(item, 1); it = p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item); }
        p.EquipItem(it);
    }
    public static void Damage(float n)
    {
        var hit = new HitData(); hit.m_damage.m_damage = n; hit.m_point = Player.m_localPlayer.transform.position;
        Player.m_localPlayer.Damage(hit);
    }
    public static void Eat(string item)
    {
        var p = Player.m_localPlayer; var inv = p.GetInventory();
        var it = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item);
        if (it == null) { Give(item, 1); it = inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item); }
        p.UseItem(inv, it, true);
    }
    public static void Status(string name, float seconds)
    {
        var se = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) ?? AddStatus(name, name, seconds);
        var s = Player.m_localPlayer.GetSEMan().AddStatusEffect(se, true);
        if (s != null) s.m_ttl = seconds;
    }
    public static Character Enemy(string name, int level)
    {
        var p = Player.m_localPlayer;
        var go = new GameObject(name);
        go.transform.position = p.transform.position + p.transform.forward * 5f;
        go.AddComponent<ZNetView>();
        var c = go.AddComponent<Humanoid>();
        c.m_name = "$enemy_" + name.ToLowerInvariant(); c.m_faction = Character.Faction.ForestMonsters;
        Localization.instance.AddWord(c.m_name, name);
        var drop = go.AddComponent<CharacterDrop>();
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("TrophyBoar") });
        c.SetLevel(Mathf.Max(1, level));
        go.AddComponent<BaseAI>();
        p.m_hoveringCreature = c;
        return c;
    }
    public static void Alert(string state)
    {
        var ai = Player.m_localPlayer.m_hoveringCreature.GetBaseAI();
        ai.SetAlerted(state == "alerted"); ai.m_targetCreature = state == "off" ? null : Player.m_localPlayer;
    }
    public static void Pin(string name, float x, float z)
    {
        if (Minimap.instance != null) Minimap.instance.AddPin(new Vector3(x, 0f, z), Minimap.PinType.Icon0, name, true, false);
    }
    public static GameObject Look(string kind, string name)
    {
        var p = Player.m_localPlayer;
        var go = new GameObject(name);
        go.transform.position = p.transform.position + p.transform.forward * 2f;
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>(); piece.m_name = name; piece.SetCreator(p.GetPlayerID());
        switch (kind)
        {
            case "chest": var c = go.AddComponent<Container>(); c.m_name = name; Chest = c; break;
            case "station": var s = go.AddComponent<CraftingStation>(); s.m_name = Stations.TryGetValue(name, out var st) ? st.m_name : name; break;
            default: Machine(go, name); break;
        }
        p.SetHover(go);
        return go;
    }
    static void Machine(GameObject go, string name)
    {
        ItemDrop I(string n) => Prefab(n);
        switch (name.ToLowerInvariant())
        {
            case "smelter": var s = go.AddComponent<Smelter>(); s.m_name = "$piece_smelter"; s.m_fuelItem = I("Coal"); s.m_conversion.Add(new Smelter.ItemConversion { m_from = I("CopperOre"), m_to = I("Copper") }); break;
            case "fermenter": var f = go.AddComponent<Fermenter>(); f.m_name = "$piece_fermenter"; f.m_conversion.Add(new Fermenter.ItemConversion { m_from = I("Honey"), m_to = I("Raspberry"), m_producedItems = 6 }); break;
            case "beehive": var b = go.AddComponent<Beehive>(); b.m_name = "$piece_beehive"; b.m_honeyItem = I("Honey"); break;
            case "sapcollector": go.AddComponent<ResourceRoot>(); var sc = go.AddComponent<SapCollector>(); sc.m_name = "$piece_sapcollector"; sc.m_spawnItem = I("Resin"); break;
            default: var k = go.AddComponent<CookingStation>(); k.m_name = "$piece_cookingstation"; k.m_overCookedItem = I("Coal"); k.m_conversion.Add(new CookingStation.ItemConversion { m_from = I("RawMeat"), m_to = I("CookedMeat"), m_cookTime = 25f }); break;
        }
    }
    public static Container Chest;
    public static void Stock(string item, int n = 1) => Chest.GetInventory().AddItem(item, n, 1, 0, 0, "");
    public static void Kill(string by = "")
    {
        var c = Player.m_localPlayer.m_hoveringCreature;
        var hit = new HitData(); hit.m_damage.m_damage = c.GetHealth() + 1f; hit.m_point = c.transform.position;
        if (by == "player") hit.SetAttacker(Player.m_localPlayer);
        c.Damage(hit);
    }
    public static MineRock Hit(string rock)
    {
        var p = Player.m_localPlayer;
        var go = new GameObject(rock); go.transform.position = p.transform.position + p.transform.forward * 2f;
        var r = go.AddComponent<MineRock>();
        var hit = new HitData(); hit.m_damage.m_pickaxe = 10f; hit.m_point = go.transform.position; hit.SetAttacker(p);
        r.Damage(hit);
        return r;
    }
    public static void Tick() { }
}
