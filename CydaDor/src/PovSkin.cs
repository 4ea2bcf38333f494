/*
 * Restyles another mod's inventory, hotbar, quick bar, map windows and tree windows in the
 * Runeheim look while PovLook.On holds, and calls RestoreAll when it turns off, the theme flips or
 * the appearance version changes. LateUpdate drives everything: a full pass every 0.25 s, quick
 * passes on every frame of a short burst after clicks, opening the bag or a rebuilt crafting list,
 * and a single pass that styles the closed inventory once per local player. Each pass calls Walk
 * on a root, which collects active images and texts, filters them through the cached Leave check
 * and styles what remains. Hidden graphics and the repair button are held in place by handlers
 * that run before every canvas render, subscribed in OnEnable and removed in OnDisable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Wears the Runeheim look over another mod's layout.
    ///
    /// While Path of Valheiman is active this restyles its inventory, hotbar
    /// and windows in the Runeheim look, and puts back what it changed once
    /// that mod is switched off.
    /// </summary>
    public partial class PovSkin : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; the static Dressing and SizedOnPurpose read through it and return false
        /// until an instance has awoken.
        /// </summary>
        private static PovSkin live;

        /// <summary>True while Runeheim is wearing the Path of Valheiman
        /// layout.</summary>
        public static bool Dressing { get { return live != null && live.applied; } }

        /// <summary>True for a text whose size the skin sets on purpose, so
        /// its size is left alone.</summary>
        public static bool SizedOnPurpose(TMP_Text t) { return live != null && live.rowNames.Contains(t); }

        public static bool OwnsStrip;

        /// <summary>
        /// Becomes true once any image has been styled, and gates RestoreAll and KeepRepair.
        /// </summary>
        private bool applied;
        /// <summary>
        /// Last PovTheme.Active value seen; a change forces a restore so the next pass restyles
        /// with the other look.
        /// </summary>
        private bool lastLook;

        /// <summary>
        /// Inventory visibility on the previous frame, used to catch open and close edges.
        /// </summary>
        private bool wasOpen;
        /// <summary>
        /// Player whose closed inventory has already been styled ahead; a new local player triggers
        /// another ahead pass.
        /// </summary>
        private Player prewarmedFor;
        /// <summary>
        /// Unscaled time until which every frame runs a pass instead of waiting for the 0.25 s
        /// tick.
        /// </summary>
        private float burstUntil;

        private float next;
        private float nextPrune;
        private HotkeyBar hotbar;
        private float nextCanvasScan;
        /// <summary>
        /// Instance ID of the crafting list's last row; together with listCount it forms the
        /// signature ListRebuilt compares.
        /// </summary>
        private int listLast;

        /// <summary>
        /// Recomputed every LateUpdate as on &amp;&amp; applied.
        /// </summary>
        private static bool freshOn;
        /// <summary>
        /// True during a pass run only because of a burst; false on timed passes and on the ahead
        /// pass.
        /// </summary>
        private bool quick;
        private CanvasGroup skillsGroup;
        private const float StripIcon = 58f;
        internal const float SkillsScale = 0.88f;
        private static RectTransform stripBkg;
        private static bool centerHooked;
        private GameObject gpFrame;
        private float nextCells;
        private bool gpReady;
        private bool gpSeen;
        private const float BandH = 52f;
        public const float SortRoom = 34f;
        private static TMP_Text bagTitle;
        private Vector2? playerHome;
        private Vector2 playerSet;
        private const string HotbarKey = "HUD hotbar slot ";
        private ValueTuple<RectTransform, float, float> bagBand;
        private RectTransform bagActions;
        public const float ActionW = 96f;
        public const float ActionH = 26f;
        public const float ActionGap = 10f;
        private RectTransform chestSort;
        private const float TabFrameInset = 6.5f;
        public const float TabIcon = 26f;
        public const float TabIconTop = 21f;
        public const float TabGap = 3f;
        private RectTransform gearButton;
        private RectTransform moveButton;
        private float nextHeaderLook;
        private Image resultIcon;
        private TMP_Text stationLevel;
        private CanvasGroup levelGroup;
        private Vector2? stationIconSize;
        public const float RowNameMax = 22f;
        public const float RowNameMin = 10f;
        public const float ListBandClear = 4f;
        public const float ListTopPad = 8f;
        public const float ListBorderIn = 4f;
        public const float ListIconGap = 3f;
        public const float ListNameGap = 6f;
        public const float ListIconScale = 0.8f;
        private int rowSig;
        private int rowsLast;
        private float rowsNext;
        private TMP_Text amountText;
        private float amountTextSize;
        private TextAlignmentOptions amountAlign;
        private Vector3 amountLeft;
        private Vector3 amountRight;
        private bool amountSpan;
        public const float AmountH = 40f;
        public const float AmountGap = 8f;
        public const float ArrowW = 32f;
        public const float NumberW = 48f;
        private ValueTuple<Vector2, Vector2, Vector2, Vector2, Vector2>? stationHome;
        private static System.Reflection.PropertyInfo pairRecipe;
        private float nextQuality;
        public const float QualitySize = 13f;
        private CanvasGroup repairBox;
        private Vector3? repairScale;
        private static bool repairHooked;
        private string tabSig;

        /// <summary>
        /// A later instance's Awake replaces the static reference.
        /// </summary>
        private void Awake() { live = this; }

        /// <summary>
        /// Zeroes the renderer alpha rather than disabling the object, and records the graphic so
        /// KeepHidden re-zeroes it if something raises the alpha again.
        /// </summary>
        private void Hide(Graphic g)
        {
            if (g == null) return;
            if (g.canvasRenderer.GetAlpha() != 0f) g.canvasRenderer.SetAlpha(0f);
            hidden.Add(g);
        }

        /// <summary>
        /// Removing from the set first stops KeepHidden from re-zeroing it; alpha goes back to 1,
        /// not to any earlier value.
        /// </summary>
        private void Unhide(Graphic g)
        {
            if (g == null) return;
            hidden.Remove(g);
            g.canvasRenderer.SetAlpha(1f);
        }

        /// <summary>True when the crafting list's rows changed since the
        /// last look.</summary>
        private bool ListRebuilt()
        {
            RectTransform root = InventoryGui.instance != null ? InventoryGui.instance.m_recipeListRoot : null;
            if (root == null) return false;
            int count = root.childCount;
            int last = count > 0 ? root.GetChild(count - 1).GetInstanceID() : 0;
            bool changed = count != listCount || last != listLast;
            listCount = count;
            listLast = last;
            return changed;
        }

        /// <summary>
        /// willRenderCanvases fires before each canvas render, after layout, so hiding and repair
        /// placement win over any changes made during the frame.
        /// </summary>
        private void OnEnable() { Canvas.willRenderCanvases += KeepHidden; Canvas.willRenderCanvases += KeepRepair; }

        private void OnDisable() { Canvas.willRenderCanvases -= KeepHidden; Canvas.willRenderCanvases -= KeepRepair; }

        /// <summary>
        /// Repositions the repair button only after it has been nudged once, and only while the
        /// skin is applied and the inventory is visible; errors go to RhSafe so the render callback
        /// never throws.
        /// </summary>
        private void KeepRepair()
        {
            try
            {
                if (!applied || !PovLook.On || !InventoryGui.IsVisible()) return;
                InventoryGui gui = InventoryGui.instance;
                RectTransform repair = gui != null && gui.m_repairButton != null ? (RectTransform)gui.m_repairButton.transform : null;
                if (repair != null && repair.gameObject.activeInHierarchy && nudged.ContainsKey(repair))
                    RepairByTabs(gui, repair);
            }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\PovSkin.cs", 90, "KeepRepair"); }
        }

        /// <summary>
        /// Destroyed graphics compare equal to null and are gathered into hiddenGone, then removed
        /// after the loop because the set cannot change while it is enumerated.
        /// </summary>
        private void KeepHidden()
        {
            if (hidden.Count == 0) return;
            hiddenGone.Clear();
            foreach (Graphic g in hidden)
            {
                if (g == null) hiddenGone.Add(g);
                else if (g.canvasRenderer.GetAlpha() != 0f) g.canvasRenderer.SetAlpha(0f);
            }
            foreach (Graphic g in hiddenGone) hidden.Remove(g);
        }

        private static bool Pov { get { return PovTheme.Active; } }

        /// <summary>
        /// Rebuilds both lists from scratch using FindObjectsOfType, which is why LateUpdate runs
        /// it at most every 2 s while a screen is open. PT_ root canvases are walked whole; for
        /// active PassiveTree canvases and the open large map only the parents of RefinedHeader
        /// objects count, minus names in TreeOwn or, on the map, parents not prefixed PT_.
        /// </summary>
        private void ScanCanvases()
        {
            povCanvases.Clear();
            treeWindows.Clear();
            foreach (Canvas canvas in FindObjectsOfType<Canvas>())
            {
                if (canvas == null || !canvas.isRootCanvas) continue;
                if (canvas.name.StartsWith("PassiveTree"))
                {
                    if (!canvas.isActiveAndEnabled) continue;
                    rtBuf.Clear();
                    canvas.GetComponentsInChildren<RectTransform>(false, rtBuf);
                    foreach (RectTransform rt in rtBuf)
                        if (rt.name == "RefinedHeader" && rt.parent != null && !TreeOwn.Contains(rt.parent.name))
                            treeWindows.Add(rt.parent);
                }
                else if (canvas.name.StartsWith("PT_"))
                {
                    povCanvases.Add(canvas);
                }
            }
            GameObject map = Minimap.instance != null ? Minimap.instance.m_largeRoot : null;
            if (map != null && map.activeInHierarchy)
            {
                rtBuf.Clear();
                map.GetComponentsInChildren<RectTransform>(false, rtBuf);
                foreach (RectTransform rt in rtBuf)
                    if (rt.name == "RefinedHeader" && rt.parent != null && rt.parent.name.StartsWith("PT_"))
                        treeWindows.Add(rt.parent);
            }
        }

        /// <summary>
        /// Checks t and up to eleven ancestors for a direct child named RefinedHeader and returns
        /// the first such transform, or null.
        /// </summary>
        private static Transform RefinedWindow(Transform t)
        {
            for (int depth = 0; t != null && depth < 12; t = t.parent, depth++)
                if (t.Find("RefinedHeader") != null) return t;
            return null;
        }

        /// <summary>
        /// A sprite named none counts the same as a null or nameless one.
        /// </summary>
        private static bool Unnamed(Sprite s) { return s == null || string.IsNullOrEmpty(s.name) || s.name == "none"; }

        /// <summary>
        /// Keeps the GoldBottom hue and replaces only its alpha.
        /// </summary>
        private static Color Line(float alpha) { return new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, alpha); }

        private void LateUpdate()
        {
            bool on;
            // An exception while reading the switch is treated as off.
            try { on = PovLook.On; }
            catch { on = false; }
            freshOn = on && applied;
            // While off, restore once if anything was applied and drop queued fresh graphics;
            // nothing else runs.
            if (!on)
            {
                if (applied) RestoreAll();
                fresh.Clear();
                return;
            }
            bool look = PovTheme.Active;
            if (look != lastLook)
            {
                if (applied) using (Perf.Time("pov restore look")) RestoreAll();
                lastLook = look;
            }
            if (Appearance.Version != lastAppearance)
            {
                // Restores only when a version was already recorded, so the first recorded version
                // causes no restore.
                if (applied && lastAppearance >= 0) using (Perf.Time("pov restore appearance")) RestoreAll();
                lastAppearance = Appearance.Version;
            }
            bool open = InventoryGui.instance != null && InventoryGui.IsVisible();
            // Opening the bag starts a one-second burst, and every open or close edge moves the
            // hotbar.
            if (open && !wasOpen) burstUntil = Time.unscaledTime + 1f;
            if (open != wasOpen) using (Perf.Time("pov hotbarunder")) HotbarUnderBag(open);
            wasOpen = open;
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || ZInput.GetButtonDown("Inventory"))
                burstUntil = Time.unscaledTime + 0.35f;
            // Max never shortens a running burst: with burstUntil 5.3 and now 5.0, max(5.3, 5.1)
            // keeps 5.3.
            if (open && ListRebuilt())
                burstUntil = Mathf.Max(burstUntil, Time.unscaledTime + 0.1f);
            bool burst = Time.unscaledTime < burstUntil;
            Player player = Player.m_localPlayer;
            // Runs with the bag closed, once per player, so the first open shows styled cells; the
            // timing is logged even when the pass throws.
            if (!open && player != null && prewarmedFor != player && InventoryGui.instance != null && InventoryGui.instance.m_inventoryRoot != null)
            {
                prewarmedFor = player;
                Stopwatch sw = Stopwatch.StartNew();
                quick = false;
                try
                {
                    Walk(InventoryGui.instance.m_inventoryRoot, false);
                    Strip(InventoryGui.instance);
                    if (hotbar == null && Hud.instance != null) hotbar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
                    if (hotbar != null) Walk(hotbar.transform, false);
                    applied = imgs.Count > 0;
                }
                catch (Exception e) { Plugin.Log.LogDebug("PoV skin ahead: " + e.Message); }
                Plugin.Log.LogInfo(string.Format("Path of Valheiman layout dressed ahead in {0} ms", sw.ElapsedMilliseconds));
            }
            // Hover and header buttons are handled every frame while open, outside the throttle
            // below.
            if (open) using (Perf.Time("pov striphover")) StripHover();
            if (open)
            {
                try { using (Perf.Time("pov headerbuttons")) HeaderButtons(); }
                catch (Exception e) { Plugin.Log.LogWarning("PoV header buttons: " + e.Message); }
            }
            try { using (Perf.Time("pov hudwatch")) HudWatch(); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\PovSkin.cs", 208, "LateUpdate"); }
            // With next 10.0, a frame at 9.9 inside a burst runs quick and leaves next alone; at
            // 10.0 the pass is due, next becomes 10.25 and quick is false.
            bool due = Time.unscaledTime >= next;
            if (!burst && !due) return;
            if (due) next = Time.unscaledTime + 0.25f;
            quick = !due;
            using (Perf.Time("pov skin"))
            {
                try
                {
                    InventoryGui gui = InventoryGui.instance;
                    if (gui != null && InventoryGui.IsVisible() && gui.m_inventoryRoot != null)
                    {
                        using (Perf.Time("pov walk inv")) Walk(gui.m_inventoryRoot, false);
                        using (Perf.Time("pov strip")) Strip(gui);
                        using (Perf.Time("pov fitskill")) FitSkillBoard(gui);
                        if (tabsToCenter.Count > 0) using (Perf.Time("pov centertabs")) CenterTabs();
                        try { using (Perf.Time("pov equaltabs")) EqualTabs(gui); }
                        catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\PovSkin.cs", 219, "LateUpdate"); }
                        KeepBagTitle();
                    }
                    // The hotbar is looked up including inactive objects but only walked while
                    // active.
                    if (hotbar == null && Hud.instance != null) hotbar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
                    if (hotbar != null && hotbar.isActiveAndEnabled)
                    {
                        using (Perf.Time("pov walk hotbar")) Walk(hotbar.transform, false);
                        using (Perf.Time("pov hotbarnums")) HotbarNumbers();
                    }
                    GameObject hudRoot = Hud.instance != null ? Hud.instance.m_rootObject : null;
                    if (hudRoot != null)
                    {
                        Transform quickBar = hudRoot.transform.Find("Valheiman food and arrows");
                        if (quickBar != null && quickBar.gameObject.activeInHierarchy)
                            using (Perf.Time("pov walk quick")) Walk(quickBar, false);
                    }
                    using (Perf.Time("pov guardian")) GuardianFrame();
                    bool screenOpen;
                    using (Perf.Time("pov canopen"))
                    {
                        // Any of these screens keeps the canvas rescan going; the map counts by
                        // its own activeSelf, not its hierarchy.
                        screenOpen = (gui != null && InventoryGui.IsVisible()) || PovBridge.ScreenOpen
                            || (Minimap.instance != null && Minimap.instance.m_largeRoot != null && Minimap.instance.m_largeRoot.activeSelf)
                            || PovBridge.LootFilterUp;
                    }
                    if (screenOpen && Time.unscaledTime >= nextCanvasScan)
                    {
                        nextCanvasScan = Time.unscaledTime + 2f;
                        using (Perf.Time("pov scancanvases")) ScanCanvases();
                    }
                    // Tree windows are walked with inTree set so their PassiveTree ancestry does
                    // not exclude them.
                    foreach (Canvas canvas in povCanvases)
                        if (canvas != null && canvas.isActiveAndEnabled) Walk(canvas.transform, false);
                    foreach (Transform window in treeWindows)
                        if (window != null && window.gameObject.activeInHierarchy) Walk(window, true);
                    // Logged only on the first pass that finds images while not yet applied.
                    if (!applied && imgs.Count > 0)
                        Plugin.Log.LogInfo(string.Format("Path of Valheiman layout: restyling in the Runeheim look ({0} pictures, {1} texts)", imgs.Count, txts.Count));
                    if (imgs.Count > 0) applied = true;
                    using (Perf.Time("pov prune")) Prune();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Path of Valheiman skin: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Cache key puts the instance ID in the upper bits and inTree in the lowest, so ID 5 gives
        /// 11 in tree mode and 10 otherwise. A hit counts only if the parent ID is unchanged and it
        /// is the same object, so reparenting re-evaluates; entries never expire and the cache is
        /// emptied past 30000.
        /// </summary>
        private bool Leave(UnityEngine.Component c, bool inTree)
        {
            Transform t = c.transform;
            int parentId = t.parent != null ? t.parent.GetInstanceID() : 0;
            long key = ((long)c.GetInstanceID() << 1) | (inTree ? 1L : 0L);
            ValueTuple<bool, int, UnityEngine.Component> hit;
            if (leave.TryGetValue(key, out hit) && hit.Item2 == parentId && ReferenceEquals(hit.Item3, c))
                return hit.Item1;
            bool skip = Skipped(t, inTree) || ForeignUi.Skip(t);
            if (leave.Count > 30000) leave.Clear();
            leave[key] = new ValueTuple<bool, int, UnityEngine.Component>(skip, parentId, c);
            return skip;
        }

        /// <summary>
        /// Unlike Leave, entries ignore the parent, expire 30 s after being computed, and the cache
        /// is emptied past 20000.
        /// </summary>
        private bool SkippedCached(Transform t, bool inTree)
        {
            ValueTuple<int, bool> key = new ValueTuple<int, bool>(t.GetInstanceID(), inTree);
            float now = Time.unscaledTime;
            ValueTuple<bool, float, Transform> hit;
            if (skipCache.TryGetValue(key, out hit) && hit.Item2 > now && ReferenceEquals(hit.Item3, t))
                return hit.Item1;
            bool skip = Skipped(t, inTree);
            if (skipCache.Count > 20000) skipCache.Clear();
            skipCache[key] = new ValueTuple<bool, float, Transform>(skip, now + 30f, t);
            return skip;
        }

        /// <summary>
        /// Climbs from t: an rhui_ name, a PassiveTree name outside tree mode, or any of the five
        /// inventory dialogs means skip; reaching the inventory root stops the climb with false, so
        /// nothing above it is checked.
        /// </summary>
        private static bool Skipped(Transform t, bool inTree = false)
        {
            InventoryGui gui = InventoryGui.instance;
            for (; t != null; t = t.parent)
            {
                string name = t.name;
                if (name.StartsWith("rhui_") || (!inTree && name.StartsWith("PassiveTree"))) return true;
                if (gui != null)
                {
                    if (t == gui.m_trophiesPanel?.transform || t == gui.m_achievementsPanel?.transform
                        || t == gui.m_skillsDialog?.transform || t == gui.m_textsDialog?.transform
                        || t == gui.m_variantDialog?.transform)
                        return true;
                }
                if (t == gui?.m_inventoryRoot) return false;
            }
            return false;
        }

        /// <summary>
        /// Styles queued graphics that are active and lie under the inventory root or hotbar,
        /// skipping others without removing them from the queue; image errors are logged, text
        /// errors are not caught.
        /// </summary>
        private void DressFresh()
        {
            InventoryGui gui = InventoryGui.instance;
            Transform inv = gui != null ? gui.m_inventoryRoot : null;
            Transform bar = hotbar != null ? hotbar.transform : null;
            if (inv == null && bar == null) return;
            using (Perf.Time("pov predraw"))
            {
                for (int i = 0; i < fresh.Count; i++)
                {
                    Graphic g = fresh[i];
                    if (g == null || !g.isActiveAndEnabled) continue;
                    Transform t = g.transform;
                    if (!((inv != null && t.IsChildOf(inv)) || (bar != null && t.IsChildOf(bar)))) continue;
                    if (Leave(g, false)) continue;
                    Image img = g as Image;
                    if (img != null)
                    {
                        try { StyleImage(img); }
                        catch (Exception e) { Plugin.Log.LogDebug("PoV skin " + img.name + ": " + e.Message); }
                        continue;
                    }
                    TMP_Text text = g as TMP_Text;
                    if (text != null) StyleText(text);
                }
            }
        }

        /// <summary>
        /// Only active components are collected, images before texts, into buffers cleared and
        /// refilled on each call.
        /// </summary>
        private void Walk(Transform root, bool inTree = false)
        {
            imgBuf.Clear();
            root.GetComponentsInChildren<Image>(false, imgBuf);
            foreach (Image img in imgBuf)
            {
                if (img == null || Leave(img, inTree)) continue;
                try { StyleImage(img); }
                catch (Exception e) { Plugin.Log.LogDebug("PoV skin " + img.name + ": " + e.Message); }
            }
            txtBuf.Clear();
            root.GetComponentsInChildren<TMP_Text>(false, txtBuf);
            foreach (TMP_Text text in txtBuf)
                if (text != null && !Leave(text, inTree)) StyleText(text);
        }
    }
}
