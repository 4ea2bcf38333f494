/*
 * Skins another mod's level, class, equipment and status screens, found by name under the Jotunn
 * front GUI, and hangs its own plates, tabs and text copies off them. Each LateUpdate looks the
 * screens up again when a reference is missing or a second has passed. If the skin is off it
 * restores everything once; if on, it paints whichever screens are active, and pre-skins the level
 * screen while it is closed. Every text touched is hidden behind a TextMeshPro mirror child, and
 * original fonts, colours, button transitions, slot sprites and wood states are recorded so
 * RestoreAll can put them back. SkinLevel sets the shared compact flag that Mirror later reads, so
 * it must run before that screen's texts are mirrored.
 */
using BepInEx;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using TMPro;

namespace CydaDor
{
    /// <summary>
    /// Paints Runeheim Souls' level, class, equipment and status screens. The wooden panels become themed plates, the
    /// talisman and spirit pages get their own tabs, stat lines are split into name-value pairs, and every change is
    /// remembered so it can be undone when the skin is turned off.
    /// </summary>
    public class SoulsSkin : MonoBehaviour
    {
        /// <summary>
        /// Recomputed on every LateUpdate while the skin is on: true while the level panel or the
        /// class panel is active in the hierarchy, and forced to false when the skin is off.
        /// </summary>
        public static bool ScreenOpen;

        /// <summary>
        /// First Image child of the level screen, hidden while skinned; woodWas holds its enabled
        /// state from the moment it was found, for RestoreAll.
        /// </summary>
        Image wood;
        bool woodWas;
        /// <summary>
        /// Direct child of the level screen that carries the wood Image; the plate, well, tabs and
        /// custom pages are all created under it.
        /// </summary>
        RectTransform panel;

        /// <summary>
        /// Set by every skinning step and cleared by RestoreAll, so turning the skin off restores
        /// once rather than on every frame.
        /// </summary>
        bool applied;
        /// <summary>
        /// Unscaled time of the next Find pass, so lookups keep running while the game's time scale
        /// is zero.
        /// </summary>
        float nextLook;
        Transform level;
        Transform hud;
        Transform status;
        Transform classScreen;
        Transform equip;
        RectTransform classPanel;
        Image classWood;
        bool classWoodWas;

        static bool On { get => Plugin.Enabled.Value && UiStyle.CleanHud; }

        // Grave numbers are built by Souls; each grave is collected once Create returns and its number is switched
        // to the heading font.
        static readonly List<Component> newGraves = new List<Component>();
        /// <summary>
        /// Set before the lookup and patch are tried, so a missing type or a failed patch is not
        /// retried every frame.
        /// </summary>
        static bool graveHooked;

        /// <summary>
        /// Drains the queue of graves collected by the Harmony postfix. While fonts are not ready
        /// the queue is left untouched and handled on a later frame. These numbers are world-space
        /// TextMeshPro objects, not UI text, so they are searched as TextMeshPro.
        /// </summary>
        static void SkinGraveNumbers()
        {
            if (!Fonts.Ready || Fonts.Heading == null) return;
            if (newGraves.Count == 0) return;
            foreach (var grave in newGraves)
            {
                if (grave == null) continue;
                foreach (var t in grave.GetComponentsInChildren<TextMeshPro>(true))
                {
                    if (t == null || t.name != "RuneheimSouls_GraveNumber") continue;
                    // Numbers already on the heading font are skipped, so no mesh is rebuilt for
                    // them.
                    if (t.font == Fonts.Heading) continue;
                    t.font = Fonts.Heading;
                    t.fontMaterial.renderQueue = 3600;
                    t.ForceMeshUpdate();
                }
            }
            // Each grave is handled once; after the queue is cleared, later font changes do not
            // revisit it.
            newGraves.Clear();
        }

        /// <summary>
        /// The grave type is found by name, so the skin needs no compile-time reference. If the
        /// type or its Create method is absent it returns quietly; if patching throws, a warning is
        /// logged and the existing graves are not queued.
        /// </summary>
        static void HookGraves()
        {
            graveHooked = true;
            var type = HarmonyLib.AccessTools.TypeByName("RuneheimSouls.GraveGlow");
            var method = type != null ? HarmonyLib.AccessTools.Method(type, "Create") : null;
            if (method == null) return;
            try
            {
                new HarmonyLib.Harmony("welnelix.cydador.graves").Patch(method,
                    postfix: new HarmonyLib.HarmonyMethod(typeof(SoulsSkin), nameof(GraveCreated)));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Souls grave numbers: " + e.Message); return; }
            // The postfix only sees graves created from now on, so graves already in the scene are
            // queued here.
            foreach (var existing in Object.FindObjectsByType(type, FindObjectsSortMode.None))
                if (existing is Component c) newGraves.Add(c);
        }

        /// <summary>
        /// Harmony postfix on Create; the parameter name __result is Harmony's convention for
        /// receiving the return value. Results that are not Components are ignored.
        /// </summary>
        static void GraveCreated(object __result)
        {
            if (__result is Component c) newGraves.Add(c);
        }

        /// <summary>
        /// popupBand is the first sprite seen on the popup backing, kept so the band can be put
        /// back. popupSkinned is the "look|width" key of the last repaint.
        /// </summary>
        static Sprite popupBand;
        static string popupSkinned;

        /// <summary>The talisman pickup popup uses the heading font like the other skinned text.</summary>
        static void SkinTalismanPopup(Transform front)
        {
            // Runs every frame, but does nothing until the popup exists and is active in the
            // hierarchy.
            if (!Fonts.Ready || Fonts.Heading == null) return;
            var pop = front.Find("RuneheimSouls_TalismanPopup");
            if (pop == null || !pop.gameObject.activeInHierarchy) return;
            foreach (var t in pop.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.font != Fonts.Heading) t.font = Fonts.Heading;
            SkinPopupBacking(pop);
        }

        /// <summary>The popup's backing takes the current look's window art; without one it goes back to Souls' own band.</summary>
        static void SkinPopupBacking(Transform pop)
        {
            // Popups without a child named backing that holds an Image are left alone.
            var backing = pop.Find("backing")?.GetComponent<Image>();
            if (backing == null) return;
            // Captured on the first call, before any replacement, so it holds the sprite the popup
            // came with.
            if (popupBand == null) popupBand = backing.sprite;

            var size = backing.rectTransform.sizeDelta;
            int look = UiLook.Current;
            // Example: look 2 with a backing 320.4 wide gives "2|320"; the art is rebuilt only
            // when the look or the rounded width changes.
            var key = look + "|" + Mathf.RoundToInt(size.x);
            if (key == popupSkinned) return;
            popupSkinned = key;

            var window = look == UiLook.Elden ? EldenTheme.Window(size.x, size.y)
                       : look == UiLook.Pov ? PovTheme.Window(size.x, size.y)
                       : null;
            // The backing's alpha is kept in both branches. Window art is tinted white so its own
            // colours show, and the band is tinted black.
            float a = backing.color.a;
            if (window != null)
            {
                backing.sprite = window;
                backing.color = new Color(1f, 1f, 1f, a);
            }
            else
            {
                backing.sprite = popupBand;
                backing.color = new Color(0f, 0f, 0f, a);
            }
        }

        /// <summary>
        /// Every pass is timed under the "souls" perf label. LateUpdate runs after all Update calls
        /// of the frame, so the skin is laid over whatever they changed.
        /// </summary>
        void LateUpdate() { using (Perf.Scope _p = Perf.Time("souls")) { LateUpdateTimed(); } }
        void LateUpdateTimed()
        {
            var gui = GUIManager.CustomGUIFront;
            if (gui == null) return;
            // Find runs when the level screen, its panel or the class panel is missing, and
            // otherwise once a second; with everything found at t = 10.2, the next pass comes at
            // 11.2.
            if (level == null || panel == null || classPanel == null || Time.unscaledTime > nextLook)
            {
                nextLook = Time.unscaledTime + 1f;
                Find(gui.transform);
            }
            // When the skin is off, RestoreAll runs only if something was applied since the last
            // restore.
            if (!On)
            {
                ScreenOpen = false;
                if (applied) RestoreAll();
                return;
            }
            // An exception logs a warning and skips the remaining steps for this frame only; the
            // next LateUpdate tries again.
            try
            {
                // The class screen is checked first; ScreenOpen counts either screen as open.
                bool classOpen = classPanel != null && classPanel.gameObject.activeInHierarchy;
                ScreenOpen = (level != null && panel != null && panel.gameObject.activeInHierarchy) || classOpen;
                if (classOpen) SkinClass();
                if (level != null && panel != null && panel.gameObject.activeInHierarchy) SkinLevel();
                else if (level != null && panel != null && preskinnedFor != panel && Player.m_localPlayer != null) PreSkin();
                // The HUD and status screens get plain mirroring: no blurb hover tips and no stat
                // summaries.
                foreach (var h in new[] { hud, status })
                    if (h != null && h.gameObject.activeInHierarchy) SkinTexts(h, window: false);
                if (equip != null && equip.gameObject.activeInHierarchy)
                    using (Appearance.Use(UiPart.EquipHud)) { SkinTexts(equip, window: false); SkinEquip(); }
                if (status != null && status.gameObject.activeInHierarchy) SkinBuildupBars(status);
                // The grave patch is attempted only once the skin is on.
                if (!graveHooked) HookGraves();
                using (Perf.Time("souls graves")) { SkinGraveNumbers(); }
                SkinTalismanPopup(gui.transform);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Souls skin: " + e.Message); }
        }

        /// <summary>
        /// Each active Image named Fill is dressed once: a track that already carries a ThemedBar
        /// is skipped, and RestoreAll removes the bars. The fill colour is passed at full alpha,
        /// together with the track's image and the fill itself.
        /// </summary>
        void SkinBuildupBars(Transform status)
        {
            foreach (var img in status.GetComponentsInChildren<Image>(false))
            {
                if (img.name != "Fill") continue;
                var track = img.transform.parent as RectTransform;
                if (track == null || track.GetComponent<ThemedBar>() != null) continue;
                var back = track.GetComponent<Image>();
                var c = img.color; c.a = 1f;
                ThemedBar.Dress(track, c, img.rectTransform, true, true, new[] { back, img });
            }
        }

        /// <summary>
        /// Each reference is looked up only while it is null, which in Unity also covers destroyed
        /// objects. A newly found level or class screen clears its panel so the panel is taken
        /// again from the new screen.
        /// </summary>
        void Find(Transform front)
        {
            if (level == null)
            {
                level = front.Find("RuneheimSouls_LevelScreen");
                panel = null;
            }
            // The panel is the first direct child that carries an Image, and the wood's enabled
            // state is recorded at that moment.
            if (level != null && panel == null)
                foreach (Transform c in level)
                {
                    var img = c.GetComponent<Image>();
                    if (img == null) continue;
                    panel = (RectTransform)c;
                    wood = img;
                    woodWas = img.enabled;
                    break;
                }
            if (classScreen == null)
            {
                classScreen = front.Find("RuneheimSouls_ClassScreen");
                classPanel = null;
            }
            if (classScreen != null && classPanel == null) foreach (Transform c in classScreen)
            {
                var img = c.GetComponent<Image>();
                if (img == null) continue;
                classPanel = (RectTransform)c; classWood = img; classWoodWas = img.enabled; break;
            }
            if (hud == null) hud = front.Find("RuneheimSouls_Hud");
            if (status == null) status = front.Find("RuneheimSouls_StatusHud");
            // A newly found equipment HUD clears equipLook so its slots are repainted on the new
            // object.
            if (equip == null) { equip = front.Find("RuneheimSouls_EquipHud"); equipLook = null; }
            // Each screen is tagged once with the AppearancePart it belongs to; the equipment HUD
            // has its own part, the others share Souls.
            if (equip != null && equip.GetComponent<AppearancePart>() == null)
                equip.gameObject.AddComponent<AppearancePart>().Part = UiPart.EquipHud;
            foreach (var p in new[] { level, hud, status, classScreen })
                if (p != null && p.GetComponent<AppearancePart>() == null)
                    p.gameObject.AddComponent<AppearancePart>().Part = UiPart.Souls;
        }

        /// <summary>
        /// The level screen is skinned once while still closed, invisible and unclickable, so it opens already laid out.
        /// </summary>
        RectTransform preskinnedFor;

        /// <summary>
        /// SkinLevel collects texts and buttons with GetComponentsInChildren(false), which skips
        /// inactive objects, so the panel is briefly activated behind a CanvasGroup at alpha 0 that
        /// blocks no raycasts. The finally block deactivates it again and removes an added group,
        /// or puts back an existing group's alpha and raycast setting, even if skinning throws.
        /// </summary>
        void PreSkin()
        {
            preskinnedFor = panel;
            var go = panel.gameObject;
            var group = go.GetComponent<CanvasGroup>();
            bool addedGroup = group == null;
            if (addedGroup) group = go.AddComponent<CanvasGroup>();
            float alpha = group.alpha;
            bool blocks = group.blocksRaycasts;
            group.alpha = 0f;
            group.blocksRaycasts = false;
            go.SetActive(true);
            try
            {
                using (Perf.Time("souls preskin")) { SkinLevel(); }
            }
            finally
            {
                go.SetActive(false);
                if (addedGroup) Destroy(group);
                else { group.alpha = alpha; group.blocksRaycasts = blocks; }
            }
        }

        /// <summary>
        /// The tab strip and page area are created once under the panel and reused; RestoreAll only
        /// hides the strip.
        /// </summary>
        RectTransform equipTabs;
        RectTransform equipArea;
        PlateButton tabTal;
        PlateButton tabSpi;
        Button soulsTal;
        Button soulsSpi;
        CanvasGroup soulsTabsHidden;
        /// <summary>
        /// Read by the tab Dim callbacks: the Talismans tab dims on the spirit page and the Spirits
        /// tab dims elsewhere.
        /// </summary>
        bool onSpirits;

        /// <summary>Talisman and spirit tabs drawn above the page area. They press Souls' own tab buttons, which stay in
        /// place but hidden. Returns the area left for the page below the tabs.</summary>
        RectTransform EquipTabs(RectTransform area, bool equipment, bool spirits)
        {
            onSpirits = spirits;
            // Souls' own tab buttons, matched by label and height, are looked up until both are found.
            if (soulsTal == null || soulsSpi == null)
                foreach (var b in panel.GetComponentsInChildren<Button>(true))
                {
                    // Only direct children of the panel are candidates, and only those anchored
                    // between y 150 and 230; a button at y 190 is matched, one at 240 is not.
                    if (b.transform.parent != panel) continue;
                    var label = b.GetComponentInChildren<Text>(true);
                    if (label == null) continue;
                    var pos = (RectTransform)b.transform;
                    if (pos.anchoredPosition.y < 150f || pos.anchoredPosition.y > 230f) continue;
                    if (label.text == "Talismans") soulsTal = b;
                    else if (label.text == "Spirits") soulsSpi = b;
                }

            // The tabs show on the equipment pages while Souls offers a spirits tab.
            bool show = equipment && soulsSpi != null && soulsSpi.gameObject.activeSelf;

            // Souls' own pair stays, invisible and unclickable.
            if (soulsTal != null && soulsSpi != null)
                foreach (var b in new[] { soulsTal, soulsSpi })
                {
                    // A CanvasGroup is added when missing. RestoreAll makes it visible and
                    // clickable again instead of removing it.
                    var cg = b.GetComponent<CanvasGroup>() ?? b.gameObject.AddComponent<CanvasGroup>();
                    cg.alpha = 0f;
                    cg.blocksRaycasts = false;
                    cg.interactable = false;
                }

            if (equipTabs == null)
            {
                equipTabs = UiUtil.NewRect("rhui_equiptabs", panel);
                // The new tabs invoke Souls' own onClick, so page switching stays with Souls; if a
                // Souls button is gone, the click does nothing.
                tabTal = PlateButton.Create(equipTabs, "Talismans", new Vector2(130, 28), () => soulsTal?.onClick.Invoke(), 13);
                tabSpi = PlateButton.Create(equipTabs, "Spirits", new Vector2(130, 28), () => soulsSpi?.onClick.Invoke(), 13);
                // Each tab is 130 wide, placed at -70 and 70, so they span -135 to -5 and 5 to
                // 135, leaving a 10-unit gap.
                tabTal.GetComponent<RectTransform>().anchoredPosition = new Vector2(-70, 0);
                tabSpi.GetComponent<RectTransform>().anchoredPosition = new Vector2(70, 0);
                tabTal.Dim = () => onSpirits;
                tabSpi.Dim = () => !onSpirits;
                equipArea = UiUtil.NewRect("rhui_equiparea", panel);
            }
            equipTabs.anchorMin = equipTabs.anchorMax = equipTabs.pivot = new Vector2(0.5f, 0.5f);
            equipTabs.sizeDelta = new Vector2(area.sizeDelta.x, 34f);
            // The tabs sit along the top of the page area.
            equipTabs.anchoredPosition = area.anchoredPosition + new Vector2(0, area.sizeDelta.y / 2f - 22);
            if (equipTabs.gameObject.activeSelf != show) equipTabs.gameObject.SetActive(show);
            // Moved last so the strip draws above the page contents and the hidden Souls buttons.
            equipTabs.SetAsLastSibling();

            equipArea.anchorMin = equipArea.anchorMax = equipArea.pivot = new Vector2(0.5f, 0.5f);
            if (show)
            {
                // With the tabs shown, the area loses 40 in height and moves down 20, so its top
                // drops by 40 and its bottom edge stays put.
                equipArea.sizeDelta = new Vector2(area.sizeDelta.x, area.sizeDelta.y - 40f);
                equipArea.anchoredPosition = area.anchoredPosition - new Vector2(0, 20f);
            }
            else
            {
                equipArea.sizeDelta = area.sizeDelta;
                equipArea.anchoredPosition = area.anchoredPosition;
            }
            return equipArea;
        }

        /// <summary>
        /// The level screen: a plate instead of the wood, a well sized to the open page, the talisman, keepsake and spirit
        /// pages, the bottom buttons and every text mirrored in the current style.
        /// </summary>
        void SkinLevel()
        {
            // KeepOnScreen comes first, so the plate and well are laid out against the panel's
            // final scale and position.
            applied = true;
            KeepOnScreen();
            if (wood != null && wood.enabled) wood.enabled = false;

            PopupSkins.Plate(panel, 0f, keepOnScreen: false);
            WordDividers.Ensure(panel);

            // The well is the page, so it is sized to the page that is open and redone when the page changes size.
            var area = panel.Find("rhui_area") as RectTransform;
            // The well is created once, at sibling index 1, so it draws behind the panel's later
            // children.
            if (area == null)
            {
                area = UiUtil.NewRect("rhui_area", panel);
                area.anchorMin = area.anchorMax = area.pivot = new Vector2(0.5f, 0.5f);
                area.anchoredPosition = new Vector2(0, -12f);
                area.sizeDelta = new Vector2(panel.rect.width - 48f, 396f);
                area.SetSiblingIndex(1);
            }
            RectTransform pageNow = null;
            foreach (Transform t in panel)
                if (t.name == "Page" && t.gameObject.activeSelf) pageNow = (RectTransform)t;
            var pageName = OpenPage();
            // compact covers the talisman, keepsake and spirit pages. When Souls reports no page
            // (""), it is decided from the active page's contents instead.
            compact = pageNow != null && (pageName == "Talisman" || pageName == "Keepsake" || pageName == "Spirit" ||
                (pageName == "" && (TalismanSlots.IsTalismanPage(pageNow) || SpiritPage.IsSpiritPage(pageNow))));
            // Example: a spirit page gives a 500-high well at y -18; the stats page gives 396 at y
            // -12, each 48 narrower than the panel.
            var areaPos = compact ? new Vector2(0, -18f) : new Vector2(0, -12f);
            var areaSize = new Vector2(panel.rect.width - 48f, compact ? 500f : 396f);
            // The well is reassigned only when it differs, so it follows page changes and leaves
            // an unchanged page alone.
            if (area.anchoredPosition != areaPos) area.anchoredPosition = areaPos;
            if (area.sizeDelta != areaSize) area.sizeDelta = areaSize;
            PopupSkins.Well(area);

            RectTransform page;
            page = null;
            foreach (Transform t in panel)
                if (t.name == "Page" && t.gameObject.activeSelf) page = (RectTransform)t;
            var shown = OpenPage();
            // A page name reported by Souls is trusted; with "", the page is recognised by its
            // contents. The keepsake page can only be recognised by its reported name.
            bool talPage = page != null && (shown != "" ? shown == "Talisman" : TalismanSlots.IsTalismanPage(page));
            bool spiPage = page != null && (shown != "" ? shown == "Spirit" : SpiritPage.IsSpiritPage(page));
            bool keepPage = page != null && shown == "Keepsake";

            // The talisman and spirit tabs are offered only when Souls reports no page name. The
            // returned area is where the custom pages are placed.
            var equipArea = EquipTabs(area, (talPage || spiPage) && shown == "", spiPage);
            // Each custom page is built by Ensure while its page is open, and found by name and
            // hidden otherwise.
            if (talPage) TalismanSlots.Ensure(panel, page, equipArea).Show(true);
            else
            {
                var kept = panel.Find("rhui_talismans");
                if (kept != null) kept.GetComponent<TalismanSlots>().Show(false);
            }
            if (keepPage) TalismanSlots.EnsureKeepsakes(panel, page, equipArea).Show(true);
            else
            {
                var kept = panel.Find("rhui_keepsakes");
                if (kept != null) kept.GetComponent<TalismanSlots>().Show(false);
            }
            if (spiPage) SpiritPage.Ensure(panel, page, equipArea).Show(true);
            else
            {
                var spirits = panel.Find("rhui_spirits");
                if (spirits != null) spirits.GetComponent<SpiritPage>().Show(false);
            }
            // Bottom buttons: Confirm and Close are kept at fixed spots, and Confirm is kept on.
            foreach (var b in panel.GetComponentsInChildren<Button>(true))
            {
                var lab = b.GetComponentInChildren<Text>(true);
                if (lab == null || b.transform.parent != panel) continue;
                var p = (RectTransform)b.transform;
                if (p.anchoredPosition.y >= -300f) continue;
                float x = lab.text == "Confirm" ? -95f : lab.text == "Close" ? 95f : float.NaN;
                if (float.IsNaN(x)) continue;
                if (lab.text == "Confirm" && !b.gameObject.activeSelf) b.gameObject.SetActive(true);
                if (Mathf.Abs(p.anchoredPosition.x - x) > 0.5f) p.anchoredPosition = new Vector2(x, p.anchoredPosition.y);
            }

            // When the UI root shares the level screen's parent but sits before it, it is moved
            // last so it draws over the screen.
            if (UiRoot.Instance != null && UiRoot.Instance.transform.parent == level.parent
                && UiRoot.Instance.transform.GetSiblingIndex() < level.GetSiblingIndex())
                UiRoot.Instance.transform.SetAsLastSibling();

            // The reused buffer holds only active buttons. Each button's original transition and
            // image colour are recorded once per instance id, then the transition is removed and
            // the image made clear, so only the mirrored label shows.
            bbuf.Clear();
            panel.GetComponentsInChildren(false, bbuf);
            foreach (var btn in bbuf)
            {
                int id = btn.GetInstanceID();
                var img = btn.targetGraphic as Image ?? btn.GetComponent<Image>();
                if (!btns.ContainsKey(id))
                    btns[id] = new BtnOrig { B = btn, Tr = btn.transition, ImgColor = img != null ? img.color : Color.white };
                btn.transition = Selectable.Transition.None;
                if (img != null) img.color = Color.clear;

                var txt = btn.GetComponentInChildren<Text>();
                if (txt == null) continue;
                Remember(txt);
                bool hover = btn.interactable && UiUtil.Hovered((RectTransform)btn.transform);
                // Buttons anchored above y 300 are tabs: a tab that is not interactable is the
                // selected one, while a non-tab that is not interactable is drawn in the rest
                // colour at alpha 0.3.
                bool isTab = ((RectTransform)btn.transform).anchoredPosition.y > 300f;
                bool sel = isTab && !btn.interactable;
                bool dim = !isTab && !btn.interactable;
                // Each chip is added once. The lambdas capture per-button copies, so each chip
                // reads its own button, and the last argument is true for labels of one character
                // or less.
                if (btn.GetComponent<RuneChip>() == null)
                {
                    var bRef = btn; bool t2 = isTab; string lab = (txt.text ?? "").Trim();
                    RuneChip.On((RectTransform)btn.transform, () => t2 && !bRef.interactable, () => bRef.interactable || t2, lab.Length <= 1);
                }
                // Colour precedence: selected, then dimmed, then hover, then rest.
                Mirror(txt, sel ? UiStyle.Selected : dim ? new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.3f) : hover ? UiStyle.Hover : UiStyle.Rest);
            }
            // Texts inside buttons are skipped by SkinTexts, so the button pass and the text pass
            // never mirror the same text.
            SkinTexts(panel, window: true);
        }

        /// <summary>
        /// The class screen gets the same plate, buttons and mirrored texts as the level screen.
        /// </summary>
        void SkinClass()
        {
            // Follows the level screen's steps on the class panel, except that the selected button
            // is detected by Souls' orange label colour.
            applied = true;
            KeepOnScreen(classScreen, classPanel);
            if (classWood != null && classWood.enabled) classWood.enabled = false;
            PopupSkins.Plate(classPanel, 0f, keepOnScreen: false);
            WordDividers.Ensure(classPanel);
            if (UiRoot.Instance != null && UiRoot.Instance.transform.parent == classScreen.parent
                && UiRoot.Instance.transform.GetSiblingIndex() < classScreen.GetSiblingIndex())
                UiRoot.Instance.transform.SetAsLastSibling();

            bbuf.Clear();
            classPanel.GetComponentsInChildren(false, bbuf);
            foreach (var btn in bbuf)
            {
                int id = btn.GetInstanceID();
                var img = btn.targetGraphic as Image ?? btn.GetComponent<Image>();
                if (!btns.ContainsKey(id))
                    btns[id] = new BtnOrig { B = btn, Tr = btn.transition, ImgColor = img != null ? img.color : Color.white };
                btn.transition = Selectable.Transition.None;
                if (img != null) img.color = Color.clear;

                var txt = btn.GetComponentInChildren<Text>();
                if (txt == null) continue;
                Remember(txt);
                var c = txt.color;
                // The orange test requires red above 0.85, green between 0.45 and 0.8, and blue
                // below 0.45; (1.0, 0.6, 0.2) matches, while (1.0, 0.9, 0.2) does not.
                bool sel = c.r > 0.85f && c.g > 0.45f && c.g < 0.8f && c.b < 0.45f;
                bool hover = btn.interactable && UiUtil.Hovered((RectTransform)btn.transform);
                Mirror(txt, sel ? UiStyle.Selected : hover ? UiStyle.Hover : UiStyle.Rest);
            }
            // The class screen is mirrored without window handling, so it gets no hover tips and
            // no stat summaries.
            SkinTexts(classPanel, window: false);
        }

        /// <summary>Every text outside a button is mirrored; Souls' orange highlight becomes the hover colour. In a window,
        /// small page descriptions become hover tips and the panel's stat lines are split into pairs.</summary>
        void SkinTexts(Transform root, bool window)
        {
            applied = true;
            tbuf.Clear();
            root.GetComponentsInChildren(false, tbuf);
            foreach (var t in tbuf)
            {
                // Texts inside buttons belong to the button passes, which choose their colours
                // from button state.
                if (t.GetComponentInParent<Button>() != null) continue;
                // In a window, small texts on a page are turned into hover tips by Blurb instead
                // of being mirrored.
                if (window && Blurb(t)) continue;
                Remember(t);
                var c = t.color;
                // The same orange test as on the class screen; matching texts take the hover
                // colour but keep their own alpha.
                if (c.r > 0.85f && c.g > 0.45f && c.g < 0.8f && c.b < 0.45f)
                {
                    var hover = UiStyle.Hover;
                    hover.a = c.a;
                    c = hover;
                }
                // Only size-15 texts sitting directly on the level panel in window mode are
                // rewritten as stat summaries; a null result makes Mirror show the text as it is.
                string text = window && t.transform.parent == panel && t.fontSize == 15 ? Summary(t.text) : null;
                // Any text containing the "with - / +" hint is replaced by an instruction that
                // suits the page Souls reports; with no reported page, the talisman wording is
                // used.
                if (t.text != null && t.text.Contains("with - / +"))
                {
                    var open = OpenPage();
                    text = open == "Keepsake" ? "Drag a keepsake onto a slot, then press Confirm"
                         : open == "Spirit" ? "Pick a spirit on the right, then press Confirm"
                         : "Drag a talisman onto a slot, then press Confirm";
                }
                Mirror(t, c, text);
            }
        }

        /// <summary>A small text on a page is a description: it is hidden and shown as a hover tip on the title above it.</summary>
        bool Blurb(Text t)
        {
            // Only texts of size 13 or less whose parent is named Page count as descriptions.
            if (t.fontSize > 13 || t.transform.parent == null || t.transform.parent.name != "Page") return false;
            var o = Remember(t);
            if (t.enabled) t.enabled = false;
            if (o.Mirror != null && o.Mirror.gameObject.activeSelf) o.Mirror.gameObject.SetActive(false);
            var at = t.rectTransform;
            // The title is a sibling of size 16 or more at the same x within 1 and 19 higher
            // within 2; a blurb at (40, 100) pairs with a title at (40, 119), but not with one at
            // (40, 122).
            foreach (Transform kid in t.transform.parent)
            {
                var title = kid.GetComponent<Text>();
                if (title == null || title == t || title.fontSize < 16) continue;
                var pos = title.rectTransform;
                if (Mathf.Abs(pos.anchoredPosition.x - at.anchoredPosition.x) > 1f) continue;
                if (Mathf.Abs(pos.anchoredPosition.y - at.anchoredPosition.y - 19f) > 2f) continue;
                var head = Remember(title);
                Mirror(title, title.color);
                // The invisible hit image is added once per title mirror. FitToText keeps it sized
                // to the mirror's text, and the tip reads the title and description at hover time,
                // so later text changes show up.
                if (head.Mirror != null && head.Mirror.transform.Find("rhui_hit") == null)
                {
                    head.Mirror.raycastTarget = false;
                    var hit = UiUtil.NewImage("rhui_hit", head.Mirror.transform, Color.clear);
                    hit.raycastTarget = true;
                    var hitRect = hit.rectTransform;
                    hitRect.anchorMin = hitRect.anchorMax = hitRect.pivot = new Vector2(0f, 0.5f);
                    hit.gameObject.AddComponent<FitToText>().Text = head.Mirror;
                    HoverTip.On(hit.gameObject, () => title.text, () => t.text);
                }
                // The title mirror is nudged down by 7 every time this runs.
                if (head.Mirror != null) head.Mirror.rectTransform.anchoredPosition = new Vector2(0f, -7f);
                break;
            }
            // The blurb stays hidden even when no title is found.
            return true;
        }

        // The level screen and the class screen share the placement below, each with its own panel.
        void KeepOnScreen() => KeepOnScreen(level, panel);

        void KeepOnScreen(Transform screen, RectTransform panel)
        {
            // Returns without changes while there is no panel, the screen's parent is not a
            // RectTransform, or the panel is under 10 high and not yet laid out.
            var holder = (RectTransform)screen;
            var canvasRect = holder.parent as RectTransform;
            if (panel == null || canvasRect == null || panel.rect.height < 10f) return;
            // A panel left at NaN or far away would stay off-screen for good.
            if (float.IsNaN(panel.anchoredPosition.x) || Mathf.Abs(panel.anchoredPosition.x) > 10000f ||
                Mathf.Abs(panel.anchoredPosition.y) > 10000f)
                panel.anchoredPosition = Vector2.zero;

            // The screen takes the GUI scale, shrunk so the panel fits within 92% of the screen height.
            float scale = UiRoot.GuiScale(holder);
            // Example: on a 1080-high screen the cap is 993.6; a panel showing 1200 px at local
            // scale 1 limits the scale to 993.6 / 1200 = 0.828, even if the GUI scale is larger.
            if (UiUtil.ScreenCorners(panel, out var bl, out var tr) && holder.localScale.x > 0.01f)
            {
                float shown = Mathf.Abs(tr.y - bl.y);
                float cap = Screen.height * 0.92f;
                if (shown > 1f) scale = Mathf.Min(scale, holder.localScale.x * cap / shown);
            }
            // The scale is written only when it changes by more than 0.001.
            if (Mathf.Abs(holder.localScale.x - scale) > 0.001f) holder.localScale = Vector3.one * scale;

            holder.anchorMin = holder.anchorMax = holder.pivot = new Vector2(0.5f, 0.5f);
            holder.anchoredPosition = Vector2.zero;
            // The holder is centred and sized to the canvas divided by its scale, so after scaling
            // it still covers the canvas; a 1920 by 1080 canvas at 0.8 gives 2400 by 1350.
            var sizeNow = canvasRect.rect.size / Mathf.Max(0.01f, scale);
            if ((holder.sizeDelta - sizeNow).sqrMagnitude > 0.25f) holder.sizeDelta = sizeNow;

            // Panels anchored to the right are kept against the right edge; others are centred.
            if (!UiUtil.ScreenCorners(panel, out var left, out var right)) return;
            // A panel whose anchorMin.x is above 0.6 counts as right-anchored and is kept 4% of
            // the screen width from the right edge; others are centred horizontally. Both are
            // centred vertically.
            bool rightSide = panel.anchorMin.x > 0.6f;
            float width = right.x - left.x;
            float margin = Screen.width * 0.04f;
            var target = new Vector2(rightSide ? Screen.width - margin - width / 2f : Screen.width / 2f, Screen.height / 2f);
            var off = target - (left + right) / 2f;
            // The pixel offset is converted to panel units; a panel 600 units wide shown at 480 px
            // gives 0.8 px per unit, so a 40 px offset moves it 50 units.
            float pxPerUnit = width / Mathf.Max(1f, panel.rect.width);
            if (off.sqrMagnitude > 0.25f) panel.anchoredPosition += off / Mathf.Max(0.0001f, pxPerUnit);
        }

        /// <summary>
        /// Souls runs several stat entries together with wide gaps; split apart they read as name-value pairs in muted and
        /// hover colours, separated by gold diamonds.
        /// </summary>
        static string Summary(string s)
        {
            // Example: "Vigor 12   Mind 8  ·  Poise +5%" splits into three entries. Each name is
            // painted muted, each value in the hover colour, and gold diamonds go between the
            // entries.
            if (string.IsNullOrEmpty(s)) return s;
            // Entries are separated by wide gaps, optionally followed by a middle dot.
            var words = System.Text.RegularExpressions.Regex.Split(s.Trim(), @"\s{2,}(?:·\s*)?");
            // A text with fewer than two entries is returned unchanged.
            if (words.Length < 2) return s;
            var valueHex = "#" + ColorUtility.ToHtmlStringRGB(UiStyle.Hover);
            // The muted colour keeps its alpha in the tag; the value and diamond colours are
            // opaque.
            var quiet = "#" + ColorUtility.ToHtmlStringRGBA(UiStyle.Muted);
            var gold = "#" + ColorUtility.ToHtmlStringRGB(ShapeArt.GoldBottom);
            var sb = new System.Text.StringBuilder();
            foreach (var w in words)
            {
                var part = w.Trim();
                if (part.Length == 0) continue;
                if (sb.Length > 0) sb.Append("<color=").Append(gold).Append(">   ◆   </color>");
                // The value is an optional sign, a digit, then digits, dots or commas, and an
                // optional percent sign. An entry without a trailing number, or one that is only a
                // number, is appended as it stands.
                var m = System.Text.RegularExpressions.Regex.Match(part, @"^(.*?)\s*([+\-]?\d[\d.,]*%?)$");
                if (m.Success && m.Groups[1].Value.Length > 0)
                    sb.Append("<color=").Append(quiet).Append('>').Append(m.Groups[1].Value).Append("</color> <color=")
                      .Append(valueHex).Append('>').Append(m.Groups[2].Value).Append("</color>");
                else sb.Append(part);
            }
            return sb.ToString();
        }

        /// <summary>Where Souls does not report its open page, its "Talismans" labels mean the equipment page.</summary>
        static string Rename(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Renaming applies only when the OpenPage property could not be found.
            if (OpenPageKnown) return s;
            if (s == "Talismans") return "Equipment";
            if (s == "TALISMANS") return "EQUIPMENT";
            // Example: "3 of 5 slots open" becomes "Talismans: 3 of 5 slots open".
            if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d+ of \d+ slots open$")) return "Talismans: " + s;
            return s;
        }

        static System.Reflection.PropertyInfo pOpenPage;
        static bool openPageLooked;
        /// <summary>
        /// Forces the one-time reflection lookup, then reports whether the property was found.
        /// </summary>
        static bool OpenPageKnown { get { OpenPage(); return pOpenPage != null; } }

        /// <summary>What the level screen is showing: "Talisman", "Keepsake", "Spirit", or "" for stats. Read through
        /// reflection, so the skin needs no reference to Souls.</summary>
        static string OpenPage()
        {
            // The search runs once; openPageLooked is set first, so a type that is not loaded at
            // that moment is never searched for again.
            if (!openPageLooked)
            {
                openPageLooked = true;
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = a.GetType("RuneheimSouls.LevelScreen", false);
                    // The first assembly that defines the type wins, and only a public static
                    // property named OpenPage is accepted.
                    if (t != null) { pOpenPage = t.GetProperty("OpenPage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static); break; }
                }
            }
            // A missing property, a non-string value or a throwing getter all read as "", the same
            // as the stats page.
            try { return pOpenPage?.GetValue(null) as string ?? ""; }
            catch (System.Exception e) { RhSafe.Swallowed(e); return ""; }
        }

        /// <summary>
        /// The original state of every text and button touched, so it can be restored.
        /// </summary>
        readonly Dictionary<int, TxtOrig> txts = new Dictionary<int, TxtOrig>();
        /// <summary>
        /// Both maps are keyed by Unity instance id; the two lists are reused buffers for the child
        /// searches.
        /// </summary>
        readonly Dictionary<int, BtnOrig> btns = new Dictionary<int, BtnOrig>();
        readonly List<Text> tbuf = new List<Text>();
        readonly List<Button> bbuf = new List<Button>();

        /// <summary>
        /// Only the first call records a text's font and colour, so a record keeps the state from
        /// before skinning as long as Remember is called before the colour changes.
        /// </summary>
        TxtOrig Remember(Text t)
        {
            int id = t.GetInstanceID();
            if (!txts.TryGetValue(id, out var o)) txts[id] = o = new TxtOrig { T = t, Font = t.font, Color = t.color };
            return o;
        }

        bool compact;

        // Rows of the compact pages, matched by Souls' height: their font size and vertical shift.
        static bool Compact(float y, out float size, out float shift)
        {
            // Heights match within 2; y 259 matches the 298? no, it matches the 260 row, giving
            // size 13 raised by 22. The last two rows match negative heights such as -226.
            size = 0f; shift = 0f;
            if (Mathf.Abs(y - 298f) < 2f) { size = 21f; shift = 6f; return true; }
            if (Mathf.Abs(y - 260f) < 2f) { size = 13f; shift = 22f; return true; }
            if (Mathf.Abs(y - 228f) < 2f) { size = 12f; shift = 36f; return true; }
            if (Mathf.Abs(y - 204f) < 2f) { size = 11f; shift = 45f; return true; }
            if (Mathf.Abs(y + 226f) < 2f) { size = 11f; shift = -52f; return true; }
            if (Mathf.Abs(y + 252f) < 2f) { size = 11f; shift = -40f; return true; }
            return false;
        }

        /// <summary>
        /// The TextMeshPro mirror is created once under the source text, stretched over it, with no
        /// wrapping and autosizing between 60% and 100% of the chosen size. The source Text is
        /// disabled so only the mirror shows.
        /// </summary>
        void Mirror(Text t, Color color, string text = null)
        {
            var o = Remember(t);
            if (o.Mirror == null)
            {
                o.Mirror = UiUtil.NewText("rhui_text", t.transform, t.fontSize, color, t.alignment, Vector2.zero, true);
                UiUtil.Stretch(o.Mirror.rectTransform);
                o.Mirror.textWrappingMode = TextWrappingModes.NoWrap;
                o.Mirror.enableAutoSizing = true;
                o.Mirror.overflowMode = TextOverflowModes.Overflow;
                o.Mirror.richText = true;
                o.Mirror.raycastTarget = false;
            }
            if (t.enabled) t.enabled = false;
            // Rename is applied to whatever is shown, including summaries and instruction text.
            var shown = Rename(text ?? t.text);
            if (o.Mirror.text != shown) o.Mirror.text = shown;
            // On compact pages, rows directly on the panel take their size and shift from Compact.
            float defaultSize = t.fontSize, shift = 0f;
            // Only texts directly on the level panel take compact rows; the flag comes from the
            // last SkinLevel, so mirrors on other screens skip this step only because their parent
            // is not the panel.
            if (compact && t.transform.parent == panel && Compact(((RectTransform)t.transform).anchoredPosition.y, out var compactSize, out var compactShift))
            { defaultSize = compactSize; shift = compactShift; }
            o.Mirror.fontSizeMax = defaultSize;
            o.Mirror.fontSizeMin = defaultSize * 0.6f;
            o.Mirror.color = color;
            var at = new Vector2(0, shift);
            if (o.Mirror.rectTransform.anchoredPosition != at) o.Mirror.rectTransform.anchoredPosition = at;
        }

        /// <summary>
        /// equipLook is the last painted key; equipWas holds each slot image's original sprite,
        /// colour and type for RestoreEquip.
        /// </summary>
        string equipLook;
        readonly List<(Image, Sprite, Color, Image.Type)> equipWas = new List<(Image, Sprite, Color, Image.Type)>();

        /// <summary>
        /// The equipment slots take the current look's slot art, and Souls' slot roll follows the UI animation setting.
        /// </summary>
        static System.Reflection.FieldInfo equipAnim;

        /// <summary>
        /// The Elden look wins over Pov, and anything else is painted in the Runeheim style.
        /// </summary>
        void SkinEquip()
        {
            bool elden = EldenTheme.Active, pov = !elden && UiLook.Current == UiLook.Pov;
            int look = elden ? UiLook.Elden : pov ? UiLook.Pov : UiLook.Runeheim;
            if (equipAnim == null)
                equipAnim = HarmonyLib.AccessTools.TypeByName("RuneheimSouls.EquipHud")?.GetField("RollTime");
            // Souls' roll time is written on every call, before the key check, so it follows
            // changes to the animation setting at once; a missing field or failed write is
            // ignored.
            try { equipAnim?.SetValue(null, UiAnim.On ? UiAnim.In : 0f); }
            catch (System.Exception e) { RhSafe.Swallowed(e); }

            // Repainted only when the look or the appearance of this part or the global one changes.
            var key = look + "|" + Appearance.VersionOf(UiPart.EquipHud) + "|" + Appearance.VersionOf(UiPart.Global);
            if (key == equipLook) return;
            equipLook = key;
            applied = true;

            // Originals are recorded only when the list is empty, that is on the first paint after
            // a restore, so later repaints do not overwrite them with skinned values.
            bool remember = equipWas.Count == 0;
            foreach (var kid in equip.GetComponentsInChildren<Transform>(true))
            {
                // Slots are children whose names start with "Slot " and that have both a Back and
                // an Edge Image; others are skipped.
                if (!kid.name.StartsWith("Slot ")) continue;
                var cell = kid.Find("Back")?.GetComponent<Image>();
                var border = kid.Find("Edge")?.GetComponent<Image>();
                if (cell == null || border == null) continue;
                if (remember) { equipWas.Add((cell, cell.sprite, cell.color, cell.type)); equipWas.Add((border, border.sprite, border.color, border.type)); }

                // The slot width is used for both sides, so the art is square.
                float edge = ((RectTransform)kid).rect.width;
                cell.type = border.type = Image.Type.Simple;
                if (look == UiLook.Elden) { cell.sprite = EldenTheme.SlotFloor(edge); cell.color = Color.white;
                    border.sprite = EldenTheme.SlotEdge(edge); border.color = Color.white; }
                else if (pov) { cell.sprite = PovTheme.Fit("rarity-slot.background", edge, edge); cell.color = PovTheme.SlotFill;
                    border.sprite = PovTheme.Fit("rarity-slot.frame", edge, edge); border.color = PovTheme.CellFrame; }
                else { cell.sprite = ShapeArt.RoundRect(edge, edge, 7f, Color.white, Color.white);
                    cell.color = Appearance.FillColor(new Color(0.024f, 0.024f, 0.028f, 0.62f), "OpBack");
                    border.sprite = ShapeArt.RoundRectLine(edge, edge, 7f, 1f);
                    var fr = Appearance.Frame ?? UiStyle.Selected; border.color = new Color(fr.r, fr.g, fr.b, 0.6f); }
                // Under Elden, a set frame colour replaces the white border at full alpha.
                if (look == UiLook.Elden) { var fr = Appearance.Frame; if (fr.HasValue) border.color = new Color(fr.Value.r, fr.Value.g, fr.Value.b, 1f); }    // full weight over gold art
            }
        }

        void RestoreEquip()
        {
            // Images destroyed since they were recorded are skipped.
            foreach (var w in equipWas)
            {
                if (w.Item1 == null) continue;
                w.Item1.sprite = w.Item2;
                w.Item1.color = w.Item3;
                w.Item1.type = w.Item4;
            }
            // Clearing the list and the key makes the next SkinEquip record afresh and repaint.
            equipWas.Clear();
            equipLook = null;
        }

        void RestoreAll()
        {
            RestoreEquip();
            // Bars added by SkinBuildupBars are removed, so they are dressed again the next time
            // the skin is on.
            if (status != null) foreach (var d in status.GetComponentsInChildren<ThemedBar>(true)) d.Remove();
            applied = false;
            if (wood != null) wood.enabled = woodWas;
            if (classWood != null) classWood.enabled = classWoodWas;
            // Both screens go back to unit scale; panel positions moved by KeepOnScreen are left
            // where they are.
            if (classScreen != null) classScreen.localScale = Vector3.one;
            if (classPanel != null)
            {
                var p = classPanel.Find("rhui_plate"); if (p != null) Destroy(p.gameObject);
                WordDividers.Remove(classPanel);
            }
            if (level != null) level.localScale = Vector3.one;
            if (panel != null)
            {
                var plate = panel.Find("rhui_plate");
                if (plate != null) Destroy(plate.gameObject);
                var area = panel.Find("rhui_area");
                if (area != null) Destroy(area.gameObject);
                WordDividers.Remove(panel);
                // The tab strip is only hidden. EquipTabs reuses it and shows it again when
                // needed.
                if (equipTabs != null) equipTabs.gameObject.SetActive(false);
                foreach (var b in new[] { soulsTal, soulsSpi })
                {
                    var cg = b != null ? b.GetComponent<CanvasGroup>() : null;
                    if (cg != null) { cg.alpha = 1f; cg.blocksRaycasts = true; cg.interactable = true; }
                }
                foreach (var n in new[] { "rhui_talismans", "rhui_keepsakes" })
                {
                    var kept = panel.Find(n);
                    if (kept != null) kept.GetComponent<TalismanSlots>().Show(false);
                }
                var spirits = panel.Find("rhui_spirits");
                if (spirits != null) spirits.GetComponent<SpiritPage>().Show(false);
            }
            // Mirrors are destroyed and the source texts re-enabled with their recorded colour,
            // then both maps are cleared so the next skin records the state it finds.
            foreach (var o in txts.Values)
            {
                if (o.Mirror != null) Destroy(o.Mirror.gameObject);
                if (o.T != null) { o.T.enabled = true; o.T.color = o.Color; }
            }
            foreach (var o in btns.Values)
                if (o.B != null)
                {
                    o.B.transition = o.Tr;
                    var img = o.B.targetGraphic as Image ?? o.B.GetComponent<Image>();
                    if (img != null) img.color = o.ImgColor;
                }
            txts.Clear(); btns.Clear();
        }

        /// <summary>
        /// Records of a text's original state plus its mirror, and of a button's transition and
        /// image colour.
        /// </summary>
        class TxtOrig { public Text T; public Font Font; public Color Color; public TMP_Text Mirror; }
        class BtnOrig { public Button B; public Selectable.Transition Tr; public Color ImgColor; }
    }
}
