/*
 * Builds one screen-covering UI root under Jotunn's front custom GUI and keeps it matched to the
 * vanilla canvas scale. Create runs when Jotunn signals the custom GUI is ready. It registers
 * every UiElement in a fixed order into the shared Elements list, then attaches the skin mirrors
 * and the helper components to the root. Each frame, Update rescales the root, pre-builds pending
 * elements until one reports work done, and hides or restores the vanilla key hints and small map
 * to follow the settings. GuiScale, MaxUiSize and FitToGuiScale share a cached vanilla root
 * canvas, and OnDestroy clears the shared instance and list.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// MonoBehaviour that lives on the root object. It holds the static registry of elements and
    /// drives per-frame scaling and pre-building from Update.
    /// </summary>
    public class UiRoot : MonoBehaviour
    {
        /// <summary>
        /// Set by Create. OnDestroy clears it only when the destroyed component is this same
        /// instance, so an older root cannot wipe a newer one.
        /// </summary>
        public static UiRoot Instance;
        /// <summary>
        /// Registration order in Create is the order PreBuildNext walks. The list is emptied at the
        /// start of Create and on destroy.
        /// </summary>
        public static readonly List<UiElement> Elements = new List<UiElement>();
        /// <summary>
        /// Filled lazily by the hotbar skin finder and then reused. Unity's null check sends a
        /// destroyed bar back to the search.
        /// </summary>
        static HotkeyBar hotbar;
        /// <summary>
        /// Read with GetValue(null), so it is used as a static field. When AccessTools finds no
        /// such field this is null, which the tooltip finder guards against with ?.
        /// </summary>
        static readonly FieldInfo TooltipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");

        /// <summary>
        /// Create runs every time the event fires. Each firing builds a fresh root and re-registers
        /// the elements.
        /// </summary>
        public static void Init() => GUIManager.OnCustomGUIAvailable += Create;

        static void Create()
        {
            try
            {
                GameObject parent = GUIManager.CustomGUIFront;
                // Without the front GUI, nothing is built at all, and the method logs a warning
                // and returns.
                if (parent == null) { Plugin.Log.LogWarning("CustomGUIFront is not available; CydaDor is not shown."); return; }
                // The theme is built before any element is created, so elements can rely on the
                // panel sprite existing.
                if (Theme.PanelSprite == null) Theme.Build();

                var root = new GameObject("CydaDor_Root", typeof(RectTransform));
                RectTransform rt = (RectTransform)root.transform;
                rt.SetParent(parent.transform, false);
                // Stretches the root over its parent with zero offsets. The first FitToGuiScale
                // call in Update then switches it to centred anchors and an explicit size.
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
                Instance = root.AddComponent<UiRoot>();

                // Emptied first so a repeated Create does not keep elements from the previous
                // root.
                Elements.Clear();
                ConfigFile file = Plugin.Instance.Config;
                // Config auto-save is switched off while elements bind their settings, so the file
                // is written once by the Save call after the last Add instead of once per entry.
                bool autoSave = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                // Each Add passes an anchor and a default position. An optional third vector is
                // handed to Init as oldDefault.
                Add<VitalsHud>(rt, new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(40f, 150f));
                Add<FoodHud>(rt, new Vector2(0f, 0f), new Vector2(40f, 150f), new Vector2(316f, 153f));
                Add<EnvStrip>(rt, new Vector2(0f, 0f), new Vector2(40f, 232f), new Vector2(316f, 232f));
                Add<StatusRow>(rt, new Vector2(1f, 1f), new Vector2(-20f, -20f), new Vector2(-270f, -20f));
                Add<SeasonChip>(rt, new Vector2(0f, 0f), new Vector2(0f, 0f));
                Add<MainMenuHud>(rt, new Vector2(0.5f, 0f), new Vector2(0f, 108f), new Vector2(0f, 50f));
                Add<CharacterSelectHud>(rt, new Vector2(0.5f, 0f), new Vector2(0f, 80f));                               // 0,80
                Add<WorldSelectHud>(rt, new Vector2(0f, 1f), new Vector2(40f, -40f), new Vector2(-202f, 20f));
                Add<NewCharacterHud>(rt, new Vector2(0f, 0.5f), new Vector2(60f, 20f));
                Add<NewCharacterNameHud>(rt, new Vector2(0.5f, 0f), new Vector2(0f, 40f));                               // 0,40
                Add<RuneText>(rt, new Vector2(0.5f, 1f), new Vector2(0f, -220f));                                        // 0,-220
                Add<NewWorldHud>(rt, new Vector2(0f, 1f), new Vector2(40f, -40f));
                Add<WorldModifiersHud>(rt, new Vector2(0f, 1f), new Vector2(40f, -40f));
                Add<JoinGameHud>(rt, new Vector2(0f, 1f), new Vector2(40f, -40f));
                Add<AddServerHud>(rt, new Vector2(0f, 1f), new Vector2(40f, -40f));
                Add<ManageSavesHud>(rt, new Vector2(0f, 1f), new Vector2(40f, -40f));
                Add<MinimapFrame>(rt, Vector2.zero, Vector2.zero);                                                       // anchors to the vanilla map: a position slider would pull the map off it
                Add<PauseMenuHud>(rt, new Vector2(0.5f, 0.5f), new Vector2(0f, 135f), Vector2.zero);
                Add<HotbarHud>(rt, new Vector2(0f, 1f), new Vector2(40f, -40f));
                Add<CompassBar>(rt, new Vector2(0.5f, 1f), new Vector2(0f, -16f));
                Add<PlayerWindow>(rt, new Vector2(0f, 1f), new Vector2(40f, -40f));
                Add<ContainerWindow>(rt, new Vector2(0f, 1f), new Vector2(40f, -440f));
                Add<CraftingWindow>(rt, new Vector2(1f, 1f), new Vector2(-40f, -230f));
                Add<ChestPanel>(rt, new Vector2(0f, 1f), new Vector2(23f, -520f));
                Add<TrashPanel>(rt, new Vector2(0f, 1f), new Vector2(23f, -520f));
                Add<MenuIcons>(rt, new Vector2(0f, 1f), Vector2.zero);
                Add<PlayerDataWindow>(rt, new Vector2(0f, 1f), Vector2.zero);
                Add<CompendiumWindow>(rt, new Vector2(0f, 1f), Vector2.zero);
                Add<TrophiesWindow>(rt, new Vector2(0f, 1f), Vector2.zero);
                Add<AchievementsWindow>(rt, new Vector2(0f, 1f), Vector2.zero);
                Add<CraftPanel>(rt, new Vector2(0f, 1f), new Vector2(900f, -84.5f));
                if (PovBridge.Present) AddPovPage(rt);                                                                   // PoV's own tab set, ours drawing it
                // Elements added here come after the optional tab set in the list, so they are
                // pre-built after it.
                Add<SoulsCounter>(rt, new Vector2(0f, 0f), new Vector2(40f, 40f));
                Add<HoverPeek>(rt, new Vector2(0.5f, 0.5f), new Vector2(150f, -30f));
                // Restores the caller's auto-save choice and writes every entry bound above in one
                // save.
                file.SaveOnConfigSet = autoSave; file.Save();
                // Mirrors are created after the config save. Skin itself binds nothing through
                // Init.
                AddMirrors(rt);
                // Each helper gets its own child rect named with the rhui_ prefix, and the
                // component sits on that child.
                var overlays = UiUtil.NewRect("rhui_inv_overlays", rt);
                overlays.gameObject.AddComponent<InvOverlays>();
                var settingsTab = UiUtil.NewRect("rhui_settings_tab", rt);
                settingsTab.gameObject.AddComponent<RuneheimSettingsTab>();
                var pings = UiUtil.NewRect("rhui_ping_markers", rt);
                pings.gameObject.AddComponent<PingMarker>();
                // These components sit directly on the root object, and their order of attachment
                // is kept as written.
                rt.gameObject.AddComponent<InventoryLayout>();
                rt.gameObject.AddComponent<TrashBin.Watch>();
                rt.gameObject.AddComponent<ModWindowSkins>();
                rt.gameObject.AddComponent<ForeignWindows>();
                if (PovBridge.Present) rt.gameObject.AddComponent<ImmersiveTraderSkin>();
                if (PovBridge.Present) rt.gameObject.AddComponent<BeyondSkin>();                                  // Beyond Valheim's scan/craft board card
                if (PovBridge.Present) rt.gameObject.AddComponent<PovSkin>();
                if (PovBridge.Present) rt.gameObject.AddComponent<PovPreview>();
                rt.gameObject.AddComponent<WorldhallaTextPlates>();
                rt.gameObject.AddComponent<PopupPlate>();
                rt.gameObject.AddComponent<QuestTrackerSpot>();
                rt.gameObject.AddComponent<ErMenuStatus>();
                rt.gameObject.AddComponent<MapDarken>();
                rt.gameObject.AddComponent<PingBehindUi>();
                rt.gameObject.AddComponent<IconSkin>();
                rt.gameObject.AddComponent<MapUi>();
                rt.gameObject.AddComponent<BuildSlots>();
                rt.gameObject.AddComponent<EnemyBars>();
                rt.gameObject.AddComponent<HighStars>();
                rt.gameObject.AddComponent<VanillaTooltips>();    // after every class that owns a vanilla tooltip
                rt.gameObject.AddComponent<SaveIconSpot>();
                rt.gameObject.AddComponent<CursorSkin>();
                rt.gameObject.AddComponent<EnemyAwareness>();
                rt.gameObject.AddComponent<InventorySlotsKeeper>();
                rt.gameObject.AddComponent<PlayerPreview>();
                rt.gameObject.AddComponent<QuiverHider>();
                rt.gameObject.AddComponent<SoulsSkin>();
                rt.gameObject.AddComponent<TextOnlySkin>();
                rt.gameObject.AddComponent<FontSweep>();                                                                // last, after everything we built
                // The predicate is true only for the craft button's object on a live InventoryGui.
                // It is false whenever either the GUI or its button is absent.
                VanillaSkin.IsPrimary = go => InventoryGui.instance != null && InventoryGui.instance.m_craftButton != null
                    && go == InventoryGui.instance.m_craftButton.gameObject;
                // Fonts are loaded and the fallback attached only after every component above
                // exists.
                Fonts.Load();
                Fonts.AttachFallback();
            }
            catch (Exception e) { Plugin.Log.LogError("Could not build CydaDor: " + e); }
        }

        /// <summary>
        /// Creates one VanillaSkin child per Skin call and registers the popup entries. Each finder
        /// returns null when its game object is absent, so a skin can wait for its source.
        /// </summary>
        static void AddMirrors(RectTransform root)
        {
            // Arguments are the key, the source finder, an enabled predicate and a showing
            // predicate. Some calls pass null for showing.
            Skin(root, "Inventory skin", () => InventoryGui.instance != null ? InventoryGui.instance.transform : null,
                () => Plugin.SkinInventory.Value && !UiStyle.CleanHud && !PovLook.On, () => InventoryGui.IsVisible());
            // Active only under the clean HUD style and with forceClean set, which is the reverse
            // of the inventory skin's condition on CleanHud.
            Skin(root, "Inventory info skin", () => InventoryGui.instance != null ? InventoryGui.instance.m_infoPanel : null,
                () => UiStyle.CleanHud && !PovLook.On, () => InventoryGui.IsVisible(), true);
            Skin(root, "Hotbar skin", () =>
            {
                // Searches inactive children too (true), so a hidden hotbar is still found.
                if (hotbar == null && Hud.instance != null) hotbar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
                return hotbar != null ? hotbar.transform : null;
            }, () => Plugin.SkinHotbar.Value && !PovLook.On, null);
            Skin(root, "Menu skin", () => FejdStartup.instance != null ? FejdStartup.instance.transform : null,
                () => Plugin.SkinInventory.Value, null);
            // The finder yields the settings transform only when no FejdStartup instance exists,
            // which means only outside the start menu.
            Skin(root, "Game settings skin", () => FejdStartup.instance == null && Settings.instance != null
                ? Settings.instance.transform : null,
                () => Plugin.CleanMenus.Value, () => Settings.instance != null, true);
            // Reads the static tooltip object by reflection. It returns null when the field is
            // missing or currently holds no GameObject.
            Skin(root, "Tooltip skin", () => { var f = TooltipField?.GetValue(null) as GameObject; return f != null ? f.transform : null; },
                () => Plugin.SkinTooltips.Value, null);

            // Popups adopted from vanilla: the game fills them, we are the wood around.
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Trophies skin",
                Root = () => InventoryGui.instance?.m_trophiesPanel?.transform,
                Showing = () => InventoryGui.instance.m_trophiesPanel.activeInHierarchy });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Compendium skin",
                Root = () => InventoryGui.instance?.m_textsDialog?.transform,
                Showing = () => InventoryGui.instance.m_textsDialog.gameObject.activeInHierarchy });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Achievements skin",
                Root = () => InventoryGui.instance?.m_achievementsPanel?.transform,
                Showing = () => InventoryGui.instance.m_achievementsPanel.gameObject.activeInHierarchy });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Skills skin",
                Root = () => InventoryGui.instance?.m_skillsDialog?.transform,
                Showing = () => InventoryGui.instance.m_skillsDialog.gameObject.activeInHierarchy });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Trader skin",
                Root = () => StoreGui.instance?.m_rootPanel?.transform,
                Showing = () => StoreGui.instance.m_rootPanel.activeInHierarchy,                // store panel only, not the crafting panel
                // Immersive Trader moves the store panel out and docks it in our inventory window;
                // that view is already one card, so a second card behind the docked panel is a stray.
                Hosted = () => StoreGui.instance.m_rootPanel.transform.parent != StoreGui.instance.transform });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Text input skin",
                Root = () => TextInput.instance?.m_panel?.transform,
                Showing = () => TextInput.instance.m_panel.activeInHierarchy,
                ExtraWell = () => TextInput.instance.m_inputField != null ? TextInput.instance.m_inputField.transform : null });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Raven skin",
                Root = () => TextViewer.instance?.m_ravenRoot?.transform,
                // PoV opens its own texts at startup and never calls ShowText: read his open parchment
                Showing = () => PopupSkins.TextUp(true), Wells = false });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Build menu skin",
                Root = PopupSkins.BuildWindow,
                Showing = () => PopupSkins.BuildWindow()?.gameObject.activeInHierarchy == true });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Settings plate", NoSkin = true, Wells = false,
                Root = () => Settings.instance != null ? Settings.instance.transform : null,
                Frame = () => Settings.instance.transform.Find("Panel"),
                ExtraWell = () => Settings.instance.transform.Find("Panel/TabContent"),
                Showing = () => Settings.instance != null && Settings.instance.gameObject.activeInHierarchy
                    && Plugin.CleanMenus.Value });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Large map skin", Wells = false, OutlineOnTop = true,
                Root = () => Minimap.instance?.m_largeRoot?.transform,
                Showing = () => Minimap.instance.m_largeRoot.activeInHierarchy,
                Extra = PopupSkins.MapPicker });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Chat skin", Wells = false, Pad = 10f, Part = UiPart.Chat,
                Root = () => Chat.instance?.m_chatWindow,
                // Vanilla solid strip as the plates' photo base; the token keeps the mirror's scan off it.
                Frame = () => PopupSkins.ChatBack(),
                Showing = () => Chat.instance.m_chatWindow.gameObject.activeInHierarchy });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Password skin",
                Root = () => ZNet.instance != null ? ZNet.instance.m_passwordDialog : null,
                // PoV owns this dialog while active (his own panel, centre-place and serverpass mode);
                // our copy then stands behind his and shows through, so he retires our reskin outright.
                Showing = () => ZNet.instance != null && ZNet.instance.m_passwordDialog != null
                    && ZNet.instance.m_passwordDialog.gameObject.activeInHierarchy && !PovPasswordDialog.Own });
            // Added to the root between popup entries, so they exist before the later entries are
            // registered.
            root.gameObject.AddComponent<PovPasswordDialog>();
            root.gameObject.AddComponent<PovMapLines>();
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Remove world skin",
                // the dialog is a sibling of the screen root, not a child of it
                Root = () => FejdStartup.instance != null && FejdStartup.instance.m_removeWorldDialog != null
                    ? FejdStartup.instance.m_removeWorldDialog.transform : null,
                Frame = () => FejdStartup.instance.m_removeWorldDialog.transform.Find("Dialog"),
                Showing = () => WorldSelectHud.RemoveDialogOpen, Wells = false, Pad = 16f });
            PopupSkins.Add(root, new PopupSkins.Entry { Key = "Style picker skin",
                Root = () => InventoryGui.instance?.m_variantDialog?.transform,
                Showing = () => InventoryGui.instance.m_variantDialog.gameObject.activeInHierarchy });
        }

        /// <summary>Other plugins adding their own skin over a vanilla or foreign window.</summary>
        public static void AddSkin(RectTransform root, string key, Func<Transform> find, Func<bool> enabled,
            Func<bool> showing, bool forceClean = false) => Skin(root, key, find, enabled, showing, forceClean);

        /// <summary>
        /// Builds the child name from the key with spaces replaced, so "Inventory skin" becomes
        /// "rhui_Inventory_skin". It then stores the four delegates and the flag on the new
        /// VanillaSkin.
        /// </summary>
        static void Skin(RectTransform root, string key, Func<Transform> find, Func<bool> enabled,
            Func<bool> showing, bool forceClean = false)
        {
            var go = new GameObject("rhui_" + key.Replace(" ", "_"), typeof(RectTransform));
            go.transform.SetParent(root, false);
            var s = go.AddComponent<VanillaSkin>();
            s.Key = key; s.FindSource = find; s.Enabled = enabled; s.Showing = showing; s.ForceClean = forceClean;
        }

        /// <summary>
        /// PoV's own tab set, registered after ours. PoV is optional, so nothing touching
        /// his types runs unless he is loaded: this body is only ever called from his branch,
        /// and never inlined into Create.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void AddPovPage(RectTransform rt)
        {
            // Registers the PovCharacterWindow as an element with top-left anchoring and a zero
            // default position.
            Add<PovCharacterWindow>(rt, new Vector2(0f, 1f), Vector2.zero);
            // The loot window type is looked up by name at run time and only registered when that
            // lookup finds it.
            var loot = PovCompanion.Type("CydaDor.PovLootWindow");
            if (loot != null) Add(loot, rt, new Vector2(0f, 1f), Vector2.zero);
            Add<PovQuickCells>(rt, Vector2.zero, new Vector2(1300f, 40f));
            Add<PovToolBar>(rt, new Vector2(0f, 1f), new Vector2(40f, -104f));
            Add<PovPieceLevel>(rt, Vector2.zero, Vector2.zero);
            Add<PovPieceBuffs>(rt, Vector2.zero, Vector2.zero);
            Add<PovPieceMonolith>(rt, Vector2.zero, Vector2.zero);
            Add<PovPieceGauges>(rt, Vector2.zero, Vector2.zero);
            Add<PovPieceQueue>(rt, Vector2.zero, Vector2.zero);
            Add<PovPieceTasks>(rt, Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// Runtime-typed twin of Add&lt;T&gt;, used when the element type is known only as a Type.
        /// The type must derive from UiElement for the cast to hold.
        /// </summary>
        static UiElement Add(Type t, RectTransform root, Vector2 anchor, Vector2 defaultPos, Vector2? oldDefault = null)
        {
            var go = new GameObject(t.Name, typeof(RectTransform));
            var comp = (UiElement)go.AddComponent(t);
            // The new object is not parented here. The root is handed to Init along with the
            // plugin config, the anchor and both defaults.
            comp.Init(root, Plugin.Instance.Config, anchor, defaultPos, oldDefault);
            Elements.Add(comp);
            return comp;
        }
        /// <summary>
        /// Generic form used for every element whose type is known at compile time. It creates,
        /// initialises and records the element exactly like the runtime-typed form.
        /// </summary>
        static T Add<T>(RectTransform root, Vector2 anchor, Vector2 defaultPos, Vector2? oldDefault = null) where T : UiElement
        {
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            var comp = go.AddComponent<T>();
            comp.Init(root, Plugin.Instance.Config, anchor, defaultPos, oldDefault);
            Elements.Add(comp);
            return comp;
        }

        // Pre-build one lazy panel per frame from Update (never inside Harmony's
        // Awake/Start/OnEnable callback).
        int preBuildAt;
        /// <summary>
        /// The menu or the local player for whom the current pre-build pass runs. preBuildAt is the
        /// next index to visit in Elements.
        /// </summary>
        object preBuildFor;
        float menuSince;
        /// <summary>
        /// Stamps the enable time so menu pre-building waits one second after the root becomes
        /// active.
        /// </summary>
        void OnEnable() { menuSince = Time.unscaledTime; }

        /// <summary>
        /// Walks Elements from preBuildAt and stops after the first element whose PreBuild returns
        /// true. Elements returning false are passed over in the same frame.
        /// </summary>
        void PreBuildNext()
        {
            Player p = Player.m_localPlayer;
            bool inMenu = FejdStartup.instance != null;
            // Nothing runs when the plugin is off, in game with no local player, or in the first
            // second of the menu.
            if (!Plugin.Enabled.Value || (!inMenu && p == null) || (inMenu && Time.unscaledTime - menuSince < 1f)) return;
            object ctx = inMenu ? (object)FejdStartup.instance : p;
            // A new context restarts the pass at index 0. For example, moving from the start menu
            // into a world switches the context to the player, so every element gets another
            // PreBuild pass.
            if (ctx != preBuildFor) { preBuildFor = ctx; preBuildAt = 0; }
            while (preBuildAt < Elements.Count)
            {
                // The index advances before PreBuild runs, so an element that throws is logged and
                // not retried in the same context.
                UiElement e = Elements[preBuildAt++];
                try { if (e != null && e.PreBuild()) return; }
                catch (Exception ex) { Plugin.Log.LogWarning("Pre-build: " + ex.Message); }
            }
        }

        /// <summary>
        /// Runs the theme check, scaling, pre-building, the pumps and the vanilla hiding, in that
        /// order, each frame.
        /// </summary>
        void Update()
        {
            // Rebuilds the theme whenever its panel sprite is missing and the plugin is enabled.
            if (Theme.PanelSprite == null && Plugin.Enabled.Value) Theme.Build();
            FitToGuiScale((RectTransform)transform);
            PreBuildNext();
            // Runs only on frames whose count is a multiple of 60, and only while enabled.
            if (Plugin.Enabled.Value && Time.frameCount % 60 == 0) { try { OneClickSound.Ensure(); } catch (Exception e) { RhSafe.Swallowed(e); } }
            // The two prewarm pumps run even when the plugin is disabled, and each logs its own
            // failure.
            try { ShapePrewarm.Pump(); } catch (Exception e) { Plugin.Log.LogWarning("Shape upload: " + e.Message); }
            try { PovPrewarm.Pump(); } catch (Exception e) { Plugin.Log.LogWarning("PoV art pre-make: " + e.Message); }
            if (Plugin.Enabled.Value)
            {
                try { IconClean.WarmTick(); } catch (Exception e) { Plugin.Log.LogWarning("Icon warm-up: " + e.Message); }
            }

            // Key-hint overlays
            if (Plugin.Enabled.Value && Plugin.HideKeyHints.Value && Player.m_localPlayer != null)
            {
                // Hide and Park share the "Key hints" key with Restore and Unpark in the else
                // branch. The keys must match for the hidden object to come back.
                VanillaHider.Hide("Key hints", () => KeyHints.instance != null ? KeyHints.instance.transform as RectTransform : null);
                VanillaHider.Park("Key hints", () => KeyHints.instance != null ? KeyHints.instance.gameObject : null);
            }
            else { VanillaHider.Restore("Key hints"); VanillaHider.Unpark("Key hints"); }

            // Minimap option: fully hide the vanilla small map while in game
            if (Plugin.Enabled.Value && Plugin.HideMinimap.Value && Player.m_localPlayer != null)
                VanillaHider.Hide("Minimap (hidden by setting)", () =>
                    Minimap.instance != null && Minimap.instance.m_smallRoot != null
                        ? Minimap.instance.m_smallRoot.transform as RectTransform : null);
            else VanillaHider.Restore("Minimap (hidden by setting)");
        }

        /// <summary>Counters vanilla root canvas scaling, times the UI-size setting outside the main menu.</summary>
        public static float GuiScale(RectTransform rt)
        {
            // The canvas this transform draws under. Its root scale factor is the divisor in the
            // ratio below.
            Canvas own = rt.GetComponentInParent<Canvas>();
            // Unlike FitToGuiScale, this fills the shared cache only when it is empty and never
            // refreshes it on a timer.
            if (vanillaCanvas == null)
            {
                // The HUD is tried first and the menu second, and their root canvas is taken as
                // the vanilla reference.
                Transform s = Hud.instance != null ? Hud.instance.transform : Menu.instance != null ? Menu.instance.transform : null;
                Canvas c = s != null ? s.GetComponentInParent<Canvas>() : null;
                vanillaCanvas = c != null ? c.rootCanvas : null;
            }
            float scale = 1f;
            // Ratio of vanilla to own scale factor, clamped to 0.25..8. For example, 1.5 against
            // 1.0 gives 1.5.
            if (vanillaCanvas != null && own != null && own.rootCanvas.scaleFactor > 0.01f)
                scale = Mathf.Clamp(vanillaCanvas.scaleFactor / own.rootCanvas.scaleFactor, 0.25f, 8f);
            // The UI-size setting is applied outside the start menu without the MaxSize cap. With
            // the 1.5 above and a size of 1.2 the result is 1.8.
            if (Plugin.UiSize != null && FejdStartup.instance == null) scale *= Plugin.UiSize.Value;
            return scale;
        }

        /// <summary>
        /// Cached cap and the time of its next refresh. The negative start time makes the first
        /// call compute the cap.
        /// </summary>
        static float maxCached = 1.6f, maxAt = -10f;
        /// <summary>
        /// Recomputes MaxUiSize at most every two seconds of unscaled time and otherwise returns
        /// the cached value.
        /// </summary>
        static float MaxSize()
        {
            if (Time.unscaledTime > maxAt) { maxAt = Time.unscaledTime + 2f; maxCached = MaxUiSize(); }
            return maxCached;
        }

        /// <summary>Largest size setting whose scale still fits the resolution after its fixed UI-size baseline.</summary>
        public static float MaxUiSize()
        {
            RectTransform self = Instance != null ? (RectTransform)Instance.transform : null;
            // Before a root exists, the upper bound of 1.6 is returned.
            if (self == null) return 1.6f;
            Canvas own = self.GetComponentInParent<Canvas>();
            float screen = own != null ? Mathf.Max(0.01f, own.rootCanvas.scaleFactor) : 1f;
            // Divides the UI-size setting back out of GuiScale to get the scale without the user's
            // size. With a GuiScale of 1.8 and a size of 1.2 the baseline is 1.5.
            float baseline = GuiScale(self) / (FejdStartup.instance == null && Plugin.UiSize != null
                ? Mathf.Max(0.01f, Plugin.UiSize.Value) : 1f);
            // Hull covering the 16:9 design area, so every window still fits
            float w = Screen.width / screen / Mathf.Max(0.01f, baseline), h = Screen.height / screen / Mathf.Max(0.01f, baseline);
            // Snapped down to steps of 0.05 within 0.6..1.6. With a screen factor of 1 and a
            // baseline of 1, 1920x1080 gives min(1.2, 1.2) = 1.2, and 1366x768 gives 0.853, which
            // becomes floor(17.07)/20 = 0.85.
            return Mathf.Clamp(Mathf.Floor(Mathf.Min(w / 1600f, h / 900f) * 20f) / 20f, 0.6f, 1.6f);
        }

        /// <summary>Applies the correction through UiRoot's anchor and pivot, then preserves visible window size.</summary>
        public static void FitToGuiScale(RectTransform rt)
        {
            // The cached vanilla canvas is refreshed at most once a second, or at once when it is
            // lost. It is shared with GuiScale.
            if (Time.unscaledTime >= nextScaleCheck || vanillaCanvas == null)
            {
                nextScaleCheck = Time.unscaledTime + 1f;
                Transform src = Hud.instance != null ? Hud.instance.transform : Menu.instance != null ? Menu.instance.transform : null;
                Canvas c = src != null ? src.GetComponentInParent<Canvas>() : null;
                vanillaCanvas = c != null ? c.rootCanvas : null;
            }
            Canvas own = rt.GetComponentInParent<Canvas>();
            float scale = 1f;
            if (vanillaCanvas != null && own != null && own.rootCanvas.scaleFactor > 0.01f)
                scale = Mathf.Clamp(vanillaCanvas.scaleFactor / own.rootCanvas.scaleFactor, 0.25f, 8f);
            // The UI-size setting applies only to the object carrying UiRoot and only outside the
            // start menu, capped by MaxSize. A size of 1.5 on a screen where the cap is 1.2 gives
            // 1.2.
            if (rt.GetComponent<UiRoot>() != null && Plugin.UiSize != null && FejdStartup.instance == null)
                scale *= Mathf.Min(Plugin.UiSize.Value, MaxSize());
            // The transform is rewritten only when the scale has moved by more than 0.001 or the
            // anchors are not yet centred. The stretch anchors set in Create trigger this on the
            // first call.
            if (Mathf.Abs(rt.localScale.x - scale) > 0.001f || rt.anchorMin != new Vector2(0.5f, 0.5f))
            {
                rt.anchorMax = rt.anchorMin = rt.pivot = new Vector2(0.5f, 0.5f); rt.anchoredPosition = Vector2.zero;
                rt.localScale = Vector3.one * scale;
            }
            // Divides the parent's size by the scale so the scaled root still covers the parent. A
            // 1920x1080 parent at scale 1.2 gives 1600x900.
            Vector2 vis = rt.parent.GetComponent<RectTransform>().rect.size / scale;
            Vector2 drift = rt.sizeDelta - vis;
            // Resized only when the drift exceeds 0.25 in squared length, which is half a unit.
            if (drift.sqrMagnitude > 0.25f) rt.sizeDelta = vis;
        }

        /// <summary>
        /// Shared by GuiScale, FitToGuiScale and MaxUiSize. nextScaleCheck starts at zero, so the
        /// first FitToGuiScale call looks the canvas up.
        /// </summary>
        static Canvas vanillaCanvas;
        static float nextScaleCheck;

        void OnDestroy()
        {
            // Only the registered instance clears the shared state, while hidden vanilla objects
            // are restored by any instance being destroyed.
            if (Instance == this) { Instance = null; Elements.Clear(); }
            VanillaHider.RestoreAll();
        }
    }
}
