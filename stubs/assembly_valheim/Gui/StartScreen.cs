// Stand-in for the game (assembly_valheim): the start screen: FejdStartup (main menu, character select, new character, world select, new world, join game), World, ServerListGui, ManageSavesMenu, ServerOptionsGUI with KeyUI widgets, PlayerCustomizaton.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using GUIFramework;
public class World
{
    public string m_name = "", m_seedName = "";
    public int m_seed;
    public List<string> m_startingGlobalKeys = new List<string>();
    /// <summary>
    /// The seed number comes from string.GetHashCode here, which need not match the seed the game
    /// derives from the same text.
    /// </summary>
    public World(string name, string seed) { m_name = name; m_seedName = seed; m_seed = (seed ?? "").GetHashCode(); }
}
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu, m_menuList, m_characterSelectScreen, m_selectCharacterPanel, m_newCharacterPanel, m_startGamePanel, m_worldListPanel,
        m_serverListPanel, m_createWorldPanel, m_creditsPanel, m_removeWorldDialog, m_removeCharacterDialog, m_connectionFailedPanel, m_loading,
        m_worldSourceInfoPanel, m_newCharacterError, m_worldListElement, m_changelogPanel;
    public Transform m_cameraMarkerMain, m_cameraMarkerCharacter, m_cameraMarkerGame, m_cameraMarkerSaves, m_cameraMarkerCredits;
    public Button m_csLeftButton, m_csRightButton, m_csStartButton, m_csNewBigButton, m_csNewButton, m_csRemoveButton, m_csBackButton, m_csNewCharacterDone, m_csNewCharacterCancel,
        m_worldStart, m_worldRemove, m_newWorldDone, m_newWorldCancel, m_worldBack, m_serverOptionsButton;
    public TMP_Text m_csName, m_csFileSource, m_csSourceInfo, m_passwordError, m_connectionFailedError, m_worldSourceInfo;
    public GuiInputField m_csNewCharacterName, m_newWorldName, m_newWorldSeed, m_serverPassword;
    public Toggle m_openServerToggle, m_publicServerToggle, m_crossplayServerToggle;
    public RectTransform m_worldListRoot;
    public ManageSavesMenu m_manageSavesMenu;
    public ServerOptionsGUI m_serverOptions;
    public float m_worldListElementStep = 28f;
    public readonly List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    public readonly List<World> m_worlds = new List<World>();
    private int m_profileIndex;
    private World m_world;
    private bool m_instantStart;
    private readonly List<GameObject> m_worldListElements = new List<GameObject>();
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        var t = transform;
        m_cameraMarkerMain = GuiKit.Go(t, "CameraMarkerMain").transform;
        m_cameraMarkerCharacter = GuiKit.Go(t, "CameraMarkerCharacter").transform;
        m_cameraMarkerGame = GuiKit.Go(t, "CameraMarkerGame").transform;
        m_cameraMarkerSaves = GuiKit.Go(t, "CameraMarkerSaves").transform;
        m_cameraMarkerCredits = GuiKit.Go(t, "CameraMarkerCredits").transform;
        m_mainMenu = GuiKit.Go(t, "Menu");
        var mm = m_mainMenu.transform;
        GuiKit.Img(mm, "Logo");
        m_menuList = GuiKit.Go(mm, "MenuList");
        GuiKit.Button(m_menuList.transform, "StartGame", OnStartGame, "$menu_start");
        GuiKit.Button(m_menuList.transform, "ManageSaves", OnManageSaves, "$menu_managesaves");
        GuiKit.Button(m_menuList.transform, "Settings", OnSettings, "$menu_settings");
        GuiKit.Button(m_menuList.transform, "Credits", OnCredits, "$menu_credits");
        GuiKit.Button(m_menuList.transform, "Exit", OnAbort, "$menu_exit");
        m_changelogPanel = GuiKit.Go(mm, "changelog");
        GuiKit.Text(m_changelogPanel.transform, "Topic", "$menu_changelog"); GuiKit.Text(m_changelogPanel.transform, "Text");
        m_characterSelectScreen = GuiKit.Go(t, "CharacterSelection", false);
        var cs = m_characterSelectScreen.transform;
        m_selectCharacterPanel = GuiKit.Go(cs, "SelectCharacter");
        var sc = m_selectCharacterPanel.transform;
        GuiKit.Text(sc, "Topic", "$menu_selectcharacter");
        var plate = GuiKit.Rt(sc, "CharacterName");
        m_csName = GuiKit.Text(plate, "Name");
        m_csFileSource = GuiKit.Text(plate, "FileSource", "", false);
        m_csSourceInfo = GuiKit.Text(plate, "SourceInfo", "", false);
        m_csLeftButton = GuiKit.Button(sc, "Left", OnCharacterLeft, "<");
        m_csRightButton = GuiKit.Button(sc, "Right", OnCharacterRight, ">");
        var bar = GuiKit.Rt(sc, "BottomButtons");
        m_csBackButton = GuiKit.Button(bar, "Back", OnSelelectCharacterBack, "$menu_back");
        m_csRemoveButton = GuiKit.Button(bar, "Remove", OnCharacterRemove, "$menu_remove");
        m_csNewButton = GuiKit.Button(bar, "New", OnCharacterNew, "$menu_new");
        m_csStartButton = GuiKit.Button(bar, "Start", OnCharacterStart, "$menu_start");
        m_csNewBigButton = GuiKit.Button(sc, "NewBig", OnCharacterNew, "$menu_newcharacter");
        m_removeCharacterDialog = GuiKit.Go(cs, "RemoveCharacterDialog", false);
        var rcd = GuiKit.Rt(m_removeCharacterDialog.transform, "Dialog");
        GuiKit.Button(rcd, "Yes", OnButtonRemoveCharacterYes, "$menu_yes"); GuiKit.Button(rcd, "No", OnButtonRemoveCharacterNo, "$menu_no");
        m_newCharacterPanel = GuiKit.Go(cs, "NewCharacterPanel", false);
        var nc = m_newCharacterPanel.transform;
        GuiKit.Text(nc, "Topic", "$menu_newcharacter");
        m_csNewCharacterName = GuiKit.Go(nc, "CharacterName").AddComponent<GuiInputField>();
        m_csNewCharacterName.textComponent = GuiKit.Text(m_csNewCharacterName.transform, "Text");
        m_csNewCharacterName.characterLimit = 15;
        m_csNewCharacterName.onValueChanged.AddListener(_ => UpdateNewCharacterName());
        m_newCharacterError = GuiKit.Go(nc, "Error", false);
        GuiKit.Text(m_newCharacterError.transform, "Text", "$menu_nameinvalid");
        GuiKit.Add<PlayerCustomizaton>(nc, "Customization");
        m_csNewCharacterDone = GuiKit.Button(nc, "Done", OnNewCharacterDone, "$menu_done");
        m_csNewCharacterCancel = GuiKit.Button(nc, "Cancel", OnNewCharacterCancel, "$menu_cancel");
        m_csNewCharacterDone.interactable = false;
        m_startGamePanel = GuiKit.Go(t, "StartGame", false);
        var sg = m_startGamePanel.transform;
        var tabs = GuiKit.Rt(sg, "Tabs");
        GuiKit.Button(tabs, "Host", () => ShowStartGame(true), "$menu_startgame");
        GuiKit.Button(tabs, "Join", () => ShowStartGame(false), "$menu_joingame");
        m_worldListPanel = GuiKit.Go(tabs, "WorldPanel");
        var wp = m_worldListPanel.transform;
        GuiKit.Text(wp, "Topic", "$menu_selectworld");
        GuiKit.Scroll(wp, "WorldList", out m_worldListRoot);
        m_worldListElement = GuiKit.Go(t, "WorldElement", false);
        GuiKit.Img(m_worldListElement.transform, "selected", false); GuiKit.Text(m_worldListElement.transform, "name"); GuiKit.Text(m_worldListElement.transform, "seed");
        GuiKit.Text(m_worldListElement.transform, "source"); m_worldListElement.AddComponent<Button>();
        m_worldSourceInfoPanel = GuiKit.Go(wp, "WorldSourceInfo", false);
        m_worldSourceInfo = GuiKit.Text(m_worldSourceInfoPanel.transform, "Text");
        var srv = GuiKit.Rt(wp, "ServerSettings");
        m_openServerToggle = GuiKit.Toggle(srv, "StartServer"); GuiKit.Text(m_openServerToggle.transform, "Label", "$menu_startserver");
        m_publicServerToggle = GuiKit.Toggle(srv, "PublicServer"); GuiKit.Text(m_publicServerToggle.transform, "Label", "$menu_publicserver");
        m_crossplayServerToggle = GuiKit.Toggle(srv, "Crossplay"); GuiKit.Text(m_crossplayServerToggle.transform, "Label", "$menu_crossplay");
        m_serverPassword = GuiKit.Go(srv, "Password").AddComponent<GuiInputField>();
        m_serverPassword.textComponent = GuiKit.Text(m_serverPassword.transform, "Text");
        m_passwordError = GuiKit.Text(srv, "PasswordError");
        m_openServerToggle.onValueChanged.AddListener(_ => UpdatePasswordError());
        m_serverPassword.onValueChanged.AddListener(_ => UpdatePasswordError());
        var wb = GuiKit.Rt(wp, "Buttons");
        m_worldRemove = GuiKit.Button(wb, "Remove", OnWorldRemove, "$menu_remove");
        GuiKit.Button(wb, "New", OnWorldNew, "$menu_new");
        m_serverOptionsButton = GuiKit.Button(wb, "WorldModifiers", OnServerOptions, "$menu_worldmodifiers");
        m_worldBack = GuiKit.Button(wb, "Back", OnStartGameBack, "$menu_back");
        m_worldStart = GuiKit.Button(wb, "Start", OnWorldStart, "$menu_start");
        m_serverOptions = GuiKit.Add<ServerOptionsGUI>(sg, "ServerOptions", false);
        m_serverListPanel = GuiKit.Go(tabs, "JoinPanel", false);
        m_serverListPanel.AddComponent<ServerListGui>();
        m_removeWorldDialog = GuiKit.Go(sg, "RemoveWorldDialog", false);
        var rwd = GuiKit.Rt(m_removeWorldDialog.transform, "Dialog");
        GuiKit.Text(rwd, "Text", "$menu_removeworld");
        GuiKit.Button(rwd, "Yes", OnButtonRemoveWorldYes, "$menu_yes"); GuiKit.Button(rwd, "No", OnButtonRemoveWorldNo, "$menu_no");
        m_createWorldPanel = GuiKit.Go(t, "NewWorld", false);
        var nw = m_createWorldPanel.transform;
        GuiKit.Text(nw, "Topic", "$menu_newworld");
        m_newWorldName = GuiKit.Go(nw, "Name").AddComponent<GuiInputField>(); m_newWorldName.textComponent = GuiKit.Text(m_newWorldName.transform, "Text");
        m_newWorldSeed = GuiKit.Go(nw, "Seed").AddComponent<GuiInputField>(); m_newWorldSeed.textComponent = GuiKit.Text(m_newWorldSeed.transform, "Text");
        m_newWorldName.onValueChanged.AddListener(_ => UpdateNewWorldDone());
        m_newWorldDone = GuiKit.Button(nw, "Done", OnNewWorldDone, "$menu_done");
        m_newWorldCancel = GuiKit.Button(nw, "Cancel", OnNewWorldBack, "$menu_cancel");
        m_newWorldDone.interactable = false;
        m_creditsPanel = GuiKit.Go(t, "Credits", false);
        GuiKit.Button(m_creditsPanel.transform, "Back", OnCreditsBack, "$menu_back");
        m_manageSavesMenu = GuiKit.Add<ManageSavesMenu>(t, "ManageSaves", false);
        m_connectionFailedPanel = GuiKit.Go(t, "ConnectionFailed", false);
        m_connectionFailedError = GuiKit.Text(m_connectionFailedPanel.transform, "Error");
        GuiKit.Button(m_connectionFailedPanel.transform, "Ok", () => m_connectionFailedPanel.SetActive(false), "$menu_ok");
        m_loading = GuiKit.Go(t, "Loading", false);
        GuiKit.Text(m_loading.transform, "Text", "$menu_loading");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() => UpdateGamepad();
    private void UpdateGamepad()
    {
        if (!ZInput.IsGamepadActive()) return;
        if (m_characterSelectScreen.activeSelf && m_selectCharacterPanel.activeSelf)
        {
            if (ZInput.GetButtonDown("JoyDPadLeft")) OnCharacterLeft();
            if (ZInput.GetButtonDown("JoyDPadRight")) OnCharacterRight();
        }
    }
    private void HideAll()
    {
        m_mainMenu.SetActive(false); m_characterSelectScreen.SetActive(false); m_startGamePanel.SetActive(false);
        m_createWorldPanel.SetActive(false); m_creditsPanel.SetActive(false); m_manageSavesMenu.gameObject.SetActive(false);
    }
    public void ShowMainMenu() { HideAll(); m_mainMenu.SetActive(true); }
    private void OnStartGame() => ShowCharacterSelection();
    private void OnManageSaves() { HideAll(); m_manageSavesMenu.Open(this); }
    private void OnSettings() => Settings.Open(transform.root);
    private void OnCredits() { HideAll(); m_creditsPanel.SetActive(true); }
    /// <summary>
    /// Empty in this stub, unlike the game, whose exit button quits the application.
    /// </summary>
    private void OnAbort() { }
    public void OnCreditsBack() => ShowMainMenu();
    public void ShowCharacterSelection()
    {
        HideAll();
        m_characterSelectScreen.SetActive(true);
        m_selectCharacterPanel.SetActive(true);
        m_newCharacterPanel.SetActive(false);
        UpdateCharacterList();
    }
    private void UpdateCharacterList()
    {
        if (m_profileIndex >= m_profiles.Count) m_profileIndex = Mathf.Max(0, m_profiles.Count - 1);
        bool any = m_profiles.Count > 0;
        m_csName.gameObject.SetActive(any);
        m_csName.text = any ? m_profiles[m_profileIndex].GetName() : "";
        m_csFileSource.gameObject.SetActive(any);
        m_csFileSource.text = any ? Localization.instance.Localize("$menu_local") : "";
        m_csLeftButton.interactable = m_profileIndex > 0;
        m_csRightButton.interactable = m_profileIndex < m_profiles.Count - 1;
        m_csStartButton.gameObject.SetActive(any);
        m_csRemoveButton.gameObject.SetActive(any);
        m_csNewButton.gameObject.SetActive(any);
        m_csNewBigButton.gameObject.SetActive(!any);
    }
    public PlayerProfile GetSelectedProfile() => m_profileIndex < m_profiles.Count ? m_profiles[m_profileIndex] : null;
    private void OnCharacterLeft() { if (m_profileIndex > 0) m_profileIndex--; UpdateCharacterList(); }
    private void OnCharacterRight() { if (m_profileIndex < m_profiles.Count - 1) m_profileIndex++; UpdateCharacterList(); }
    private void OnCharacterRemove() { if (m_profiles.Count > 0) m_removeCharacterDialog.SetActive(true); }
    /// <summary>
    /// Only drops the profile from the in-memory list here; the game also deletes the character's
    /// save file.
    /// </summary>
    private void OnButtonRemoveCharacterYes() { if (m_profileIndex < m_profiles.Count) m_profiles.RemoveAt(m_profileIndex); m_removeCharacterDialog.SetActive(false); UpdateCharacterList(); }
    private void OnButtonRemoveCharacterNo() => m_removeCharacterDialog.SetActive(false);
    private void OnCharacterNew()
    {
        m_selectCharacterPanel.SetActive(false);
        m_newCharacterPanel.SetActive(true);
        m_csNewCharacterName.text = "";
        m_newCharacterError.SetActive(false);
        UpdateNewCharacterName();
    }
    private void UpdateNewCharacterName()
    {
        string n = m_csNewCharacterName.text ?? "";
        bool ok = n.Length >= 3 && n.Length <= 15 && n.All(c => char.IsLetter(c) || c == ' ' || c == '-') && !m_profiles.Any(p => string.Equals(p.GetName(), n, StringComparison.OrdinalIgnoreCase));
        m_csNewCharacterDone.interactable = ok;
    }
    private void OnNewCharacterDone()
    {
        string n = (m_csNewCharacterName.text ?? "").Trim();
        if (n.Length < 3 || m_profiles.Any(p => string.Equals(p.GetName(), n, StringComparison.OrdinalIgnoreCase))) { m_newCharacterError.SetActive(true); return; }
        // New profiles live only in this list in the stub, whereas the game also writes a new
        // character to disk.
        m_profiles.Add(new PlayerProfile { m_playerName = n, m_playerID = 1000 + m_profiles.Count });
        m_profileIndex = m_profiles.Count - 1;
        m_newCharacterPanel.SetActive(false);
        ShowCharacterSelection();
    }
    public void OnNewCharacterCancel() { m_newCharacterPanel.SetActive(false); ShowCharacterSelection(); }
    public void OnSelelectCharacterBack() => ShowMainMenu();
    private void OnCharacterStart()
    {
        if (m_profiles.Count == 0) return;
        if (Game.instance != null) Game.instance.m_playerProfile = m_profiles[m_profileIndex];
        ShowStartGame(true);
    }
    public void ShowStartGame(bool host = true)
    {
        HideAll();
        m_startGamePanel.SetActive(true);
        m_worldListPanel.SetActive(host);
        m_serverListPanel.SetActive(!host);
        var tabs = m_startGamePanel.transform.Find("Tabs");
        tabs.Find("Host").GetComponent<Button>().interactable = !host;
        tabs.Find("Join").GetComponent<Button>().interactable = host;
        if (host) UpdateWorldList(true);
    }
    public void OnStartGameBack() { m_startGamePanel.SetActive(false); ShowCharacterSelection(); }
    private void UpdateWorldList(bool centerSelection)
    {
        foreach (var e in m_worldListElements) { e.transform.SetParent(null, false); Destroy(e); }
        m_worldListElements.Clear();
        if (m_world == null && m_worlds.Count > 0) m_world = m_worlds[0];
        for (int i = 0; i < m_worlds.Count; i++)
        {
            var w = m_worlds[i];
            var el = Instantiate(m_worldListElement, m_worldListRoot);
            el.name = "WorldElement"; el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -i * m_worldListElementStep);
            el.transform.Find("name").GetComponent<TMP_Text>().text = w.m_name;
            el.transform.Find("seed").GetComponent<TMP_Text>().text = "Seed: " + w.m_seedName;
            el.transform.Find("selected").gameObject.SetActive(w == m_world);
            el.GetComponent<Button>().onClick.AddListener(() => OnSelectWorld(w));
            m_worldListElements.Add(el);
        }
        m_worldListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, m_worlds.Count * m_worldListElementStep);
        m_worldStart.interactable = m_world != null;
        m_worldRemove.interactable = m_world != null;
        UpdatePasswordError();
    }
    public World GetSelectedWorld() => m_world;
    private void OnSelectWorld(World w) { m_world = w; UpdateWorldList(false); }
    private void UpdatePasswordError()
    {
        string pw = m_serverPassword.text ?? "";
        string err = m_openServerToggle.isOn && pw.Length > 0 && pw.Length < 5 ? "$menu_passwordshort" : "";
        m_passwordError.text = Localization.instance.Localize(err);
        m_passwordError.gameObject.SetActive(err.Length > 0);
        m_worldStart.interactable = m_world != null && err.Length == 0;
    }
    private void OnWorldRemove() { if (m_world != null) m_removeWorldDialog.SetActive(true); }
    private void OnButtonRemoveWorldYes() { m_worlds.Remove(m_world); m_world = null; m_removeWorldDialog.SetActive(false); UpdateWorldList(false); }
    private void OnButtonRemoveWorldNo() => m_removeWorldDialog.SetActive(false);
    private void OnWorldNew()
    {
        m_createWorldPanel.SetActive(true);
        m_newWorldName.text = "";
        m_newWorldSeed.text = new System.Random().Next().ToString("X8");
        UpdateNewWorldDone();
    }
    private void UpdateNewWorldDone()
    {
        string n = (m_newWorldName.text ?? "").Trim();
        m_newWorldDone.interactable = n.Length >= 5 && n.Length <= 20 && !m_worlds.Any(w => w.m_name == n);
    }
    private void OnNewWorldDone()
    {
        string n = (m_newWorldName.text ?? "").Trim();
        if (n.Length == 0 || m_worlds.Any(w => w.m_name == n)) return;
        m_world = new World(n, m_newWorldSeed.text);
        m_worlds.Add(m_world);
        m_createWorldPanel.SetActive(false);
        UpdateWorldList(true);
    }
    public void OnNewWorldBack() { m_createWorldPanel.SetActive(false); UpdateWorldList(true); }
    private void OnServerOptions() { m_serverOptions.Show(m_world); }
    public void OnServerOptionsDone() { m_serverOptions.ApplyTo(m_world); m_serverOptions.gameObject.SetActive(false); }
    public void OnServerOptionsCancel() { m_serverOptions.gameObject.SetActive(false); }
    private void OnWorldStart()
    {
        if (m_world == null) return;
        TransitionToMainScene();
    }
    private void TransitionToMainScene()
    {
        m_loading.SetActive(true);
        if (m_instantStart) LoadMainSceneIfBackendSelected();
        else Invoke(nameof(LoadMainSceneIfBackendSelected), 0.1f);
    }
    /// <summary>
    /// This stub passes a world or server name to GameHost instead of loading the game's main scene
    /// and connecting.
    /// </summary>
    private void LoadMainSceneIfBackendSelected()
    {
        m_loading.SetActive(false);
        GameHost.RequestWorld(s_joining != null ? s_joining.m_name : m_world != null ? m_world.m_name : "World");
    }
    internal static ServerListGui.ServerEntry s_joining;
    internal static string s_failed;
    public void JoinServer(string address)
    {
        var e = m_serverListPanel.GetComponent<ServerListGui>().m_servers.Find(s => s.m_address == address);
        if (e != null && e.m_online) { s_joining = e; TransitionToMainScene(); }
        else ShowConnectionFailed("$error_failedconnect " + address);
    }
    internal void ShowConnectionFailed(string text)
    {
        m_connectionFailedError.text = Localization.instance.Localize(text);
        m_connectionFailedPanel.SetActive(true);
    }
}
public class ServerListGui : MonoBehaviour
{
    public class ServerEntry { public string m_name, m_address, m_version = "1.0", m_password = ""; public int m_players, m_maxPlayers = 10; public bool m_private, m_crossplay, m_favorite, m_online; public string m_modifiers = ""; }
    public GameObject m_addServerPanel, m_serverListElement;
    public Button m_addServerCancelButton, m_addServerConfirmButton, m_joinGameButton, m_favoriteButton, m_removeButton, m_upButton, m_downButton;
    public GuiInputField m_addServerTextInput, m_filterInputField;
    public TMP_Text m_serverCount;
    public RectTransform m_serverListRoot;
    public TabHandler m_serverListTabHandler;
    public float m_elementStep = 32f;
    public readonly List<ServerEntry> m_servers = new List<ServerEntry>();
    private readonly List<GameObject> m_elements = new List<GameObject>();
    private ServerEntry m_selected;
    private float m_lookupTimer = -1f;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        var t = transform;
        var tabs = GuiKit.Rt(t, "ListTabs");
        m_serverListTabHandler = tabs.gameObject.AddComponent<TabHandler>();
        foreach (var n in new[] { "Favorites", "Recent", "Friends", "Community" }) m_serverListTabHandler.AddTab(GuiKit.Button(tabs, n, null, n), null);
        m_serverListTabHandler.m_onTabChanged = _ => UpdateServerList();
        GuiKit.Scroll(t, "ServerList", out m_serverListRoot);
        m_serverListElement = GuiKit.Go(t, "ServerElement", false);
        var e = m_serverListElement.transform;
        GuiKit.Img(e, "selected", false); GuiKit.Text(e, "name"); GuiKit.Text(e, "modifiers"); GuiKit.Text(e, "version"); GuiKit.Text(e, "players");
        GuiKit.Img(e, "status"); GuiKit.Img(e, "Private", false).sprite = GameHost.Icon("lock"); GuiKit.Img(e, "crossplay", false);
        m_serverListElement.AddComponent<Button>();
        m_serverCount = GuiKit.Text(t, "ServerCount");
        m_filterInputField = GuiKit.Go(t, "FilterField").AddComponent<GuiInputField>();
        m_filterInputField.textComponent = GuiKit.Text(m_filterInputField.transform, "Text");
        m_filterInputField.onValueChanged.AddListener(_ => OnServerFilterChanged(true));
        GuiKit.Button(t, "Refresh", UpdateServerList, "$menu_refresh");
        m_favoriteButton = GuiKit.Button(t, "FavoriteButton", OnFavorite, "$menu_favorite");
        m_removeButton = GuiKit.Button(t, "RemoveButton", OnRemove, "$menu_remove");
        m_upButton = GuiKit.Button(t, "MoveUpButton", () => Move(-1), "^");
        m_downButton = GuiKit.Button(t, "MoveDownButton", () => Move(1), "v");
        GuiKit.Button(t, "Add server", OnAddServerOpen, "$menu_addserver");
        GuiKit.Button(t, "Back", () => FejdStartup.instance?.OnStartGameBack(), "$menu_back");
        m_joinGameButton = GuiKit.Button(t, "Join", OnJoinStart, "$menu_join");
        var help = GuiKit.Rt(t, "Server help", false);
        GuiKit.Text(help, "topic", "$menu_serverhelp"); GuiKit.Text(help, "Text", "$menu_serverhelp_text");
        m_addServerPanel = GuiKit.Go(t, "AddServer", false);
        var a = m_addServerPanel.transform;
        m_addServerTextInput = GuiKit.Go(a, "ServerAddress").AddComponent<GuiInputField>();
        m_addServerTextInput.textComponent = GuiKit.Text(m_addServerTextInput.transform, "Text");
        m_addServerTextInput.onValueChanged.AddListener(_ => m_addServerConfirmButton.interactable = (m_addServerTextInput.text ?? "").Trim().Length > 0);
        m_addServerConfirmButton = GuiKit.Button(a, "Ok", OnAddServerConfirm, "$menu_add");
        m_addServerCancelButton = GuiKit.Button(a, "Cancel", OnAddServerClose, "$menu_cancel");
        m_addServerConfirmButton.interactable = false;
    }
    private void OnEnable() => UpdateServerList();
    /// <summary>
    /// Any non-empty address is accepted after half a second and stored as a favourite, whereas the
    /// game looks up the server first and can reject it.
    /// </summary>
    private void Update()
    {
        if (m_lookupTimer >= 0f && (m_lookupTimer += Time.deltaTime) > 0.5f)
        {
            m_lookupTimer = -1f;
            string addr = (m_addServerTextInput.text ?? "").Trim();
            m_servers.Add(new ServerEntry { m_name = addr, m_address = addr, m_favorite = true });
            m_addServerCancelButton.interactable = true;
            OnAddServerClose();
            UpdateServerList();
        }
    }
    public void OnServerFilterChanged(bool isTyping = false) => UpdateServerList();
    private IEnumerable<ServerEntry> Shown()
    {
        string f = (m_filterInputField.text ?? "").Trim();
        int tab = m_serverListTabHandler.GetActiveTab();
        return m_servers.Where(s => (tab != 0 || s.m_favorite) && (f.Length == 0 || s.m_name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0));
    }
    private void UpdateServerList()
    {
        if (m_serverListRoot == null) return;
        foreach (var e in m_elements) { e.transform.SetParent(null, false); Destroy(e); }
        m_elements.Clear();
        var shown = Shown().ToList();
        for (int i = 0; i < shown.Count; i++)
        {
            var s = shown[i];
            var el = Instantiate(m_serverListElement, m_serverListRoot);
            el.name = "ServerElement"; el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -i * m_elementStep);
            el.transform.Find("name").GetComponent<TMP_Text>().text = s.m_name;
            el.transform.Find("modifiers").GetComponent<TMP_Text>().text = s.m_modifiers;
            el.transform.Find("version").GetComponent<TMP_Text>().text = s.m_version;
            el.transform.Find("players").GetComponent<TMP_Text>().text = s.m_players + "/" + s.m_maxPlayers;
            el.transform.Find("Private").gameObject.SetActive(s.m_private);
            el.transform.Find("crossplay").gameObject.SetActive(s.m_crossplay);
            el.transform.Find("selected").gameObject.SetActive(s == m_selected);
            el.GetComponent<Button>().onClick.AddListener(() => { m_selected = s; UpdateServerList(); });
            m_elements.Add(el);
        }
        m_serverCount.text = shown.Count + " / " + m_servers.Count;
        m_joinGameButton.interactable = m_selected != null;
        m_removeButton.interactable = m_favoriteButton.interactable = m_upButton.interactable = m_downButton.interactable = m_selected != null;
    }
    private void OnFavorite() { if (m_selected != null) { m_selected.m_favorite = !m_selected.m_favorite; UpdateServerList(); } }
    private void OnRemove() { if (m_selected != null) { m_servers.Remove(m_selected); m_selected = null; UpdateServerList(); } }
    private void Move(int d)
    {
        int i = m_servers.IndexOf(m_selected), j = i + d;
        if (i < 0 || j < 0 || j >= m_servers.Count) return;
        m_servers[i] = m_servers[j]; m_servers[j] = m_selected;
        UpdateServerList();
    }
    private void OnAddServerOpen() { m_addServerPanel.SetActive(true); m_addServerTextInput.text = ""; m_addServerConfirmButton.interactable = false; }
    private void OnAddServerConfirm()
    {
        if ((m_addServerTextInput.text ?? "").Trim().Length == 0) return;
        m_addServerConfirmButton.interactable = false;
        m_addServerCancelButton.interactable = false;
        m_lookupTimer = 0f;
    }
    private void OnAddServerClose() { m_addServerPanel.SetActive(false); m_lookupTimer = -1f; m_addServerCancelButton.interactable = true; }
    private void OnJoinStart() { if (m_selected != null) FejdStartup.instance?.JoinServer(m_selected.m_address); }
}
public class ManageSavesMenu : MonoBehaviour
{
    public enum SaveDataType { World, Character }
    private List<ManageSavesMenuElement> listElements = new List<ManageSavesMenuElement>();
    private Button backButton, removeButton, moveButton, actionButton;
    private TMP_Text storageUsed;
    private RectTransform storageBar, listRoot;
    private GameObject pleaseWait, elementPrefab;
    private SaveDataType currentListType = SaveDataType.World;
    private ManageSavesMenuElement selected;
    private FejdStartup m_startup;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        var t = transform;
        GuiKit.Button(t, "WorldsTab", () => SetListType(SaveDataType.World), "$menu_worlds");
        GuiKit.Button(t, "CharactersTab", () => SetListType(SaveDataType.Character), "$menu_characters");
        GuiKit.Scroll(t, "SaveList", out listRoot);
        storageUsed = GuiKit.Text(t, "StorageUsed");
        storageBar = GuiKit.Img(t, "StorageBar").rectTransform;
        pleaseWait = GuiKit.Go(t, "PleaseWait", false);
        var bar = GuiKit.Rt(t, "Buttons");
        backButton = GuiKit.Button(bar, "Back", Close, "$menu_back");
        removeButton = GuiKit.Button(bar, "Remove", OnRemove, "$menu_remove");
        moveButton = GuiKit.Button(bar, "Move", null, "$menu_move");
        actionButton = GuiKit.Button(bar, "Action", null, "$menu_restore");
        elementPrefab = ManageSavesMenuElement.Prefab(t);
    }
    public bool IsVisible() => gameObject.activeInHierarchy;
    public void Open(FejdStartup startup) { m_startup = startup; gameObject.SetActive(true); SetListType(currentListType); }
    public void Close() { gameObject.SetActive(false); m_startup?.ShowMainMenu(); }
    private void SetListType(SaveDataType type)
    {
        currentListType = type;
        foreach (var e in listElements) { e.transform.SetParent(null, false); Destroy(e.gameObject); }
        listElements.Clear();
        selected = null;
        var names = m_startup == null ? new List<string>() : type == SaveDataType.World ? m_startup.m_worlds.Select(w => w.m_name).ToList() : m_startup.m_profiles.Select(p => p.GetName()).ToList();
        foreach (var n in names)
        {
            var go = Instantiate(elementPrefab, listRoot);
            go.name = "ManageSavesElement"; go.SetActive(true);
            var e = go.GetComponent<ManageSavesMenuElement>();
            e.Setup(n, 1, this);
            listElements.Add(e);
        }
        storageUsed.text = names.Count + " " + type;
        storageBar.localScale = new Vector3(Mathf.Min(1f, names.Count / 20f), 1f, 1f);
        UpdateButtons();
    }
    internal void Select(ManageSavesMenuElement e) { selected = e; foreach (var x in listElements) x.SetSelected(x == e); UpdateButtons(); }
    private void UpdateButtons() { removeButton.interactable = selected != null; moveButton.interactable = false; actionButton.interactable = false; }
    /// <summary>
    /// Removes the entry from the start screen's lists only, unlike the game, which deletes the
    /// save files.
    /// </summary>
    private void OnRemove()
    {
        if (selected == null || m_startup == null) return;
        string n = selected.SaveName;
        if (currentListType == SaveDataType.World) m_startup.m_worlds.RemoveAll(w => w.m_name == n);
        else m_startup.m_profiles.RemoveAll(p => p.GetName() == n);
        SetListType(currentListType);
    }
}
public class ManageSavesMenuElement : MonoBehaviour
{
    public class BackupElement
    {
        public RectTransform rectTransform;
        public GameObject GuiInstance { get; set; }
        public Button Button { get; set; }
    }
    private Button primaryElement, arrow;
    private GameObject selectedBackground;
    private TMP_Text nameText, sizeText, backupCountText, dateText;
    private List<BackupElement> backupElements = new List<BackupElement>();
    private RectTransform backupRoot;
    private ManageSavesMenu m_menu;
    public string SaveName { get; private set; }
    public bool IsExpanded { get; private set; }
    public static GameObject Prefab(Transform parent)
    {
        var go = GuiKit.Go(parent, "ManageSavesElement", false);
        go.AddComponent<ManageSavesMenuElement>();
        return go;
    }
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        var t = transform;
        primaryElement = GuiKit.Button(t, "Primary", () => m_menu?.Select(this));
        selectedBackground = GuiKit.Img(primaryElement.transform, "selected", false).gameObject;
        nameText = GuiKit.Text(primaryElement.transform, "name"); sizeText = GuiKit.Text(primaryElement.transform, "size");
        backupCountText = GuiKit.Text(primaryElement.transform, "files"); dateText = GuiKit.Text(primaryElement.transform, "date");
        arrow = GuiKit.Button(t, "Arrow", () => SetExpanded(!IsExpanded), ">");
        backupRoot = GuiKit.Rt(t, "Backups", false);
    }
    public void Setup(string name, int backups, ManageSavesMenu menu)
    {
        m_menu = menu; SaveName = name;
        // Size, backup count and date are fixed values here (1 KB, today's date), not read from
        // save files as the game does.
        nameText.text = name; sizeText.text = "1 KB"; backupCountText.text = backups.ToString(); dateText.text = DateTime.Now.ToString("yyyy-MM-dd");
        for (int i = 0; i < backups; i++)
        {
            var b = GuiKit.Button(backupRoot, "Backup", null);
            GuiKit.Img(b.transform, "selected", false);
            GuiKit.Text(b.transform, "name", name + "_backup" + i); GuiKit.Text(b.transform, "size", "1 KB");
            GuiKit.Text(b.transform, "files", "1"); GuiKit.Text(b.transform, "date", dateText.text);
            backupElements.Add(new BackupElement { rectTransform = (RectTransform)b.transform, GuiInstance = b.gameObject, Button = b });
        }
    }
    public void SetSelected(bool on) => selectedBackground.SetActive(on);
    public void SetExpanded(bool on) { IsExpanded = on; backupRoot.gameObject.SetActive(on); }
}
public class KeyUI : MonoBehaviour, IPointerEnterHandler
{
    public TMP_Text m_toolTipLabel;
    public string m_toolTip = "";
    public virtual void OnPointerEnter(PointerEventData eventData) { if (m_toolTipLabel != null) m_toolTipLabel.text = Localization.instance.Localize(m_toolTip); }
}
public class KeyButton : KeyUI
{
    public TMP_Text m_nameLabel;
    public List<KeySlider.SliderSetting> m_settings = new List<KeySlider.SliderSetting>();
}
public class KeyToggle : KeyUI
{
    public string m_enabledKey;
    public bool m_defaultOn;
}
public class KeySlider : KeyUI
{
    [Serializable] public class SliderSetting { public string m_name = "", m_modifierValue = ""; public List<string> m_keys = new List<string>(); }
    public TMP_Text m_nameLabel;
    public string m_modifier = "";
    public List<SliderSetting> m_settings = new List<SliderSetting>();
    public int m_defaultIndex = 1;
}
public class ServerOptionsGUI : MonoBehaviour
{
    public static readonly string[] Presets = { "Casual", "Easy", "Normal", "Hard", "Hardcore", "Immersive", "Hammer" };
    private readonly List<Slider> m_sliders = new List<Slider>();
    private readonly List<Toggle> m_toggles = new List<Toggle>();
    private World m_world;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        var t = transform;
        var tip = GuiKit.Text(t, "Tooltip");
        var presets = GuiKit.Rt(t, "Presets");
        for (int i = 0; i < Presets.Length; i++)
        {
            int p = i;
            var b = GuiKit.Button(presets, Presets[i], () => SetPreset(p), "$menu_preset_" + Presets[i].ToLower());
            var k = b.gameObject.AddComponent<KeyButton>(); k.m_toolTipLabel = tip; k.m_toolTip = "$menu_preset_" + Presets[i].ToLower() + "_tooltip";
        }
        GuiKit.Button(t, "Default", () => SetPreset(2), "$menu_default");
        var mods = GuiKit.Rt(t, "Modifiers");
        foreach (var m in new[] { "Combat", "DeathPenalty", "Resources", "Raids", "Portals" })
        {
            var row = GuiKit.Rt(mods, m);
            GuiKit.Text(row, "Label", "$menu_modifier_" + m.ToLower());
            var s = GuiKit.Slider(row, "Slider", 0f, 4f, 2f);
            s.wholeNumbers = true;
            var k = GuiKit.Add<KeySlider>(s.transform, "Key");
            k.m_modifier = m.ToLower(); k.m_toolTipLabel = tip; k.m_toolTip = "$menu_modifier_" + m.ToLower() + "_tooltip";
            foreach (var lvl in new[] { "veryeasy", "easy", "normal", "hard", "veryhard" }) k.m_settings.Add(new KeySlider.SliderSetting { m_name = "$menu_" + lvl, m_modifierValue = lvl });
            k.m_nameLabel = GuiKit.Text(s.transform, "Value", Localization.instance.Localize("$menu_normal"));
            s.onValueChanged.AddListener(v => k.m_nameLabel.text = Localization.instance.Localize(k.m_settings[Mathf.Clamp(Mathf.RoundToInt(v), 0, k.m_settings.Count - 1)].m_name));
            m_sliders.Add(s);
        }
        var toggles = GuiKit.Rt(t, "Toggles");
        foreach (var k in new[] { "nobuildcost", "playerevents", "passivemobs", "nomap" })
        {
            var tg = GuiKit.Toggle(toggles, k);
            GuiKit.Text(tg.transform, "Label", "$menu_" + k);
            var kt = tg.gameObject.AddComponent<KeyToggle>(); kt.m_enabledKey = k; kt.m_toolTipLabel = tip; kt.m_toolTip = "$menu_" + k + "_tooltip";
            m_toggles.Add(tg);
        }
        GuiKit.Button(t, "Cancel", () => FejdStartup.instance?.OnServerOptionsCancel(), "$menu_cancel");
        GuiKit.Button(t, "Done", () => FejdStartup.instance?.OnServerOptionsDone(), "$menu_done");
    }
    public void Show(World world) { m_world = world; gameObject.SetActive(true); ReadKeys(world); }
    private void SetPreset(int preset)
    {
        int v = preset <= 4 ? preset : 2;
        foreach (var s in m_sliders) s.value = v;
        foreach (var t in m_toggles) t.isOn = preset == 6 && t.name == "nobuildcost";
    }
    private void ReadKeys(World w)
    {
        if (w == null) return;
        foreach (var s in m_sliders)
        {
            var k = s.GetComponentInChildren<KeySlider>(true);
            int idx = k.m_settings.FindIndex(x => w.m_startingGlobalKeys.Contains(k.m_modifier + " " + x.m_modifierValue));
            s.value = idx >= 0 ? idx : 2;
        }
        foreach (var t in m_toggles) t.isOn = w.m_startingGlobalKeys.Contains(t.GetComponentInChildren<KeyToggle>(true).m_enabledKey);
    }
    public void ApplyTo(World w)
    {
        if (w == null) return;
        w.m_startingGlobalKeys.Clear();
        foreach (var s in m_sliders)
        {
            var k = s.GetComponentInChildren<KeySlider>(true);
            int idx = Mathf.RoundToInt(s.value);
            if (idx != 2) w.m_startingGlobalKeys.Add(k.m_modifier + " " + k.m_settings[idx].m_modifierValue);
        }
        foreach (var t in m_toggles) if (t.isOn) w.m_startingGlobalKeys.Add(t.GetComponentInChildren<KeyToggle>(true).m_enabledKey);
    }
}
public class PlayerCustomizaton : MonoBehaviour
{
    public Toggle m_maleToggle, m_femaleToggle;
    public Slider m_skinHue, m_hairLevel, m_hairTone;
    public TMP_Text m_selectedHair, m_selectedBeard;
    public GameObject m_beardPanel;
    public List<string> m_hairs = new List<string> { "HairNone", "Hair1", "Hair2", "Hair3", "Hair4", "Hair5" };
    public List<string> m_beards = new List<string> { "BeardNone", "Beard1", "Beard2", "Beard3", "Beard4" };
    public int m_hairIndex = 1, m_beardIndex, m_model;
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        var t = transform;
        m_maleToggle = GuiKit.Toggle(t, "Male", true); m_femaleToggle = GuiKit.Toggle(t, "Female");
        m_maleToggle.onValueChanged.AddListener(on => { if (on) { m_model = 0; m_femaleToggle.SetIsOnWithoutNotify(false); m_beardPanel.SetActive(true); } });
        m_femaleToggle.onValueChanged.AddListener(on => { if (on) { m_model = 1; m_maleToggle.SetIsOnWithoutNotify(false); m_beardPanel.SetActive(false); } });
        m_skinHue = GuiKit.Slider(t, "SkinHue"); m_hairLevel = GuiKit.Slider(t, "HairLevel", 0f, 1f, 0.5f); m_hairTone = GuiKit.Slider(t, "HairTone");
        var hair = GuiKit.Rt(t, "Hair");
        GuiKit.Button(hair, "Left", OnHairLeft, "<"); m_selectedHair = GuiKit.Text(hair, "Name"); GuiKit.Button(hair, "Right", OnHairRight, ">");
        m_beardPanel = GuiKit.Go(t, "Beard");
        GuiKit.Button(m_beardPanel.transform, "Left", OnBeardLeft, "<"); m_selectedBeard = GuiKit.Text(m_beardPanel.transform, "Name"); GuiKit.Button(m_beardPanel.transform, "Right", OnBeardRight, ">");
        Refresh();
    }
    private void Refresh()
    {
        m_selectedHair.text = Localization.instance.Localize("$" + m_hairs[m_hairIndex].ToLower());
        m_selectedBeard.text = Localization.instance.Localize("$" + m_beards[m_beardIndex].ToLower());
    }
    public void OnHairLeft() { m_hairIndex = (m_hairIndex + m_hairs.Count - 1) % m_hairs.Count; Refresh(); }
    public void OnHairRight() { m_hairIndex = (m_hairIndex + 1) % m_hairs.Count; Refresh(); }
    public void OnBeardLeft() { m_beardIndex = (m_beardIndex + m_beards.Count - 1) % m_beards.Count; Refresh(); }
    public void OnBeardRight() { m_beardIndex = (m_beardIndex + 1) % m_beards.Count; Refresh(); }
    public string GetHair() => m_hairs[m_hairIndex];
    public string GetBeard() => m_beards[m_beardIndex];
}
