/*
 * Lets a gamepad work the inventory screen through the Pad layer, and holds back the game's own
 * gamepad handling while that is in use. Tick clears stray UI selection, pushes sub-tab changes
 * from MenuTabs to every registered root, and, at most once a second, looks for the inventory root
 * and the PlayerWindow root. Each root it finds is registered as a Pad group, along with the split
 * and skills dialogs. Active gates the input side. The Harmony patches below read it to reset
 * button presses, veto vanilla button shortcuts, hide the grid's own cursor and move dragged
 * items, so a single press is not handled twice. All state is static: the two roots, the search
 * and panel-list timers, and the cached panel list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CydaDor
{
    internal static class InventoryPad
    {
        /// <summary>
        /// True only when the inventory is visible and Pad.Using is set, and in addition either
        /// Plugin.OwnInventory is on or the POV view is open.
        /// </summary>
        public static bool Active
        {
            get
            {
                // If neither the own inventory nor the POV view applies, the result is false even
                // when a pad is in use.
                if (!Plugin.OwnInventory && !PovOpen)
                {
                    return false;
                }

                return InventoryGui.instance != null && InventoryGui.IsVisible() && Pad.Using;
            }
        }
        private static bool PovOpen => PovLook.On && InventoryGui.instance != null && InventoryGui.IsVisible();

        /// <summary>
        /// Cached result of Panels, rebuilt at most every two seconds; the same list instance is
        /// returned between rebuilds.
        /// </summary>
        private static readonly List<RectTransform> panels = new List<RectTransform>();
        /// <summary>
        /// Set once the PlayerWindow is found; from then on the per-second search skips it.
        /// </summary>
        private static RectTransform root;
        /// <summary>
        /// The game's m_inventoryRoot, registered as a Pad group the first time it is seen.
        /// </summary>
        private static RectTransform povRoot;
        /// <summary>
        /// Earliest unscaled time at which the root search may run again.
        /// </summary>
        private static float findAt;
        /// <summary>
        /// Earliest unscaled time at which Panels may rebuild its list.
        /// </summary>
        private static float listAt;
        /// <summary>
        /// Ensures the OwnHighlight names are registered only once.
        /// </summary>
        private static bool marked;
        /// <summary>
        /// Last sub-tab name pushed to the roots; null while the inventory is hidden.
        /// </summary>
        private static string subShown;

        public static void Tick()
        {
            if (Active)
            {
                // Clears any selection other than Pad's own so Unity navigation does not compete
                // with it. Objects with a TMP_InputField keep their selection so text entry still
                // works.
                EventSystem cur = EventSystem.current;
                GameObject sel = cur != null ? cur.currentSelectedGameObject : null;
                if (sel != null && sel != Pad.Selected && sel.GetComponent<TMP_InputField>() == null)
                {
                    cur.SetSelectedGameObject(null);
                }
            }

            if (povRoot != null || root != null)
            {
                // Null when the inventory is hidden, so closing it also clears the sub-tabs
                // through the same path.
                string shown = InventoryGui.instance != null && InventoryGui.IsVisible() ? MenuTabs.SubTabsName() : null;
                // Runs only on a change, so SubTabs and RefreshHints fire once per transition
                // rather than every tick.
                if (shown != subShown)
                {
                    subShown = shown;
                    // With no sub-tabs shown, the step callback is null as well.
                    Action<int> step = shown != null ? (Action<int>)MenuTabs.SubStep : null;
                    if (povRoot != null)
                    {
                        Pad.SubTabs(povRoot, step, shown);
                    }

                    if (root != null)
                    {
                        Pad.SubTabs(root, step, shown);
                    }

                    Pad.RefreshHints();
                }
            }

            // Once both roots are found, nothing else runs. Until then the search runs at most
            // once per second of unscaled time, so it keeps working while timeScale is zero.
            if (root != null && povRoot != null || Time.unscaledTime < findAt)
            {
                return;
            }

            findAt = Time.unscaledTime + 1f;
            if (!marked)
            {
                marked = true;
                // Type names handed to Pad.OwnHighlight in the single pass below.
                string[] ours = {
                    "RuneSlot", "SlotView", "WeaponSlotView", "PlateButton", "RuneButton", "IconButton", "FilterChip", "RowHover",
                    "DropdownItem", "RecipeRowView", "CraftLine", "SideEntry", "TrashSlot", "KitToggle", "EyeToggle",
                    "ClickRow", "RowClick", "SaveRow", "ServerRow", "WorldRow", "GroupHead", "PovLootCell", "PovHexSlot", "PovLookCell", "PovStatTile", "Socket", "SectionHead", "RowDriver"
                };
                foreach (string name in ours)
                {
                    Pad.OwnHighlight(name);
                }
            }

            if (povRoot == null && InventoryGui.instance != null)
            {
                RectTransform pr = InventoryGui.instance.m_inventoryRoot as RectTransform;
                if (pr != null)
                {
                    povRoot = pr;
                    // The group counts as open only while PovOpen holds. Back and MenuTabs.Step
                    // are passed in alongside it.
                    Pad.AddGroup(povRoot, Panels, () => PovOpen, Back, MenuTabs.Step);
                    Acts(povRoot);
                    AddSplit();
                    AddSkills();
                    Pad.Hints(povRoot, "Tabs");
                }
            }

            // Returning here stops FindObjectOfType, a full scene scan, from running again once
            // root is known.
            if (root != null)
            {
                return;
            }

            PlayerWindow pw = UnityEngine.Object.FindObjectOfType<PlayerWindow>();
            if (pw == null || pw.Rect == null)
            {
                return;
            }

            root = pw.Rect;
            Acts(root);
            // Besides the own-inventory setting and visibility, this group also needs root's
            // GameObject to be active in the hierarchy.
            Pad.AddGroup(root, Panels, () => Plugin.OwnInventory && InventoryGui.instance != null && InventoryGui.IsVisible() && root != null && root.gameObject.activeInHierarchy, Back, MenuTabs.Step);
            Pad.Hints(root, "Tabs");
            AddSplit();
            AddSkills();
        }

        /// <summary>
        /// Registers the split dialog with Pad. Its cancel action calls the private SplitCancel
        /// method through reflection, and any exception goes to RhSafe.Swallowed.
        /// </summary>
        private static void AddSplit()
        {
            SplitDialog sd = InventoryGui.instance != null ? InventoryGui.instance.m_splitDialog : null;
            if (sd == null)
            {
                return;
            }

            // Looked up once per registration and captured in the closure. If the lookup gives
            // null, the ?. below skips the call.
            MethodInfo cancel = AccessTools.Method(typeof(SplitDialog), "SplitCancel");
            Pad.Add(sd.transform as RectTransform, () => sd != null && sd.IsActive && sd.gameObject.activeInHierarchy, () =>
            {
                try
                {
                    cancel?.Invoke(sd, null);
                }
                catch (Exception ex)
                {
                    RhSafe.Swallowed(ex);
                }
            });
        }

        /// <summary>
        /// Registers the skills dialog so that cancelling calls its OnClose, with exceptions
        /// swallowed the same way.
        /// </summary>
        private static void AddSkills()
        {
            SkillsDialog sd = InventoryGui.instance != null ? InventoryGui.instance.m_skillsDialog : null;
            if (sd == null)
            {
                return;
            }

            Pad.Add(sd.transform as RectTransform, () => sd != null && sd.gameObject.activeInHierarchy, () =>
            {
                try
                {
                    sd.OnClose();
                }
                catch (Exception ex)
                {
                    RhSafe.Swallowed(ex);
                }
            });
        }

        private static void Acts(RectTransform r)
        {
            // A opens the options. The extra predicate asks InventoryOptions.Chosen, discarding
            // its out values.
            Pad.Act(r, RhPad.Button.A, "Options", InventoryOptions.Show, () => InventoryOptions.Chosen(out _, out _));
            Pad.Act(r, RhPad.Button.X, "Sort", InvActions.Sort);
        }

        /// <summary>
        /// Closes the strip pages and clears both POV page flags before hiding the inventory, so
        /// they do not reopen in a stale state.
        /// </summary>
        private static void Back()
        {
            StripPages.Close();
            PovPage.Open = false;
            PovPage.Loot = false;
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Hide();
            }
        }

        /// <summary>
        /// Collects the active CleanWindow and InventoryWindow rects, excluding root, plus the info
        /// panel when it is active. Between two-second rebuilds it returns the stale list
        /// unchanged.
        /// </summary>
        private static IEnumerable<RectTransform> Panels()
        {
            if (Time.unscaledTime >= listAt)
            {
                listAt = Time.unscaledTime + 2f;
                panels.Clear();
                foreach (UiElement ue in UnityEngine.Object.FindObjectsOfType<UiElement>())
                {
                    if ((ue is CleanWindow || ue is InventoryWindow) && ue.Rect != null && ue.Rect != root && ue.Rect.gameObject.activeInHierarchy)
                    {
                        panels.Add(ue.Rect);
                    }
                }

                // The bool casts use Unity's object check, so destroyed objects count as missing
                // rather than throwing.
                RectTransform info = (bool)InventoryGui.instance && (bool)InventoryGui.instance.m_infoPanel ? InventoryGui.instance.m_infoPanel.transform as RectTransform : null;
                if (info != null && info.gameObject.activeInHierarchy)
                {
                    panels.Add(info);
                }
            }

            return panels;
        }

        /// <summary>
        /// While Active, resets the A, X and Y button-down states, so vanilla code reading them
        /// later in the frame sees no press.
        /// </summary>
        private static void Clear()
        {
            try
            {
                if (!Active)
                {
                    return;
                }

                if (ZInput.GetButtonDown("JoyButtonA"))
                {
                    ZInput.ResetButtonStatus("JoyButtonA");
                }

                if (ZInput.GetButtonDown("JoyButtonX"))
                {
                    ZInput.ResetButtonStatus("JoyButtonX");
                }

                if (ZInput.GetButtonDown("JoyButtonY"))
                {
                    ZInput.ResetButtonStatus("JoyButtonY");
                }
            }
            catch (Exception ex)
            {
                RhSafe.Swallowed(ex);
            }
        }

        /// <summary>
        /// Runs Clear before InventoryGui.Update reads the buttons.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class NoVanillaPadClicks
        {
            private static void Prefix()
            {
                Clear();
            }
        }

        /// <summary>
        /// Before the grid's own gamepad step, clears A/X/Y and every direction so the vanilla grid
        /// cursor neither moves nor clicks.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
        private static class NoVanillaGridClicks
        {
            private static readonly string[] Dirs = {
                "JoyDPadLeft", "JoyDPadRight", "JoyDPadUp", "JoyDPadDown",
                "JoyLStickLeft", "JoyLStickRight", "JoyLStickUp", "JoyLStickDown"
            };
            private static void Prefix()
            {
                Clear();
                try
                {
                    if (Active)
                    {
                        foreach (string d in Dirs)
                        {
                            if (ZInput.GetButtonDown(d))
                            {
                                ZInput.ResetButtonStatus(d);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhSafe.Swallowed(ex);
                }
            }
        }

        [HarmonyPatch(typeof(UIGamePad), "ButtonPressed")]
        private static class NoVanillaShortcuts
        {
            /// <summary>
            /// Only a press that vanilla reported, on a UIGamePad under the inventory root, while
            /// Active, is turned into false. Buttons elsewhere are untouched.
            /// </summary>
            private static void Postfix(UIGamePad __instance, ref bool __result)
            {
                try
                {
                    if (!__result || !Active || InventoryGui.instance == null)
                    {
                        return;
                    }

                    Transform inv = InventoryGui.instance.m_inventoryRoot;
                    if (inv != null && __instance.transform.IsChildOf(inv))
                    {
                        __result = false;
                    }
                }
                catch (Exception ex)
                {
                    RhSafe.Swallowed(ex);
                }
            }
        }

        /// <summary>
        /// Reads InventoryGrid's private m_elements list.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements =
            RhSafe.FieldRef<InventoryGrid, List<InventoryElement>>("m_elements");

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class NoVanillaGridCursor
        {
            /// <summary>
            /// After each grid redraw, drops a foreign selection unless it is a focused input
            /// field; this check is stricter than Tick's. It then hides every element's m_selected
            /// marker so only Pad's highlight shows.
            /// </summary>
            private static void Postfix(InventoryGrid __instance)
            {
                try
                {
                    if (!Active)
                    {
                        return;
                    }

                    EventSystem esNow = EventSystem.current;
                    GameObject ours = Pad.Selected;
                    if (esNow != null && esNow.currentSelectedGameObject != null && esNow.currentSelectedGameObject != ours)
                    {
                        if (!(esNow.currentSelectedGameObject.GetComponent<TMP_InputField>()?.isFocused ?? false))
                        {
                            esNow.SetSelectedGameObject(null);
                        }
                    }

                    List<InventoryElement> elements = GridElements.Invoke(__instance);
                    // A null list, for example when the field could not be read, leaves the
                    // markers alone.
                    if (elements == null)
                    {
                        return;
                    }

                    foreach (InventoryElement e in elements)
                    {
                        if (e != null && e.m_selected != null && e.m_selected.activeSelf)
                        {
                            e.m_selected.SetActive(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhSafe.Swallowed(ex);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
        private static class DragOnChosen
        {
            private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo =
                RhSafe.FieldRef<InventoryGui, GameObject>("m_dragGo");

            /// <summary>
            /// After vanilla places the dragged item, moves it onto Pad's chosen element so the
            /// drag follows the pad instead of the mouse.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    if (!Active)
                    {
                        return;
                    }

                    GameObject dragGo = DragGo(__instance);
                    GameObject sel = Pad.Selected;
                    if (dragGo == null || sel == null || !(sel.transform is RectTransform rect))
                    {
                        return;
                    }

                    // rect.center is in local space, and TransformPoint turns it into a world
                    // position. For example, a 100×40 rect with its pivot at the bottom-left has a
                    // local center of (50,20), which is mapped into world space.
                    dragGo.transform.position = rect.TransformPoint(rect.rect.center);
                }
                catch (Exception ex)
                {
                    RhSafe.Swallowed(ex);
                }
            }
        }

        private static readonly string[] FejdDirs = {
            "JoyDPadLeft", "JoyDPadRight", "JoyDPadUp", "JoyDPadDown",
            "JoyLStickLeft", "JoyLStickRight", "JoyLStickUp", "JoyLStickDown"
        };

        [HarmonyPatch(typeof(FejdStartup), "UpdateGamepad")]
        private static class NoStartScreenPad
        {
            /// <summary>
            /// Does not check Active. Whenever Pad has a selection, direction presses are reset so
            /// the start screen's own gamepad navigation does not move as well.
            /// </summary>
            private static void Prefix()
            {
                try
                {
                    if (Pad.Selected == null)
                    {
                        return;
                    }

                    foreach (string d in FejdDirs)
                    {
                        if (ZInput.GetButtonDown(d))
                        {
                            ZInput.ResetButtonStatus(d);
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhSafe.Swallowed(ex);
                }
            }
        }
    }
}
