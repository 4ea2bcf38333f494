// Stand-in for the game (assembly_valheim): pause Menu, TabHandler, UnifiedPopup and its popups, TextInput/TextReceiver, TextViewer, StoreGui, Chat/Console (Terminal), UIGamePad.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GUIFramework;
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public RectTransform m_root, m_menuDialog, m_quitDialog, m_logoutDialog, menuEntriesParent;
    public Button m_saveButton, m_continueButton, m_settingsButton, m_logoutButton, m_quitButton;
    public TMP_Text lastSaveText;
    public GameObject m_settingsPrefab;
    private bool m_visible;
    private int m_hiddenFrames;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        m_root = GuiKit.Rt(transform, "Menu", false);
        m_menuDialog = GuiKit.Rt(m_root, "MenuRoot");
        GuiKit.Img(m_menuDialog, "ornament");
        menuEntriesParent = GuiKit.Rt(m_menuDialog, "MenuEntries");
        m_continueButton = GuiKit.Button(menuEntriesParent, "Continue", OnClose, "$menu_continue");
        m_saveButton = GuiKit.Button(menuEntriesParent, "Save", OnSave, "$menu_save");
        m_settingsButton = GuiKit.Button(menuEntriesParent, "Settings", OnSettings, "$menu_settings");
        m_logoutButton = GuiKit.Button(menuEntriesParent, "Logout", OnLogout, "$menu_logout");
        m_quitButton = GuiKit.Button(menuEntriesParent, "Exit", OnQuit, "$menu_exit");
        lastSaveText = GuiKit.Text(m_menuDialog, "LastSaveText");
        m_logoutDialog = GuiKit.Rt(m_root, "LogoutDialog", false);
        var ld = GuiKit.Rt(m_logoutDialog, "dialog");
        GuiKit.Text(ld, "Text", "$menu_logoutquestion");
        GuiKit.Button(ld, "ButtonYes", OnLogoutYes, "$menu_yes"); GuiKit.Button(ld, "ButtonNo", OnLogoutNo, "$menu_no");
        m_quitDialog = GuiKit.Rt(m_root, "QuitDialog", false);
        var qd = GuiKit.Rt(m_quitDialog, "dialog");
        GuiKit.Text(qd, "Text", "$menu_quitquestion");
        GuiKit.Button(qd, "ButtonYes", OnQuitYes, "$menu_yes"); GuiKit.Button(qd, "ButtonNo", OnQuitNo, "$menu_no");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && (instance.m_visible || Settings.instance != null);
    public void Show()
    {
        m_visible = true;
        m_root.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(true);
        m_logoutDialog.gameObject.SetActive(false);
        m_quitDialog.gameObject.SetActive(false);
        m_hiddenFrames = 0;
    }
    public void Hide()
    {
        m_visible = false;
        m_root.gameObject.SetActive(false);
        if (Settings.instance != null) Settings.instance.Close();
    }
    private void Update()
    {
        if (!m_visible)
        {
            m_hiddenFrames++;
            if (m_hiddenFrames > 1 && Player.m_localPlayer != null && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !TextInput.IsVisible() && !Console.IsVisible()
                && !Chat.HasFocusStatic() && !UnifiedPopup.IsVisible() && !StoreGui.IsVisible() && (ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyStart") || GuiKit.Escape()))
                Show();
            return;
        }
        if (Settings.instance != null || Settings.s_closedFrame == Time.frameCount) return;
        if (GuiKit.Escape() || ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyStart") || ZInput.GetButtonDown("JoyButtonB"))
        {
            if (m_logoutDialog.gameObject.activeSelf) OnLogoutNo();
            else if (m_quitDialog.gameObject.activeSelf) OnQuitNo();
            else Hide();
        }
    }
    public void OnClose() => Hide();
    /// <summary>
    /// OnSave here only writes the time text and shows the save icon, so nothing is saved; the
    /// game's Menu save button also saves the world and the player profile.
    /// </summary>
    private void OnSave() { lastSaveText.text = Localization.instance.Localize("$menu_lastsave") + " " + DateTime.Now.ToString("HH:mm"); if (Hud.instance != null) Hud.instance.ShowSaveIcon(); }
    public void OnSettings() { m_menuDialog.gameObject.SetActive(false); Settings.Open(transform); }
    internal void OnSettingsClosed() { if (m_visible) m_menuDialog.gameObject.SetActive(true); }
    private void OnLogout() { m_menuDialog.gameObject.SetActive(false); m_logoutDialog.gameObject.SetActive(true); }
    private void OnLogoutYes() { Hide(); GameHost.RequestLogout(); }
    private void OnLogoutNo() { m_logoutDialog.gameObject.SetActive(false); m_menuDialog.gameObject.SetActive(true); }
    private void OnQuit() { m_menuDialog.gameObject.SetActive(false); m_quitDialog.gameObject.SetActive(true); }
    /// <summary>
    /// OnQuitYes here takes the same logout path as OnLogoutYes, unlike the game's Menu, which
    /// quits the application on this answer.
    /// </summary>
    private void OnQuitYes() { Hide(); GameHost.RequestLogout(); }
    private void OnQuitNo() { m_quitDialog.gameObject.SetActive(false); m_menuDialog.gameObject.SetActive(true); }
}
public class TabHandler : MonoBehaviour
{
    [Serializable] public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public Action m_onClick;
    }
    public List<Tab> m_tabs = new List<Tab>();
    public bool m_gamepadInput = true, m_cycle = true;
    public string m_gamepadNavigateLeft = "JoyTabLeft", m_gamepadNavigateRight = "JoyTabRight";
    public Action<int> m_onTabChanged;
    private int m_selected;
    public Tab AddTab(Button button, RectTransform page)
    {
        var tab = new Tab { m_button = button, m_page = page };
        int index = m_tabs.Count;
        m_tabs.Add(tab);
        button.onClick.AddListener(() => SetActiveTab(index, false, true));
        GuiKit.Img(button.transform, "Selected", false);
        if (index == 0) SetActiveTab(0, true, false);
        else if (page != null) page.gameObject.SetActive(false);
        return tab;
    }
    public int GetActiveTab() => m_selected;
    public void SetActiveTab(int index, bool forceSelect = false, bool invokeOnClick = true)
    {
        if (index < 0 || index >= m_tabs.Count || (!forceSelect && index == m_selected && m_tabs[index].m_page != null && m_tabs[index].m_page.gameObject.activeSelf)) return;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
        {
            var t = m_tabs[i];
            bool on = i == index;
            if (t.m_page != null) t.m_page.gameObject.SetActive(on);
            if (t.m_button != null) { t.m_button.interactable = !on; var sel = t.m_button.transform.Find("Selected"); if (sel != null) sel.gameObject.SetActive(on); }
        }
        if (invokeOnClick) m_tabs[index].m_onClick?.Invoke();
        m_onTabChanged?.Invoke(index);
    }
    public void NextTab() { int n = m_tabs.Count; if (n == 0) return; int i = m_selected + 1; SetActiveTab(m_cycle ? i % n : Mathf.Min(i, n - 1)); }
    public void PreviousTab() { int n = m_tabs.Count; if (n == 0) return; int i = m_selected - 1; SetActiveTab(m_cycle ? (i + n) % n : Mathf.Max(i, 0)); }
    private void Update()
    {
        if (!m_gamepadInput) return;
        if (ZInput.GetButtonDown(m_gamepadNavigateLeft)) PreviousTab();
        if (ZInput.GetButtonDown(m_gamepadNavigateRight)) NextTab();
    }
}
public delegate void PopupButtonCallback();
public abstract class PopupBase
{
    public string header, text;
    public PopupBase(string header, string text) { this.header = header; this.text = text; }
}
public class WarningPopup : PopupBase
{
    public PopupButtonCallback okCallback;
    /// <summary>
    /// The localizeText argument is ignored in this stub, and ShowTop always localizes header and
    /// text; in the game, passing false shows the text unlocalized.
    /// </summary>
    public WarningPopup(string header, string text, PopupButtonCallback okButtonPressedCallback, bool localizeText = true) : base(header, text) { okCallback = okButtonPressedCallback; }
}
public class YesNoPopup : PopupBase
{
    public PopupButtonCallback yesCallback, noCallback;
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true) : base(header, text) { this.yesCallback = yesCallback; this.noCallback = noCallback; }
}
public class CancelableTaskPopup : PopupBase
{
    public PopupButtonCallback cancelCallback;
    public CancelableTaskPopup(string header, string text, PopupButtonCallback cancel) : base(header, text) { cancelCallback = cancel; }
}
public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private GameObject popupUIParent;
    private Button buttonLeft, buttonCenter, buttonRight, buttonConfirm;
    private TMP_Text headerText, bodyText;
    private readonly Stack<PopupBase> popupStack = new Stack<PopupBase>();
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        popupUIParent = GuiKit.Go(transform, "Popup", false);
        var p = popupUIParent.transform;
        GuiKit.Img(p, "Bkg");
        headerText = GuiKit.Text(p, "Header");
        bodyText = GuiKit.Text(p, "Text");
        var bar = GuiKit.Rt(p, "Buttons");
        buttonLeft = GuiKit.Button(bar, "ButtonLeft", () => Press(0), "$menu_yes");
        buttonCenter = GuiKit.Button(bar, "ButtonCenter", () => Press(1), "$menu_ok");
        buttonRight = GuiKit.Button(bar, "ButtonRight", () => Press(2), "$menu_no");
        buttonConfirm = GuiKit.Button(bar, "ButtonConfirm", () => Press(1), "$menu_ok");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static UnifiedPopup Create()
    {
        if (instance != null) return instance;
        var go = GuiKit.Go(null, "UnifiedPopup");
        DontDestroyOnLoad(go);
        go.AddComponent<Canvas>();
        return go.AddComponent<UnifiedPopup>();
    }
    public static bool IsAvailable() => instance != null;
    public static bool IsVisible() => instance != null && instance.popupUIParent.activeSelf;
    public static void Push(PopupBase popup)
    {
        if (instance == null) Create();
        instance.popupStack.Push(popup);
        instance.ShowTop();
    }
    public static void Pop()
    {
        if (instance == null || instance.popupStack.Count == 0) return;
        instance.popupStack.Pop();
        instance.ShowTop();
    }
    public static PopupBase Peek() => instance != null && instance.popupStack.Count > 0 ? instance.popupStack.Peek() : null;
    private void ShowTop()
    {
        if (popupStack.Count == 0) { popupUIParent.SetActive(false); return; }
        var p = popupStack.Peek();
        popupUIParent.SetActive(true);
        headerText.text = Localization.instance.Localize(p.header);
        bodyText.text = Localization.instance.Localize(p.text);
        buttonLeft.gameObject.SetActive(p is YesNoPopup);
        buttonRight.gameObject.SetActive(p is YesNoPopup);
        buttonCenter.gameObject.SetActive(p is WarningPopup || p is CancelableTaskPopup);
        buttonConfirm.gameObject.SetActive(false);
    }
    private void Press(int which)
    {
        var p = Peek();
        if (p == null) return;
        Pop();
        if (p is YesNoPopup yn) (which == 0 ? yn.yesCallback : yn.noCallback)?.Invoke();
        else if (p is WarningPopup w) w.okCallback?.Invoke();
        else if (p is CancelableTaskPopup c) c.cancelCallback?.Invoke();
    }
    private void Update()
    {
        if (!IsVisible()) return;
        if (GuiKit.Escape() || ZInput.GetButtonDown("JoyButtonB")) { var p = Peek(); Press(p is YesNoPopup ? 2 : 1); }
        else if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetButtonDown("JoyButtonA")) Press(Peek() is YesNoPopup ? 0 : 1);
    }
}
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public GuiInputField m_inputField;
    public TMP_Text m_topic;
    private TextReceiver m_queuedSign;
    private bool m_visibleFrame;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        m_panel = GuiKit.Go(transform, "panel", false);
        GuiKit.Img(m_panel.transform, "Bkg");
        m_topic = GuiKit.Text(m_panel.transform, "Topic");
        m_inputField = GuiKit.Go(m_panel.transform, "InputField").AddComponent<GuiInputField>();
        m_inputField.textComponent = GuiKit.Text(m_inputField.transform, "Text");
        GuiKit.Button(m_panel.transform, "OK", OnEnter, "$menu_ok");
        GuiKit.Button(m_panel.transform, "Cancel", OnCancel, "$menu_cancel");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visibleFrame;
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_panel.SetActive(true);
        m_visibleFrame = true;
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_inputField.ActivateInputField();
    }
    public void OnEnter()
    {
        if (m_queuedSign == null) { Hide(); return; }
        var s = m_queuedSign;
        string t = m_inputField.text ?? "";
        Hide();
        s.SetText(t);
    }
    public void OnCancel() => Hide();
    public void Hide() { m_panel.SetActive(false); m_visibleFrame = false; m_queuedSign = null; }
    private void Update()
    {
        if (!m_visibleFrame) return;
        if (GuiKit.Escape()) OnCancel();
        else if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)) OnEnter();
    }
}
public class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven }
    public static TextViewer instance;
    public GameObject m_root, m_introRoot, m_ravenRoot;
    public TMP_Text m_topic, m_text, m_runeText, m_introTopic, m_introText, m_ravenTopic, m_ravenText;
    private Animator m_animator, m_animatorIntro, m_animatorRaven;
    private Style m_style;
    private float m_openTime;
    private bool m_autoHide;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        m_root = GuiKit.Go(transform, "Root", false);
        m_animator = m_root.AddComponent<Animator>();
        m_topic = GuiKit.Text(m_root.transform, "Topic"); m_text = GuiKit.Text(m_root.transform, "Text"); m_runeText = GuiKit.Text(m_root.transform, "RuneText");
        m_introRoot = GuiKit.Go(transform, "Intro", false);
        m_animatorIntro = m_introRoot.AddComponent<Animator>();
        m_introTopic = GuiKit.Text(m_introRoot.transform, "Topic"); m_introText = GuiKit.Text(m_introRoot.transform, "Text");
        m_ravenRoot = GuiKit.Go(transform, "Raven", false);
        m_animatorRaven = m_ravenRoot.AddComponent<Animator>();
        m_ravenTopic = GuiKit.Text(m_ravenRoot.transform, "Topic"); m_ravenText = GuiKit.Text(m_ravenRoot.transform, "Text");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_root.activeSelf || m_introRoot.activeSelf || m_ravenRoot.activeSelf;
    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        Hide();
        m_style = style; m_autoHide = autoHide; m_openTime = Time.time;
        topic = Localization.instance.Localize(topic); text = Localization.instance.Localize(text);
        var (root, anim, t1, t2) = style == Style.Raven ? (m_ravenRoot, m_animatorRaven, m_ravenTopic, m_ravenText)
            : style == Style.Intro ? (m_introRoot, m_animatorIntro, m_introTopic, m_introText) : (m_root, m_animator, m_topic, m_text);
        root.SetActive(true);
        anim.SetBool("visible", true);
        t1.text = topic; t2.text = text;
        if (style == Style.Rune) m_runeText.text = text;
    }
    public void Hide()
    {
        foreach (var (r, a) in new[] { (m_root, m_animator), (m_introRoot, m_animatorIntro), (m_ravenRoot, m_animatorRaven) }) { a.SetBool("visible", false); r.SetActive(false); }
    }
    private void Update()
    {
        if (!IsVisible()) return;
        if (Time.time - m_openTime > 0.2f && (GuiKit.Escape() || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonB") || (m_autoHide && Time.time - m_openTime > 10f))) Hide();
    }
}
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel, m_listElement;
    public RectTransform m_listRoot;
    public Button m_buyButton, m_sellButton;
    public TMP_Text m_coinText;
    private Trader m_trader;
    private readonly List<GameObject> m_itemList = new List<GameObject>();
    private int m_selected = -1;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        m_rootPanel = GuiKit.Go(transform, "Store", false);
        var p = m_rootPanel.transform;
        GuiKit.Img(p, "Bkg");
        GuiKit.Text(p, "topic", "$store_topic");
        var list = GuiKit.Rt(p, "ItemList");
        GuiKit.Scroll(list, "Items", out m_listRoot);
        m_listElement = GuiKit.Go(p, "ItemElement", false);
        GuiKit.Img(m_listElement.transform, "selected", false); GuiKit.Img(m_listElement.transform, "icon"); GuiKit.Text(m_listElement.transform, "name"); GuiKit.Text(m_listElement.transform, "price");
        m_listElement.AddComponent<Button>();
        m_coinText = GuiKit.Text(p, "coins");
        m_buyButton = GuiKit.Button(p, "BuyButton", OnBuyItem, "$store_buy");
        // The sell button gets no handler in this stub, so pressing it does nothing; the game's
        // store sells the selected inventory item to the trader.
        m_sellButton = GuiKit.Button(p, "SellButton", null, "$store_sell");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;
    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }
    public void Hide() { m_rootPanel.SetActive(false); m_trader = null; }
    private void FillList()
    {
        foreach (var e in m_itemList) { e.transform.SetParent(null, false); Destroy(e); }
        m_itemList.Clear();
        if (m_trader == null) return;
        for (int i = 0; i < m_trader.m_items.Count; i++)
        {
            var it = m_trader.m_items[i];
            var el = Instantiate(m_listElement, m_listRoot);
            el.name = "ItemElement"; el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -i * 30f);
            el.transform.Find("icon").GetComponent<Image>().sprite = it.m_prefab != null ? it.m_prefab.m_itemData.GetIcon() : null;
            el.transform.Find("name").GetComponent<TMP_Text>().text = it.m_prefab != null ? Localization.instance.Localize(it.m_prefab.m_itemData.m_shared.m_name) + (it.m_stack > 1 ? " x" + it.m_stack : "") : "";
            el.transform.Find("price").GetComponent<TMP_Text>().text = it.m_price.ToString();
            int index = i;
            el.GetComponent<Button>().onClick.AddListener(() => { m_selected = index; foreach (var x in m_itemList) x.transform.Find("selected").gameObject.SetActive(x == el); });
            m_itemList.Add(el);
        }
    }
    private void OnBuyItem()
    {
        var player = Player.m_localPlayer;
        if (m_trader == null || player == null || m_selected < 0 || m_selected >= m_trader.m_items.Count) return;
        var it = m_trader.m_items[m_selected];
        var inv = player.GetInventory();
        if (inv.CountItems("$item_coins") < it.m_price) return;
        inv.RemoveItem("$item_coins", it.m_price);
        inv.AddItem(it.m_prefab.gameObject, it.m_stack);
    }
    private void Update()
    {
        if (!IsVisible()) return;
        m_coinText.text = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().CountItems("$item_coins").ToString() : "0";
        if (GuiKit.Escape() || ZInput.GetButtonDown("JoyButtonB")) Hide();
    }
}
public class Terminal : MonoBehaviour
{
    public RectTransform m_chatWindow;
    public GuiInputField m_input;
    public TMP_Text m_output;
    public int m_maxVisibleBufferLength = 30;
    protected readonly List<string> m_chatBuffer = new List<string>();
    protected bool m_focused;
    private void Awake() => GuiKit.Build(BuildGui);
    protected virtual void BuildGui()
    {
        m_chatWindow = GuiKit.Size(GuiKit.Rt(transform, "Window", false), 600f, 400f);
        GuiKit.Size(GuiKit.Img(m_chatWindow, "Bkg"), 440f, 300f);
        m_output = GuiKit.Text(m_chatWindow, "Output");
        m_input = GuiKit.Go(m_chatWindow, "Input").AddComponent<GuiInputField>();
        m_input.textComponent = GuiKit.Text(m_input.transform, "Text");
    }
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxVisibleBufferLength) m_chatBuffer.RemoveAt(0);
        m_output.text = string.Join("\n", m_chatBuffer);
    }
    public void AddString(string user, string text, Talker.Type type, bool timestamp = false) => AddString(user + ": " + text);
    public List<string> Buffer => m_chatBuffer;
    protected virtual void InputText() { var t = (m_input.text ?? "").Trim(); if (t.Length > 0) AddString(t); }
    protected void Focus(bool on)
    {
        m_focused = on;
        m_chatWindow.gameObject.SetActive(on || m_chatBuffer.Count > 0);
        if (on) m_input.ActivateInputField(); else m_input.DeactivateInputField();
    }
    public void SubmitInput() { InputText(); m_input.text = ""; Focus(false); }
}
public class Chat : Terminal
{
    public class WorldTextInstance
    {
        public UserInfo m_userInfo = new UserInfo();
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public float m_timer;
        public GameObject m_gui;
        public TextMeshProUGUI m_textMeshField;
        public Talker.Type m_type;
        public string m_text = "";
        public string m_name => m_userInfo.Name;
    }
    public class UserInfo { public string Name = ""; }
    public static Chat instance;
    public GameObject m_worldTextBase;
    public RectTransform m_worldTextRoot;
    public float m_worldTextTTL = 5f;
    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    public List<WorldTextInstance> WorldTexts => m_worldTexts;
    protected override void BuildGui()
    {
        base.BuildGui();
        instance = this;
        m_worldTextRoot = GuiKit.Rt(transform, "WorldTexts");
        m_worldTextBase = GuiKit.Go(transform, "WorldText", false);
        GuiKit.Text(m_worldTextBase.transform, "Text");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
    internal static bool HasFocusStatic() => instance != null && instance.HasFocus();
    private void Update()
    {
        if (!m_focused)
        {
            if (Player.m_localPlayer != null && ZInput.GetButtonDown("Chat") && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible()) { ZInput.ResetButtonStatus("Chat"); Focus(true); }
        }
        else if (GuiKit.Escape()) { m_input.text = ""; Focus(false); }
        else if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)) SubmitInput();
        UpdateWorldTexts(Time.deltaTime);
    }
    /// <summary>
    /// Submitted chat text only goes into this local buffer here; the game's Chat also sends it to
    /// the other players in the session.
    /// </summary>
    protected override void InputText()
    {
        var t = (m_input.text ?? "").Trim();
        if (t.Length == 0) return;
        var p = Player.m_localPlayer;
        AddString(p != null ? p.GetPlayerName() : "", t, Talker.Type.Normal);
    }
    /// <summary>
    /// The ping is only added to this client's own world texts in this stub; the game broadcasts it
    /// so other players see it too.
    /// </summary>
    public void SendPing(Vector3 position)
    {
        var p = Player.m_localPlayer;
        AddInworldText(null, ZNet.GetUID(), position, Talker.Type.Ping, p != null ? p.GetPlayerName() : "", "");
    }
    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, string user, string text)
    {
        var w = m_worldTexts.FirstOrDefault(x => x.m_talkerID == senderID && x.m_type == type);
        if (w == null)
        {
            w = new WorldTextInstance { m_talkerID = senderID, m_go = go, m_type = type };
            w.m_gui = Instantiate(m_worldTextBase, m_worldTextRoot);
            w.m_gui.name = "WorldText"; w.m_gui.SetActive(true);
            w.m_textMeshField = w.m_gui.transform.Find("Text").GetComponent<TextMeshProUGUI>();
            m_worldTexts.Add(w);
        }
        w.m_userInfo.Name = user; w.m_position = position; w.m_timer = 0f; w.m_text = text;
        w.m_textMeshField.text = type == Talker.Type.Ping ? user : text;
    }
    public void GetPingWorldTexts(List<WorldTextInstance> output)
    {
        foreach (var w in m_worldTexts) if (w.m_type == Talker.Type.Ping) output.Add(w);
    }
    private void UpdateWorldTexts(float dt)
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            var w = m_worldTexts[i];
            w.m_timer += dt;
            if (w.m_timer > m_worldTextTTL) { if (w.m_gui != null) { w.m_gui.transform.SetParent(null, false); Destroy(w.m_gui); } m_worldTexts.RemoveAt(i); }
        }
    }
}
public class Console : Terminal
{
    public static Console instance;
    protected override void BuildGui() { base.BuildGui(); instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_chatWindow.gameObject.activeSelf;
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5)) { Focus(!m_focused); m_chatWindow.gameObject.SetActive(m_focused); return; }
        if (!m_focused) return;
        // Return below only echoes the entered line into the output buffer; the game's Console
        // parses and runs it as a command.
        if (GuiKit.Escape()) { Focus(false); m_chatWindow.gameObject.SetActive(false); }
        else if (ZInput.GetKeyDown(KeyCode.Return)) { InputText(); m_input.text = ""; }
    }
}
public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = "";
    public GameObject m_hint;
    private Button m_button;
    private void Awake() { m_button = GetComponent<Button>(); }
    private bool ButtonPressed() => !string.IsNullOrEmpty(m_zinputKey) && ZInput.IsGamepadActive() && ZInput.GetButtonDown(m_zinputKey) && m_button != null && m_button.interactable && gameObject.activeInHierarchy;
    private void Update()
    {
        if (m_hint != null) m_hint.SetActive(ZInput.IsGamepadActive());
        if (ButtonPressed()) m_button.onClick.Invoke();
    }
}
