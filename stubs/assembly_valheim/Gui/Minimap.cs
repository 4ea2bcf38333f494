// Stand-in for the game (assembly_valheim): Minimap (small/large map, pins with their UI, icon filters) with PinData, PinType, MapMode.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    [Serializable] public class SpriteData { public PinType m_name; public Sprite m_icon; }
    [Serializable] public class LocationSpriteData { public string m_name; public Sprite m_icon; }
    public class PinNameData
    {
        public PinNameData(PinData pin) { ParentPin = pin; }
        public PinData ParentPin;
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
        public RectTransform PinNameRectTransform;
    }
    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize, m_animate;
        public long m_ownerID;
        public string m_author = "";
        public float m_worldSize;
        public RectTransform m_uiElement;
        public GameObject m_checkedElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }
    public static Minimap instance;
    public GameObject m_smallRoot, m_largeRoot, m_pinPrefab, m_pinNamePrefab;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    public RectTransform m_pinRootSmall, m_pinRootLarge, m_pinNameRootSmall, m_pinNameRootLarge, m_smallMarker, m_largeMarker, m_smallShipMarker, m_largeShipMarker, m_windMarker, m_gamepadCrosshair;
    public TMP_Text m_biomeNameSmall, m_biomeNameLarge;
    public Toggle m_publicPosition, m_sharedMapHint;
    public Button m_sharedMapButton;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public MapMode m_mode = MapMode.None;
    public float m_largeZoom = 0.1f, m_smallZoom = 0.01f, m_pinSizeSmall = 32f, m_pinSizeLarge = 48f, m_textureSize = 2048f, m_pixelSize = 64f;
    private List<PinData> m_pins = new List<PinData>();
    private Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    private bool[] m_visibleIconTypes;
    private PinType m_selectedType = PinType.Icon0;
    private bool m_pinUpdateRequired = true;
    private Vector3 m_mapOffset;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        foreach (PinType t in Enum.GetValues(typeof(PinType))) m_icons.Add(new SpriteData { m_name = t, m_icon = MakeSprite("mapicon_" + t.ToString().ToLower()) });
        m_locationIcons.Add(new LocationSpriteData { m_name = "StartTemple", m_icon = MakeSprite("mapicon_start") });
        m_smallRoot = GuiKit.Img(transform, "small").gameObject;
        var s = m_smallRoot.transform;
        m_mapImageSmall = GuiKit.Add<RawImage>(s, "map");
        m_pinRootSmall = GuiKit.Rt(m_mapImageSmall.transform, "pin_root");
        m_pinNameRootSmall = GuiKit.Rt(m_mapImageSmall.transform, "pin_name_root");
        m_smallMarker = GuiKit.Img(m_mapImageSmall.transform, "player_marker").rectTransform;
        m_smallShipMarker = GuiKit.Img(m_mapImageSmall.transform, "ship_marker", false).rectTransform;
        m_windMarker = GuiKit.Img(s, "WindIndicator").rectTransform;
        m_biomeNameSmall = GuiKit.Text(s, "biome");
        m_largeRoot = GuiKit.Go(transform, "large", false);
        var l = m_largeRoot.transform;
        m_mapImageLarge = GuiKit.Add<RawImage>(l, "map");
        m_pinRootLarge = GuiKit.Rt(m_mapImageLarge.transform, "pin_root");
        m_pinNameRootLarge = GuiKit.Rt(m_mapImageLarge.transform, "pin_name_root");
        m_largeMarker = GuiKit.Img(m_mapImageLarge.transform, "player_marker").rectTransform;
        m_largeShipMarker = GuiKit.Img(m_mapImageLarge.transform, "ship_marker", false).rectTransform;
        m_gamepadCrosshair = GuiKit.Img(l, "GamepadCrosshair", false).rectTransform;
        m_biomeNameLarge = GuiKit.Text(l, "biome");
        var iconPanel = GuiKit.Rt(l, "IconPanel");
        GuiKit.Img(iconPanel, "Bkg");
        foreach (var t in new[] { PinType.Icon0, PinType.Icon1, PinType.Icon2, PinType.Icon3, PinType.Icon4 })
        {
            var pt = t;
            var b = GuiKit.Button(iconPanel, t.ToString(), () => SelectIcon(pt));
            GuiKit.Img(b.transform, "Selected", t == m_selectedType);
        }
        var iconPanel2 = GuiKit.Rt(l, "IconPanel2"); GuiKit.Img(iconPanel2, "Bkg");
        var ping = GuiKit.Rt(l, "IconPingPanel"); GuiKit.Img(ping, "Bkg"); GuiKit.Img(ping, "Selected", false);
        var hints = GuiKit.Rt(l, "KeyHints"); GuiKit.Text(hints, "iconhints");
        var settings = GuiKit.Rt(l, "PublicPanel");
        m_publicPosition = GuiKit.Toggle(settings, "PublicPosition");
        m_sharedMapButton = GuiKit.Button(l, "SharedMapButton", null, "$map_sharedmap");
        m_pinPrefab = GuiKit.Go(transform, "pin", false);
        GuiKit.Img(m_pinPrefab.transform, "Icon"); GuiKit.Img(m_pinPrefab.transform, "Checked", false);
        m_pinNamePrefab = GuiKit.Go(transform, "PinName", false);
        GuiKit.Text(m_pinNamePrefab.transform, "Text");
        SetMapMode(MapMode.Small);
    }
    /// <summary>
    /// Each icon here is a blank 8x8 texture made at runtime, unlike the game, whose map icons are
    /// drawn sprites from its assets.
    /// </summary>
    private static Sprite MakeSprite(string name)
    {
        var tex = new Texture2D(8, 8) { name = name };
        var sp = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        sp.name = name;
        return sp;
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsOpen() => instance != null && (instance.m_largeRoot.activeSelf || instance.m_mode == MapMode.Large);
    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        m_mode = mode;
        m_pinUpdateRequired = true;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        if (mode == MapMode.Large) m_mapOffset = Vector3.zero;
    }
    /// <summary>
    /// This stub only toggles the map mode, turns the player marker and refreshes pins, whereas the
    /// game's update also explores the map, zooms, pans and handles pinging.
    /// </summary>
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        bool blocked = InventoryGui.IsVisible() || Menu.IsVisible() || Chat.HasFocusStatic() || Console.IsVisible() || TextInput.IsVisible();
        if (!blocked && (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("JoyMap")))
        {
            ZInput.ResetButtonStatus("Map");
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
        else if (m_mode == MapMode.Large && (GuiKit.Escape() || ZInput.GetButtonDown("JoyButtonB"))) SetMapMode(MapMode.Small);
        var pos = player.transform.position;
        (m_mode == MapMode.Large ? m_largeMarker : m_smallMarker).localRotation = Quaternion.Euler(0f, 0f, -player.transform.rotation.eulerAngles.y);
        UpdatePins();
    }
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, string author = "")
    {
        var pin = new PinData { m_type = type, m_name = name ?? "", m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author ?? "" };
        pin.m_icon = GetSprite(type);
        if (!string.IsNullOrEmpty(pin.m_name)) pin.m_NamePinData = new PinNameData(pin);
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }
    public void AddLocationPin(Vector3 pos, string locationName)
    {
        var pin = new PinData { m_type = PinType.None, m_name = "", m_pos = pos };
        foreach (var d in m_locationIcons) if (d.m_name == locationName) pin.m_icon = d.m_icon;
        m_locationPins[pos] = pin;
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
    }
    public Sprite GetSprite(PinType type)
    {
        if (type == PinType.None) return null;
        foreach (var d in m_icons) if (d.m_name == type) return d.m_icon;
        return null;
    }
    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData best = null; float bestD = radius;
        foreach (var p in m_pins) { float d = Vector2.Distance(new Vector2(p.m_pos.x, p.m_pos.z), new Vector2(pos.x, pos.z)); if (p.m_save && d < bestD) { best = p; bestD = d; } }
        if (best == null) return false;
        RemovePin(best);
        return true;
    }
    public bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save)
    {
        foreach (var p in m_pins) if (p.m_name == name && p.m_type == type && p.m_save == save && Vector3.Distance(p.m_pos, pos) < 1f) return true;
        return false;
    }
    public List<PinData> GetPins() => m_pins;
    public void ClearPins()
    {
        foreach (var p in m_pins) DestroyPinMarker(p);
        m_pins.Clear(); m_locationPins.Clear();
    }
    private void SelectIcon(PinType type)
    {
        m_selectedType = type;
        foreach (Transform b in m_largeRoot.transform.Find("IconPanel"))
        {
            var sel = b.Find("Selected");
            if (sel != null) sel.gameObject.SetActive(b.name == type.ToString());
        }
    }
    public void ToggleIconFilter(PinType type)
    {
        m_visibleIconTypes[(int)type] = !m_visibleIconTypes[(int)type];
        m_pinUpdateRequired = true;
    }
    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) { pin.m_uiElement.SetParent(null, false); Destroy(pin.m_uiElement.gameObject); }
        pin.m_uiElement = null; pin.m_iconElement = null; pin.m_checkedElement = null;
        if (pin.m_NamePinData?.PinNameGameObject != null) { pin.m_NamePinData.PinNameGameObject.transform.SetParent(null, false); Destroy(pin.m_NamePinData.PinNameGameObject); }
        if (pin.m_NamePinData != null) { pin.m_NamePinData.PinNameGameObject = null; pin.m_NamePinData.PinNameText = null; pin.m_NamePinData.PinNameRectTransform = null; }
    }
    private void UpdatePins()
    {
        var root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        var nameRoot = m_mode == MapMode.Large ? m_pinNameRootLarge : m_pinNameRootSmall;
        var player = Player.m_localPlayer;
        Vector3 center = player != null ? player.transform.position : Vector3.zero;
        float zoom = m_mode == MapMode.Large ? m_largeZoom : m_smallZoom;
        float size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
        foreach (var pin in m_pins)
        {
            bool show = m_mode != MapMode.None && (int)pin.m_type < m_visibleIconTypes.Length && m_visibleIconTypes[(int)pin.m_type];
            if (show && pin.m_uiElement != null && pin.m_uiElement.parent != root) DestroyPinMarker(pin);
            if (!show) { if (pin.m_uiElement != null) DestroyPinMarker(pin); continue; }
            if (pin.m_uiElement == null || m_pinUpdateRequired)
            {
                if (pin.m_uiElement == null)
                {
                    var go = Instantiate(m_pinPrefab, root);
                    go.name = "pin"; go.SetActive(true);
                    pin.m_uiElement = (RectTransform)go.transform;
                    pin.m_iconElement = go.transform.Find("Icon").GetComponent<Image>();
                    pin.m_checkedElement = go.transform.Find("Checked").gameObject;
                }
                pin.m_iconElement.sprite = pin.m_icon;
                pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, pin.m_doubleSize ? size * 2f : size);
                pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, pin.m_doubleSize ? size * 2f : size);
                pin.m_checkedElement.SetActive(pin.m_checked);
                if (pin.m_NamePinData != null && m_mode == MapMode.Large && pin.m_NamePinData.PinNameGameObject == null)
                {
                    var ng = Instantiate(m_pinNamePrefab, nameRoot);
                    ng.name = "PinName"; ng.SetActive(true);
                    pin.m_NamePinData.PinNameGameObject = ng;
                    pin.m_NamePinData.PinNameRectTransform = (RectTransform)ng.transform;
                    pin.m_NamePinData.PinNameText = ng.transform.Find("Text").GetComponent<TMP_Text>();
                }
                if (pin.m_NamePinData?.PinNameText != null) pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(pin.m_name);
            }
            // Pins are placed by a plain scaled offset from the player here, not through the map
            // texture's coordinates as in the game.
            var d = pin.m_pos - center - m_mapOffset;
            pin.m_uiElement.anchoredPosition = new Vector2(d.x, d.z) * (zoom * 10f);
            if (pin.m_NamePinData?.PinNameRectTransform != null) pin.m_NamePinData.PinNameRectTransform.anchoredPosition = pin.m_uiElement.anchoredPosition + new Vector2(0f, -size * 0.6f);
        }
        m_pinUpdateRequired = false;
    }
}
