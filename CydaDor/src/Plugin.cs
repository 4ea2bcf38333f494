/*
 * Sets up the whole interface mod when BepInEx loads it: it binds every setting, starts the
 * feature modules and applies the Harmony patches. After that it drives the per-frame work. Awake
 * must run first, because it fills the static config entries, Instance and Log, which the other
 * members and modules read. Start then spreads theme, font and icon preloading over the first
 * frames. Update ticks the input and feature modules and decides when the settings key or the
 * gamepad A button opens the settings window. LateUpdate runs the layout editor and, in the frame
 * the editor closes or the one after, hides the pause menu.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using RuneheimCore;
using System;
using System.IO;
using System.Collections;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>CydaDor: a restyled Valheim interface.</summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("welnelix.runeheimcore", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid names the plugin in the BepInPlugin attribute and also serves as the Harmony id in
        /// Awake, so every patch this plugin applies is registered under this one string.
        /// </summary>
        public const string Guid = "welnelix.cydador";
        public const string ModName = "CydaDor";
        public const string Version = "0.116.7";

        /// <summary>
        /// Instance and Log stay null until Awake runs, so a module that logs through Log before
        /// then would fail.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;
        /// <summary>The mod's folder (its DLL directory).</summary>
        public static string ModDir;

        internal static readonly string Notice = "CydaDor (c) 2026 Welnelix. All rights reserved. Not open source; no reuse of this code, by hand or by AI, without permission.";

        /// <summary>
        /// Automatic is resolved elsewhere; the only handling here is that picking Runeheim or
        /// EldenRing is copied into LastOwnTheme.
        /// </summary>
        public enum ThemeKind { Runeheim, PathOfValheiman, Automatic, EldenRing }
        public static ConfigEntry<bool> Enabled, SkinInventory, SkinHotbar, SkinTooltips, SkinIcons;
        public static ConfigEntry<float> Brightness, PanelOpacity;
        public const float MenuOpacity = 0.25f;
        // Key that opens the CydaDor settings window.
        public static ConfigEntry<KeyboardShortcut> SettingsKey;
        /// <summary>
        /// Makes the clash message show once per session. It is set only after MessageHud exists,
        /// so an earlier attempt that finds no HUD returns without setting it and shows the message
        /// on a later press.
        /// </summary>
        private static bool beyondNoted;
        // Is the chosen key the same one Beyond listens for? Beyond consumes it in the main menu and inventory as
        // its own settings key, and we would open ours there as well: both menus at once.
        private static bool BeyondTakesKey()
        {
            try
            {
                BepInEx.PluginInfo beyond;
                // If the other plugin is not loaded, or has no live instance, there is no clash to
                // report.
                if (!Chainloader.PluginInfos.TryGetValue("brom8.beyond", out beyond) || beyond.Instance == null) return false;
                ConfigEntry<KeyboardShortcut> key;
                // The key is looked up by exact section and name in the other plugin's config. A
                // missing entry counts as no clash.
                if (!beyond.Instance.Config.TryGetEntry(new ConfigDefinition("00 - Interface", "MenuShortcut"), out key)) return false;
                var theirs = key.Value; var ours = SettingsKey.Value;
                // A clash needs the same main key, a main key other than None, and the same
                // modifiers in the same order. For example, F8 against F8 is a clash, but F8
                // against Ctrl+F8 is not, because the modifier lists differ.
                return theirs.MainKey == ours.MainKey && theirs.MainKey != KeyCode.None && theirs.Modifiers.SequenceEqual(ours.Modifiers);
            }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Plugin.cs", 51, "BeyondTakesKey"); return false; }
        }
        private static void BeyondNote()
        {
            // With no MessageHud instance, as in the main menu before a world loads, nothing is
            // shown and the flag stays false.
            if (beyondNoted || MessageHud.instance == null) return;
            beyondNoted = true;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                $"{SettingsKey.Value} opens Beyond. Runeheim settings: game Settings, Runeheim tab, or pick your own key on the Hotkeys page.");
        }
        public static ConfigEntry<bool> HideKeyHints, HideModPopups;

        /// <summary>Our own inventory and crafting screens. Off while Path of Valheiman's look is the theme.</summary>
        public static bool OwnInventory { get { return CustomInventory.Value && !PovLook.On; } }
        public static ConfigEntry<bool> CustomInventory, CleanMenus, CleanHud, ExtraSlots;
        public static ConfigEntry<float> UiSize, Transparency;
        public static ConfigEntry<ThemeKind> ThemeChoice, LastOwnTheme;
        public static ConfigEntry<StatusOrderKind> StatusOrder;
        public static ConfigEntry<string> NoTimerEffects;
        public static ConfigEntry<MinimapShapeKind> MinimapShape;
        public enum MinimapShapeKind { Round, Square }
        public enum StatusOrderKind { Game, TimedFirst, TimedLast }
        public static ConfigEntry<SkillsButtonMode> VanillaSkills;
        public enum SkillsButtonMode { Automatic, On, Off }
        // PoV's "skills usable" flag: Automatic turns the button off exactly when PoV has skills usable,
        // so double progression cannot happen.
        private static ConfigEntryBase povFrozen;
        /// <summary>
        /// Caches for ShowVanillaSkills: povLooked marks that the one-time search of the other
        /// plugin's config has run. povNext is the unscaled time of the next recheck, and
        /// povSkillsOn is the last answer.
        /// </summary>
        private static bool povLooked;
        private static float povNext;
        private static bool povSkillsOn;
        // The game's own Skills page shows whenever skills are usable. The button and the foot-row slot follow
        // exactly that, in every theme.
        public static bool ShowVanillaSkills
        {
            get
            {
                // Before Awake binds the entry, the button is treated as hidden.
                if (VanillaSkills == null) return false;
                if (VanillaSkills.Value == SkillsButtonMode.Off) return false;
                if (VanillaSkills.Value == SkillsButtonMode.On) return true;
                // In Automatic mode the answer is recomputed at most once per second of unscaled
                // time, so a paused game still refreshes it. Because povNext starts at 0, the
                // first call always evaluates.
                if (Time.unscaledTime < povNext) return povSkillsOn;
                povNext = Time.unscaledTime + 1f;
                try
                {
                    // The plugin's config keys are searched only once. If the entry is not found
                    // then, povFrozen stays null and every later check in Automatic mode gives
                    // false.
                    if (!povLooked)
                    {
                        povLooked = true;
                        BepInEx.PluginInfo povInfo;
                        if (Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out povInfo) && povInfo.Instance != null)
                            foreach (var d in povInfo.Instance.Config.Keys)
                                if (d.Key == "Disable vanilla progression") { povFrozen = povInfo.Instance.Config[d]; break; }
                    }
                    // "Disable vanilla progression" false means skills ARE usable.
                    povSkillsOn = povFrozen != null && povFrozen.BoxedValue is bool b && !b;
                }
                catch { povSkillsOn = false; }
                // Any exception during the lookup leaves the answer false until the next recheck a
                // second later.
                return povSkillsOn;
            }
        }
        /// <summary>
        /// All of these are bound in Awake; code that reads .Value before then finds null.
        /// </summary>
        public static ConfigEntry<bool> HideHudInInventory, HideMinimap, SlotLabels, CharacterPreview, StackMax, GroupRecipes, ShowUncraftable,
            TimedStatusOnly, PingMarkers, CompactStatus, AnimatedPreview, HoverContents;
        public static ConfigEntry<string> CraftFilters;

        private void Awake()
        {
            // Instance and Log are set before any module starts, so modules started later in Awake
            // can already reach them.
            Instance = this;
            Log = Logger;
            ToolPicker.Init();
            gameObject.AddComponent<PovTreePad>();
            gameObject.AddComponent<VneiTabFix>();
            gameObject.AddComponent<MenuTabs>();
            gameObject.AddComponent<Discoveries>();
            // The folder is taken from the plugin DLL's own location, so it follows wherever the
            // mod is installed.
            ModDir = System.IO.Path.GetDirectoryName(Info.Location);

            // Registration happens only when the other plugin is present in the chainloader;
            // otherwise the storage provider type is never named.
            if (Chainloader.PluginInfos.ContainsKey("treextr.pathofvalheiman"))
                PovCompanion.Type("CydaDor.PovStorageProvider");   // let PoV reserve our inventory rows

            Enabled = Config.Bind("General", "Enabled", true, "Show the CydaDor. Off = everything vanilla again (our elements hide, vanilla pieces come back).");
            // Only switching off restores the vanilla pieces here. Switching back on does nothing
            // in this handler.
            Enabled.SettingChanged += (s, e) => { if (!Enabled.Value) VanillaHider.RestoreAll(); };
            Brightness = Config.Bind("General", "Brightness", 1f, new ConfigDescription(
                "How light our panels and bars are. 1 = exactly the style sheet's Iron & Ember tones; higher is lighter. Changes apply live.",
                new AcceptableValueRange<float>(0.5f, 2.5f)));
            // Brightness and opacity feed the theme's colours, so resetting the theme makes a
            // change show without a restart.
            Brightness.SettingChanged += (s, e) => Theme.Reset();
            PanelOpacity = Config.Bind("General", "Panel opacity", 0.7f, new ConfigDescription(
                "How solid our panel backgrounds are (frames stay solid). Changes apply live.",
                new AcceptableValueRange<float>(0.3f, 1f)));
            PanelOpacity.SettingChanged += (s, e) => Theme.Reset();
            // Awake runs on Unity's main thread, so this records that thread's id for PovTheme to
            // compare against.
            PovTheme.MainThread = Thread.CurrentThread.ManagedThreadId;
            ThemeChoice = Config.Bind("General", "Theme", ThemeKind.Automatic,
                "The look of the interface. Runeheim, Elden Ring, Path of Valheiman (needs that mod: its own art is read from it) or Automatic (Path of Valheiman's look while it's installed, otherwise the last of Runeheim / Elden Ring you picked).");
            // The own look behind Automatic while PoV is absent. Only Runeheim and Elden Ring write it,
            // so a stored "Automatic" stays Automatic.
            LastOwnTheme = Config.Bind("Internal", "Last own theme", ThemeKind.Runeheim,
                new ConfigDescription("Set by the mod: the last of Runeheim / Elden Ring you picked. Used when the Path of Valheiman look is chosen without that mod."));
            // LastOwnTheme is refreshed both at load and on every change, so it always holds the
            // last explicit Runeheim or EldenRing choice. For example, picking EldenRing and then
            // Automatic leaves LastOwnTheme at EldenRing.
            if (ThemeChoice.Value == ThemeKind.Runeheim || ThemeChoice.Value == ThemeKind.EldenRing)
                LastOwnTheme.Value = ThemeChoice.Value;
            ThemeChoice.SettingChanged += (s, e) => { if (ThemeChoice.Value == ThemeKind.Runeheim || ThemeChoice.Value == ThemeKind.EldenRing) LastOwnTheme.Value = ThemeChoice.Value; };
            HideKeyHints = Config.Bind("General", "Hide key hints", true, "Hide the control hints along the bottom of the screen (Move, Use/equip, Drop...).");
            HideModPopups = Config.Bind("General", "Hide mod popups on the main menu", true, "Popups other mods open by themselves on the main menu close straight away. Popups you open by clicking something still show.");
            SkinInventory = Config.Bind("Skins", "Inventory and crafting", true, "Draw the inventory, crafting, chests, skills and trophies in the Runeheim look (restyles the vanilla windows in place).");
            SkinHotbar = Config.Bind("Skins", "Hotbar", true, "Draw the hotbar in the Runeheim look.");
            SkinTooltips = Config.Bind("Skins", "Tooltips", true, "Draw item tooltips in the Runeheim look.");
            CustomInventory = Config.Bind("Skins", "Runeheim inventory screen", true, "Our own inventory, chest and crafting windows (built from the ground up; vanilla still does the work underneath). Off = vanilla windows, restyled.");
            CleanMenus = Config.Bind("Skins", "Clean text-only menus", true, "Main menu screens as plain text (no frames or plates); hovering lights the text. Off = the Tarnished Ember kit.");
            ExtraSlots = Config.Bind("Inventory", "Extra slots", true, "Equipment, charm (Wisplight and Wishbone together), trinket, quiver, talisman, key, coin wallet (no stack limit) and three food slots: two extra inventory rows. Takes effect when a character loads. Turning it off moves nothing back: empty those slots first.");
            CleanHud = Config.Bind("Skins", "Clean in-game HUD", true, "Minimal HUD: thin bars, hairline slots, status effects as icon + name, a thin minimap border. Off = the Tarnished Ember kit.");
            SkinIcons = Config.Bind("Skins", "Icons", true, "Runeheim map markers and interface icons (item icons are never changed).");
            // The AcceptableValueRange keeps the value between 0.6 and 1.6, so a value typed out
            // of range in the config is held to that range rather than used as is.
            UiSize = Config.Bind("General", "UI size", 1.2f, new ConfigDescription(
                "Size of the in-game Runeheim interface (HUD and windows), on top of the game's GUI scale. The main menu keeps its size.",
                new AcceptableValueRange<float>(0.6f, 1.6f)));
            Transparency = Config.Bind("General", "Panel transparency", 0f, new ConfigDescription(
                "How see-through the in-game panels are (inventory, chest, crafting, tooltips): 0 = solid, 1 = fully clear.",
                new AcceptableValueRange<float>(0f, 1f)));
            StatusOrder = Config.Bind("HUD", "Status effect order", StatusOrderKind.Game, "Where effects with a timer go in the status list: in the game's order, first, or last.");
            TimedStatusOnly = Config.Bind("HUD", "Only timed status effects", false, "Show only status effects that have a timer; ones without (e.g. Shelter, Campfire) are left out.");
            CompactStatus = Config.Bind("HUD", "Compact status effects", false, "Status effects share one plate: only their icons and timers, no names (hover an icon for its name). A new row is added when a row fills.");
            HudFormats.Init(Config);
            NoTimerEffects = Config.Bind("HUD", "Effects that never run out", "", "Status effects that count as having no timer, by name, separated by commas (e.g. Spring, Summer). Effects with a countdown of their own (like Seasonality's seasons) otherwise count as timed.");
            PingMarkers = Config.Bind("HUD", "Ping marker", true, "A ping made on the map shows in the world as the Ping marker with its distance, for 20 seconds.");
            MapUi.Init(Config);
            PreviewBackdrop.Init(Config);
            CursorSkin.Init(Config);
            HoverContents = Config.Bind("HUD", "Hover contents", true, "Looking at a chest shows what's inside; looking at a machine shows what it's working on (queued, fuel, ready).");
            AnimatedPreview = Config.Bind("HUD", "Animated character preview", true, "No longer used: the inventory's character view is always live (it copies everything your character does).");
            HideHudInInventory = Config.Bind("HUD", "Hide HUD in inventory", true, "Hide the HUD (bars, food, status effects, minimap) while the inventory is open.");
            MinimapShape = Config.Bind("HUD", "Minimap shape", MinimapShapeKind.Round, "Round (with the degree ring) or square.");
            HideMinimap = Config.Bind("HUD", "Hide minimap", false, "Hide the small minimap completely (e.g. with a compass mod). The large map still opens.");
            SlotLabels = Config.Bind("Inventory", "Slot labels", true, "Show the names of empty special slots (HEAD, CHARM, FOOD...).");
            CharacterPreview = Config.Bind("Inventory", "Character preview", true, "Show your character between the equipment slots.");
            VanillaSkills = Config.Bind("Inventory", "Vanilla skills button", SkillsButtonMode.Automatic, "The game's own Skills button in the inventory's icon row (next to Character), in every theme; it opens the game's skills window. Automatic: shown when Path of Valheiman has skills switched on (its Disable vanilla progression = false). On: always. Off: never.");
            StackMax = Config.Bind("Inventory", "Show stack size", false, "Write stacks as amount / most (5/50) instead of just the amount.");
            GroupRecipes = Config.Bind("Crafting", "Group recipes", true, "Group the crafting list under headers (Weapons, Armor, Tools...). Off = one plain list.");
            ShowUncraftable = Config.Bind("Crafting", "Show recipes you cannot make", true, "List recipes you lack materials for (dimmed). Off = hide them.");
            CraftFilters = Config.Bind("Crafting", "Filters", "", "The crafting filters you had on (remembered between workbenches).");
            // F8 is only the default; BeyondTakesKey compares whatever key is stored here.
            SettingsKey = Config.Bind("General", "Settings key", new KeyboardShortcut(KeyCode.F8), "Opens the CydaDor settings window.");

            // These modules start after the plugin's own entries exist, and those taking Config
            // bind their own entries into the same file.
            UiRoot.Init();
            InvServer.Init(Config);
            QuestLogPage.Register();
            RuneheimCore.RhServer.Watch(Config);
            RhLoc.AddFolder(Path.Combine(Path.GetDirectoryName(Info.Location), "translations"));
            Pieces.Init(Config);
            Logistics.Init(Config); LootRule.Init(Config); Discoveries.Init(Config);
            // Appearance and ForeignUi are wrapped so that a failure is logged and Awake still
            // goes on to apply the patches.
            try { Appearance.Bind(Config); }
            catch (Exception e) { Log.LogError("Appearance settings: " + e.Message); }
            try { ForeignUi.Bind(Config); }
            catch (Exception e) { Log.LogError("Other mods settings: " + e.Message); }
            PovBridge.Init(Config);

            var harmony = new Harmony(Guid);
            // PatchAll applies every Harmony patch class in this assembly. The patches below,
            // which target the other plugin's code, are applied by hand and only when PovBridge
            // reports it present.
            harmony.PatchAll();
            if (PovBridge.Present) PovDrawerCentre.Patch(harmony);
            if (PovBridge.Present) StripPages.PatchPovLoot(harmony);
            if (PovBridge.Present) PovSkin.PatchPovRepair(harmony);
            // Jotunn's windows are patched unconditionally, since Jotunn is a hard dependency and
            // always loaded.
            ForeignWindows.PatchJotunn(harmony);
            try { AppearanceScope.Patch(harmony); }
            catch (Exception e) { Log.LogError("Appearance scope: " + e.Message); }
            // Started here, before StartupPreload, so shape prewarming also overlaps the startup
            // screen.
            ShapePrewarm.Start();

            // Load everything once, while the startup (logo) screen is up, instead of the first time
            // a menu needs it. Everything reloads fresh on every launch.
            StartupPreload.Ensure();
        }

        // Build the theme while the very first loading frame is still up, so the main menu
        // shows up at once instead of waiting for the first load.
        private IEnumerator Start()
        {
            // Each yield gives up one frame, so the theme, the fonts and the icons load in three
            // separate frames instead of stalling a single one.
            yield return null;
            // Skipped when the panel sprite already exists, for example if something built the
            // theme on demand first.
            try { if (Theme.PanelSprite == null) Theme.Build(); }
            catch (Exception e) { Log.LogWarning("Theme preload: " + e.Message); }
            yield return null;
            // Fonts.Load is not wrapped like its neighbours, so an exception thrown there ends the
            // coroutine and leaves the icon preload undone.
            Fonts.Load();
            yield return null;
            try { IconSkin.Preload(); }
            catch (Exception e) { Log.LogWarning("Icon preload: " + e.Message); }
        }

        // The settings key is ignored while you type in chat or the console.
        private void Update()
        {
            // These ticks run every frame, even while typing, so each one decides for itself how
            // to treat chat and console focus.
            InventoryPad.Tick();
            PadKeyboard.Tick();
            WorldhallaPad.Tick();
            FocusArt.Tick();
            PopupPad.Tick();
            BuildPad.Tick();
            ToolPicker.Tick();
            // Typing means the console is visible or the chat input has focus. It blocks the
            // settings key and the A button below, and Logistics also receives it.
            bool typing = (Console.instance != null && Console.IsVisible()) ||
                          (Chat.instance != null && Chat.instance.HasFocus());
            Logistics.Tick(typing); Machines.Tick();
            MenuEscape.Tick();
            // While editing, Escape or the settings key ends the session.
            if (LayoutEditor.Editing && (RhKeys.Fired(SettingsKey) || Input.GetKeyDown(KeyCode.Escape))) { LayoutEditor.Toggle(); return; }
            // The key press is checked against the other plugin first. If both plugins would react
            // to it, only the notice is shown and our window stays shut.
            if (!typing && RhKeys.Fired(SettingsKey))
            {
                // Returns before SettingsWindow.Toggle, so a clashing key never opens our window,
                // even in places where the other plugin ignores it.
                if (BeyondTakesKey()) { BeyondNote(); return; }
                SettingsWindow.Toggle();
            }
            else if (!typing && !SettingsWindow.IsOpen && Pad.Using && Pad.Down(RhPad.Button.A))
            {
                // A opens settings from the main menu and the pause menu, so you can turn things on or off
                // before you load in. Elsewhere A stays the game's own and settings opens with the key.
                bool inMenu = Menu.IsVisible() || (FejdStartup.instance != null && FejdStartup.instance.m_mainMenu != null
                    && FejdStartup.instance.m_mainMenu.activeInHierarchy);
                // A while a settings window of the game's own is showing belongs to it.
                if (!inMenu || (Settings.instance != null && Settings.instance.gameObject.activeInHierarchy)) return;
                // The pause menu is closed first so it does not stay up behind the settings
                // window.
                if (Menu.IsVisible() && Menu.instance != null) Menu.instance.Hide();
                SettingsWindow.Toggle();
            }
        }

        // Runs after every Update, so vanilla has had its say first.
        private void LateUpdate() { LayoutEditor.Tick(); InvActions.HidePovButtons(); if (Time.frameCount - LayoutEditor.ClosedFrame <= 1 && Menu.IsVisible() && Menu.instance != null) Menu.instance.Hide(); }
    }
}
