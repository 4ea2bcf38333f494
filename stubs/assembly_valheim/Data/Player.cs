// Stand-in for the game (assembly_valheim): the player (vitals, foods, known recipes, crafting requirements, interaction).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Transform m_eye;
    public float m_walkSpeed = 1.6f, m_runSpeed = 7f, m_maxPlaceDistance = 5f, m_maxInteractDistance = 5f;
    public float m_baseHP = 25f, m_baseStamina = 50f, m_maxCarryWeight = 300f;
    public float m_stamina = 50f, m_maxStamina = 50f, m_eitr, m_maxEitr, m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_staminaRegenTimer;
    public List<Food> m_foods = new List<Food>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>(), m_knownMaterial = new HashSet<string>(), m_trophies = new HashSet<string>(),
        m_uniques = new HashSet<string>(), m_knownBiome = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    public Skills m_skills;
    public CraftingStation m_currentStation;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public PieceTable m_buildPieces;
    public bool m_noPlacementCost, m_inPlaceMode, m_isLoading;
    public long m_playerID = 1;
    public string m_playerName = "Viking";
    public float m_foodUpdateTimer, m_lastStaminaUse;
    public Vector3 m_moveDir;
    public override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        if (m_eye == null) { m_eye = new GameObject("EyePos").transform; m_eye.SetParent(transform, false); m_eye.localPosition = new Vector3(0, 1.7f, 0); }
        m_health = m_maxHealth = m_baseHP;
        s_players.Add(this);
    }
    public override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(PlayerProfile profile)
    {
        m_isLoading = true;
        if (profile != null) { m_playerID = profile.GetPlayerID(); m_playerName = profile.GetName(); }
        SetInventorySize(TryGetUniqueKeyValue("invrows", out var r) && int.TryParse(r, out int rows) ? rows : m_inventory.GetHeight());
        EquipInventoryItems();
        m_isLoading = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows) { if (rows > 0 && rows != m_inventory.GetHeight()) m_inventory.SetHeight(rows); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipInventoryItems() { foreach (var i in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) { i.m_equipped = false; EquipItem(i, false); } }
    public void SetLocalPlayer() { m_localPlayer = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie = false) { DropInvalidItems(); }
    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (m_dead) return;
        float dt = Time.deltaTime;
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateHover();
        if (this != m_localPlayer || !TakeInput()) return;
        if (m_hovering != null && ZInput.GetButtonDown("Use")) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        UpdatePlacement(true, dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput() => !m_dead && !Chat.HasFocusStatic() && !Console.IsVisible();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacement(bool takeInput, float dt) { if (InPlaceMode()) { PieceRayTest(); UpdateWearNTearHover(); } }
    /// <summary>
    /// Empty in this stub. The game's Player raycasts here to position and validate the placement
    /// ghost, so placement in this stub never finds a target.
    /// </summary>
    void PieceRayTest() { }
    void UpdateWearNTearHover() { }
    void CopyPiece() { }
    /// <summary>
    /// Always false in this stub. The game's version removes the hovered piece and reports whether
    /// it succeeded.
    /// </summary>
    bool RemovePiece() => false;
    void UpdateHover() { if (m_hovering != null && !m_hovering.activeInHierarchy) m_hovering = null; }
    void UpdateStats(float dt)
    {
        float hpMax = m_baseHP, stMax = m_baseStamina, eMax = 0f;
        foreach (var f in m_foods) { hpMax += f.m_health; stMax += f.m_stamina; eMax += f.m_eitr; }
        SetMaxHealth(hpMax); m_maxStamina = stMax; m_maxEitr = eMax;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina); m_eitr = Mathf.Min(m_eitr, m_maxEitr);
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt; else m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        float step = m_foodUpdateTimer; m_foodUpdateTimer = 0f;
        foreach (var f in m_foods.ToList())
        {
            f.m_time -= step * Game.m_foodRate;
            if (f.m_time <= 0f) { m_foods.Remove(f); Message(MessageHud.MessageType.Center, "$msg_food_done"); continue; }
            float frac = Mathf.Clamp01(f.m_time / Mathf.Max(1f, f.m_item.m_shared.m_foodBurnTime));
            f.m_health = f.m_item.m_shared.m_food * frac; f.m_stamina = f.m_item.m_shared.m_foodStamina * frac; f.m_eitr = f.m_item.m_shared.m_foodEitr * frac;
        }
        float regen = 0f; foreach (var f in m_foods) regen += f.m_item.m_shared.m_foodRegen;
        if (regen > 0f && step >= 1f) Heal(regen, false);
    }
    public List<Food> GetFoods() => m_foods;
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (var f in m_foods) if (f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain()) { if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore"); return false; }
        return m_foods.Count < 3 || m_foods.Any(f => f.CanEatAgain());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, true)) return false;
        var same = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (same == null && m_foods.Count >= 3) { same = m_foods.OrderBy(f => f.m_time).First(); m_foods.Remove(same); same = null; }
        if (same == null) { same = new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name, m_item = item.Clone() }; m_foods.Add(same); }
        same.m_time = item.m_shared.m_foodBurnTime; same.m_health = item.m_shared.m_food; same.m_stamina = item.m_shared.m_foodStamina; same.m_eitr = item.m_shared.m_foodEitr;
        UpdateStats(0f);
        Heal(item.m_shared.m_food / 2f, false); m_stamina = Mathf.Min(m_maxStamina, m_stamina + item.m_shared.m_foodStamina / 2f);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        var sh = item.m_shared;
        if (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f) { if (!EatFood(item)) return false; }
        else if (sh.m_consumeStatusEffect == null) return false;
        if (sh.m_consumeStatusEffect != null) m_seman.AddStatusEffect(sh.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }
    public float GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_baseStamina; eitr = 0f;
        foreach (var f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
        return hp + stamina + eitr;
    }
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public float GetBodyArmor()
    {
        float a = 0f;
        foreach (var i in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }) if (i != null) a += i.GetArmor();
        return a;
    }
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
    public override void OnDeath()
    {
        base.OnDeath(); m_foods.Clear(); m_seman.RemoveAllStatusEffects();
        foreach (var i in m_inventory.GetEquippedItems()) UnequipItem(i, false);
        if (m_inventory.NrOfItems() == 0) return;
        // The game spawns its tombstone prefab here. This stub builds a bare GameObject and adds
        // only a TombStone and a Container to it.
        var grave = new GameObject(m_playerName + "_tombstone");
        grave.transform.position = transform.position;
        grave.AddComponent<TombStone>().m_text = m_playerName;
        var c = grave.AddComponent<Container>(); c.m_name = "$piece_tombstone";
        c.GetInventory().MoveInventoryToGrave(m_inventory);
    }
    /// <summary>
    /// Empty in this stub. In the game, a skill level-up shows a message and effects to the player.
    /// </summary>
    public void OnSkillLevelup(Skills.SkillType skill, float level) { }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public bool InPlaceMode() => m_inPlaceMode && m_buildPieces != null;
    public void SetPlaceMode(PieceTable buildPieces) { m_buildPieces = buildPieces; m_inPlaceMode = buildPieces != null; }
    public Piece GetSelectedPiece() => InPlaceMode() ? m_buildPieces.GetSelectedPiece() : null;
    public bool NoCostCheat() => m_noPlacementCost;
    /// <summary>
    /// Always false in this stub. The game returns true while an emote is playing.
    /// </summary>
    public bool InEmote() => false;
    public bool InInterior() => transform.position.y > 4000f;
    /// <summary>
    /// Always false in this stub. The game returns true while the player is attached to something
    /// such as a chair, bed or ship.
    /// </summary>
    public override bool IsAttached() => false;
    public GameObject GetHoverObject() => m_hovering;
    public void SetHover(GameObject go) => m_hovering = go;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
        if (station != null) { AddKnownStation(station); }
    }
    /// <summary>
    /// Only the move direction is kept. The attack, secondary attack and block flags are ignored,
    /// so these inputs never start an attack or a block in this stub.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool secondaryAttack, bool block) { m_moveDir = movedir; }
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }
    public void RemoveEquipAction(ItemDrop.ItemData item) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) => base.SetupVisEquipment(visEq, isRagdoll);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        // Only containers and crafting stations respond, and holding the button never interacts.
        // The game instead calls any Interactable on the object, including repeated hold
        // interactions.
        if (go == null || hold) return false;
        var c = go.GetComponentInParent<Container>();
        if (c != null) return c.Interact(this, hold, alt);
        var s = go.GetComponentInParent<CraftingStation>();
        if (s != null) return s.Interact(this, hold, alt);
        return false;
    }
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownItem(ItemDrop.ItemData item) { if (m_knownMaterial.Add(item.m_shared.m_name) && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) m_trophies.Add(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name); }
    public void AddKnownRecipe(Recipe recipe) { if (recipe?.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name); }
    public void AddKnownStation(CraftingStation station) { int l = station.GetLevel(); if (!m_knownStations.TryGetValue(station.m_name, out int k) || k < l) m_knownStations[station.m_name] = l; }
    public void AddKnownText(string label, string text) { if (!m_knownTexts.ContainsKey(label)) m_knownTexts[label] = text; }
    public List<KeyValuePair<string, string>> GetKnownTexts() => m_knownTexts.ToList();
    public List<string> GetTrophies() => m_trophies.ToList();
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKeyValue(string key, string value) => m_uniqueKeyValues[key] = value;
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available ??= new List<Recipe>();
        if (ObjectDB.instance == null) return;
        foreach (var r in ObjectDB.instance.m_recipes)
            if (r.m_enabled && r.m_item != null && (m_noPlacementCost || m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name))
                && (r.m_craftingStation == null || (m_currentStation != null && m_currentStation.m_name == r.m_craftingStation.m_name))) available.Add(r);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name || m_currentStation.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel))) return false;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (m_noPlacementCost) return true;
        bool onlyOne = false;
        foreach (var r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            int need = r.GetAmount(qualityLevel) * amount;
            bool have = m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= need;
            if (piece.m_requireOnlyOneIngredient) { if (have) { onlyOne = true; break; } continue; }
            if (!have) return false;
        }
        return !piece.m_requireOnlyOneIngredient || onlyOne;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name) || m_noPlacementCost;
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        if (m_noPlacementCost) return true;
        foreach (var r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            int have = m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < r.m_amount) return false;
        }
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements)
            if (r.m_resItem != null) { int n = r.GetAmount(qualityLevel) * multiplier; if (n > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, n, itemQuality); }
    }
}
