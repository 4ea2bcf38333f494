using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor {
    /// <summary>
    /// One tab row over whatever menu is open right now, for the two PoV
    /// characters. Lives inside the vanilla inventory group so it shows with
    /// it and never on the main menu, the death screen, or loading. Chest and
    /// crafting tabs only show while a chest can be in reach, from the one
    /// shared rule, so the z's tabs match these exactly.
    /// </summary>
    public class MenuTabs : MonoBehaviour {
        private readonly List<(Tab tab, TMP_Text label, RectTransform rect)> labels = new List<(Tab, TMP_Text, RectTransform)>();
        private string shownKey = "";
        /// <summary>
        /// Indexed by (int)Tab, so this order has to match the Tab enum exactly; adding or moving a
        /// tab means changing both.
        /// </summary>
        private static readonly string[] Names = { "Inventory", "Chest", "Crafting", "Skill tree", "Character", "Compendium", "Trophies" };

        /// <summary>The tab the player last chose, on the side they play.</summary>
        private static Tab chosen = Tab.Inventory;

        /// <summary>Set when a tab wants the vanilla Character view reopened once that panel has really finished closing.</summary>
        private static float pressCharacter = -1f;
        private static Tab focusTab;
        private static float focusAfter;
        private static float focusUntil = -1f;
        /// <summary>
        /// Which of a tab's buttons was pressed last time. A tab wants the
        /// menu's _current_ pair, and with Valheiman off that pair is the
        /// default upgrade and craft buttons while salvaging replaces them with
        /// two new ones, so the button that was just lit is not necessarily in
        /// the live list, and picking it off that list walked to the button
        /// that did not light. -1 until the player travels with the tab, which
        /// is the first button on a plain open.
        /// </summary>
        private static int craftAt = -1;

        /// <summary>Focus the first button of a tab once it can be walked to.</summary>
        private static void FocusSoon(Tab t) { focusTab = t; focusAfter = Time.unscaledTime + 0.15f; focusUntil = Time.unscaledTime + 1.5f; }

        private static readonly HarmonyLib.AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid = RhSafe.FieldRef<InventoryGui, InventoryGrid>("m_containerGrid");

        /// <summary>
        /// activeSelf, so the bar counts as shown even while a parent hides it.
        /// </summary>
        public static bool BarShown => inst != null && inst.bar != null && inst.bar.gameObject.activeSelf;
        /// <summary>The instance behind the tab bar and the walk between tabs: the bar itself needs an open menu to show, but the walk that reopens a menu has to know where it went first.</summary>
        private static MenuTabs inst;
        private RectTransform bar;
        private RectTransform underline;

        /// <summary>True while some menu this mod dresses is up, to hold its button tips off.</summary>
        public static bool MenuOpen { get { try { return MenuUp; } catch { return false; } } }

        /// <summary>True when the tab menu is the one on screen, the only one the tab bar and its tips belong to.</summary>
        private static bool Pov => PovLook.On;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so with the PoV look an open skill tree counts as a
        /// menu even while the inventory is not visible.
        /// </summary>
        private static bool MenuUp => Pov
            ? (InventoryGui.instance != null && InventoryGui.IsVisible() || PovTreePad.Open)
            : Plugin.OwnInventory && InventoryGui.instance != null && InventoryGui.IsVisible();

        /// <summary>Lets stepping the tabs before the bar has been built mark it.</summary>
        private void Awake() => inst = this;

        /// <summary>The tabs this menu offers right now, in the order they show.</summary>
        private static List<Tab> Tabs() {
            // Inventory always leads the row.
            List<Tab> t = new List<Tab> { Tab.Inventory };
            // The one test for whether any box is in reach here, the same one
            // that decides whether this game's own tab bar is up, so the mod's
            // tabs always show when the vanilla ones do and never when they
            // don't.
            if (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen()) t.Add(Tab.Chest);
            t.Add(Tab.Crafting);
            if (Pov && PovTreePad.Available) t.Add(Tab.SkillTree);
            if (Pov ? PovCharacterButton() != null : StripPages.Takes(StripPage.Character)) t.Add(Tab.Character);
            t.Add(Tab.Compendium);
            t.Add(Tab.Trophies);
            return t;
        }

        /// <summary>The tab that is really open now, which is not always the one chosen: a tab reopens the vanilla view underneath unless it owns that part.</summary>
        public static Tab Current {
            get {
                // The order of these tests matters: an open skill tree outranks everything, then
                // the strip pages, and only then the remembered choice.
                if (Pov && PovTreePad.Open) return Tab.SkillTree;
                if (!Pov && StripPages.Is(StripPage.Character)) return Tab.Character;
                if (StripPages.Is(StripPage.Compendium)) return Tab.Compendium;
                if (StripPages.Is(StripPage.Trophies) || StripPages.Is(StripPage.Achievements)) return Tab.Trophies;
                // PoV only: the character view counts as Character only while
                // it is the one actually showing.
                if (Pov && chosen == Tab.Character && CharacterShowing()) return Tab.Character;
                // Anything with a panel of its own is not the window this tab names.
                if (chosen == Tab.SkillTree || chosen == Tab.Compendium || chosen == Tab.Trophies || chosen == Tab.Character) return Tab.Inventory;
                // A chosen Chest falls back to Inventory once no container is open, so the bar
                // never marks a tab it does not show.
                if (chosen == Tab.Chest && (InventoryGui.instance == null || !InventoryGui.instance.IsContainerOpen())) return Tab.Inventory;
                return chosen;
            }
        }

        /// <summary>Move to the next or previous tab in the one menu that is open, for the side buttons and the digital ones.</summary>
        public static void Step(int d) {
            List<Tab> tabs = Tabs();
            // Current can name a tab this menu no longer offers, which gives -1; the walk then
            // counts from the first tab.
            int i = tabs.IndexOf(Current);
            if (i < 0) i = 0;
            // The list always holds Inventory, Crafting, Compendium and Trophies, so the count is
            // never zero. Adding the count keeps a step of -1 from the first tab on the last one.
            Go(tabs[(i + d + tabs.Count) % tabs.Count]);
        }

        /// <summary>
        /// Move between the windows this same tab holds, where more than one
        /// opens under it. That is trophies with achievements, inventory with
        /// talismans over it, and Crafting with the buttons of its own row.
        /// </summary>
        public static void SubStep(int d) {
            // With two pages here, either direction lands on the other one, so d is not read.
            if (Current == Tab.Trophies) {
                StripPages.Show(StripPages.Is(StripPage.Trophies) ? StripPage.Achievements : StripPage.Trophies);
                FocusSoon(Tab.Trophies);
                return;
            }
            // The talisman pages only belong to the inventory without the PoV look.
            if (Current == Tab.Inventory && !Pov && InventoryTabs.Shown) {
                InventoryTabs.Current = InventoryTabs.Current == InventoryTabs.Tab.Inventory ? InventoryTabs.Tab.Talismans : InventoryTabs.Tab.Inventory;
                FocusSoon(Tab.Inventory);
                return;
            }
            if (Current == Tab.Crafting) {
                List<Button> tabs = CraftTabs();
                if (tabs.Count < 2) return;
                // The walk takes one step from the window this tab right now
                // holds, and that window is whichever button was pressed last
                // time rather than which of the two buttons are live. With
                // Valheiman off the pair that is on screen are the default
                // upgrade and craft buttons, and a pick off that list skipped
                // the one that had been left showing, so the walk landed two
                // away from it.
                int shownCount = 0, shownAt = -1;
                // The vanilla row leaves the button of the window on show non-interactable, so
                // exactly one such button pins down where the walk stands; with none or several,
                // the remembered press or the row's own state decides instead.
                for (int i = 0; i < tabs.Count; i++) if (!tabs[i].interactable) { shownCount++; shownAt = i; }
                int at = shownCount == 1 ? shownAt : (craftAt >= 0 && craftAt < tabs.Count ? craftAt : OpenCraftTab(tabs));
                // Adding the count first keeps the index non-negative for a backward step: at 0, d
                // -1, three buttons gives (0 - 1 + 3) % 3 = 2, and at 2, d +1 gives 0.
                int next = (at + d + tabs.Count) % tabs.Count;
                Press(tabs[next].gameObject);
                craftAt = next;
                FocusSoon(Tab.Crafting);
            }
        }

        /// <summary>The open tab's panels' names, or null when it has just the one: what the tabs say about themselves, mods included.</summary>
        public static string SubTabsName() {
            Tab tab = Current;
            if (tab == Tab.Trophies) return "Trophies / Achievements";
            if (tab == Tab.Inventory && !Pov && InventoryTabs.Shown) return "Inventory / Talismans";
            if (tab == Tab.Crafting) {
                List<Button> tabs = CraftTabs();
                if (tabs.Count > 1) return string.Join(" / ", tabs.ConvertAll(b => {
                    // The button's own name where the window has one: the ones
                    // from vanilla and from mods read as the same letters.
                    TMP_Text t = b.GetComponentInChildren<TMP_Text>();
                    // Without a text child the GameObject name stands in.
                    return t != null ? t.text.Trim() : b.name;
                }));
            }
            return null;
        }

        /// <summary>Which Crafting button was left showing, with a full row of however many exist.</summary>
        private static int OpenCraftTab(List<Button> tabs) {
            InventoryGui gui = InventoryGui.instance;
            Button open = null;
            try {
                // The hosted lookups can throw; the error is swallowed and the row's own state
                // below decides.
                Button salvage = PovHosted.Tab(gui, "PT_TabSalvage");
                if (salvage != null && PovHosted.Salvaging(gui)) open = salvage;
                else if (gui.InUpradeTab()) open = gui.m_tabUpgrade;
                else if (gui.InCraftTab()) open = gui.m_tabCraft;
            } catch (Exception e) { RhSafe.Swallowed(e); }
            int i = open != null ? tabs.IndexOf(open) : -1;
            // Nothing matched: fall back to the first button in the row that
            // is not interactable, which is the one left showing.
            if (i < 0) i = tabs.FindIndex(b => !b.interactable);
            // With no match at all, the first button is taken.
            return i >= 0 ? i : 0;
        }
        /// <summary>The Crafting row's own buttons, across mods: every active button beside the vanilla upgrade tab.</summary>
        private static List<Button> CraftTabs() {
            List<Button> tabs = new List<Button>();
            InventoryGui gui = InventoryGui.instance;
            // The row is whatever holds the vanilla upgrade tab, so buttons other mods put beside
            // it are counted too.
            Transform row = gui != null && gui.m_tabUpgrade != null ? gui.m_tabUpgrade.transform.parent : null;
            if (row == null || !row.gameObject.activeInHierarchy) return tabs;
            foreach (Transform c in row) {
                Button b = c.GetComponent<Button>();
                if (b != null && c.gameObject.activeInHierarchy) tabs.Add(b);
            }
            // Ordered by position so a reordered row still comes out as it reads.
            tabs.Sort((a, b) => ((RectTransform)a.transform).position.x.CompareTo(((RectTransform)b.transform).position.x));
            return tabs;
        }

        public static void Go(Tab t) {
            try {
                InventoryGui gui = InventoryGui.instance;
                // The skill tree is its own panel: taking it off the strip is
                // what wipes the lines the strip froze while it was up, and
                // every other tab has to put it down again.
                if (t != Tab.SkillTree && PovTreePad.Open) {
                    PovTreePad.CloseTree();
                    if (gui != null && Player.m_localPlayer != null) gui.Show(null, 1);
                }
                // Set before any page opens, so Current already reads the new tab while the pages
                // below change.
                chosen = t;
                // Without the PoV look each page is a strip page of its own, so every tab only
                // opens or closes one and then waits for focus.
                if (!Pov) {
                    switch (t) {
                        case Tab.Character: StripPages.Show(StripPage.Character); break;
                        case Tab.Compendium: StripPages.Show(StripPage.Compendium); break;
                        case Tab.Trophies: StripPages.Show(StripPage.Trophies); break;
                        default: StripPages.Close(); break;
                    }
                    FocusSoon(t);
                    return;
                }
                switch (t) {
                    case Tab.SkillTree:
                        // No focus walk here: the tree panel takes the pointer itself.
                        StripPages.Close();
                        PovTreePad.OpenTree();
                        break;
                    case Tab.Compendium:
                        ShowCrafting();
                        StripPages.Show(StripPage.Compendium);
                        FocusSoon(t);
                        break;
                    case Tab.Trophies:
                        ShowCrafting();
                        StripPages.Show(StripPage.Trophies);
                        FocusSoon(t);
                        break;
                    case Tab.Character:
                        StripPages.Close();
                        // The switch is pressed from Update once it is active again, and the
                        // request is dropped after one second if it never is.
                        pressCharacter = Time.unscaledTime + 1f;   // after the crafting view has really closed
                        FocusSoon(t);
                        break;
                    case Tab.Crafting:
                        StripPages.Close();
                        ShowCrafting();
                        // Back to -1 so the next sub-step finds its place from the row itself
                        // rather than an older press.
                        craftAt = -1;   // the default upgrade button, the one the walk's first step has to land on
                        Pad.Focus(FirstRecipe());   // its own recipe column, where its buttons walk on from
                        break;
                    case Tab.Chest:
                        StripPages.Close();
                        ShowCrafting();
                        // The container grid is private to InventoryGui and read through the field
                        // reference.
                        Pad.Focus(FirstSlot(InventoryGui.instance != null ? ContainerGrid(InventoryGui.instance) : null));
                        break;
                    default:
                        StripPages.Close();
                        ShowCrafting();
                        Pad.Focus(FirstSlot(InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null));
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Menu tabs: " + e.Message); }
        }

        /// <summary>The part of the menu the paper doll lives in, which carries Valheiman's own switch buttons.</summary>
        private static Transform Equipment() => InventoryGui.instance != null && InventoryGui.instance.m_inventoryRoot != null
            ? InventoryGui.instance.m_inventoryRoot.Find("Valheiman equipment") : null;

        /// <summary>Valheiman's Character button, the switch across to its character view and back.</summary>
        private static GameObject PovCharacterButton() => EquipmentSwitch("Character");

        /// <summary>Valheiman's Crafting button, which puts the item view up instead.</summary>
        private static GameObject PovCraftingButton() => EquipmentSwitch("Crafting");

        private static GameObject EquipmentSwitch(string name) {
            Transform eq = Equipment();
            if (eq == null) return null;
            foreach (Transform c in eq) {
                if (c.name == name && c.GetComponent<Button>() != null) return c.gameObject;
            }
            return null;
        }

        /// <summary>True while what is on screen is Valheiman's character view rather than the regular panel.</summary>
        private static bool CharacterShowing() => InventoryGui.instance != null && InventoryGui.instance.m_crafting != null
            && !InventoryGui.instance.m_crafting.gameObject.activeInHierarchy && !StripPages.AnyOpen;

        /// <summary>Puts the crafting half back if a tab left the character view up, so the menu underneath is the one that was asked for rather than whichever it shows at rest.</summary>
        private static void ShowCrafting() {
            // Only presses when the character view is up; otherwise the menu already shows the
            // crafting half.
            if (CharacterShowing()) Press(PovCraftingButton());
        }

        /// <summary>Presses a button the way the player does.</summary>
        private static void Press(GameObject go) {
            // A null target or no event system is ignored rather than raising.
            if (go == null || EventSystem.current == null) return;
            PointerEventData ev = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            ExecuteEvents.Execute(go, ev, ExecuteEvents.pointerClickHandler);
        }

        /// <summary>An inventory grid's first slot, top left, which is where its own cells walk on from.</summary>
        private static GameObject FirstSlot(InventoryGrid grid) {
            if (grid == null) return null;
            Transform root = grid.transform.Find("Root");
            // The grid's cells sit under a child named Root, and the first of them is taken as top
            // left.
            return root != null && root.childCount > 0 ? root.GetChild(0).gameObject : null;
        }

        /// <summary>The top recipe button of whatever recipe tab is on.</summary>
        private static GameObject FirstRecipe() {
            InventoryGui gui = InventoryGui.instance;
            RectTransform list = gui != null ? gui.m_recipeListRoot : null;
            if (list == null) return null;
            // The first active child, so entries hidden for this tab are skipped.
            foreach (Transform t in list) if (t.gameObject.activeInHierarchy) return t.gameObject;
            return null;
        }

        /// <summary>A focusable element on the page a tab holds.</summary>
        private static GameObject FirstOf(Tab t) {
            // Without the PoV look the tab pages are the mod's own windows,
            // found in its element list.
            RectTransform w = null;
            // float.MinValue lets every x through; only the Character tab raises it.
            float minRight = float.MinValue;
            InventoryGui gui = InventoryGui.instance;
            if (!Pov) {
                switch (t) {
                    case Tab.Inventory: w = Window<PlayerWindow>(); break;
                    case Tab.Chest: w = Window<ChestPanel>() ?? Window<ContainerWindow>(); break;
                    case Tab.Crafting: w = Window<CraftPanel>() ?? Window<CraftingWindow>(); break;
                    default:
                        foreach (UiElement ui in UiRoot.Elements) {
                            // The loop does not stop at the first match, so if several open strip
                            // windows match, the last in the list wins.
                            if (ui is StripPageWindow sw && sw.Rect != null && sw.Rect.gameObject.activeInHierarchy && StripPages.Is(sw.Kind)) w = sw.Rect;
                        }
                        break;
                }
                if (w == null) return null;
                // The place a window starts is its first visible element, top
                // left, so a tab lands there with the previously focused
                // element only if its old position still had something under it.
                if (t == Tab.Inventory || t == Tab.Chest) {
                    GameObject best = null;                       // top row, left first
                    Vector3 bp = default;
                    foreach (RuneSlot sl in w.GetComponentsInChildren<RuneSlot>()) {
                        Vector3 p = sl.transform.position;
                        // Same rule as the generic pick below: higher by more than 2 units wins,
                        // otherwise the left one in the same row.
                        if (best == null || p.y > bp.y + 2f || (Mathf.Abs(p.y - bp.y) <= 2f && p.x < bp.x)) {
                            best = sl.gameObject;
                            bp = p;
                        }
                    }
                    // A window with no RuneSlot at all falls through to the generic scan below.
                    if (best != null) return best;
                }
            }
            else {
                switch (t) {
                    case Tab.Compendium: case Tab.Trophies:
                        foreach (UiElement ui in UiRoot.Elements) {
                            if (ui is StripPageWindow sw && sw.Rect != null && sw.Rect.gameObject.activeInHierarchy && StripPages.Is(sw.Kind)) w = sw.Rect;
                        }
                        break;
                    case Tab.Crafting: {
                        GameObject first = FirstRecipe();
                        if (first != null) return first;
                        w = gui != null && gui.m_crafting != null ? gui.m_crafting : null;
                        break;
                    }
                    case Tab.Character: {
                        // The paper doll's own buttons: the hosted character
                        // root covers the whole centre, so candidates are taken
                        // only from right of the switch column.
                        w = gui != null ? gui.m_inventoryRoot as RectTransform : null;
                        GameObject sw = PovCharacterButton();
                        if (sw == null) return null;
                        Vector3[] cn = new Vector3[4];
                        ((RectTransform)sw.transform).GetWorldCorners(cn);
                        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                        // cn[2].x is the button's right edge; 10 more keeps the switch column
                        // itself out.
                        minRight = cn[2].x + 10f;               // right of the button column
                        break;
                    }
                }
            }
            if (w == null) return null;
            Transform info = gui != null && gui.m_infoPanel != null ? gui.m_infoPanel.transform : null;
            GameObject best2 = null;                       // top row, left first
            Vector3 bp2 = default;
            foreach (MonoBehaviour b in w.GetComponentsInChildren<MonoBehaviour>()) {
                if (b == null || !b.isActiveAndEnabled || !(b is IPointerClickHandler)) continue;
                if (b is Selectable sel && !sel.interactable) continue;
                if (b is ScrollRect) continue;                // any list's viewport is as tall as the list
                RectTransform rt = b.transform as RectTransform;
                if (rt == null || rt == w) continue;          // the window's own title bar, not part of the list
                // Anything under 8 units either way is skipped.
                if (rt.rect.width < 8f || rt.rect.height < 8f) continue;   // list panes, these call back for every move
                if (info != null && rt.IsChildOf(info)) continue;          // the vanilla info panel rides in character view
                if (rt.name == "Valheiman equipment" || b.GetComponent<TMP_InputField>() != null || b.GetComponentInParent<TMP_InputField>() != null) continue;
                // The close button sits in the top right corner, so it would
                // win the top row over the list it closes.
                if (rt.name.Contains("Close")) continue;
                Vector3 p = rt.position;
                if (p.x < minRight) continue;                 // left of the switch column
                // Rows within 2 units of height count as the same row, so a slot at y 100 and one
                // at y 101.5 are compared by x alone and the left one wins.
                if (best2 == null || p.y > bp2.y + 2f || (Mathf.Abs(p.y - bp2.y) <= 2f && p.x < bp2.x)) {
                    best2 = b.gameObject;
                    bp2 = p;
                }
            }
            return best2;
        }

        private static RectTransform Window<T>() where T : UiElement {
            foreach (UiElement u in UiRoot.Elements) {
                if (u is T && u.Rect != null && u.Rect.gameObject.activeInHierarchy) return u.Rect;
            }
            return null;
        }

        private void Update() {
            try {
              // A deadline at or below zero means no press is waiting.
              if (pressCharacter > 0f) {
                // The character view's switch, once the crafting half has really
                // gone. The same deadline as the focus walk below: without it a
                // one frame miss is never pressed and never forgotten, and a
                // later move opens the window when nothing was just asked for.
                GameObject sw = PovCharacterButton();
                if (sw != null && sw.activeInHierarchy) {
                    Press(sw);
                    pressCharacter = -1f;
                } else if (Time.unscaledTime > pressCharacter) {
                    pressCharacter = -1f;
                }
              }
              // FocusSoon waits 0.15 s before the first try and keeps trying until 1.5 s have
              // passed; focusUntil at -1 means no walk is waiting.
              if (focusUntil > 0f && Time.unscaledTime >= focusAfter) {
                // Land on the open window's own first button once that window is
                // in the scene (its elements are built when the menu first shows),
                // and give up if it never does so a dead pointer cannot follow an
                // old tab around.
                GameObject first = FirstOf(focusTab);
                if (first != null) { Pad.Focus(first); focusUntil = -1f; }
                else if (Time.unscaledTime > focusUntil) {
                    focusUntil = -1f;
                    // A panel with no list of its own (the skill tree's tray)
                    // still wants the pointer on the inventory it sits beside.
                    GameObject inv = Pov ? FirstSlot(InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null) : FirstOf(Tab.Inventory);
                    if (inv != null) Pad.Focus(inv);
                }
              }
              UnderMenu(MenuUp);
              // The bar only shows while a menu is up and the pad is the input in use.
              bool shown = MenuUp && Pad.Using;
              if (bar == null) {
                // The row is built the first time it is wanted, and not before.
                if (!shown || UiRoot.Instance == null) return;
                Build();
              }
              if (bar.gameObject.activeSelf != shown) bar.gameObject.SetActive(shown);
              // Hiding the bar also puts the page back where it was.
              if (!shown) { ShiftPovScreen(false); return; }
              Refresh();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Menu tabs bar: " + e.Message); bar = null; }
        }

        /// <summary>
        /// 54 units of room at the bar's scale, converted to the page's own units in
        /// ShiftPovScreen.
        /// </summary>
        public const float Room = 54f;                  // the page is shifted down by this much, the screen does not bulge
        private const float BandH = 44f;
        private const float LabelH = 34f;
        private const float Gap = 40f;
        private const float Side = 34f;                 // the stone page's left margin
        private const float TopGap = 6f;                // between the live menu's top edge and the bar

        /// <summary>True while the menu room belongs to this bar outside the PoV look.</summary>
        public static bool RoomNeeded => !Pov && BarShown;

        private Image mark;
        private Image band, ruleTop, ruleBottom;
        private RectTransform shifted;                      // the strip the page has been moved down
        private Vector2 shiftHome, shiftSet;
        private bool shiftOn;
        // What this mod covered when the menu went up, to put back. CanvasGroups
        // rather than deactivation, so the elements stay where the game built
        // them. Covering is looked at again once a second while the menu is up.
        private bool underOn;
        private float underLook;
        /// <summary>
        /// Valheiman's own strip of points behind the tree panel, found once
        /// by name because the mod carries no component of its own here to find.
        /// </summary>
        private GameObject povPoints;
        private readonly List<UnityEngine.CanvasGroup> hidden = new List<UnityEngine.CanvasGroup>();

        /// <summary>Cover the minimap, the crosshair, the point strip and the plugin's own minimap frame while the menu is up: they read straight on top of a tab window.</summary>
        private void UnderMenu(bool on) {
            // Nothing happens unless the state flips, or the menu is still up and the one-second
            // relook is due.
            if (on == underOn && (!on || Time.unscaledTime < underLook)) return;
            underOn = on;
            underLook = Time.unscaledTime + 1f;
            // Destroying the added groups is what shows the covered parts again.
            if (!on) { foreach (CanvasGroup g in hidden) if (g != null) Destroy(g); hidden.Clear(); return; }
            void Hide(GameObject go) {
                // An object that already carries a CanvasGroup is left alone, so the list only
                // ever holds groups this class added and destroying them on close removes nothing
                // of the game's.
                if (go == null || go.GetComponent<CanvasGroup>() != null) return;
                CanvasGroup g = go.AddComponent<CanvasGroup>();
                g.alpha = 0f; g.blocksRaycasts = false; g.interactable = false;
                hidden.Add(g);
            }
            if (Minimap.instance != null) Hide(Minimap.instance.m_smallRoot);
            if (Hud.instance != null && Hud.instance.m_crosshair != null) Hide(Hud.instance.m_crosshair.gameObject);
            // The point strip follows the cursor point and draws its numbers
            // over the menu, so it is put down while the menu is open.
            if (povPoints == null) povPoints = GameObject.Find("PassiveTreeHud");
            if (povPoints != null) Hide(povPoints);
            foreach (UiElement ui in UiRoot.Elements) if (ui is MinimapFrame m && m != null) Hide(m.gameObject);
        }

        private void Build() {
            // Anchored and pivoted at the top centre, so the bar grows evenly out from the middle
            // as tabs come and go.
            bar = UiUtil.NewRect("rhui_MenuTabs", UiRoot.Instance.transform);
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 1f);
            bar.pivot = new Vector2(0.5f, 1f);

            band = UiUtil.NewImage("Band", bar, Color.white);
            band.raycastTarget = false;
            UiUtil.Stretch(band.rectTransform);

            ruleTop = UiUtil.NewImage("RuleTop", bar, Color.white);
            ruleTop.raycastTarget = false;
            ruleBottom = UiUtil.NewImage("RuleBottom", bar, Color.white);
            ruleBottom.raycastTarget = false;

            mark = UiUtil.NewImage("Chosen", bar, Color.white);
            mark.raycastTarget = false;

            Image under = UiUtil.NewImage("Underline", bar, UiStyle.Hover);
            underline = under.rectTransform;
            under.raycastTarget = false;
        }

        private void Refresh() {
            ShiftPovScreen(true);
            List<Tab> tabs = Tabs();
            Tab cur = Current;
            int look = UiLook.Current;
            // The labels are rebuilt only when the offered tabs, the current tab, the tree's
            // state, the look or the appearance change.
            string key = string.Join(",", tabs) + "|" + cur + "|" + PovTreePad.Open + "|" + look + "|" + Appearance.Version;
            if (key == shownKey) return;
            shownKey = key;

            // The old labels go with every rebuild, so the list always holds just the labels on
            // the bar now.
            foreach (var l in labels) if (l.rect != null) Destroy(l.rect.gameObject);
            labels.Clear();

            float x = Side;
            foreach (Tab t in tabs) {
                TMP_Text label = UiParts.Label(bar, Names[(int)t].ToUpperInvariant(), 16, t == cur ? UiStyle.Hover : UiStyle.Rest, TextAnchor.MiddleCenter);
                label.characterSpacing = 4f;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.raycastTarget = true;
                // Four units over the text's preferred width, so spaced capitals are not clipped.
                float w = label.GetPreferredValues().x + 4f;
                RectTransform rt = label.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(w, LabelH);
                rt.anchoredPosition = new Vector2(x, 0f);
                Tab keep = t;
                label.gameObject.AddComponent<TabClick>().Run = () => Go(keep);
                labels.Add((t, label, rt));
                x += w + Gap;
            }
            // Left margin, labels with one gap between each, right margin: labels 100 and 80 wide
            // give 34 + 100 + 40 + 80 + 34 = 288.
            float width = x - Gap + Side;
            bar.sizeDelta = new Vector2(width, BandH);
            bool treeOpen = PovTreePad.Open;
            // Sat just above the page it names, lower while the skill tree is up.
            bar.pivot = new Vector2(0.5f, 1f);
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 1f);
            // 118 down while the skill tree is open, 6 otherwise.
            bar.anchoredPosition = new Vector2(0f, treeOpen ? -118f : -TopGap);

            Dress(look, width, cur);
        }

        private void Dress(int look, float w, Tab cur) {
            (Tab tab, TMP_Text label, RectTransform rect) chosenL = default;
            // The rule lines are a HUD element of the stone tablet's own art,
            // gold at the top and at the bottom.
            void Line(Image img, float y) {
                RectTransform rt = img.rectTransform;
                rt.pivot = new Vector2(0.5f, y);
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, y);
                rt.sizeDelta = new Vector2(w, 2f);
                rt.anchoredPosition = Vector2.zero;
                img.sprite = ShapeArt.HRule(w, 2f);
                img.color = y > 0.5f ? ShapeArt.GoldTop : ShapeArt.GoldBottom;
                img.enabled = true;
            }
            void Behind(Sprite sp, Color v, float pad) {
                if (chosenL.rect == null || sp == null) { mark.enabled = false; return; }
                // The focus strip sits behind the chosen label, a little wider
                // than the label on each side.
                RectTransform rt = mark.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                // The strip overhangs the label by pad on each side: a 100 wide label with pad 20
                // gives a 140 wide strip starting 20 to its left.
                rt.sizeDelta = new Vector2(chosenL.rect.sizeDelta.x + pad * 2f, LabelH + 2f);
                rt.anchoredPosition = new Vector2(chosenL.rect.anchoredPosition.x - pad, 0f);
                mark.sprite = sp;
                mark.color = v;
                mark.enabled = true;
                // Just above the band, so the strip sits behind the labels but in front of the
                // band.
                mark.transform.SetSiblingIndex(band.transform.GetSiblingIndex() + 1);
            }
            foreach (var l in labels) if (l.tab == cur) chosenL = l;
            Image ul = underline.GetComponent<Image>();

            if (look == UiLook.Pov) {
                // The backpacking look wears its own window art where the
                // theme carries one.
                Sprite screen = PovTheme.Window(w, BandH);
                // With no theme art this look falls through to the default dark band below.
                if (screen != null) {
                    band.sprite = screen;
                    band.color = Color.white;
                    band.type = Image.Type.Simple;
                    ruleTop.enabled = ruleBottom.enabled = false;
                    ul.enabled = false;
                    // The 24 extra width is the 12 of pad on each side passed below.
                    float ww = chosenL.rect != null ? chosenL.rect.sizeDelta.x + 24f : 0f;
                    Behind(chosenL.rect != null ? PovTheme.Button(ww, LabelH + 2f, "pressed") : null, Color.white, 12f);
                    // Moved to the front of the sibling list so the band draws under everything
                    // else on the bar.
                    band.transform.SetAsFirstSibling();
                    return;
                }
            }
            if (look == UiLook.Elden) {
                // Elden Ring's banner: the game's own title bar with a soft
                // brightness falloff behind the focused tab.
                band.sprite = EldenTheme.Band(w, BandH);
                band.color = new Color(0f, 0f, 0f, 0.92f);
                band.type = Image.Type.Simple;
                foreach ((Image line, float y) in new[] { (ruleTop, 1f), (ruleBottom, 0f) }) {
                    RectTransform lrt = line.rectTransform;
                    lrt.pivot = new Vector2(0.5f, y);
                    lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, y);
                    lrt.sizeDelta = new Vector2(w, 1.5f);
                    lrt.anchoredPosition = Vector2.zero;
                    // Alpha follows sin^1.6 across the width, sampled at pixel centres, so the
                    // rule is full in the middle and fades to nothing at both ends.
                    line.sprite = ShapeArt.Custom("er_tabrule", w, 1.5f, (px, py, pw, ph) => new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Sin(Mathf.PI * (px + 0.5f) / pw), 1.6f)), true);
                    line.color = new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 0.55f);
                    line.enabled = true;
                }
                ul.enabled = false;
                // Label width plus one Gap, which the pad of 20 splits evenly either side.
                float gw = chosenL.rect != null ? chosenL.rect.sizeDelta.x + Gap : 0f;
                Behind(chosenL.rect != null ? EldenTheme.RectGlow(gw, LabelH + 2f) : null, new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 0.45f), 20f);
                band.transform.SetAsFirstSibling();
                return;
            }
            // Every other look: a dark band with gold rules above and below,
            // a soft glow behind the chosen tab and an underline under it.
            band.sprite = ShapeArt.HFadeRound(w, BandH, 6f, new Color(0.03f, 0.04f, 0.06f, 0.92f), 0.82f, 1f);
            band.color = Color.white;
            band.type = Image.Type.Simple;
            Line(ruleTop, 1f);
            Line(ruleBottom, 0f);
            float mw = chosenL.rect != null ? chosenL.rect.sizeDelta.x + Gap : 0f;       // clears the label's own bed each way
            Behind(chosenL.rect != null ? ShapeArt.HFadeRound(mw, LabelH + 2f, 4f, UiStyle.Hover, 0.4f, 1f) : null, new Color(1f, 1f, 1f, 0.16f), 20f);
            if (chosenL.rect != null) {
                RectTransform ur = underline;
                ur.anchorMin = ur.anchorMax = new Vector2(0f, 0.5f);
                ur.pivot = new Vector2(0f, 0.5f);
                ur.sizeDelta = new Vector2(chosenL.rect.sizeDelta.x, 1.5f);
                // Half the label height less 4: with 34 that is 13 below the centre line.
                ur.anchoredPosition = new Vector2(chosenL.rect.anchoredPosition.x, -(LabelH * 0.5f - 4f));
                ul.color = UiStyle.Hover;
                ul.enabled = true;
            } else {
                ul.enabled = false;
            }
            band.transform.SetAsFirstSibling();
        }

        /// <summary>Shifts the menu's own strip down by the tab band's height, which moves the whole vanilla page together (titles, icons, hover descriptions), and puts it back when the skill tree goes up, this row goes away, or the menu does.</summary>
        private void ShiftPovScreen(bool on) {
            InventoryGui gui = InventoryGui.instance;
            RectTransform strip = gui != null ? gui.m_inventoryRoot as RectTransform : null;
            bool want = on && Pov && !PovTreePad.Open && strip != null && bar != null;
            // The page is put back only if it still sits where this class put it, so a move made
            // since by something else is kept.
            if (shifted != null && (!want || shifted != strip)) {
                if (shifted.anchoredPosition == shiftSet) shifted.anchoredPosition = shiftHome;
                shifted = null;
                shiftOn = false;
            }
            if (!want) return;

            // The room in the strip's own units is its height on screen over
            // the scale of the strip's parent.
            RectTransform page = strip;
            float s = bar.lossyScale.y > 0f ? bar.lossyScale.y : 1f;
            float parentS = page.parent != null ? page.parent.lossyScale.y : 1f;
            // Bar scale 0.8 and parent scale 0.5 give 54 * 0.8 / 0.5 = 86.4 units; the floor on
            // the divisor keeps a zero scale from dividing by zero.
            float room = Room * s / Mathf.Max(0.0001f, parentS);
            // A new home is taken on the first shift, or when something else has moved the page
            // off the shifted spot since.
            if (!shiftOn || page.anchoredPosition != shiftSet) { shiftHome = page.anchoredPosition; shiftOn = true; }
            shiftSet = shiftHome - new Vector2(0f, room);
            if (page.anchoredPosition != shiftSet) page.anchoredPosition = shiftSet;
            shifted = page;
        }

        private void OnDisable() {
            // Puts back the page and the covered overlays when the component goes away while the
            // menu is up.
            ShiftPovScreen(false);
            UnderMenu(false);
        }

        /// <summary>One tab name, clickable with the left mouse button.</summary>
        private class TabClick : MonoBehaviour, IPointerClickHandler {
            public Action Run;
            /// <summary>
            /// Only the left button runs the tab; other buttons do nothing.
            /// </summary>
            public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Run?.Invoke(); }
        }

        /// <summary>
        /// The order here is the index into Names, so keep the two lists in step.
        /// </summary>
        public enum Tab { Inventory, Chest, Crafting, SkillTree, Character, Compendium, Trophies }
    }
}
