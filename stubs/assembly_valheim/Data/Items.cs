// Stand-in for the game (assembly_valheim): items (ItemDrop, ItemData, SharedData), Inventory, ObjectDB, Recipe, Piece, CraftingStation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
/// <summary>
/// Vector2i is a pair of grid coordinates that compares equal when both x and y match, with a hash
/// built from both. The rest of the file imitates the game's item, inventory, recipe, piece and
/// crafting-station classes with simplified logic. An inventory keeps its items in a plain list and
/// finds them by grid position, and stacks merge only when name, quality, variant and world level
/// all match. Every call that changes an inventory ends in Changed, which recomputes the weight and
/// raises m_onChanged.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static Vector2i zero => default;
    public bool Equals(Vector2i o) => o.x == x && o.y == y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (string.IsNullOrEmpty(m_itemData.m_shared.m_name)) m_itemData.m_shared.m_name = gameObject.name;
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject)) ?? gameObject;
    }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position; go.transform.rotation = rotation;
        go.AddComponent<ZNetView>(); go.AddComponent<BoxCollider>();
        var d = go.AddComponent<ItemDrop>();
        d.m_itemData = item.Clone(); d.m_itemData.m_equipped = false;
        if (amount > 0) d.m_itemData.m_stack = amount;
        s_instances.Add(d);
        return d;
    }
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public void OnDestroy() => s_instances.Remove(this);
    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
        public Sprite GetIcon() => m_shared.m_icons == null || m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow
                || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Ammo
                || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        }
        public bool IsSameType(ItemData o) => o != null && m_shared.m_name == o.m_shared.m_name && m_quality == o.m_quality && m_variant == o.m_variant && m_worldLevel == o.m_worldLevel;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() { float m = GetMaxDurability(); return m == 0f ? 1f : Mathf.Clamp01(m_durability / m); }
        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored in this stub, which adds only the per-quality armor, while the
        /// game also adds a bonus for each world level; GetDamage below likewise ignores worldLevel
        /// here.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) { var d = m_shared.m_damages.Clone(); d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1)); return d; }
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetDeflectionForce() => GetDeflectionForce(m_quality);
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        public float GetDrawStaminaDrain() => m_shared.m_attack?.m_drawStaminaDrain ?? 0f;
        public float GetWeaponLoadingTime() => m_shared.m_attack?.m_reloadTime ?? 0f;
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            var s = item.m_shared; var sb = new StringBuilder();
            sb.Append(s.m_description);
            sb.Append("\n$item_weight: <color=orange>" + item.GetWeight(stackOverride).ToString("0.0") + "</color>");
            if (s.m_maxQuality > 1) sb.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            if (s.m_useDurability) sb.Append("\n$item_durability: <color=orange>" + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability(qualityLevel)) + "</color>");
            if (s.m_food > 0f) sb.Append("\n$item_food_health: <color=orange>" + s.m_food + "</color>\n$item_food_stamina: <color=orange>" + s.m_foodStamina + "</color>");
            if (s.m_armor > 0f) sb.Append("\n$item_armor: <color=orange>" + item.GetArmor(qualityLevel, worldLevel) + "</color>");
            float dmg = item.GetDamage(qualityLevel, worldLevel).GetTotalDamage();
            if (dmg > 0f) sb.Append("\n$inventory_damage: <color=orange>" + dmg + "</color>");
            return sb.ToString();
        }
        public class SharedData
        {
            public string m_name = "", m_description = "", m_dlc = "", m_setName = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_variants, m_toolTier, m_setSize;
            public float m_weight = 1f;
            public bool m_teleportable = true, m_questItem, m_useDurability, m_canBeReparied = true, m_destroyBroken = true;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_durabilityDrain;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public float m_armor, m_armorPerLevel, m_blockPower, m_blockPowerPerLevel, m_deflectionForce, m_deflectionForcePerLevel, m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_attackForce, m_backstabBonus = 1f;
            public float m_movementModifier, m_eitrRegenModifier, m_heatResistanceModifier, m_maxAdrenaline;
            public float m_attackStaminaModifier, m_blockStaminaModifier, m_dodgeStaminaModifier, m_swimStaminaModifier, m_homeItemsStaminaModifier,
                m_sneakStaminaModifier, m_runStaminaModifier, m_jumpStaminaModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect, m_setStatusEffect, m_consumeStatusEffect;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public Vector2Int m_trophyPos;
            public PieceTable m_buildPieces;
        }
    }
}
public class Attack
{
    public float m_attackStamina = 10f, m_attackEitr, m_attackHealth, m_attackHealthPercentage, m_drawStaminaDrain, m_reloadTime, m_damageMultiplier = 1f;
}
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Piece.PieceCategory m_selectedCategory;
    public Vector2Int m_selectedPiece;
    /// <summary>
    /// The stub always returns the first piece in the list and ignores m_selectedCategory and
    /// m_selectedPiece, while the game returns the piece selected within the chosen category.
    /// </summary>
    public Piece GetSelectedPiece() => m_pieces.Count > 0 ? m_pieces[0].GetComponent<Piece>() : null;
}
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public float m_totalWeight;
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int h) { m_height = h; Changed(); }
    public void SetWidth(int w) { m_width = w; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void GetAllItems(string name, List<ItemDrop.ItemData> into) { foreach (var i in m_inventory) if (i.m_shared.m_name == name) into.Add(i); }
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public int NrOfItems() => m_inventory.Count;
    public int NrOfItemsIncludingStacks() => m_inventory.Sum(i => i.m_stack);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) { foreach (var i in m_inventory) if (i.m_gridPos.x == x && i.m_gridPos.y == y) return i; return null; }
    /// <summary>
    /// matchWorldLevel is ignored in this stub, so stacks from every world level are counted; in
    /// the game, setting it restricts the count to matching world levels.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public float GetTotalWeight() { m_totalWeight = m_inventory.Sum(i => i.GetWeight()); return m_totalWeight; }
    public int GetEmptySlots() { int n = m_width * m_height; foreach (var i in m_inventory) if (i.m_gridPos.x < m_width && i.m_gridPos.y < m_height) n--; return Math.Max(0, n); }
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (var i in m_inventory) if (i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel) n += Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return n;
    }
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel && i.m_stack < i.m_shared.m_maxStackSize);
    public bool CanAddItem(GameObject prefab, int stack = -1) { var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null; return d != null && CanAddItem(d.m_itemData, stack); }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool ok = true;
        if (item.m_shared.m_maxStackSize > 1)
            while (item.m_stack > 0)
            {
                var s = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (s == null) break;
                int n = Math.Min(item.m_stack, s.m_shared.m_maxStackSize - s.m_stack);
                s.m_stack += n; item.m_stack -= n;
            }
        if (item.m_stack > 0)
        {
            var p = FindEmptySlot(TopFirst(item));
            if (p.x >= 0) { item.m_gridPos = p; m_inventory.Add(item); } else ok = false;
        }
        Changed();
        return ok;
    }
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool isPickup = false)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y); bool ok;
        if (at != null)
        {
            if (!at.IsSameType(item)) return false;
            int n = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            at.m_stack += n; ok = n == amount;
        }
        else { var c = item.Clone(); c.m_stack = amount; c.m_gridPos = new Vector2i(x, y); m_inventory.Add(c); ok = true; }
        Changed();
        return ok;
    }
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return null;
        var it = d.m_itemData.Clone(); it.m_dropPrefab = prefab; it.m_stack = Math.Min(amount, it.m_shared.m_maxStackSize);
        return AddItem(it) ? it : null;
    }
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        var pf = ObjectDB.instance?.GetItemPrefab(name);
        var d = pf != null ? pf.GetComponent<ItemDrop>() : null;
        if (d == null) return null;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            var it = d.m_itemData.Clone(); it.m_dropPrefab = pf; it.m_quality = quality; it.m_variant = variant; it.m_crafterID = crafterID; it.m_crafterName = crafterName; it.m_pickedUp = pickedUp; it.m_worldLevel = worldLevel;
            it.m_stack = Math.Min(stack, it.m_shared.m_maxStackSize); it.m_durability = it.GetMaxDurability(); stack -= it.m_stack;
            if (!AddItem(it)) break;
            last = it;
        }
        return last;
    }
    static bool TopFirst(ItemDrop.ItemData item) => item.IsEquipable() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
    public bool RemoveItem(ItemDrop.ItemData item) { if (!m_inventory.Remove(item)) return false; Changed(); return true; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    /// <summary>
    /// worldLevelBased is ignored in this stub, so the removal never filters by world level, unlike
    /// the game.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(i.m_stack, amount); i.m_stack -= n; amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    public void RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        var c = item.Clone(); c.m_equipped = false;
        fromInventory.RemoveItem(item);
        AddItem(c);
        return true;
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == this && GetItemAt(x, y) is ItemDrop.ItemData at && at != item && !at.IsSameType(item))
        { at.m_gridPos = item.m_gridPos; item.m_gridPos = new Vector2i(x, y); Changed(); return true; }
        if (fromInventory == this && GetItemAt(x, y) == null && amount >= item.m_stack) { item.m_gridPos = new Vector2i(x, y); Changed(); return true; }
        var at2 = GetItemAt(x, y);
        if (at2 == item) return true;
        int before = at2 != null ? at2.m_stack : 0;
        bool ok = AddItem(item, amount, x, y);
        int moved = at2 != null ? at2.m_stack - before : ok ? Math.Min(amount, item.m_stack) : 0;
        if (moved > 0) fromInventory.RemoveItem(item, moved);
        return ok;
    }
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear(); m_width = original.m_width; m_height = original.m_height;
        foreach (var i in original.m_inventory) { i.m_equipped = false; m_inventory.Add(i); }
        original.m_inventory.Clear(); original.Changed(); Changed();
    }
    public bool AnyCheatedItem() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool silent = false, bool save = true) { GetTotalWeight(); if (!silent) m_onChanged?.Invoke(); }
}
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) { foreach (var g in m_items) if (g != null && g.name == name) return g; return null; }
    public GameObject GetItemPrefab(int hash) { foreach (var g in m_items) if (g != null && g.name.GetStableHashCode() == hash) return g; return null; }
    public Recipe GetRecipe(ItemDrop.ItemData item) { foreach (var r in m_recipes) if (r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r; return null; }
    public StatusEffect GetStatusEffect(int hash) { foreach (var s in m_StatusEffects) if (s.NameHash() == hash) return s; return null; }
}
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public int m_minStationLevel = 1, m_maxQuality = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
    /// <summary>
    /// In this stub need is always 0 and singleReqItem is always null, and only m_amount times
    /// craftMultiplier is returned. The game fills both out values for recipes that set
    /// m_requireOnlyOneIngredient.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1) { need = 0; singleReqItem = null; return m_amount * craftMultiplier; }
}
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
    public string m_name = "", m_description = "", m_dlc = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public long m_creator;
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    public void SetCreator(long uid) { m_creator = uid; if (m_nview != null) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_extraAmountOnlyOneIngredient, m_amountPerLevel = 1;
        public CraftingStation m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f, m_rangeBuild = 10f, m_useDistance = 2f;
    public bool m_craftRequireRoof, m_craftRequireFire, m_showBasicRecipies;
    public int m_level = 1;
    public CraftingStation m_upgrader;
    public void Awake() { if (!m_allStations.Contains(this)) m_allStations.Add(this); }
    public void OnDestroy() => m_allStations.Remove(this);
    /// <summary>
    /// The stub returns the fixed m_level and ignores checkExtensions, while in the game the
    /// station's level rises with the extensions placed nearby.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player p)) return false;
        p.SetCraftingStation(this);
        return true;
    }
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var s in m_allStations) if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild) return s;
        return null;
    }
}
