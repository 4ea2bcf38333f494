// Stand-in for the game (assembly_valheim): InventoryGui (inventory, chest and crafting screen) with its dialogs: SkillsDialog, TextsDialog, VariantDialog.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
public class RecipeDataPair
{
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft) { Recipe = recipe; ItemData = data; InterfaceElement = element; CanCraft = canCraft; }
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public GameObject InterfaceElement { get; }
    public bool CanCraft { get; }
}
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot, m_player, m_container, m_crafting, m_infoPanel, m_recipeListRoot, m_craftingStationLevelRoot, m_qualityPanel;
    public InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    public InventoryGrid ContainerGrid => m_containerGrid;
    public TMP_Text m_containerName, m_containerWeight, m_playerName, m_armor, m_weight, m_recipeName, m_recipeDecription, m_itemCraftType,
        m_qualityLevel, m_craftingStationName, m_craftingStationLevel, m_minStationLevelText, m_pvpText;
    public Image m_recipeIcon, m_craftingStationIcon, m_minStationLevelIcon;
    public Button m_craftButton, m_craftCancelButton, m_repairButton, m_takeAllButton, m_stackAllButton, m_dropButton, m_tabCraft, m_tabUpgrade,
        m_qualityLevelDown, m_qualityLevelUp, m_variantButton, m_skillsButton, m_textsButton, m_trophiesButton, m_achievementsButton;
    public Toggle m_pvp;
    public GameObject[] m_recipeRequirementList = new GameObject[4];
    public GameObject m_recipeElementPrefab, m_trophiesPanel, m_achievementsPanel, m_craftProgressPanel, m_repairPanel;
    public float m_recipeListSpace = 30f, m_craftDuration = 2f;
    public GuiBar m_craftProgressBar;
    public SplitDialog m_splitDialog;
    public SkillsDialog m_skillsDialog;
    public TextsDialog m_textsDialog;
    public VariantDialog m_variantDialog;
    public EffectList m_moveItemEffects = new EffectList(), m_craftItemEffects = new EffectList(), m_setActiveGroupEffects = new EffectList();
    private bool m_visible;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;
    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private int m_selectedVariant;
    private int m_selectedQuality = 1;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_craftVariant;
    private int m_craftQuality = 1;
    private float m_craftTimer = -1f;
    private bool m_multiCrafting;
    private int m_multiCraftAmount = 1;
    private int m_activeGroup = 1;
    private int m_hiddenFrames;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        var t = transform;
        m_inventoryRoot = GuiKit.Rt(t, "root", false);
        var r = m_inventoryRoot;
        m_player = GuiKit.Size(GuiKit.Rt(r, "Player"), 600f, 420f);
        GuiKit.Img(m_player, "Bkg");
        m_playerGrid = GuiKit.Add<InventoryGrid>(m_player, "PlayerGrid");
        var armor = GuiKit.Rt(m_player, "Armor"); GuiKit.Img(armor, "armor_icon"); m_armor = GuiKit.Text(armor, "ac_text");
        var weight = GuiKit.Rt(m_player, "Weight"); GuiKit.Img(weight, "weight_icon"); m_weight = GuiKit.Text(weight, "weight_text");
        m_container = GuiKit.Size(GuiKit.Rt(r, "Container", false), 600f, 320f);
        GuiKit.Img(m_container, "Bkg");
        m_containerName = GuiKit.Text(m_container, "container_name");
        m_containerGrid = GuiKit.Add<InventoryGrid>(m_container, "ContainerGrid");
        var cw = GuiKit.Rt(m_container, "Weight"); GuiKit.Img(cw, "weight_icon"); m_containerWeight = GuiKit.Text(cw, "weight_text");
        m_takeAllButton = GuiKit.Button(m_container, "TakeAll", OnTakeAll, "$inventory_takeall");
        m_stackAllButton = GuiKit.Button(m_container, "StackAll", OnStackAll, "$inventory_stackall");
        m_infoPanel = GuiKit.Rt(r, "Info");
        m_playerName = GuiKit.Text(m_infoPanel, "PlayerName");
        m_skillsButton = GuiKit.Button(m_infoPanel, "Skills", OnOpenSkills); GuiKit.Img(m_skillsButton.transform, "Icon");
        m_trophiesButton = GuiKit.Button(m_infoPanel, "Trophies", OnOpenTrophies); GuiKit.Img(m_trophiesButton.transform, "Icon");
        m_textsButton = GuiKit.Button(m_infoPanel, "Texts", OnOpenTexts); GuiKit.Img(m_textsButton.transform, "Icon");
        m_achievementsButton = GuiKit.Button(m_infoPanel, "Achievements", OnOpenAchievements); GuiKit.Img(m_achievementsButton.transform, "Background"); GuiKit.Img(m_achievementsButton.transform, "Image");
        // The toggle gets no change listener here, so flipping it does not set the player's PvP
        // state as it does in the game.
        m_pvp = GuiKit.Toggle(m_infoPanel, "PVP"); m_pvpText = GuiKit.Text(m_pvp.transform, "Label", "$inventory_pvp");
        m_crafting = GuiKit.Size(GuiKit.Rt(r, "Crafting"), 720f, 600f);
        var c = m_crafting;
        GuiKit.Img(c, "Bkg"); GuiKit.Img(c, "Darken", false); GuiKit.Text(c, "topic", "$inventory_crafting");
        var tabs = GuiKit.Rt(c, "TabsButtons");
        m_tabCraft = GuiKit.Button(tabs, "Craft", OnTabCraftPressed, "$inventory_craftbutton"); GuiKit.Img(m_tabCraft.transform, "TabBorder");
        m_tabUpgrade = GuiKit.Button(tabs, "Upgrade", OnTabUpgradePressed, "$inventory_upgradetab"); GuiKit.Img(m_tabUpgrade.transform, "TabBorder");
        m_tabCraft.interactable = false;
        var station = GuiKit.Rt(c, "Station");
        m_craftingStationName = GuiKit.Text(station, "StationName");
        m_craftingStationIcon = GuiKit.Img(station, "StationIcon");
        m_craftingStationLevelRoot = GuiKit.Rt(station, "LevelRoot");
        m_craftingStationLevel = GuiKit.Text(m_craftingStationLevelRoot, "level");
        GuiKit.Scroll(c, "RecipeList", out m_recipeListRoot);
        m_recipeElementPrefab = RecipeElementPrefab();
        var d = GuiKit.Rt(c, "Decription");
        m_recipeIcon = GuiKit.Img(d, "Icon");
        m_recipeName = GuiKit.Text(d, "Name");
        m_recipeDecription = GuiKit.Text(d, "Description");
        m_itemCraftType = GuiKit.Text(d, "ItemCraftType");
        var req = GuiKit.Rt(d, "requirements");
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var rg = GuiKit.Img(req, "res_bkg" + i).gameObject;
            GuiKit.Img(rg.transform, "res_icon"); GuiKit.Text(rg.transform, "res_name"); GuiKit.Text(rg.transform, "res_amount");
            m_recipeRequirementList[i] = rg;
        }
        var lvl = GuiKit.Rt(req, "level");
        m_minStationLevelIcon = GuiKit.Img(lvl, "MinLevelIcon");
        m_minStationLevelText = GuiKit.Text(lvl, "MinLevel");
        m_qualityPanel = GuiKit.Rt(d, "QualityPanel", false);
        m_qualityLevel = GuiKit.Text(m_qualityPanel, "Value", "1");
        m_qualityLevelDown = GuiKit.Button(m_qualityPanel, "Minus", OnQualityLevelDown, "-");
        m_qualityLevelUp = GuiKit.Button(m_qualityPanel, "Plus", OnQualityLevelUp, "+");
        m_variantButton = GuiKit.Button(d, "VariantButton", OnShowVariantSelection, "$inventory_style");
        m_variantButton.gameObject.SetActive(false);
        m_craftButton = GuiKit.Button(d, "CraftButton", OnCraftPressed, "$inventory_craftbutton");
        m_craftCancelButton = GuiKit.Button(d, "CraftCancelButton", OnCraftCancelPressed, "$inventory_craftcancel");
        m_craftCancelButton.gameObject.SetActive(false);
        m_craftProgressPanel = GuiKit.Rt(d, "CraftProgress", false).gameObject;
        m_craftProgressBar = GuiKit.Add<GuiBar>(m_craftProgressPanel.transform, "CraftProgressBar");
        m_repairPanel = GuiKit.Rt(c, "RepairButton").gameObject;
        m_repairButton = GuiKit.Button(m_repairPanel.transform, "RepairSimple", OnRepairPressed); GuiKit.Img(m_repairButton.transform, "Image");
        m_splitDialog = GuiKit.Add<SplitDialog>(t, "SplitDialog", false);
        m_skillsDialog = GuiKit.Add<SkillsDialog>(t, "Skills", false);
        m_textsDialog = GuiKit.Add<TextsDialog>(t, "Texts", false);
        m_variantDialog = GuiKit.Add<VariantDialog>(t, "VariantDialog", false);
        m_trophiesPanel = GuiKit.Rt(t, "TrophiesFrame", false).gameObject;
        GuiKit.Img(m_trophiesPanel.transform, "Bkg"); GuiKit.Text(m_trophiesPanel.transform, "topic", "$inventory_trophies");
        GuiKit.Button(m_trophiesPanel.transform, "Closebutton", OnCloseTrophies, "$menu_close");
        // The trophy list is left empty in this stub; the game fills it with the trophies the
        // player has collected.
        GuiKit.Scroll(m_trophiesPanel.transform, "Trophies", out _);
        m_achievementsPanel = GuiKit.Rt(t, "AchievementsFrame", false).gameObject;
        GuiKit.Img(m_achievementsPanel.transform, "Bkg"); GuiKit.Text(m_achievementsPanel.transform, "topic", "$inventory_achievements");
        GuiKit.Button(m_achievementsPanel.transform, "Closebutton", OnCloseAchievements, "$menu_close");
        GuiKit.Scroll(m_achievementsPanel.transform, "Achievements", out _);
    }
    private void Start()
    {
        m_playerGrid.m_onSelected = OnSelectedItem; m_playerGrid.m_onRightClick = OnRightClickItem; m_playerGrid.m_onReleased = OnReleasedItem;
        m_containerGrid.m_onSelected = OnSelectedItem; m_containerGrid.m_onRightClick = OnRightClickItem; m_containerGrid.m_onReleased = OnReleasedItem;
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private static GameObject RecipeElementPrefab()
    {
        var go = GuiKit.Go(null, "RecipeElement");
        ((RectTransform)go.transform).sizeDelta = new Vector2(300f, 28f);
        DontDestroyOnLoad(go);
        GuiKit.Img(go.transform, "bkg"); GuiKit.Img(go.transform, "selected", false); GuiKit.Img(go.transform, "icon");
        GuiKit.Text(go.transform, "name"); GuiKit.Add<GuiBar>(go.transform, "Durability", false); GuiKit.Text(go.transform, "QualityLevel", "", false);
        go.AddComponent<Button>();
        go.SetActive(false);
        return go;
    }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;
    public void Show(Container container, int activeGroup = 1)
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        m_activeGroup = activeGroup;
        m_visible = true;
        m_hiddenFrames = 0;
        m_inventoryRoot.gameObject.SetActive(true);
        UpdateContainer(player);
        UpdateCraftingPanel();
    }
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_inventoryRoot.gameObject.SetActive(false);
        SetupDragItem(null, null, 1);
        CloseContainer();
        m_splitDialog.OnClose();
        m_skillsDialog.gameObject.SetActive(false);
        m_textsDialog.gameObject.SetActive(false);
        m_variantDialog.gameObject.SetActive(false);
        m_trophiesPanel.SetActive(false);
        m_achievementsPanel.SetActive(false);
        m_craftTimer = -1f;
    }
    private void CloseContainer()
    {
        if (m_dragInventory != null && m_currentContainer != null && m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        m_containerGrid.UpdateInventory(null, null, null);
    }
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (!m_visible)
        {
            m_hiddenFrames++;
            if (player != null && !player.IsDead() && m_hiddenFrames > 1 && !Menu.IsVisible() && !Minimap.IsOpen() && !TextInput.IsVisible() && !Console.IsVisible()
                && !Chat.HasFocusStatic() && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY")))
            { ZInput.ResetButtonStatus("Inventory"); ZInput.ResetButtonStatus("JoyButtonY"); Show(null); }
            return;
        }
        if (player == null || player.IsDead()) { Hide(); return; }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyButtonY") || GuiKit.Escape() || (m_currentContainer != null && ZInput.GetButtonDown("Use")))
        {
            if (m_splitDialog.IsActive) { m_splitDialog.OnClose(); return; }
            ZInput.ResetButtonStatus("Inventory"); ZInput.ResetButtonStatus("JoyButtonB"); ZInput.ResetButtonStatus("JoyButtonY"); ZInput.ResetButtonStatus("Use");
            Hide();
            return;
        }
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        m_playerName.text = player.GetPlayerName();
        var inv = player.GetInventory();
        m_weight.text = Mathf.CeilToInt(inv.GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
        m_armor.text = Mathf.CeilToInt(player.GetBodyArmor()).ToString();
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
        UpdateItemDrag();
    }
    public void UpdateContainer(Player player)
    {
        if (!m_visible) return;
        if (m_currentContainer == null) { if (m_container.gameObject.activeSelf) m_container.gameObject.SetActive(false); return; }
        if (!m_currentContainer.gameObject.activeInHierarchy) { CloseContainer(); return; }
        var inv = m_currentContainer.GetInventory();
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(inv, null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(inv.GetName());
        m_containerWeight.text = Mathf.CeilToInt(inv.GetTotalWeight()).ToString();
    }
    public bool InCraftTab() => !m_tabCraft.interactable;
    public bool InUpradeTab() => !m_tabUpgrade.interactable;
    public void OnTabCraftPressed() { m_tabCraft.interactable = false; m_tabUpgrade.interactable = true; UpdateCraftingPanel(); }
    public void OnTabUpgradePressed() { m_tabCraft.interactable = true; m_tabUpgrade.interactable = false; UpdateCraftingPanel(); }
    private void UpdateCraftingPanel()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        UpdateRecipeList(recipes);
        if (m_availableRecipes.Count > 0)
        {
            int idx = m_selectedRecipe == null ? 0 : Mathf.Max(0, m_availableRecipes.FindIndex(p => p.Recipe == m_selectedRecipe.Recipe && p.ItemData == m_selectedRecipe.ItemData));
            SetRecipe(idx, false);
        }
        else SetRecipe(-1, false);
    }
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        var player = Player.m_localPlayer;
        GuiKit.Clear(m_recipeListRoot);
        m_availableRecipes.Clear();
        bool upgrade = InUpradeTab();
        var rows = new List<(Recipe, ItemDrop.ItemData, bool)>();
        foreach (var r in recipes)
        {
            if (upgrade)
            {
                foreach (var it in player.GetInventory().GetAllItems())
                    if (it.m_quality < it.m_shared.m_maxQuality && it.m_shared.m_name == r.m_item.m_itemData.m_shared.m_name)
                        rows.Add((r, it, player.HaveRequirements(r, false, it.m_quality + 1, 1)));
            }
            else rows.Add((r, null, player.HaveRequirements(r, false, 1, 1)));
        }
        foreach (var row in rows.OrderBy(x => x.Item3 ? 0 : 1).ThenBy(x => Localization.instance.Localize(x.Item1.m_item.m_itemData.m_shared.m_name)))
        {
            var (r, it, can) = row;
            var el = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            el.name = "RecipeElement";
            el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
            var icon = el.transform.Find("icon").GetComponent<Image>();
            icon.sprite = r.m_item.m_itemData.GetIcon();
            icon.color = can ? Color.white : new Color(1f, 0f, 1f, 0f);
            var name = el.transform.Find("name").GetComponent<TMP_Text>();
            string n = Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name);
            if (r.m_amount > 1) n += " x" + r.m_amount;
            name.text = n;
            name.color = can ? Color.white : new Color(0.66f, 0.66f, 0.66f, 1f);
            var q = el.transform.Find("QualityLevel").GetComponent<TMP_Text>();
            q.gameObject.SetActive(it != null); if (it != null) q.text = (it.m_quality + 1).ToString();
            int index = m_availableRecipes.Count;
            el.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(index));
            m_availableRecipes.Add(new RecipeDataPair(r, it, el, can));
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(0f, m_availableRecipes.Count * m_recipeListSpace));
    }
    private void OnSelectedRecipe(int index) { SetRecipe(index, false); }
    private void SetRecipe(int index, bool center)
    {
        var selected = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
        if (selected == null || m_selectedRecipe == null || selected.Recipe != m_selectedRecipe.Recipe || selected.ItemData != m_selectedRecipe.ItemData) { m_selectedVariant = 0; m_selectedQuality = 1; }
        m_selectedRecipe = selected;
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            var el = m_availableRecipes[i].InterfaceElement;
            if (el != null) el.transform.Find("selected").gameObject.SetActive(i == index);
        }
    }
    public void UpdateRecipe(Player player, float dt)
    {
        var station = player.GetCurrentCraftingStation();
        if (station != null)
        {
            m_craftingStationName.text = Localization.instance.Localize(station.m_name);
            m_craftingStationIcon.gameObject.SetActive(true);
            m_craftingStationIcon.sprite = station.m_icon;
            m_craftingStationLevelRoot.gameObject.SetActive(true);
            m_craftingStationLevel.text = station.GetLevel().ToString();
        }
        else
        {
            m_craftingStationName.text = Localization.instance.Localize("$hud_crafting");
            m_craftingStationIcon.gameObject.SetActive(false);
            m_craftingStationLevelRoot.gameObject.SetActive(false);
        }
        if (m_selectedRecipe == null)
        {
            m_recipeIcon.enabled = false; m_recipeName.enabled = false; m_recipeDecription.enabled = false; m_itemCraftType.gameObject.SetActive(false);
            m_qualityPanel.gameObject.SetActive(false); m_minStationLevelIcon.gameObject.SetActive(false);
            foreach (var rg in m_recipeRequirementList) SetupRequirement(rg.transform, null, player, true, 0, 1);
            m_craftButton.interactable = false;
            m_craftButton.gameObject.SetActive(true);
            m_craftCancelButton.gameObject.SetActive(false);
            m_craftProgressPanel.SetActive(false);
            return;
        }
        var recipe = m_selectedRecipe.Recipe;
        var item = m_selectedRecipe.ItemData;
        int quality = item != null ? item.m_quality + 1 : m_selectedQuality;
        var shared = recipe.m_item.m_itemData.m_shared;
        m_recipeIcon.enabled = true; m_recipeIcon.sprite = recipe.m_item.m_itemData.GetIcon();
        m_recipeName.enabled = true;
        string name = Localization.instance.Localize(shared.m_name);
        if (recipe.m_amount > 1) name += " x" + recipe.m_amount;
        m_recipeName.text = name;
        m_recipeDecription.enabled = true;
        m_recipeDecription.text = Localization.instance.Localize(item != null ? item.GetTooltip() : recipe.m_item.m_itemData.GetTooltip());
        m_itemCraftType.gameObject.SetActive(item != null);
        if (item != null) m_itemCraftType.text = Localization.instance.Localize("$inventory_upgrade") + " " + item.m_quality + " -> " + quality;
        m_qualityPanel.gameObject.SetActive(item == null && recipe.m_maxQuality > 1);
        m_qualityLevel.text = quality.ToString();
        m_qualityLevelDown.interactable = quality > 1;
        m_qualityLevelUp.interactable = quality < recipe.m_maxQuality;
        m_variantButton.gameObject.SetActive(shared.m_variants > 1);
        bool all = true;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var req = recipe.m_resources != null && i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            if (!SetupRequirement(m_recipeRequirementList[i].transform, req, player, true, quality, m_multiCraftAmount) && req != null && req.m_resItem != null && req.GetAmount(quality) > 0) all = false;
        }
        int minLevel = recipe.GetRequiredStationLevel(quality);
        m_minStationLevelIcon.gameObject.SetActive(recipe.m_craftingStation != null);
        m_minStationLevelText.text = minLevel.ToString();
        bool haveStation = recipe.m_craftingStation == null || (station != null && station.GetLevel() >= minLevel);
        bool can = player.HaveRequirements(recipe, false, quality, m_multiCraftAmount) || player.NoCostCheat();
        bool crafting = m_craftTimer >= 0f;
        m_craftButton.interactable = can && haveStation && !crafting && (item == null || item.m_quality < item.m_shared.m_maxQuality);
        m_craftButton.gameObject.SetActive(!crafting);
        m_craftCancelButton.gameObject.SetActive(crafting);
        m_craftProgressPanel.SetActive(crafting);
        if (crafting)
        {
            m_craftTimer += dt;
            m_craftProgressBar.SetMaxValue(m_craftDuration);
            m_craftProgressBar.SetValue(m_craftTimer);
            if (m_craftTimer >= m_craftDuration) { DoCrafting(player); m_craftTimer = -1f; }
        }
    }
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : m_craftQuality;
        var inv = player.GetInventory();
        if (!player.HaveRequirements(m_craftRecipe, false, quality, m_multiCraftAmount) && !player.NoCostCheat()) { m_craftRecipe = null; return; }
        if (m_craftUpgradeItem != null && !inv.ContainsItem(m_craftUpgradeItem)) { m_craftRecipe = null; return; }
        if (m_craftUpgradeItem == null && !inv.HaveEmptySlot() && inv.FindFreeStackSpace(m_craftRecipe.m_item.m_itemData.m_shared.m_name, 1f) < m_craftRecipe.m_amount) { m_craftRecipe = null; return; }
        if (!player.NoCostCheat()) player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, m_multiCraftAmount);
        if (m_craftUpgradeItem != null) { player.UnequipItem(m_craftUpgradeItem); inv.RemoveItem(m_craftUpgradeItem); }
        inv.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftUpgradeItem != null ? 1 : m_craftRecipe.m_amount * m_multiCraftAmount, quality, m_craftVariant, player.GetPlayerID(), player.GetPlayerName());
        m_craftItemEffects.Create(player.transform.position, Quaternion.identity);
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        UpdateCraftingPanel();
    }
    private void OnCraftPressed()
    {
        if (m_selectedRecipe == null || m_craftTimer >= 0f) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftQuality = m_selectedQuality;
        m_craftTimer = 0f;
    }
    private void OnCraftCancelPressed() { m_craftTimer = -1f; m_craftRecipe = null; m_craftUpgradeItem = null; }
    private void OnQualityLevelDown() { m_selectedQuality = Mathf.Max(1, m_selectedQuality - 1); }
    private void OnQualityLevelUp() { if (m_selectedRecipe != null) m_selectedQuality = Mathf.Min(m_selectedRecipe.Recipe.m_maxQuality, m_selectedQuality + 1); }
    private void OnShowVariantSelection() { if (m_selectedRecipe != null) m_variantDialog.Setup(m_selectedRecipe.Recipe.m_item.m_itemData, v => m_selectedVariant = v); }
    /// <summary>
    /// Returns the first damaged repairable item whenever any crafting station is near. The game
    /// also requires the station to be the item's own crafting station at a high enough level.
    /// </summary>
    private ItemDrop.ItemData RepairableItem(Player player)
    {
        var station = player.GetCurrentCraftingStation();
        if (station == null) return null;
        foreach (var it in player.GetInventory().GetAllItems())
            if (it.m_shared.m_canBeReparied && it.m_durability < it.GetMaxDurability()) return it;
        return null;
    }
    private void UpdateRepair()
    {
        var player = Player.m_localPlayer;
        bool any = player != null && RepairableItem(player) != null;
        m_repairButton.interactable = any;
        m_repairPanel.SetActive(player != null && player.GetCurrentCraftingStation() != null);
    }
    private void OnRepairPressed()
    {
        var player = Player.m_localPlayer;
        var it = player != null ? RepairableItem(player) : null;
        if (it == null) return;
        it.m_durability = it.GetMaxDurability();
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired", it.m_shared.m_name));
    }
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        var icon = elementRoot.transform.Find("res_icon").GetComponent<Image>();
        var name = elementRoot.transform.Find("res_name").GetComponent<TMP_Text>();
        var amount = elementRoot.transform.Find("res_amount").GetComponent<TMP_Text>();
        var tip = elementRoot.GetComponent<UITooltip>();
        if (req == null || req.m_resItem == null)
        {
            icon.gameObject.SetActive(false); name.gameObject.SetActive(false); amount.gameObject.SetActive(false);
            if (tip != null) tip.Set("", "");
            return false;
        }
        icon.gameObject.SetActive(true); name.gameObject.SetActive(true); amount.gameObject.SetActive(true);
        icon.sprite = req.m_resItem.m_itemData.GetIcon();
        icon.color = Color.white;
        name.text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
        int need = (craft ? req.GetAmount(quality) : req.m_amount) * craftMultiplier;
        if (need <= 0) { icon.gameObject.SetActive(false); name.gameObject.SetActive(false); amount.gameObject.SetActive(false); return false; }
        int have = player != null ? player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) : 0;
        amount.text = have + "/" + need;
        amount.color = have < need ? Color.red : Color.white;
        return true;
    }
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var inv = grid.GetInventory();
        if (m_dragGo != null && m_dragItem != null)
        {
            if (m_dragItem.m_equipped && inv != player.GetInventory()) { SetupDragItem(null, null, 1); return; }
            bool moved = grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            if (moved) m_moveItemEffects.Create(transform.position, Quaternion.identity);
            SetupDragItem(null, null, 1);
            UpdateCraftingPanel();
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory to = null;
            if (m_currentContainer != null) to = inv == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
            if (to != null && !item.m_equipped) { to.MoveItemToThis(inv, item); m_moveItemEffects.Create(transform.position, Quaternion.identity); UpdateCraftingPanel(); }
            return;
        }
        if (mod == InventoryGrid.Modifier.Drop) { player.DropItem(inv, item, item.m_stack); UpdateCraftingPanel(); return; }
        if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1) { ShowSplitDialog(item, inv); return; }
        SetupDragItem(item, inv, item.m_stack);
    }
    private void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem != null && item != m_dragItem) OnSelectedItem(grid, item, pos, InventoryGrid.Modifier.Select);
    }
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        var player = Player.m_localPlayer;
        if (item == null || player == null) return;
        player.UseItem(grid.GetInventory(), item, true);
    }
    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitDialog.Show(item, fromInventory, (it, inv, n) => SetupDragItem(it, inv, n));
    }
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; m_dragItem = null; m_dragInventory = null; }
        if (item == null) return;
        m_dragGo = GuiKit.Go(transform, "drag_item");
        GuiKit.Img(m_dragGo.transform, "icon").sprite = item.GetIcon();
        GuiKit.Text(m_dragGo.transform, "amount", amount > 1 ? amount.ToString() : "");
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
        m_moveItemEffects.Create(transform.position, Quaternion.identity);
        UITooltip.HideTooltip();
    }
    private void UpdateItemDrag()
    {
        if (m_dragGo == null) return;
        m_dragGo.transform.position = ZInput.pointerPosition;
        var amount = m_dragGo.transform.Find("amount")?.GetComponent<TMP_Text>();
        if (amount != null) amount.text = m_dragAmount > 1 ? m_dragAmount.ToString() : "";
        if (m_dragInventory != null && !m_dragInventory.ContainsItem(m_dragItem)) SetupDragItem(null, null, 1);
    }
    private void OnDropOutside()
    {
        var player = Player.m_localPlayer;
        if (m_dragGo == null || player == null) return;
        if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem)) player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
        UpdateCraftingPanel();
    }
    private void OnTakeAll()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        var from = m_currentContainer.GetInventory();
        foreach (var it in from.GetAllItems().ToList()) player.GetInventory().MoveItemToThis(from, it);
        UpdateCraftingPanel();
    }
    private void OnStackAll()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        var to = m_currentContainer.GetInventory();
        var mine = player.GetInventory();
        foreach (var it in mine.GetAllItems().ToList())
            if (!it.m_equipped && it.m_shared.m_maxStackSize > 1 && to.GetAllItems().Any(x => x.m_shared.m_name == it.m_shared.m_name)) to.MoveItemToThis(mine, it);
        UpdateCraftingPanel();
    }
    public void OnOpenSkills() { var p = Player.m_localPlayer; if (p != null) m_skillsDialog.Setup(p); }
    public void OnOpenTexts() { var p = Player.m_localPlayer; if (p != null) m_textsDialog.Setup(p); }
    public void OnOpenTrophies() { m_trophiesPanel.SetActive(true); }
    public void OnCloseTrophies() { m_trophiesPanel.SetActive(false); }
    public void OnOpenAchievements() { m_achievementsPanel.SetActive(true); }
    public void OnCloseAchievements() { m_achievementsPanel.SetActive(false); }
}
public class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public TMP_Text m_totalSkillText;
    public float m_spacing = 80f;
    private readonly List<GameObject> m_elements = new List<GameObject>();
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        GuiKit.Img(transform, "Bkg");
        GuiKit.Text(transform, "topic", "$skills_title");
        m_totalSkillText = GuiKit.Text(transform, "totalSkillText");
        GuiKit.Scroll(transform, "SkillsList", out m_listRoot);
        GuiKit.Button(transform, "Closebutton", OnClose, "$menu_close");
        m_elementPrefab = GuiKit.Go(transform, "SkillElement", false);
        GuiKit.Img(m_elementPrefab.transform, "icon"); GuiKit.Text(m_elementPrefab.transform, "name");
        GuiKit.Text(m_elementPrefab.transform, "leveltext"); GuiKit.Text(m_elementPrefab.transform, "bonustext");
        GuiKit.Add<GuiBar>(m_elementPrefab.transform, "levelbar"); GuiKit.Add<GuiBar>(m_elementPrefab.transform, "currentlevel");
    }
    public bool IsActive => gameObject.activeInHierarchy;
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (var e in m_elements) { e.transform.SetParent(null, false); Destroy(e); }
        m_elements.Clear();
        var list = player.GetSkills().GetSkillList();
        float total = 0f;
        foreach (var s in list)
        {
            var el = Instantiate(m_elementPrefab, m_listRoot);
            el.name = "SkillElement"; el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -m_elements.Count * m_spacing);
            el.transform.Find("icon").GetComponent<Image>().sprite = s.m_info.m_icon;
            el.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower());
            el.transform.Find("leveltext").GetComponent<TMP_Text>().text = ((int)s.m_level).ToString();
            // Always blank in this stub, whereas the game shows skill bonuses from equipment and
            // effects here.
            el.transform.Find("bonustext").GetComponent<TMP_Text>().text = "";
            var bar = el.transform.Find("levelbar").GetComponent<GuiBar>(); bar.SetMaxValue(100f); bar.SetValue(s.m_level);
            total += s.m_level;
            m_elements.Add(el);
        }
        m_totalSkillText.text = Mathf.FloorToInt(total).ToString();
    }
    public void OnClose() => gameObject.SetActive(false);
}
public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
        public string m_topic, m_text;
        public GameObject m_listElement, m_selected;
    }
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public TMP_Text m_totalSkillText, m_textAreaTopic, m_textArea;
    public ScrollRect m_leftScrollRect, m_rightScrollRect;
    public float m_spacing = 40f;
    private float m_baseListSize;
    private List<TextInfo> m_texts = new List<TextInfo>();
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        GuiKit.Img(transform, "Bkg");
        GuiKit.Text(transform, "topic", "$inventory_texts");
        m_leftScrollRect = GuiKit.Scroll(transform, "TextList", out m_listRoot);
        m_baseListSize = m_listRoot.rect.height;
        m_rightScrollRect = GuiKit.Scroll(transform, "TextArea", out var content);
        m_textAreaTopic = GuiKit.Text(content, "Topic");
        m_textArea = GuiKit.Text(content, "Text");
        GuiKit.Button(transform, "Closebutton", OnClose, "$menu_close");
        m_elementPrefab = GuiKit.Go(transform, "TextElement", false);
        GuiKit.Img(m_elementPrefab.transform, "selected", false);
        GuiKit.Text(m_elementPrefab.transform, "name");
        m_elementPrefab.AddComponent<Button>();
    }
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        FillTextList();
        if (m_texts.Count > 0) ShowText(m_texts[0]);
        else { m_textAreaTopic.text = ""; m_textArea.text = ""; }
    }
    private void FillTextList()
    {
        foreach (var t in m_texts) if (t.m_listElement != null) { t.m_listElement.transform.SetParent(null, false); Destroy(t.m_listElement); }
        UpdateTextsList();
        for (int i = 0; i < m_texts.Count; i++)
        {
            var info = m_texts[i];
            var el = Instantiate(m_elementPrefab, m_listRoot);
            el.name = "TextElement"; el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -i * m_spacing);
            el.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(info.m_topic);
            info.m_listElement = el;
            info.m_selected = el.transform.Find("selected").gameObject;
            el.GetComponent<Button>().onClick.AddListener(() => OnSelectText(info));
        }
        m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_baseListSize, m_texts.Count * m_spacing));
    }
    private void UpdateTextsList()
    {
        m_texts.Clear();
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var kv in player.GetKnownTexts()) m_texts.Add(new TextInfo(Localization.instance.Localize(kv.Key), Localization.instance.Localize(kv.Value)));
        m_texts.Sort((a, b) => string.Compare(a.m_topic, b.m_topic, StringComparison.Ordinal));
    }
    private void OnSelectText(TextInfo text) => ShowText(text);
    public void ShowText(TextInfo text)
    {
        m_textAreaTopic.text = Localization.instance.Localize(text.m_topic);
        m_textArea.text = Localization.instance.Localize(text.m_text);
        foreach (var t in m_texts) if (t.m_selected != null) t.m_selected.SetActive(t == text);
    }
    public void OnClose() => gameObject.SetActive(false);
}
public class VariantDialog : MonoBehaviour
{
    public Transform m_variantRoot;
    public GameObject m_variantPrefab;
    public float m_gridElementSpace = 60f;
    public Action<int> m_selected;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        GuiKit.Img(transform, "Bkg");
        m_variantRoot = GuiKit.Rt(transform, "VariantRoot");
        GuiKit.Button(transform, "Closebutton", OnClose, "$menu_close");
    }
    public void Setup(ItemDrop.ItemData item, Action<int> onSelected)
    {
        m_selected = onSelected;
        gameObject.SetActive(true);
        GuiKit.Clear(m_variantRoot);
        for (int i = 0; i < item.m_shared.m_variants; i++)
        {
            int v = i;
            var b = GuiKit.Button(m_variantRoot, "VariantElement", () => OnClicked(v));
            GuiKit.Img(b.transform, "icon").sprite = item.m_shared.m_icons != null && i < item.m_shared.m_icons.Length ? item.m_shared.m_icons[i] : null;
        }
    }
    private void OnClicked(int index) { m_selected?.Invoke(index); OnClose(); }
    public void OnClose() => gameObject.SetActive(false);
}
