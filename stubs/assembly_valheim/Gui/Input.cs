// Stand-in for the game (assembly_valheim): ZInput (named buttons over keys and pad buttons the host sets) and Localization ($key -> text).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
public class ZInput : MonoBehaviour
{
    public enum InputSource { KeyboardMouse, Gamepad }
    public class InputBinding { public string effectivePath { get; set; } public bool isComposite { get; set; } public bool isPartOfComposite { get; set; } }
    public class InputAction { public string name { get; set; } public List<InputBinding> bindings { get; set; } = new List<InputBinding>(); }
    public class ButtonDef
    {
        public string Name { get; set; }
        public bool Rebindable { get; set; }
        public InputSource Source { get; set; }
        public InputAction ButtonAction { get; set; }
        public KeyCode Key;
        public int DownFrame = -1, ResetFrame = -1, HoldUntil = -1;
        public bool Held;
        public float PressedAt = -1f;
    }
    private static ZInput m_instance;
    public static ZInput instance => m_instance;
    private Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    public static bool m_gamepadActive, m_mouseActive = true;
    public static Vector3 pointerPosition => UnityEngine.Input.mousePosition;
    private static readonly string[] Pad = { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper", "JoyLTrigger", "JoyRTrigger",
        "JoyBack", "JoyStart", "JoyLStick", "JoyRStick", "JoyDPadLeft", "JoyDPadRight", "JoyDPadUp", "JoyDPadDown", "JoyJump", "JoyCrouch", "JoyUse",
        "JoyTabLeft", "JoyTabRight", "JoyMenu", "JoyHide", "JoyMap", "JoyRun", "JoyAttack", "JoyBlock", "JoySecondaryAttack" };
    public static ZInput Create()
    {
        if (m_instance != null) return m_instance;
        var go = new GameObject("ZInput");
        DontDestroyOnLoad(go);
        return go.AddComponent<ZInput>();
    }
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        m_instance = this;
        m_gamepadActive = false; m_mouseActive = true; s_padKeys.Clear();
        Bind("Forward", KeyCode.W); Bind("Backward", KeyCode.S); Bind("Left", KeyCode.A); Bind("Right", KeyCode.D);
        Bind("Jump", KeyCode.Space); Bind("Crouch", KeyCode.LeftControl); Bind("Run", KeyCode.LeftShift); Bind("Use", KeyCode.E);
        Bind("Hide", KeyCode.R); Bind("Inventory", KeyCode.Tab); Bind("Map", KeyCode.M); Bind("Attack", KeyCode.Mouse0);
        Bind("SecondaryAttack", KeyCode.Mouse2); Bind("Block", KeyCode.Mouse1); Bind("ToggleWalk", KeyCode.C); Bind("Sit", KeyCode.X);
        Bind("AltPlace", KeyCode.LeftShift); Bind("AutoRun", KeyCode.Q); Bind("Chat", KeyCode.Return); Bind("Console", KeyCode.F5);
        Bind("BuildMenu", KeyCode.Mouse1); Bind("Remove", KeyCode.Mouse2); Bind("Escape", KeyCode.Escape, false);
        for (int i = 1; i <= 8; i++) Bind("Hotbar" + i, KeyCode.Alpha1 + (i - 1));
        // Gamepad buttons get no KeyCode here, so they only read as pressed through PadDown and
        // PadHold, never from a physical pad as in the game.
        foreach (var p in Pad) m_buttons[p] = new ButtonDef { Name = p, Source = InputSource.Gamepad, ButtonAction = new InputAction { name = p } };
    }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
    private void Bind(string name, KeyCode k, bool rebind = true)
    {
        var a = new InputAction { name = name };
        a.bindings.Add(new InputBinding { effectivePath = KeyCodeToPath(k, false) });
        m_buttons[name] = new ButtonDef { Name = name, Key = k, Rebindable = rebind, Source = InputSource.KeyboardMouse, ButtonAction = a };
    }
    private Vector3 m_lastMouse;
    private void Update()
    {
        bool joy = false, other = false;
        for (var k = KeyCode.JoystickButton0; k <= KeyCode.JoystickButton19; k++) if (UnityEngine.Input.GetKeyDown(k)) joy = true;
        if (UnityEngine.Input.anyKeyDown && !joy) other = true;
        if (UnityEngine.Input.mousePosition != m_lastMouse) { other = true; m_lastMouse = UnityEngine.Input.mousePosition; }
        if (joy || m_buttons.Values.Any(b => b.Source == InputSource.Gamepad && (b.DownFrame == Time.frameCount || b.Held))) { m_gamepadActive = true; m_mouseActive = false; }
        else if (other) { m_gamepadActive = false; m_mouseActive = true; }
        foreach (var b in m_buttons.Values)
        {
            bool down = Pressed(b);
            if (down && b.PressedAt < 0f) b.PressedAt = Time.time;
            if (!down) b.PressedAt = -1f;
        }
    }
    private static bool Pressed(ButtonDef b) => b.Held || b.HoldUntil >= Time.frameCount || (b.Key != KeyCode.None && UnityEngine.Input.GetKey(b.Key));
    public static string KeyCodeToPath(KeyCode k, bool emptyNone)
    {
        if (k == KeyCode.None) return emptyNone ? "" : "<Keyboard>/none";
        if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
            return "<Mouse>/" + new[] { "leftButton", "rightButton", "middleButton", "backButton", "forwardButton", "button6", "button7" }[k - KeyCode.Mouse0];
        string n = k.ToString();
        if (n.StartsWith("Alpha")) n = n.Substring(5);
        else if (n == "Return") n = "enter";
        else n = char.ToLowerInvariant(n[0]) + n.Substring(1);
        return "<Keyboard>/" + n;
    }
    private static ButtonDef Def(string name) => m_instance != null && name != null && m_instance.m_buttons.TryGetValue(name, out var b) ? b : null;
    /// <summary>
    /// This stub reads Jotunn's GUIManager.InputBlocked by reflection and lets it block every query
    /// below; a missing Jotunn or a failed read counts as not blocked. The game's ZInput does not
    /// reference Jotunn.
    /// </summary>
    private static bool Blocked()
    {
        if (blockedProp == null && !lookedBlocked)
        {
            lookedBlocked = true;
            var t = Type.GetType("Jotunn.Managers.GUIManager, Jotunn");
            blockedProp = t?.GetProperty("InputBlocked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            blockedField = t?.GetField("InputBlocked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }
        try { return (blockedProp?.GetValue(null) ?? blockedField?.GetValue(null)) is bool b && b; } catch { return false; }
    }
    private static PropertyInfo blockedProp; private static FieldInfo blockedField; private static bool lookedBlocked;
    public static bool GetButton(string name) { var b = Def(name); return b != null && !Blocked() && Pressed(b); }
    public static bool GetButtonDown(string name)
    {
        var b = Def(name);
        if (b == null || Blocked() || b.ResetFrame == Time.frameCount) return false;
        return b.DownFrame == Time.frameCount || (b.Key != KeyCode.None && UnityEngine.Input.GetKeyDown(b.Key));
    }
    /// <summary>
    /// Only reports a release for keyboard and mouse keys, so buttons driven by PadDown or PadHold
    /// never return true here. The game also reports releases of gamepad buttons.
    /// </summary>
    public static bool GetButtonUp(string name) { var b = Def(name); return b != null && !Blocked() && b.Key != KeyCode.None && UnityEngine.Input.GetKeyUp(b.Key); }
    public static float GetButtonPressedTimer(string name) { var b = Def(name); return b == null || b.PressedAt < 0f ? 0f : Time.time - b.PressedAt; }
    public static void ResetButtonStatus(string name) { var b = Def(name); if (b != null) b.ResetFrame = Time.frameCount; }
    public static bool GetKey(KeyCode k, bool logWarning = true) => !Blocked() && UnityEngine.Input.GetKey(k);
    public static bool GetKeyDown(KeyCode k, bool logWarning = true) => !Blocked() && UnityEngine.Input.GetKeyDown(k);
    public static float JoyLeftX, JoyLeftY, JoyRightX, JoyRightY;
    /// <summary>
    /// The four stick getters return the static fields the host sets and ignore the smooth
    /// argument, whereas the game reads the gamepad axes.
    /// </summary>
    public static float GetJoyLeftStickX(bool smooth = false) => JoyLeftX;
    public static float GetJoyLeftStickY(bool smooth = true) => JoyLeftY;
    public static float GetJoyRightStickX(bool smooth = false) => JoyRightX;
    public static float GetJoyRightStickY(bool smooth = true) => JoyRightY;
    public static bool IsGamepadActive() => m_gamepadActive;
    public static bool IsExclusiveGamepadActive() => m_gamepadActive && !m_mouseActive;
    public static bool IsMouseActive() => m_mouseActive;
    public string GetBoundKeyString(string name, bool emptyNoneKey = false)
    {
        var b = Def(name);
        if (b == null || b.Key == KeyCode.None) return emptyNoneKey ? "" : "$menu_none";
        string p = KeyCodeToPath(b.Key, false);
        p = p.Substring(p.IndexOf('/') + 1);
        return p.Length > 1 ? char.ToUpperInvariant(p[0]) + p.Substring(1) : p.ToUpperInvariant();
    }
    private static readonly string[] PadShort = { "A", "B", "X", "Y", "LB", "RB", "Back", "Start", "LT", "RT", "Left", "Right", "Up", "Down", "View", "Menu" };
    private static readonly string[] PadLong = { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper", "JoyBack", "JoyStart", "JoyLTrigger", "JoyRTrigger",
        "JoyDPadLeft", "JoyDPadRight", "JoyDPadUp", "JoyDPadDown", "JoyBack", "JoyStart" };
    private static readonly List<(KeyCode key, int frame)> s_padKeys = new List<(KeyCode, int)>();
    public static void PadDown(string name)
    {
        Create(); m_gamepadActive = true; m_mouseActive = false;
        string button = PadButton(name, out int i);
        var b = Def(button);
        if (b != null) { b.DownFrame = Time.frameCount + 1; b.HoldUntil = Time.frameCount + 1; }
        int joy = i >= 0 && i < 8 ? i : i == 14 ? 6 : i == 15 ? 7 : -1;
        if (joy >= 0) { var k = KeyCode.JoystickButton0 + joy; EngineLoop.KeyDown(k); s_padKeys.Add((k, Time.frameCount + 1)); }
    }
    private void LateUpdate()
    {
        for (int i = s_padKeys.Count - 1; i >= 0; i--) if (Time.frameCount >= s_padKeys[i].frame) { EngineLoop.KeyUp(s_padKeys[i].key); s_padKeys.RemoveAt(i); }
    }
    private static string PadButton(string name, out int i)
    {
        i = Array.FindIndex(PadShort, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i < 0) i = Array.IndexOf(PadLong, name);
        return i >= 0 ? PadLong[i] : name;
    }
    public static void PadHold(string name, bool held) { Create(); m_gamepadActive = true; m_mouseActive = false; var b = Def(PadButton(name, out _)); if (b == null) return; if (held && !b.Held) b.DownFrame = Time.frameCount + 1; b.Held = held; }
}
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string m_language = "English";
    private static readonly Regex Token = new Regex(@"\$[\w.]+");
    private const string Defaults = "button_ok=OK|error_failedconnect=Failed to connect|error_wrongpassword=Wrong password|hud_crafting=Crafting|inventory_achievements=Achievements|inventory_craftbutton=Craft|inventory_craftcancel=Cancel|inventory_crafting=Crafting|inventory_pvp=PvP|inventory_stackall=Place stacks|inventory_style=Style|inventory_takeall=Take all|inventory_texts=Compendium|inventory_trophies=Trophies|inventory_upgrade=Upgrade|inventory_upgradetab=Upgrade|map_sharedmap=Shared map|menu_add=Add|menu_addserver=Add server|menu_back=Back|menu_cancel=Cancel|menu_changelog=Changelog|menu_characters=Characters|menu_close=Close|menu_continue=Continue|menu_credits=Credits|menu_crossplay=Crossplay|menu_default=Default|menu_done=Done|menu_enterpassword=Enter password|menu_exit=Exit|menu_favorite=Favorite|menu_join=Connect|menu_joingame=Join game|menu_lastsave=Last save|menu_loading=Loading...|menu_local=Local|menu_logout=Logout|menu_logoutquestion=Log out?|menu_managesaves=Manage saves|menu_move=Move|menu_nameinvalid=Invalid name|menu_new=New|menu_newcharacter=New character|menu_newworld=New world|menu_no=No|menu_none=None|menu_normal=Normal|menu_ok=OK|menu_passwordshort=Password too short|menu_publicserver=Community server|menu_quitquestion=Quit game?|menu_refresh=Refresh|menu_remove=Remove|menu_removeworld=Remove world?|menu_restore=Restore|menu_save=Save|menu_selectcharacter=Select character|menu_selectworld=Select world|menu_serverhelp=Server help|menu_serverhelp_text=Enter a server address.|menu_settings=Settings|menu_start=Start|menu_startgame=Start game|menu_startserver=Start server|menu_worldmodifiers=World modifiers|menu_worlds=Worlds|menu_yes=Yes|menu_veryeasy=Very easy|menu_easy=Easy|menu_hard=Hard|menu_veryhard=Very hard|menu_preset_casual=Casual|menu_preset_easy=Easy|menu_preset_normal=Normal|menu_preset_hard=Hard|menu_preset_hardcore=Hardcore|menu_preset_immersive=Immersive|menu_preset_hammer=Hammer|menu_modifier_combat=Combat|menu_modifier_deathpenalty=Death penalty|menu_modifier_resources=Resources|menu_modifier_raids=Raids|menu_modifier_portals=Portals|menu_nobuildcost=No build cost|menu_playerevents=Player based raids|menu_passivemobs=Passive enemies|menu_nomap=No map|msg_repaired=Repaired $1|settings_apply=OK|settings_language=Language|settings_topic=Settings|settings_gameplay=Gameplay|settings_controls=Controls|settings_graphics=Graphics|settings_audio=Audio|language_english=English|language_swedish=Svenska|language_german=Deutsch|language_french=Français|language_spanish=Español|language_norwegian=Norsk|skills_title=Skills|store_buy=Buy|store_sell=Sell|store_topic=Store|item_coins=Coins|KEY_Use=E|KEY_AltPlace=Left Shift|KEY_Attack=Mouse 1";
    /// <summary>
    /// Translations come only from the fixed Defaults table and from AddWord, not from the game's
    /// language files.
    /// </summary>
    public Localization() { foreach (var kv in Defaults.Split('|')) { int i = kv.IndexOf('='); m_translations[kv.Substring(0, i)] = kv.Substring(i + 1); } }
    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;
    public string GetSelectedLanguage() => m_language;
    /// <summary>
    /// Only stores the language name; unlike the game, no translations are reloaded for the new
    /// language.
    /// </summary>
    public void SetLanguage(string language) => m_language = language;
    public bool TryTranslate(string word, out string text) => m_translations.TryGetValue(word.TrimStart('$'), out text);
    public string Translate(string word) => TryTranslate(word, out var t) ? t : "[" + word + "]";
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return Token.Replace(text, m => TryTranslate(m.Value, out var t) ? t : m.Value);
    }
    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}
