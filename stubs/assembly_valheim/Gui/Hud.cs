// Stand-in for the game (assembly_valheim): the in-world HUD: Hud (vitals, food, status effects, ship, crosshair, build menu), HotkeyBar, EnemyHud, MessageHud, KeyHints, BuildUi.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
/// <summary>
/// Builds each HUD part's widget tree in code from Awake and refreshes it every frame from
/// Player.m_localPlayer. While there is no live local player, each part is hidden or cleared.
/// Per-item widgets, such as status effects, hotbar slots and enemy bars, are cloned from hidden
/// templates. They are kept in lists that grow or shrink to match the current data.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject, m_buildHud, m_saveIcon, m_shipHudRoot, m_rudder, m_pieceSelectionWindow;
    public RectTransform m_gpRoot, m_healthPanel, m_healthBarRoot, m_staminaBar2Root, m_eitrBarRoot, m_foodBarRoot, m_shipWindIndicatorRoot, m_statusEffectListRoot;
    public Transform m_shipWindIconRoot;
    public Image m_crosshair, m_crosshairBow, m_foodIcon, m_shipWindIcon;
    public Image[] m_foodIcons;
    public TMP_Text m_hoverName, m_foodText, m_healthText, m_staminaText, m_eitrText, m_buildSelection, m_pieceDescription;
    public GuiBar m_healthBarFast, m_healthBarSlow, m_staminaBar2Fast, m_staminaBar2Slow, m_eitrBarFast, m_eitrBarSlow;
    public CanvasGroup m_loadingScreen;
    public BuildUi m_buildUi;
    public GameObject m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;
    private readonly List<RectTransform> m_statusEffects = new List<RectTransform>();
    private readonly List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();
    private bool m_userHidden;
    private float m_staminaFlash, m_eitrFlash, m_lastStamina = -1f, m_lastEitr = -1f;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        var root = m_rootObject = GuiKit.Go(transform, "hudroot");
        var r = root.transform;
        m_gpRoot = GuiKit.Rt(transform, "gamepad");
        GuiKit.Img(m_gpRoot, "Bkg");
        m_healthPanel = GuiKit.Rt(r, "healthpanel");
        GuiKit.Img(m_healthPanel, "healthicon");
        m_healthBarRoot = GuiKit.Rt(m_healthPanel, "Health");
        m_healthBarSlow = GuiKit.Add<GuiBar>(m_healthBarRoot, "health_slow");
        m_healthBarFast = GuiKit.Add<GuiBar>(m_healthBarRoot, "health_fast");
        m_healthText = GuiKit.Text(m_healthBarRoot, "HealthText");
        m_foodBarRoot = GuiKit.Rt(m_healthPanel, "foodbar");
        m_foodIcon = GuiKit.Img(m_healthPanel, "food");
        m_foodText = GuiKit.Text(m_healthPanel, "foodtext");
        m_foodIcons = new Image[3];
        for (int i = 0; i < 3; i++)
        {
            m_foodIcons[i] = GuiKit.Img(m_healthPanel, i == 0 ? "foodicon" : "foodicon (" + i + ")");
            GuiKit.Text(m_foodIcons[i].transform, "time");
        }
        m_staminaBar2Root = GuiKit.Rt(r, "staminapanel");
        m_staminaBar2Slow = GuiKit.Add<GuiBar>(m_staminaBar2Root, "stamina_slow");
        m_staminaBar2Fast = GuiKit.Add<GuiBar>(m_staminaBar2Root, "stamina_fast");
        m_staminaText = GuiKit.Text(m_staminaBar2Root, "StaminaText");
        m_eitrBarRoot = GuiKit.Rt(r, "eitrpanel");
        m_eitrBarSlow = GuiKit.Add<GuiBar>(m_eitrBarRoot, "eitr_slow");
        m_eitrBarFast = GuiKit.Add<GuiBar>(m_eitrBarRoot, "eitr_fast");
        m_eitrText = GuiKit.Text(m_eitrBarRoot, "EitrText");
        m_statusEffectListRoot = GuiKit.Rt(r, "StatusEffects");
        m_statusEffectTemplate = GuiKit.Go(m_statusEffectListRoot, "StatusEffect", false);
        GuiKit.Img(m_statusEffectTemplate.transform, "Icon"); GuiKit.Img(m_statusEffectTemplate.transform, "Cooldown");
        GuiKit.Text(m_statusEffectTemplate.transform, "Name"); GuiKit.Text(m_statusEffectTemplate.transform, "TimeText");
        m_saveIcon = GuiKit.Img(r, "SaveIcon", false).gameObject;
        m_shipHudRoot = GuiKit.Go(r, "ShipHud", false);
        m_shipWindIndicatorRoot = GuiKit.Rt(m_shipHudRoot.transform, "WindIndicator");
        m_shipWindIconRoot = GuiKit.Rt(m_shipWindIndicatorRoot, "WindIconRoot");
        m_shipWindIcon = GuiKit.Img(m_shipWindIconRoot, "WindIcon");
        m_rudder = GuiKit.Img(m_shipHudRoot.transform, "Rudder").gameObject;
        m_crosshair = GuiKit.Img(r, "crosshair");
        m_crosshairBow = GuiKit.Img(r, "crosshair_bow", false);
        m_hoverName = GuiKit.Text(r, "HoverName");
        GuiKit.Add<HotkeyBar>(r, "HotKeyBar");
        m_buildHud = GuiKit.Go(r, "BuildHud", false);
        m_buildSelection = GuiKit.Text(m_buildHud.transform, "SelectedName");
        m_pieceDescription = GuiKit.Text(m_buildHud.transform, "SelectedInfo");
        m_buildUi = GuiKit.Add<BuildUi>(m_buildHud.transform, "BuildUIV2");
        m_pieceSelectionWindow = m_buildUi.m_selectionWindow;
        m_loadingScreen = GuiKit.Add<CanvasGroup>(transform, "LoadingBlack");
        m_loadingScreen.alpha = 0f;
        m_loadingScreen.gameObject.SetActive(false);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildHud.activeSelf && instance.m_buildUi.IsOpen;
    public void TogglePieceSelection() { if (m_buildUi.IsOpen) m_buildUi.Hide(); else m_buildUi.Show(Player.m_localPlayer); }
    public void HidePieceSelection() => m_buildUi.Hide();
    public void SetUserHidden(bool hidden) { m_userHidden = hidden; m_rootObject.SetActive(!hidden); }
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (ZInput.GetKeyDown(KeyCode.F3) && ZInput.GetKey(KeyCode.LeftControl)) SetUserHidden(!m_userHidden);
        if (m_loadingScreen.gameObject.activeSelf) { m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 0f, Time.deltaTime); if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false); }
        if (player == null || player.IsDead()) { m_rootObject.SetActive(false); return; }
        m_rootObject.SetActive(!m_userHidden);
        float dt = Time.deltaTime;
        UpdateHealth(player);
        UpdateStamina(player, dt);
        UpdateEitr(player, dt);
        UpdateFood(player);
        UpdateStatusEffects(player);
        UpdateShipHud(player, dt);
        // bowDrawPercentage is always 0 here, so crosshair_bow never shows; in the game the bow
        // crosshair appears while a bow is being drawn.
        UpdateCrosshair(player, 0f);
        UpdateBuild(player, false);
    }
    private void UpdateHealth(Player player)
    {
        float max = player.GetMaxHealth(), hp = player.GetHealth();
        m_healthBarFast.SetMaxValue(max); m_healthBarFast.SetValue(hp);
        m_healthBarSlow.SetMaxValue(max); m_healthBarSlow.SetValue(hp);
        m_healthText.text = Mathf.CeilToInt(hp).ToString();
    }
    private void UpdateStamina(Player player, float dt)
    {
        float max = player.GetMaxStamina(), v = player.GetStamina();
        m_staminaBar2Fast.SetMaxValue(max); m_staminaBar2Fast.SetValue(v);
        m_staminaBar2Slow.SetMaxValue(max); m_staminaBar2Slow.SetValue(v);
        m_staminaText.text = Mathf.CeilToInt(v).ToString();
        if (v <= 0f && m_lastStamina > 0f) StaminaBarEmptyFlash();
        m_lastStamina = v;
        if (m_staminaFlash > 0f) m_staminaFlash -= dt;
    }
    private void UpdateEitr(Player player, float dt)
    {
        float max = player.GetMaxEitr(), v = player.GetEitr();
        m_eitrBarRoot.gameObject.SetActive(max > 0f);
        m_eitrBarFast.SetMaxValue(max); m_eitrBarFast.SetValue(v);
        m_eitrBarSlow.SetMaxValue(max); m_eitrBarSlow.SetValue(v);
        m_eitrText.text = Mathf.CeilToInt(v).ToString();
        if (max > 0f && v <= 0f && m_lastEitr > 0f) EitrBarEmptyFlash();
        m_lastEitr = v;
        if (m_eitrFlash > 0f) m_eitrFlash -= dt;
    }
    public void StaminaBarEmptyFlash() { m_staminaFlash = 0.5f; }
    public void EitrBarEmptyFlash() { m_eitrFlash = 0.5f; }
    private void UpdateFood(Player player)
    {
        var foods = player.GetFoods();
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            var icon = m_foodIcons[i];
            var time = icon.transform.Find("time").GetComponent<TMP_Text>();
            if (i < foods.Count)
            {
                var f = foods[i];
                icon.gameObject.SetActive(true);
                icon.sprite = f.m_item.GetIcon();
                time.text = f.m_time >= 60f ? Mathf.CeilToInt(f.m_time / 60f) + "m" : Mathf.FloorToInt(f.m_time) + "s";
            }
            else icon.gameObject.SetActive(false);
        }
        m_foodText.text = Mathf.CeilToInt(player.m_baseHP).ToString();
    }
    private void UpdateStatusEffects(Player player)
    {
        m_tempStatusEffects.Clear();
        player.GetSEMan().GetHUDStatusEffects(m_tempStatusEffects);
        while (m_statusEffects.Count < m_tempStatusEffects.Count)
        {
            var go = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            go.name = "StatusEffect"; go.SetActive(true);
            m_statusEffects.Add((RectTransform)go.transform);
        }
        while (m_statusEffects.Count > m_tempStatusEffects.Count)
        {
            var last = m_statusEffects[m_statusEffects.Count - 1];
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
            last.SetParent(null, false); Destroy(last.gameObject);
        }
        for (int i = 0; i < m_tempStatusEffects.Count; i++)
        {
            var se = m_tempStatusEffects[i];
            var rt = m_statusEffects[i];
            rt.anchoredPosition = new Vector2(-4f - i * m_statusEffectSpacing, 0f);
            rt.Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            rt.Find("Name").GetComponent<TMP_Text>().text = Localization.instance.Localize(se.m_name);
            rt.Find("TimeText").GetComponent<TMP_Text>().text = se.GetIconText();
        }
    }
    private void UpdateShipHud(Player player, float dt)
    {
        var ship = Ship.GetLocalShip();
        m_shipHudRoot.SetActive(ship != null);
        if (ship == null) return;
        // Only the wind icon turns here, and m_rudder is never updated; the game's ship HUD also
        // shows the rudder and the ship's speed setting.
        m_shipWindIconRoot.localRotation = Quaternion.Euler(0f, 0f, ship.GetWindAngle());
    }
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        var hover = player.GetHoverObject();
        var hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        string text = hoverable != null ? hoverable.GetHoverText() : "";
        m_hoverName.text = Localization.instance.Localize(text);
        m_crosshair.color = m_hoverName.text.Length > 0 ? Color.yellow : new Color(1f, 1f, 1f, 0.5f);
        m_crosshairBow.gameObject.SetActive(bowDrawPercentage > 0f);
    }
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        bool place = player.InPlaceMode();
        m_buildHud.SetActive(place);
        if (!place) { if (m_buildUi.IsOpen) m_buildUi.Hide(); return; }
        var piece = player.GetSelectedPiece();
        m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        m_pieceDescription.text = piece != null ? Localization.instance.Localize(piece.m_description) : "";
        if (ZInput.GetButtonDown("BuildMenu") && !m_buildUi.IsOpen) m_buildUi.Show(player);
    }
    public static void ShowLoadingScreen()
    {
        if (instance == null) return;
        instance.m_loadingScreen.gameObject.SetActive(true);
        instance.m_loadingScreen.alpha = 1f;
    }
    public void ShowSaveIcon(float seconds = 2f) { m_saveIcon.SetActive(true); CancelInvoke(nameof(HideSaveIcon)); Invoke(nameof(HideSaveIcon), seconds); }
    private void HideSaveIcon() => m_saveIcon.SetActive(false);
}
public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
    public TMP_Text m_label;
    public float width => ((RectTransform)transform).rect.width;
    public float height => ((RectTransform)transform).rect.height;
}
public class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece { get; set; }
    public Image m_icon;
}
public class BuildUi : MonoBehaviour
{
    public GameObject m_selectionWindow;
    public RectTransform m_tagRoot, m_pieceRoot;
    private int m_currentTagId;
    private BuildUiPieceButton m_currentHoveredPieceButton;
    private readonly List<BuildUiPieceButton> m_buttons = new List<BuildUiPieceButton>();
    private Player m_player;
    public bool IsOpen => m_selectionWindow.activeSelf;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        var bar = GuiKit.Rt(transform, "bar");
        m_selectionWindow = GuiKit.Go(bar, "SelectionWindow", false);
        GuiKit.Img(m_selectionWindow.transform, "Bkg");
        m_tagRoot = GuiKit.Rt(m_selectionWindow.transform, "Tags");
        m_pieceRoot = GuiKit.Rt(m_selectionWindow.transform, "Pieces");
    }
    public void Show(Player player)
    {
        m_player = player;
        m_selectionWindow.SetActive(true);
        Refresh();
    }
    public void Hide() { m_selectionWindow.SetActive(false); m_currentHoveredPieceButton = null; }
    private void Refresh()
    {
        GuiKit.Clear(m_tagRoot); GuiKit.Clear(m_pieceRoot); m_buttons.Clear();
        var table = m_player != null ? m_player.m_buildPieces : null;
        if (table == null) return;
        var pieces = table.m_pieces.Where(g => g != null).Select(g => g.GetComponent<Piece>()).Where(p => p != null).ToList();
        var cats = pieces.Select(p => (int)p.m_category).Distinct().OrderBy(c => c).ToList();
        if (cats.Count > 0 && !cats.Contains(m_currentTagId)) m_currentTagId = cats[0];
        foreach (int cat in cats)
        {
            int c = cat;
            var b = GuiKit.Size(GuiKit.Button(m_tagRoot, "TagButton", () => { m_currentTagId = c; Refresh(); }), 120f, 40f);
            var tag = b.gameObject.AddComponent<BuildUiTagButton>();
            tag.m_tagId = cat;
            tag.m_label = GuiKit.Text(b.transform, "Label", ((Piece.PieceCategory)cat).ToString());
        }
        foreach (var p in pieces.Where(p => (int)p.m_category == m_currentTagId))
        {
            var piece = p;
            var b = GuiKit.Size(GuiKit.Button(m_pieceRoot, "PieceButton", () => OnPieceClicked(piece)), 64f, 64f);
            var pb = b.gameObject.AddComponent<BuildUiPieceButton>();
            pb.Piece = piece;
            pb.m_icon = GuiKit.Img(b.transform, "Piece Icon");
            pb.m_icon.sprite = piece.m_icon;
            m_buttons.Add(pb);
        }
        m_currentHoveredPieceButton = m_buttons.FirstOrDefault();
    }
    private void OnPieceClicked(Piece piece)
    {
        var table = m_player != null ? m_player.m_buildPieces : null;
        if (table != null)
        {
            int i = table.m_pieces.IndexOf(piece.gameObject);
            if (i > 0) { table.m_pieces.RemoveAt(i); table.m_pieces.Insert(0, piece.gameObject); }
            table.m_selectedCategory = piece.m_category;
        }
        Hide();
    }
}
public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private readonly List<ElementData> m_elements = new List<ElementData>();
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    private int m_selected;
    private class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public GuiBar m_durability;
        public TMP_Text m_amount;
        public GameObject m_equiped, m_queued, m_selection;
        public bool m_used;
    }
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        m_elementPrefab = GuiKit.Go(transform, "HotKeyElement", false);
        ((RectTransform)m_elementPrefab.transform).sizeDelta = new Vector2(64f, 64f);
        var t = m_elementPrefab.transform;
        GuiKit.Img(t, "sunken"); GuiKit.Img(t, "selected", false); GuiKit.Img(t, "icon"); GuiKit.Text(t, "binding");
        GuiKit.Text(t, "amount"); GuiKit.Add<GuiBar>(t, "durability", false); GuiKit.Img(t, "equiped", false); GuiKit.Img(t, "queued", false);
        t.SetParent(null, false);
    }
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        if (!InventoryGui.IsVisible() && !Menu.IsVisible() && !Chat.HasFocusStatic() && !Console.IsVisible() && !TextInput.IsVisible())
            for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i)) player.UseHotbarItem(i);
        UpdateIcons(player);
    }
    private void UpdateIcons(Player player)
    {
        if (player == null || player.IsDead())
        {
            foreach (var e in m_elements) { e.m_go.transform.SetParent(null, false); Destroy(e.m_go); }
            m_elements.Clear();
            return;
        }
        m_items.Clear();
        m_items.AddRange(player.GetInventory().GetAllItems().Where(i => i.m_gridPos.y == 0));
        int width = player.GetInventory().GetWidth();
        while (m_elements.Count < width)
        {
            int i = m_elements.Count;
            var go = Instantiate(m_elementPrefab, transform);
            go.name = "HotKeyElement"; go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(i * m_elementSpace, 0f);
            go.transform.Find("binding").GetComponent<TMP_Text>().text = (i + 1).ToString();
            m_elements.Add(new ElementData
            {
                m_go = go, m_icon = go.transform.Find("icon").GetComponent<Image>(), m_durability = go.transform.Find("durability").GetComponent<GuiBar>(),
                m_amount = go.transform.Find("amount").GetComponent<TMP_Text>(), m_equiped = go.transform.Find("equiped").gameObject,
                m_queued = go.transform.Find("queued").gameObject, m_selection = go.transform.Find("selected").gameObject
            });
        }
        foreach (var e in m_elements) e.m_used = false;
        foreach (var item in m_items)
        {
            if (item.m_gridPos.y != 0 || item.m_gridPos.x >= m_elements.Count) continue;
            var e = m_elements[item.m_gridPos.x];
            e.m_used = true;
            e.m_icon.gameObject.SetActive(true);
            e.m_icon.sprite = item.GetIcon();
            bool dur = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            e.m_durability.gameObject.SetActive(dur);
            if (dur) { e.m_durability.SetMaxValue(1f); e.m_durability.SetValue(item.GetDurabilityPercentage()); }
            e.m_equiped.SetActive(item.m_equipped);
            // The queued marker is always off in this stub; in the game it marks an item whose
            // equip action is still waiting in the player's queue.
            e.m_queued.SetActive(false);
            e.m_amount.gameObject.SetActive(item.m_shared.m_maxStackSize > 1);
            e.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            var e = m_elements[i];
            e.m_selection.SetActive(ZInput.IsGamepadActive() && i == m_selected);
            if (e.m_used) continue;
            e.m_icon.gameObject.SetActive(false); e.m_durability.gameObject.SetActive(false);
            e.m_equiped.SetActive(false); e.m_queued.SetActive(false); e.m_amount.gameObject.SetActive(false);
        }
    }
}
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_healthRoot, m_level2, m_level3, m_alerted, m_aware;
        public GuiBar m_healthFast, m_healthSlow, m_stamina;
        public TextMeshProUGUI m_name, m_healthText;
        public float m_hoverTimer = 99999f;
    }
    public static EnemyHud instance;
    public GameObject m_hudRoot, m_baseHud, m_baseHudBoss, m_baseHudPlayer;
    public float m_maxShowDistance = 30f, m_hoverShowDuration = 60f;
    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        m_hudRoot = GuiKit.Go(transform, "HudRoot");
        m_baseHud = BuildBase("HudBase");
        m_baseHudBoss = BuildBase("HudBaseBoss");
        m_baseHudPlayer = BuildBase("HudBasePlayer");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private GameObject BuildBase(string name)
    {
        var go = GuiKit.Go(m_hudRoot.transform, name, false);
        var t = go.transform;
        GuiKit.Text(t, "Name");
        var h = GuiKit.Rt(t, "Health");
        GuiKit.Add<GuiBar>(h, "health_slow"); GuiKit.Add<GuiBar>(h, "health_fast"); GuiKit.Text(h, "HealthText");
        var s = GuiKit.Rt(t, "Stamina", false); GuiKit.Add<GuiBar>(s, "stamina_fast");
        var l2 = GuiKit.Rt(t, "level_2", false); GuiKit.Img(l2, "star");
        var l3 = GuiKit.Rt(t, "level_3", false); GuiKit.Img(l3, "star"); GuiKit.Img(l3, "star (1)");
        GuiKit.Text(t, "Alerted", "!", false); var eye = GuiKit.Img(GuiKit.Rt(t, "Aware", false), "Icon");
        eye.sprite = Sprite.Create(new Texture2D(24, 24) { name = "Aware" }, new Rect(0f, 0f, 24f, 24f), new Vector2(0.5f, 0.5f)); eye.sprite.name = "Aware";
        return go;
    }
    private void Update() { }
    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) { Clear(); return; }
        UpdateHuds(player, Time.deltaTime);
    }
    private void Clear()
    {
        foreach (var d in m_huds.Values) if (d.m_gui != null) { d.m_gui.transform.SetParent(null, false); Destroy(d.m_gui); }
        m_huds.Clear();
    }
    public void ShowHud(Character c, bool isHovering)
    {
        if (c == null || c == Player.m_localPlayer) return;
        if (m_huds.TryGetValue(c, out var existing)) { if (isHovering) existing.m_hoverTimer = 0f; return; }
        var template = c.IsBoss() ? m_baseHudBoss : c.IsPlayer() ? m_baseHudPlayer : m_baseHud;
        var go = Instantiate(template, m_hudRoot.transform);
        go.name = template.name; go.SetActive(true);
        var t = go.transform;
        var d = new HudData
        {
            m_character = c, m_gui = go,
            m_healthRoot = t.Find("Health") as RectTransform,
            m_healthFast = t.Find("Health/health_fast").GetComponent<GuiBar>(), m_healthSlow = t.Find("Health/health_slow").GetComponent<GuiBar>(),
            m_healthText = t.Find("Health/HealthText").GetComponent<TextMeshProUGUI>(),
            m_stamina = t.Find("Stamina/stamina_fast").GetComponent<GuiBar>(),
            m_level2 = t.Find("level_2") as RectTransform, m_level3 = t.Find("level_3") as RectTransform,
            m_alerted = t.Find("Alerted") as RectTransform, m_aware = t.Find("Aware") as RectTransform,
            m_name = t.Find("Name").GetComponent<TextMeshProUGUI>()
        };
        d.m_name.text = Localization.instance.Localize(c.GetHoverName());
        if (isHovering) d.m_hoverTimer = 0f;
        m_huds[c] = d;
    }
    private void UpdateHuds(Player player, float dt)
    {
        var pos = player.transform.position;
        foreach (var c in Character.GetAllCharacters())
            if (c != null && c != player && !c.IsDead() && Vector3.Distance(pos, c.transform.position) <= m_maxShowDistance) ShowHud(c, false);
        List<Character> gone = null;
        foreach (var kv in m_huds)
        {
            var c = kv.Key; var d = kv.Value;
            d.m_hoverTimer += dt;
            if (c == null || c.IsDead() || Vector3.Distance(pos, c.transform.position) > m_maxShowDistance)
            {
                (gone ??= new List<Character>()).Add(c);
                continue;
            }
            float max = c.GetMaxHealth(), hp = c.GetHealth();
            d.m_healthFast.SetMaxValue(max); d.m_healthFast.SetValue(hp);
            d.m_healthSlow.SetMaxValue(max); d.m_healthSlow.SetValue(hp);
            d.m_healthText.text = Mathf.CeilToInt(hp).ToString();
            int level = c.GetLevel();
            d.m_level2.gameObject.SetActive(level == 2);
            d.m_level3.gameObject.SetActive(level >= 3);
            var ai = c.GetBaseAI();
            bool alerted = ai != null && ai.IsAlerted();
            d.m_alerted.gameObject.SetActive(alerted); d.m_aware.gameObject.SetActive(!alerted && ai != null && ai.HaveTarget());
            d.m_name.text = Localization.instance.Localize(c.GetHoverName());
        }
        if (gone != null) foreach (var c in gone)
            {
                var d = m_huds[c];
                if (d.m_gui != null) { d.m_gui.transform.SetParent(null, false); Destroy(d.m_gui); }
                m_huds.Remove(c);
            }
    }
}
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public TMP_Text m_messageText, m_messageCenterText;
    public Image m_messageIcon;
    public GameObject m_messageTopLeftRoot, m_biomeFoundPrefab;
    public float m_messageTime = 4f;
    public readonly List<string> m_messages = new List<string>();
    private float m_msgTimer = -1f, m_centerTimer = -1f;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        m_messageTopLeftRoot = GuiKit.Go(transform, "TopLeftMessage");
        m_messageText = GuiKit.Text(m_messageTopLeftRoot.transform, "Text");
        m_messageIcon = GuiKit.Img(m_messageTopLeftRoot.transform, "Icon", false);
        m_messageCenterText = GuiKit.Text(transform, "CenterMessage");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Each new top-left message here replaces the one on screen at once; the game instead queues
    /// top-left messages and shows them one after another.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFirst = false)
    {
        if (Hud.IsUserHidden()) return;
        text = Localization.instance.Localize(text);
        if (amount > 0) text += " x" + amount;
        m_messages.Add(type + ": " + text);
        if (type == MessageType.Center) { m_messageCenterText.text = text; m_centerTimer = 0f; }
        else
        {
            m_messageText.text = text; m_msgTimer = 0f;
            m_messageIcon.sprite = icon; m_messageIcon.gameObject.SetActive(icon != null);
        }
    }
    /// <summary>
    /// playStinger is ignored and m_biomeFoundPrefab is never used, so the name only goes to the
    /// center text; the game shows a separate biome-found banner and can play a stinger with it.
    /// </summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger) => ShowMessage(MessageType.Center, text);
    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_msgTimer >= 0f && (m_msgTimer += dt) > m_messageTime) { m_messageText.text = ""; m_messageIcon.gameObject.SetActive(false); m_msgTimer = -1f; }
        if (m_centerTimer >= 0f && (m_centerTimer += dt) > m_messageTime) { m_messageCenterText.text = ""; m_centerTimer = -1f; }
    }
}
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints, m_combatHints, m_inventoryHints, m_primaryAttackGP, m_primaryAttackKB;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        m_buildHints = GuiKit.Go(transform, "BuildHints", false);
        m_combatHints = GuiKit.Go(transform, "CombatHints", false);
        m_inventoryHints = GuiKit.Go(transform, "InventoryHints", false);
        m_primaryAttackKB = GuiKit.Text(m_combatHints.transform, "Primary", "$KEY_Attack").gameObject;
        m_primaryAttackGP = GuiKit.Text(m_combatHints.transform, "PrimaryGP", "$KEY_Attack").gameObject;
        GuiKit.Text(m_buildHints.transform, "Place", "$KEY_AltPlace");
        GuiKit.Text(m_inventoryHints.transform, "Use", "$KEY_Use");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update()
    {
        var p = Player.m_localPlayer;
        bool alive = p != null && !p.IsDead();
        m_buildHints.SetActive(alive && p.InPlaceMode());
        m_inventoryHints.SetActive(alive && InventoryGui.IsVisible());
        m_combatHints.SetActive(alive && !p.InPlaceMode() && !InventoryGui.IsVisible() && !Menu.IsVisible());
    }
}
