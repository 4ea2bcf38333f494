// Stand-in for the game (assembly_valheim): the host's handle on the game's screens (GameHost, GUI part).
using System;
using System.Linq;
using UnityEngine;
public static partial class GameHost
{
    public static event Action<string> WorldRequested;
    public static event Action LogoutRequested;
    public static void Reset() { GuiKit.Reset(); FejdStartup.s_joining = null; FejdStartup.s_failed = null; }
    public static Transform GuiRoot()
    {
        var root = EngineLoop.Roots().FirstOrDefault(g => g.name == "GUI");
        if (root == null)
        {
            root = new GameObject("GUI", typeof(RectTransform));
            root.AddComponent<Canvas>();
        }
        return root.transform;
    }
    public static void StartScreen()
    {
        ZInput.Create();
        UnifiedPopup.Create();
        var root = GuiRoot();
        if (FejdStartup.instance == null)
        {
            var f = GuiKit.Add<FejdStartup>(root, "FejdStartup");
            f.m_profiles.Add(new PlayerProfile { m_playerName = "Viking" });
            f.m_worlds.Add(new World("Midgard", "abcdefgh"));
        }
        if (Console.instance == null) { var c = GuiKit.Add<Console>(null, "Console"); UnityEngine.Object.DontDestroyOnLoad(c.gameObject); c.gameObject.AddComponent<Canvas>(); }
        FejdStartup.instance.ShowMainMenu();
        FejdStartup.s_joining = null;
        if (FejdStartup.s_failed != null) { FejdStartup.instance.ShowConnectionFailed(FejdStartup.s_failed); FejdStartup.s_failed = null; }
    }
    public static void Server(string name, string password = "")
    {
        var g = FejdStartup.instance.m_serverListPanel.GetComponent<ServerListGui>();
        g.m_servers.Add(new ServerListGui.ServerEntry { m_name = name, m_address = name, m_favorite = true, m_online = true, m_password = password ?? "", m_private = !string.IsNullOrEmpty(password) });
        g.OnServerFilterChanged();
    }
    static RectTransform PasswordDialog(Transform parent)
    {
        var d = GuiKit.Rt(parent, "PasswordDialog", false);
        var p = GuiKit.Img(d, "panel").transform;
        GuiKit.Text(p, "topic", "$menu_enterpassword");
        var f = GuiKit.Go(p, "InputField").AddComponent<GUIFramework.GuiInputField>();
        f.textComponent = GuiKit.Text(f.transform, "Text");
        f.onSubmit.AddListener(PasswordEnter);
        GuiKit.Button(p, "OK", () => PasswordEnter(f.text), "$menu_ok");
        GuiKit.Button(p, "Cancel", () => { ZNet.instance.m_passwordDialog.gameObject.SetActive(false); RequestLogout(); }, "$menu_cancel");
        return d;
    }
    static void PasswordEnter(string pw)
    {
        var e = FejdStartup.s_joining;
        FejdStartup.s_joining = null;
        ZNet.instance.m_passwordDialog.gameObject.SetActive(false);
        if (e != null && pw != e.m_password) { FejdStartup.s_failed = "$error_wrongpassword"; RequestLogout(); }
    }
    public static void WorldGui()
    {
        ZInput.Create();
        UnifiedPopup.Create();
        var root = GuiRoot();
        var ingame = root.Find("IngameGui") ?? GuiKit.Rt(root, "IngameGui");
        if (Hud.instance == null) GuiKit.Add<Hud>(ingame, "HUD");
        if (EnemyHud.instance == null) GuiKit.Add<EnemyHud>(ingame, "EnemyHud");
        if (Minimap.instance == null) GuiKit.Add<Minimap>(ingame, "Minimap");
        if (KeyHints.instance == null) GuiKit.Add<KeyHints>(ingame, "KeyHints");
        if (MessageHud.instance == null) GuiKit.Add<MessageHud>(ingame, "MessageHud");
        if (InventoryGui.instance == null) GuiKit.Add<InventoryGui>(ingame, "Inventory_screen");
        if (StoreGui.instance == null) GuiKit.Add<StoreGui>(ingame, "Store_Screen");
        if (TextViewer.instance == null) GuiKit.Add<TextViewer>(ingame, "TextViewer");
        if (TextInput.instance == null) GuiKit.Add<TextInput>(ingame, "TextInput");
        if (Chat.instance == null) GuiKit.Add<Chat>(ingame, "Chat");
        if (Menu.instance == null) GuiKit.Add<Menu>(ingame, "Menu");
        if (ZNet.instance != null && ZNet.instance.m_passwordDialog == null) ZNet.instance.m_passwordDialog = PasswordDialog(ingame);
        if (ZNet.instance != null && FejdStartup.s_joining != null && FejdStartup.s_joining.m_password.Length > 0) ZNet.instance.m_passwordDialog.gameObject.SetActive(true);
        if (Console.instance == null) { var c = GuiKit.Add<Console>(null, "Console"); UnityEngine.Object.DontDestroyOnLoad(c.gameObject); c.gameObject.AddComponent<Canvas>(); }
    }
    internal static void RequestWorld(string name)
    {
        if (WorldRequested != null) { WorldRequested(name); return; }
        EngineLoop.LoadScene("main");
        EnterWorld(name);
        WorldGui();
    }
    internal static void RequestLogout()
    {
        if (LogoutRequested != null) { LogoutRequested(); return; }
        EngineLoop.LoadScene("start");
        StartScreen();
    }
    public static void Pad(string button) => ZInput.PadDown(button);
    public static void PadHold(string button, bool held) => ZInput.PadHold(button, held);
    public static void Word(string key, string text) => Localization.instance.AddWord(key, text);
    public static void Ping(float x, float z) => Chat.instance?.SendPing(new Vector3(x, 0f, z));
    public static void Open(string what, string name = null)
    {
        var f = FejdStartup.instance;
        var inv = InventoryGui.instance;
        switch ((what ?? "").ToLowerInvariant())
        {
            case "inventory": inv?.Show(null); break;
            case "chest":
                {
                    var c = UnityEngine.Object.FindObjectsOfType<Container>().FirstOrDefault(x => name == null || x.name == name || x.m_name == name || x.name.StartsWith(name));
                    if (c != null) inv?.Show(c); else Debug.LogWarning("open chest: no container " + name);
                    break;
                }
            case "station":
                {
                    var s = UnityEngine.Object.FindObjectsOfType<CraftingStation>().FirstOrDefault(x => name == null || x.name == name || x.m_name == name || x.name.StartsWith(name));
                    if (s == null && name != null) Stations.TryGetValue(name, out s);
                    if (s != null && Player.m_localPlayer != null) Player.m_localPlayer.SetCraftingStation(s);
                    inv?.Show(null);
                    break;
                }
            case "store":
            case "trader":
                {
                    var t = UnityEngine.Object.FindObjectsOfType<Trader>().FirstOrDefault(x => name == null || x.name == name || x.m_name == name);
                    if (t == null && ObjectDB.instance != null)
                    {
                        t = new GameObject(name ?? "Trader").AddComponent<Trader>();
                        t.m_name = name ?? "Trader";
                        foreach (var p in ObjectDB.instance.m_items.Take(4)) t.m_items.Add(new Trader.TradeItem { m_prefab = p.GetComponent<ItemDrop>(), m_stack = 1, m_price = 10 });
                    }
                    if (t != null) StoreGui.instance?.Show(t);
                    break;
                }
            case "map": Minimap.instance?.SetMapMode(Minimap.MapMode.Large); break;
            case "pause": Menu.instance?.Show(); break;
            case "settings":
                if (Menu.instance != null) { Menu.instance.Show(); Menu.instance.OnSettings(); }
                else Settings.Open(GuiRoot());
                break;
            case "texts": inv?.Show(null); inv?.OnOpenTexts(); break;
            case "trophies": inv?.Show(null); inv?.OnOpenTrophies(); break;
            case "achievements": inv?.Show(null); inv?.OnOpenAchievements(); break;
            case "skills": inv?.Show(null); inv?.OnOpenSkills(); break;
            case "popup": UnifiedPopup.Push(new YesNoPopup("$menu_popup", name ?? "", UnifiedPopup.Pop, UnifiedPopup.Pop)); break;
            case "text": TextViewer.instance?.ShowText(TextViewer.Style.Rune, name ?? "", name ?? "", false); break;
            case "raven": TextViewer.instance?.ShowText(TextViewer.Style.Raven, name ?? "", name ?? "", false); break;
            case "characters": f?.ShowCharacterSelection(); break;
            case "newcharacter": f?.ShowCharacterSelection(); f?.m_csNewBigButton.onClick.Invoke(); if (f != null && !f.m_newCharacterPanel.activeSelf) f.m_csNewButton.onClick.Invoke(); break;
            case "worlds": f?.ShowStartGame(true); break;
            case "newworld": f?.ShowStartGame(true); f?.m_worldListPanel.transform.Find("Buttons/New")?.GetComponent<UnityEngine.UI.Button>()?.onClick.Invoke(); break;
            case "modifiers": f?.ShowStartGame(true); f?.m_serverOptionsButton.onClick.Invoke(); break;
            case "join": f?.ShowStartGame(false); break;
            case "addserver": f?.ShowStartGame(false); f?.m_serverListPanel.transform.Find("Add server")?.GetComponent<UnityEngine.UI.Button>()?.onClick.Invoke(); break;
            case "saves": f?.m_menuList.transform.Find("ManageSaves")?.GetComponent<UnityEngine.UI.Button>()?.onClick.Invoke(); break;
            case "credits": f?.m_menuList.transform.Find("Credits")?.GetComponent<UnityEngine.UI.Button>()?.onClick.Invoke(); break;
            default: Debug.LogWarning("open: unknown " + what); break;
        }
    }
    public static void Close()
    {
        while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
        if (Settings.instance != null) Settings.instance.Close();
        TextInput.instance?.Hide();
        TextViewer.instance?.Hide();
        StoreGui.instance?.Hide();
        if (InventoryGui.instance != null) { InventoryGui.instance.m_textsDialog.OnClose(); InventoryGui.instance.Hide(); }
        if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        Menu.instance?.Hide();
        if (FejdStartup.instance != null && Player.m_localPlayer == null) FejdStartup.instance.ShowMainMenu();
    }
}
