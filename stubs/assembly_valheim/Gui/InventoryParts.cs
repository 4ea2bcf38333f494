// Stand-in for the game (assembly_valheim): inventory widgets: InventoryGrid, InventoryElement, GuiBar, UITooltip, SplitDialog, UIInputHandler, UIGroupHandler.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
    public bool m_active = true;
    public bool IsActive => m_active;
    public void SetActive(bool active) => m_active = active;
}
public class UIInputHandler : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Action<UIInputHandler> m_onLeftClick, m_onRightClick, m_onMiddleClick, m_onPointerEnter, m_onPointerExit;
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Middle) m_onMiddleClick?.Invoke(this);
        else m_onLeftClick?.Invoke(this);
    }
    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);
    public void OnPointerExit(PointerEventData eventData) => m_onPointerExit?.Invoke(this);
}
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public bool m_smoothDrain = true, m_smoothFill;
    public float m_smoothSpeed = 1f;
    private float m_width, m_value = 1f, m_maxValue = 1f, m_smoothValue = 1f;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        if (m_bar == null) { m_bar = GuiKit.Rt(transform, "bar"); m_bar.gameObject.AddComponent<Image>(); }
        m_width = m_bar.rect.width > 0f ? m_bar.rect.width : 100f;
    }
    public void SetWidth(float width) { m_width = width; UpdateBar(); }
    public void SetValue(float value) { m_value = value; if (!m_smoothDrain || value > m_smoothValue) m_smoothValue = value; UpdateBar(); }
    public float GetSmoothValue() => m_maxValue > 0f ? m_smoothValue / m_maxValue : 0f;
    public void SetMaxValue(float max) { m_maxValue = max; UpdateBar(); }
    public void SetColor(Color c) { var i = m_bar != null ? m_bar.GetComponent<Image>() : null; if (i != null) i.color = c; }
    public Color GetColor() { var i = m_bar != null ? m_bar.GetComponent<Image>() : null; return i != null ? i.color : Color.white; }
    private void Update()
    {
        if (Mathf.Abs(m_smoothValue - m_value) > 0.0001f) { m_smoothValue = Mathf.MoveTowards(m_smoothValue, m_value, Time.deltaTime * m_smoothSpeed * Mathf.Max(1f, m_maxValue)); UpdateBar(); }
    }
    private void UpdateBar()
    {
        if (m_bar == null) return;
        float f = m_maxValue > 0f ? Mathf.Clamp01(m_smoothValue / m_maxValue) : 0f;
        m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_width * f);
    }
}
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public string m_topic = "", m_text = "";
    private static UITooltip m_current;
    private static GameObject m_tooltip;
    private static GameObject s_prefab;
    public static GameObject DefaultPrefab()
    {
        if (s_prefab != null) return s_prefab;
        s_prefab = GuiKit.Go(null, "InventoryTooltip");
        DontDestroyOnLoad(s_prefab);
        GuiKit.Img(s_prefab.transform, "Background");
        var bkg = GuiKit.Img(s_prefab.transform, "Bkg").transform;
        GuiKit.Text(bkg, "Topic");
        GuiKit.Text(bkg, "Text");
        s_prefab.SetActive(false);
        return s_prefab;
    }
    private void Awake() { if (m_tooltipPrefab == null) m_tooltipPrefab = DefaultPrefab(); }
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        if (topic == m_topic && text == m_text) return;
        m_topic = topic; m_text = text; m_anchor = anchor; m_fixedPosition = fixedPosition;
        if (m_current == this && m_tooltip != null) UpdateTextElements();
    }
    public void OnPointerEnter(PointerEventData eventData) => OnHoverStart(gameObject);
    public void OnPointerExit(PointerEventData eventData) { if (m_current == this) HideTooltip(); }
    private void OnDisable() { if (m_current == this) HideTooltip(); }
    private void OnHoverStart(GameObject go)
    {
        if (m_tooltip != null) HideTooltip();
        if (m_tooltipPrefab == null || string.IsNullOrEmpty(m_topic) && string.IsNullOrEmpty(m_text)) return;
        var canvas = GetComponentInParent<Canvas>();
        Transform root = canvas != null ? canvas.transform : transform.root;
        m_tooltip = Instantiate(m_tooltipPrefab, root);
        m_tooltip.name = m_tooltipPrefab.name;
        m_tooltip.SetActive(true);
        m_tooltip.transform.position = m_anchor != null ? m_anchor.position : ZInput.pointerPosition;
        m_current = this;
        UpdateTextElements();
    }
    private void UpdateTextElements()
    {
        if (m_tooltip == null) return;
        var topic = m_tooltip.transform.Find("Bkg/Topic")?.GetComponent<TMP_Text>();
        var text = m_tooltip.transform.Find("Bkg/Text")?.GetComponent<TMP_Text>();
        if (topic != null) topic.text = Localization.instance.Localize(m_topic);
        if (text != null) text.text = Localization.instance.Localize(m_text);
    }
    private void LateUpdate()
    {
        if (m_current == this && (m_tooltip == null || !gameObject.activeInHierarchy)) HideTooltip();
    }
    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}
public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public GameObject m_go;
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food, m_foodicon;
    public TMP_Text m_amount, m_quality, m_binding;
    public GuiBar m_durability;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public bool m_used;
    public RectTransform GetElementRectTransform() => transform as RectTransform;
}
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick, m_onReleased;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public UIGroupHandler m_uiGroup;
    public float m_elementSpace = 70f;
    public int m_width = 4, m_height = 4;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected = new Vector2i(0, 0);
    private static GameObject s_prefab;
    public static GameObject ElementPrefab()
    {
        if (s_prefab != null) return s_prefab;
        var go = s_prefab = GuiKit.Go(null, "InventoryElement");
        ((RectTransform)go.transform).sizeDelta = new Vector2(64f, 64f);
        DontDestroyOnLoad(go);
        var t = go.transform;
        GuiKit.Img(t, "sunken"); GuiKit.Img(t, "dropFocus", false);
        var e = go.AddComponent<InventoryElement>();
        e.m_queued = GuiKit.Img(t, "queued", false);
        e.m_selected = GuiKit.Img(t, "selected", false).gameObject;
        e.m_icon = GuiKit.Img(t, "icon");
        e.m_equiped = GuiKit.Img(t, "equiped", false);
        e.m_noteleport = GuiKit.Img(t, "noteleport", false);
        e.m_food = e.m_foodicon = GuiKit.Img(t, "foodicon", false);
        e.m_durability = GuiKit.Add<GuiBar>(t, "durability", false);
        e.m_amount = GuiKit.Text(t, "amount");
        e.m_quality = GuiKit.Text(t, "quality");
        e.m_binding = GuiKit.Text(t, "binding", "", false);
        e.m_tooltip = go.AddComponent<UITooltip>();
        go.AddComponent<Button>();
        go.AddComponent<UIInputHandler>();
        go.SetActive(false);
        return go;
    }
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        if (m_elementPrefab == null) m_elementPrefab = ElementPrefab();
        if (m_gridRoot == null) m_gridRoot = GuiKit.Rt(transform, "Root");
        if (m_uiGroup == null) m_uiGroup = gameObject.AddComponent<UIGroupHandler>();
    }
    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGamepad();
        UpdateGui(player, dragItem);
    }
    private void UpdateGamepad()
    {
        if (m_inventory == null || m_uiGroup == null || !m_uiGroup.IsActive || !ZInput.IsGamepadActive()) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (ZInput.GetButtonDown("JoyDPadLeft")) m_selected.x = Mathf.Max(0, m_selected.x - 1);
        if (ZInput.GetButtonDown("JoyDPadRight")) m_selected.x = Mathf.Min(w - 1, m_selected.x + 1);
        if (ZInput.GetButtonDown("JoyDPadUp")) m_selected.y = Mathf.Max(0, m_selected.y - 1);
        if (ZInput.GetButtonDown("JoyDPadDown")) m_selected.y = Mathf.Min(h - 1, m_selected.y + 1);
        if (ZInput.GetButtonDown("JoyButtonA")) m_onSelected?.Invoke(this, m_inventory.GetItemAt(m_selected.x, m_selected.y), m_selected, Modifier.Select);
    }
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count != w * h || m_width != w)
        {
            m_width = w; m_height = h;
            m_gridRoot.sizeDelta = new Vector2(w * m_elementSpace, h * m_elementSpace);
            foreach (var old in m_elements) if (old != null) { old.transform.SetParent(null, false); Destroy(old.gameObject); }
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = Instantiate(m_elementPrefab, m_gridRoot);
                    go.name = m_elementPrefab.name;
                    go.SetActive(true);
                    var rt = (RectTransform)go.transform;
                    rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    var e = go.GetComponent<InventoryElement>();
                    e.m_pos = new Vector2i(x, y);
                    e.m_go = go;
                    var input = go.GetComponent<UIInputHandler>();
                    if (input != null) { input.m_onLeftClick = OnLeftClick; input.m_onRightClick = OnRightClick; }
                    else go.GetComponent<Button>()?.onClick.AddListener(() => OnLeftClick(null, e));
                    m_elements.Add(e);
                }
        }
        foreach (var e in m_elements) e.m_used = false;
        foreach (var item in m_inventory.GetAllItems())
        {
            var e = GetElement(item.m_gridPos.x, item.m_gridPos.y, w);
            if (e == null) continue;
            e.m_used = true;
            e.m_icon.enabled = true;
            e.m_icon.sprite = item.GetIcon();
            e.m_icon.color = item == dragItem ? Color.grey : Color.white;
            bool dur = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            e.m_durability.gameObject.SetActive(dur);
            if (dur) { e.m_durability.SetMaxValue(1f); e.m_durability.SetValue(item.GetDurabilityPercentage()); }
            e.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            e.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_quality.enabled = item.m_shared.m_maxQuality > 1;
            e.m_quality.text = item.m_quality.ToString();
            e.m_equiped.gameObject.SetActive(item.m_equipped);
            // The queued marker is always hidden here, and the player passed to UpdateInventory is
            // never read, whereas the game's grid shows this marker on items whose equip action
            // the player has queued.
            e.m_queued.gameObject.SetActive(false);
            e.m_noteleport.gameObject.SetActive(!item.m_shared.m_teleportable);
            if (e.m_tooltip != null) CreateItemTooltip(item, e.m_tooltip);
        }
        foreach (var e in m_elements)
        {
            e.m_selected.SetActive(ZInput.IsGamepadActive() && m_uiGroup != null && m_uiGroup.IsActive && e.m_pos.x == m_selected.x && e.m_pos.y == m_selected.y);
            if (e.m_used) continue;
            e.m_icon.enabled = false; e.m_icon.sprite = null;
            e.m_durability.gameObject.SetActive(false);
            e.m_amount.enabled = false; e.m_quality.enabled = false;
            e.m_equiped.gameObject.SetActive(false); e.m_noteleport.gameObject.SetActive(false);
            if (e.m_tooltip != null) e.m_tooltip.Set("", "");
        }
    }
    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), null, default);
    }
    private InventoryElement GetElement(int x, int y, int width) { int i = y * width + x; return i >= 0 && i < m_elements.Count ? m_elements[i] : null; }
    public InventoryElement GetElement(Vector2i pos) => m_inventory == null ? null : GetElement(pos.x, pos.y, m_inventory.GetWidth());
    private Vector2i GetButtonPos(GameObject go)
    {
        foreach (var e in m_elements) if (e != null && e.m_go == go) return e.m_pos;
        return new Vector2i(-1, -1);
    }
    private void OnLeftClick(UIInputHandler clickHandler) => OnLeftClick(clickHandler, null);
    private void OnLeftClick(UIInputHandler clickHandler, InventoryElement el)
    {
        var pos = el != null ? el.m_pos : GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0 || m_inventory == null) return;
        var item = m_inventory.GetItemAt(pos.x, pos.y);
        var mod = Modifier.Select;
        if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)) mod = Modifier.Split;
        else if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)) mod = Modifier.Move;
        m_onSelected?.Invoke(this, item, pos, mod);
    }
    private void OnRightClick(UIInputHandler clickHandler)
    {
        var pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0 || m_inventory == null) return;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
public class SplitDialog : MonoBehaviour
{
    public Slider m_splitSlider;
    public TMP_Text m_splitAmount;
    public Button m_okButton, m_cancelButton;
    private Image m_splitIcon;
    private TMP_Text m_splitIconName;
    private ItemDrop.ItemData m_item;
    private Inventory m_inventory;
    private Action<ItemDrop.ItemData, Inventory, int> m_onOk;
    public bool IsActive => gameObject.activeInHierarchy && m_item != null;
    public float SliderValue { get => m_splitSlider.value; set { m_splitSlider.value = value; UpdateText(); } }
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        var win = GuiKit.Rt(transform, "win_bkg");
        m_splitIcon = GuiKit.Img(win, "Icon");
        m_splitIconName = GuiKit.Text(win, "Icon_name");
        m_splitSlider = GuiKit.Slider(win, "Slider", 1f, 1f, 1f);
        m_splitSlider.wholeNumbers = true;
        m_splitSlider.onValueChanged.AddListener(_ => UpdateText());
        m_splitAmount = GuiKit.Text(win, "amount");
        m_okButton = GuiKit.Button(win, "Button_ok", SplitOk, "$button_ok");
        m_cancelButton = GuiKit.Button(win, "Button_cancel", SplitCancel, "$menu_cancel");
    }
    public void Show(ItemDrop.ItemData item, Inventory fromInventory, Action<ItemDrop.ItemData, Inventory, int> onOk)
    {
        m_item = item; m_inventory = fromInventory; m_onOk = onOk;
        gameObject.SetActive(true);
        m_splitIcon.sprite = item.GetIcon();
        m_splitIconName.text = Localization.instance.Localize(item.m_shared.m_name);
        m_splitSlider.minValue = 1f; m_splitSlider.maxValue = item.m_stack;
        m_splitSlider.value = Mathf.CeilToInt(item.m_stack / 2f);
        UpdateText();
    }
    private void UpdateText() { if (m_splitAmount != null) m_splitAmount.text = (int)m_splitSlider.value + "/" + (int)m_splitSlider.maxValue; }
    private void SplitOk() { var item = m_item; var inv = m_inventory; int n = (int)m_splitSlider.value; OnClose(); if (item != null) m_onOk?.Invoke(item, inv, n); }
    private void SplitCancel() => OnClose();
    public void OnClose() { m_item = null; m_inventory = null; gameObject.SetActive(false); }
}
