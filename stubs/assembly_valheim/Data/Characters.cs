// Stand-in for the game (assembly_valheim): characters (Character, Humanoid, BaseAI alert state), skills, status effects, hits, drops, equipment visuals, camera, achievements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Flags] public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }
    [Serializable] public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => this;
        public void Add(DamageTypes o, int m = 1) { m_damage += o.m_damage * m; m_blunt += o.m_blunt * m; m_slash += o.m_slash * m; m_pierce += o.m_pierce * m; m_chop += o.m_chop * m; m_pickaxe += o.m_pickaxe * m; m_fire += o.m_fire * m; m_frost += o.m_frost * m; m_lightning += o.m_lightning * m; m_poison += o.m_poison * m; m_spirit += o.m_spirit * m; }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_staggerMultiplier = 1f;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;
    public Character m_attackerCharacter;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    /// <summary>
    /// GetAttacker returns the object reference kept by SetAttacker. The game's HitData instead
    /// looks the attacker up again through the network scene from the m_attacker id, so there it
    /// gives null once that object is gone.
    /// </summary>
    public Character GetAttacker() => m_attackerCharacter;
    public void SetAttacker(Character c) { m_attackerCharacter = c; m_attacker = c != null && c.m_nview != null ? c.m_nview.GetZDO().m_uid : default; }
}
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction;
    public bool m_boss, m_tamed;
    public float m_health = 100f, m_maxHealth = 100f, m_staggerDamageFactor = 0.5f, m_staggerDamage, m_staggerTimer;
    public int m_level = 1;
    public bool m_dead;
    public HitData m_lastHit;
    public GameObject m_visual;
    public ZNetView m_nview;
    public SEMan m_seman;
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        if (m_visual == null) { m_visual = new GameObject("Visual"); m_visual.transform.SetParent(transform, false); }
        s_characters.Add(this);
    }
    public virtual void OnDestroy() => s_characters.Remove(this);
    public virtual void Update() { if (!m_dead) m_seman.Update(Time.deltaTime); if (m_staggerTimer > 0f) m_staggerTimer -= Time.deltaTime; }
    public static List<Character> GetAllCharacters() => s_characters;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = level; SetMaxHealth(m_maxHealth * level); SetHealth(GetMaxHealth()); }
    public string GetHoverName() => m_name;
    public virtual float GetHealth() => m_health;
    public virtual float GetMaxHealth() => m_maxHealth;
    public virtual void SetMaxHealth(float h) { m_maxHealth = h; if (m_health > h) m_health = h; }
    public void SetHealth(float h) { m_health = Mathf.Clamp(h, 0f, GetMaxHealth()); if (m_health <= 0f && !m_dead) { m_dead = true; OnDeath(); } }
    /// <summary>
    /// The showText argument is ignored in this stub, so healing never shows a number. In the game
    /// that flag controls whether the floating heal text appears.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (!m_dead) SetHealth(m_health + hp); }
    public bool IsDead() => m_dead;
    public SEMan GetSEMan() => m_seman;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / Mathf.Max(1f, GetMaxHealth() * m_staggerDamageFactor));
    /// <summary>
    /// This stub applies the plain sum of all damage types at once on the local object, with no
    /// resistances or damage modifiers. The game instead sends the hit to the character's owner
    /// over the network and reduces it by the character's modifiers before health changes.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        float d = hit.GetTotalDamage();
        m_staggerDamage += d * hit.m_staggerMultiplier;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor) { m_staggerDamage = 0f; m_staggerTimer = 1f; }
        SetHealth(m_health - d);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        var kills = Game.instance?.GetPlayerProfile().m_playerStats[0].m_enemyStats[0];
        if (kills != null && !IsPlayer() && m_lastHit?.GetAttacker() == Player.m_localPlayer && Player.m_localPlayer != null) kills[m_name] = (kills.TryGetValue(m_name, out var k) ? k : 0f) + 1f;
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        // In this stub, characters other than the player are destroyed directly, with no death
        // effects or ragdoll. The game plays its death effects and removes the object through the
        // network scene.
        if (!IsPlayer()) UnityEngine.Object.Destroy(gameObject);
    }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual bool InAttack() => false;
    /// <summary>
    /// This always gives true in this stub, and IsSwimming, IsSitting and IsCrouching always give
    /// false. The game reports the character's actual ground contact, water state and pose.
    /// </summary>
    public bool IsOnGround() => true;
    public bool IsSwimming() => false;
    public virtual bool IsAttached() => false;
    public bool IsSitting() => false;
    public bool IsCrouching() => false;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
}
public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem, m_hiddenLeftItem, m_hiddenRightItem;
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_unarmedWeapon;
    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>() ?? gameObject.AddComponent<VisEquipment>();
        m_inventory.m_onChanged += OnInventoryChanged;
    }
    protected virtual void OnInventoryChanged() { }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, triggerEquipEffects); UnequipItem(m_leftItem, triggerEquipEffects);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) m_rightItem = item; else m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Tool:
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        SetupEquipment();
        return true;
    }
    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null; if (m_leftItem == item) m_leftItem = null; if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null; if (m_helmetItem == item) m_helmetItem = null; if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null; if (m_trinketItem == item) m_trinketItem = null; if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null; if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        SetupEquipment();
    }
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null) { var right = m_rightItem; UnequipItem(right, false); m_hiddenRightItem = right; }
        if (!onlyRightHand && m_leftItem != null) { var left = m_leftItem; UnequipItem(left, false); m_hiddenLeftItem = left; }
    }
    protected void SetupEquipment() { if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false); if (this is Player p) p.SetPlaceMode(m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetRightItem(Hash(m_rightItem), m_rightItem?.m_quality ?? 0);
        visEq.SetLeftItem(Hash(m_leftItem), m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 0);
        visEq.SetHelmetItem(Hash(m_helmetItem)); visEq.SetChestItem(Hash(m_chestItem)); visEq.SetLegItem(Hash(m_legItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, m_shoulderItem?.m_quality ?? 0);
        visEq.SetUtilityItem(Hash(m_utilityItem)); visEq.SetTrinketItem(m_trinketItem?.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
    }
    static int Hash(ItemDrop.ItemData i) => i?.m_dropPrefab != null ? i.m_dropPrefab.name.GetStableHashCode() : 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        var d = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        (inventory ?? m_inventory).RemoveItem(item, amount);
        return d != null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        foreach (var i in m_inventory.GetAllItems().ToList())
            if (i.m_gridPos.x < 0 || i.m_gridPos.y < 0 || i.m_gridPos.x >= m_inventory.GetWidth() || i.m_gridPos.y >= m_inventory.GetHeight()) DropItem(m_inventory, i, i.m_stack);
    }
    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable()) { if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item); }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && this is Player p && p.ConsumeItem(inventory, item)) { }
    }
}
public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride = 110, All = 999 }
    [Serializable] public class SkillDef { public SkillType m_skill; public Sprite m_icon; public string m_description = ""; public float m_increseStep = 1f; }
    public class Skill
    {
        public SkillDef m_info; public float m_level, m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public SkillType SkillType => m_info.m_skill;
        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
        public bool Raise(float factor) { if (m_level >= 100f) return false; m_accumulator += m_info.m_increseStep * factor; if (m_accumulator < GetNextLevelRequirement()) return false; m_level = Mathf.Clamp(m_level + 1f, 0f, 100f); m_accumulator = 0f; return true; }
    }
    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public float m_totalSkillCap = 1000f;
    public Player m_player;
    public void Awake() { m_player = GetComponent<Player>(); }
    public Skill GetSkill(SkillType t)
    {
        if (m_skillData.TryGetValue(t, out var s)) return s;
        var def = m_skills.Find(d => d.m_skill == t) ?? new SkillDef { m_skill = t };
        if (!m_skills.Contains(def)) m_skills.Add(def);
        return m_skillData[t] = new Skill(def);
    }
    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    public float GetSkillLevel(SkillType t) => m_skillData.TryGetValue(t, out var s) ? s.m_level : 0f;
    public void RaiseSkill(SkillType t, float factor = 1f) { if (t != SkillType.None && GetSkill(t).Raise(factor) && m_player != null) m_player.OnSkillLevelup(t, GetSkillLevel(t)); }
    public float GetTotalSkill() => m_skillData.Values.Sum(s => s.m_level);
    public float GetTotalSkillCap() => m_totalSkillCap;
}
public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_category = "", m_tooltip = "", m_startMessage = "", m_stopMessage = "";
    public Sprite m_icon;
    public bool m_flashIcon, m_cooldownIcon;
    public float m_ttl, m_time;
    public Character m_character;
    public int m_nameHash;
    public virtual void Setup(Character character) { m_character = character; }
    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public float GetDuration() => m_time;
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual string GetIconText() { if (m_ttl <= 0f) return ""; int s = Mathf.CeilToInt(GetRemaningTime()); return s >= 60 ? (s / 60) + "m" : s + "s"; }
    public virtual string GetTooltipString() => m_tooltip;
    public virtual bool CanAdd(Character character) => true;
    public virtual void Stop() { }
    public StatusEffect Clone() { var c = (StatusEffect)MemberwiseClone(); c.name = name; return c; }
}
public class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    public Character m_targetCreature;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool HaveTarget() => m_targetCreature != null;
}
public class SE_Stats : StatusEffect { }
public class SE_Demister : StatusEffect { }
public class SE_Finder : StatusEffect { }
public class SE_Rested : SE_Stats { }
public class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }
    public void Update(float dt)
    {
        foreach (var s in m_statusEffects.ToList()) { s.UpdateStatusEffect(dt); if (s.IsDone()) { s.Stop(); m_statusEffects.Remove(s); } }
    }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        if (!statusEffect.CanAdd(m_character)) return null;
        var c = statusEffect.Clone(); c.m_time = 0f; c.Setup(m_character);
        m_statusEffects.Add(c);
        return c;
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var s = GetStatusEffect(nameHash);
        if (s == null) return false;
        s.Stop(); m_statusEffects.Remove(s); return true;
    }
    /// <summary>
    /// This stub only clears the list, so Stop is never called on the removed effects. The game
    /// removes each effect in turn, which stops it.
    /// </summary>
    public void RemoveAllStatusEffects(bool quiet = false) => m_statusEffects.Clear();
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void GetHUDStatusEffects(List<StatusEffect> effects) { foreach (var s in m_statusEffects) if (s.m_icon != null) effects.Add(s); }
}
public class CharacterDrop : MonoBehaviour
{
    [Serializable] public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;
    /// <summary>
    /// In this stub every entry drops exactly m_amountMin of its item, and m_chance and m_amountMax
    /// are never read. The game rolls each drop against its chance and picks an amount between the
    /// minimum and the maximum.
    /// </summary>
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        foreach (var d in m_drops)
        {
            var id = d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
            if (id != null) ItemDrop.DropItem(id.m_itemData, d.m_amountMin, transform.position, Quaternion.identity);
        }
    }
}
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand, m_backShield, m_backMelee, m_backTwohandedMelee, m_backBow, m_backTool, m_backAtgeir;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    public int m_currentHairItemHash, m_currentBeardItemHash, m_currentHelmetItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentShoulderItemHash,
        m_currentShoulderItemVariant, m_currentUtilityItemHash, m_currentTrinketItemHash, m_currentLeftItemHash, m_currentRightItemHash, m_currentLeftBackItemHash, m_currentRightBackItemHash;
    public GameObject m_helmetItemInstance, m_leftItemInstance, m_rightItemInstance, m_leftBackItemInstance, m_rightBackItemInstance;
    public List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances, m_utilityItemInstances, m_trinketItemInstances;
    public string m_rightItem = "", m_leftItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "", m_shoulderItem = "", m_utilityItem = "", m_trinketItem = "";
    public int m_shoulderItemVariant, m_leftItemVariant, m_rightItemQuality, m_leftItemQuality, m_shoulderItemQuality;
    public void Awake()
    {
        Transform T(string n) { var t = new GameObject(n).transform; t.SetParent(transform, false); return t; }
        m_rightHand = T("RightHand"); m_leftHand = T("LeftHand"); m_backShield = T("BackShield"); m_backMelee = T("BackOneHanded");
        m_backTwohandedMelee = T("BackTwohanded"); m_backBow = T("BackBow"); m_backTool = T("BackTool"); m_backAtgeir = T("BackAtgeir");
    }
    /// <summary>
    /// These setters only store hashes, variants and qualities. In this stub no model is ever
    /// created under the hand or back transforms, while the game spawns the matching item models
    /// for what the character wears.
    /// </summary>
    public void SetRightItem(int hash, int quality) { m_currentRightItemHash = hash; m_rightItemQuality = quality; }
    public void SetLeftItem(int hash, int variant, int quality) { m_currentLeftItemHash = hash; m_leftItemVariant = variant; m_leftItemQuality = quality; }
    public void SetHelmetItem(int hash) => m_currentHelmetItemHash = hash;
    public void SetChestItem(int hash) => m_currentChestItemHash = hash;
    public void SetLegItem(int hash) => m_currentLegItemHash = hash;
    public void SetShoulderItem(int hash, int variant, int quality) { m_currentShoulderItemHash = hash; m_currentShoulderItemVariant = variant; m_shoulderItemQuality = quality; }
    public void SetUtilityItem(int hash) => m_currentUtilityItemHash = hash;
    public void SetTrinketItem(string name) { m_trinketItem = name ?? ""; m_currentTrinketItemHash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode(); }
}
public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static bool m_invertMouse;
    public Player m_character;
    public void Awake() => m_character = GetComponent<Player>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => m_character != null && !m_character.IsDead();
    /// <summary>
    /// This stub never reads input: each frame the local player gets zero movement and no attack or
    /// block. The game builds these controls from keyboard, mouse or gamepad.
    /// </summary>
    public void Update() { if (m_character == Player.m_localPlayer && TakeInput()) m_character.SetControls(Vector3.zero, false, false, false); }
}
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_fov = 65f;
    public void Awake() => instance = this;
    public void LateUpdate() => UpdateCamera(Time.deltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        transform.position = p.GetHeadPoint() - p.transform.forward * m_distance;
        transform.rotation = p.transform.rotation;
    }
}
public class Achievement
{
    public string m_name = "", m_description = "";
    public Sprite m_icon, m_iconLocked;
    public bool m_unlocked, m_isSecret;
}
public class Achievements : MonoBehaviour
{
    [Serializable] public class AchievementList { public string m_name = ""; public List<Achievement> m_achievements = new List<Achievement>(); }
    public static Achievements m_instance;
    public static bool s_worldCheated;
    public List<AchievementList> m_achievementLists = new List<AchievementList>();
    public void Awake() => m_instance = this;
    public static bool IsWorldCheated() => s_worldCheated;
}
public class Talker : MonoBehaviour { public enum Type { Whisper, Normal, Shout, Ping } }
