using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// The settings icon button, placed beside the craft panel. It also docks and scales the
    /// game's info panel next to that panel, adds a character page button to the info panel's
    /// strip and spreads the strip's icons evenly across it.
    /// </summary>
    public class MenuIcons : CleanWindow
    {
        private const float B = 34f, Gap = 8f;
        public override string Title { get { return "Menu icons"; } }
        protected override void Build()
        {
            Rect.sizeDelta = new Vector2(B, B);
            Frame = UiUtil.NewRect("Frame", Rect);
            UiUtil.Stretch(Frame);
            Image plate = UiUtil.NewImage("Plate", Frame, Color.white);
            // Plate and edge ignore raycasts, so clicks reach the settings button.
            plate.raycastTarget = false;
            UiUtil.Stretch(plate.rectTransform);
            plate.sprite = ShapeArt.RoundRect(B, B, 7f, new Color(0.055f, 0.055f, 0.063f, 1f), new Color(0.078f, 0.078f, 0.09f, 1f));
            Image edge = UiUtil.NewImage("Edge", Frame, new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, .6f));
            edge.raycastTarget = false;
            edge.sprite = ShapeArt.RoundRectLine(B, B, 7f, 1f);
            UiUtil.Stretch(edge.rectTransform);
            RectTransform cell = UiUtil.NewRect("Settings", Frame);
            cell.pivot = cell.anchorMin = cell.anchorMax = new Vector2(.5f, .5f);
            cell.sizeDelta = new Vector2(B, B);
            Sprite png = MenuArt.Own("menu_settings");
            cell.gameObject.AddComponent<IconButton>().Build(png ?? ShapeArt.Gear(18f), new Vector2(20f, 20f),
                "Settings", () => SettingsWindow.Toggle(), () => SettingsWindow.IsOpen, png != null, "menu_settings");
        }

        /// <summary>
        /// Until the first Tick has placed the icon, the saved position is used.
        /// </summary>
        protected override Vector2 CurrentPosition { get { return placed ? iconPos : Position.Value; } }
        protected override bool Frozen { get { return false; } }
        protected override Vector2 SlideOffset { get { return Vector2.zero; } }

        private float baseScale = 1f;   // info panel's local scale as found
        private Vector2 iconPos;        // where the icon sits, in the icons layer
        private bool placed;
        private RectTransform info;
        private Vector2 infoPos, infoSize;
        private bool moved, scaled;

        protected override void Tick()
        {
            // The info panel docks above the craft panel, scaled to its width; the icon sits
            // to the right of the craft panel. The dock's home is stashed so it can be restored.
            InventoryGui gui = InventoryGui.instance;
            CraftPanel cp = null;
            // The last CraftPanel in UiRoot.Elements is the one used.
            foreach (UiElement el in UiRoot.Elements) { var c = el as CraftPanel; if (c != null) cp = c; }
            // A craft panel under 1 unit wide has not been laid out yet, so nothing is moved this
            // frame.
            if (gui == null || cp == null || cp.Rect == null || cp.Rect.sizeDelta.x < 1f) return;
            var dock = gui.m_infoPanel as RectTransform;
            if (dock == null || !UiUtil.ScreenCorners(cp.Rect, out Vector2 cTL, out Vector2 cBR)) return;
            // The home is stashed only on the first pass after a restore, before anything is
            // moved, so HideVanilla puts back the game's own values.
            if (!moved) { info = dock; infoPos = dock.anchoredPosition; infoSize = dock.sizeDelta; moved = true; }  // stash home BEFORE moving
            var dockParent = (RectTransform)dock.parent;
            var icons = (RectTransform)Rect.parent;
            Vector2 craftL = UiUtil.ScreenToLocal(icons, new Vector2(cTL.x, cBR.y));
            Vector2 craftR = UiUtil.ScreenToLocal(icons, new Vector2(cBR.x, cBR.y));
            float spanI = craftR.x - craftL.x;                                  // craft width, icons-layer px
            // Screen pixels per icons-layer unit. With the craft panel 600 screen px wide and 300
            // units wide in the icons layer, coef is 2, so the 10-unit gap becomes 20 screen px.
            float coef = (cBR.x - cTL.x) / Mathf.Max(1f, spanI);
            float gapPx = 10f;
            Vector2 panelTL = UiUtil.ScreenToLocal(dockParent, new Vector2(cTL.x, cBR.y + gapPx * coef));
            Vector2 panelTR = UiUtil.ScreenToLocal(dockParent, new Vector2(cBR.x, cBR.y + gapPx * coef));
            // Scale WITH the game's UI scale, relative to the panel's own scale as found.
            if (!scaled) { baseScale = dock.localScale.x; scaled = true; }
            float coefI = (panelTR.x - panelTL.x) / Mathf.Max(1f, spanI);
            float baseW = infoSize.x > 1f ? dock.rect.width : dock.rect.width;
            // Scale that makes the panel as wide as the craft panel. With spanI 300, coefI 1,
            // width 400 and baseScale 1, this gives 0.75. The clamp to 0.3..2 keeps a bad
            // measurement from collapsing or inflating the panel.
            float appScale = Mathf.Clamp(spanI * coefI / Mathf.Max(1f, baseW * baseScale), 0.3f, 2f);
            dock.localScale = Vector3.one * baseScale * appScale;            // LOCAL scale: same line as the rest of the UI
            // Panel height after scaling, converted back to icons-layer units by dividing by
            // coefI. The tiny floor guards against division by zero.
            float panelH = dock.rect.height * baseScale * appScale / Mathf.Max(0.0001f, coefI);
            float panelW = dock.rect.width;
            Rect.localScale = Vector3.one;
            iconPos = new Vector2(craftR.x + Gap, craftL.y + gapPx + panelH / 2f + 17f) - new Vector2(icons.rect.xMin, icons.rect.yMax);
            placed = true;
            if (Mathf.Abs(dock.rect.width - panelW) > 0.5f) dock.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, panelW);
            // Line the panel's corner up with the target point, from its world corners.
            Vector3[] wc = new Vector3[4]; dock.GetWorldCorners(wc);
            // GetWorldCorners fills the array as bottom-left, top-left, top-right, bottom-right,
            // so wc[0] is the panel's bottom-left corner. Measuring real corners makes the shift
            // correct whatever the panel's pivot, anchors or scale.
            Vector2 keepTL = (Vector2)dockParent.InverseTransformPoint(wc[0]);
            // Only the difference is added, so anchors and pivot stay as the game set them.
            Vector2 fix = panelTL - keepTL;        // shift by the difference — delta math, not an anchor edit
            // Shifts under 0.1 units are ignored.
            if (fix.sqrMagnitude > 0.01f) dock.anchoredPosition += fix;
            FitIcons(dock);
            LowerName(gui);
        }
        /// <summary>
        /// The player name the game shows on the info panel, moved a little further down.
        /// Its original position is captured once.
        /// </summary>
        private const float NameDrop = 12f;
        private RectTransform nameRect;
        private Vector2 nameHome;
        private void LowerName(InventoryGui gui)
        {
            if (gui.m_playerName == null) return;
            // The name's home is captured only on first sight.
            if (nameRect == null) { nameRect = gui.m_playerName.rectTransform; nameHome = nameRect.anchoredPosition; }
            Vector2 want = nameHome + new Vector2(0f, -NameDrop);
            // The position is written only when it differs, so the game's layout is not rewritten
            // every frame.
            if ((nameRect.anchoredPosition - want).sqrMagnitude > 0.01f) nameRect.anchoredPosition = want;
        }
        private const float ThemeIconLift = 8f;
        /// <summary>
        /// Spreads the strip's visible buttons evenly across the panel's width, one equal slot
        /// each, keeping each button's own height (lifted under the theme).
        /// </summary>
        private static void FitIcons(RectTransform panel)
        {
            if (PovSkin.OwnsStrip) return;    // active icons: the panel's strip, untouched
            var real = new List<RectTransform>();
            foreach (RectTransform rt in panel)
            {
                if (!rt.gameObject.activeSelf) continue;
                var group = rt.GetComponent<CanvasGroup>();
                if (group != null && group.alpha <= 0.01f) continue;     // hidden tabs ship nothing
                // Only entries with a Selectable somewhere below them (inactive ones included) or
                // an IconButton count as buttons.
                if (rt.GetComponentInChildren<UnityEngine.UI.Selectable>(true) == null && rt.GetComponent<IconButton>() == null) continue;
                if (rt.rect.height <= 20f) continue;          // separators and fillers
                real.Add(rt);
            }
            // Fewer than two buttons leaves nothing to spread.
            if (real.Count < 2) return;
            // Sorting by the current x keeps the buttons' left-to-right order.
            real.Sort((x, y) => x.localPosition.x.CompareTo(y.localPosition.x));
            float slot = panel.rect.width / real.Count;   // the whole strip, whatever the width
            for (int i = 0; i < real.Count; i++)
            {
                RectTransform rt = real[i];
                Vector3 p = rt.localPosition;
                // One equal slot per button, centred, with a pivot correction. A 300-wide panel
                // with 3 buttons gives slots 100 wide and centres at xMin+50, 150 and 250. A
                // button 40 wide with pivot x 0 is shifted by -20.
                float x = panel.rect.xMin + slot * (i + 0.5f) + (rt.pivot.x - 0.5f) * rt.rect.width;
                // The y seen on first encounter is kept as the button's own height. The dictionary
                // is static and is emptied only by RestoreIconHeights.
                if (!iconHomes.ContainsKey(rt)) iconHomes[rt] = p.y;   // keep the game's height
                float y = iconHomes[rt] + (PovTheme.Active ? ThemeIconLift : 0f);    // theme runs sit higher
                // Writes happen only past small thresholds, so positions are not rewritten every
                // frame.
                if (Mathf.Abs(p.x - x) > .5f || Mathf.Abs(p.y - y) > .1f) rt.localPosition = new Vector3(x, y, p.z);
            }
        }
        private static readonly Dictionary<RectTransform, float> iconHomes = new Dictionary<RectTransform, float>();
        /// <summary>
        /// Icons go back to their own heights.
        /// </summary>
        private static void RestoreIconHeights()
        {
            foreach (var kv in iconHomes)
                if (kv.Key != null) { Vector3 p = kv.Key.localPosition; kv.Key.localPosition = new Vector3(p.x, kv.Value, p.z); }
            iconHomes.Clear();
        }
        private GameObject dataButton;
        /// <summary>
        /// Adds the character page button to the info panel's strip, in the slot of the vanilla
        /// Skills button. Built once.
        /// </summary>
        private void DataButton(InventoryGui gui)
        {
            Transform info = gui.m_infoPanel;
            if (info == null) return;
            var skills = info.Find("Skills") as RectTransform;
            if (skills == null) return;
            // The button is built at most once, and only when a Skills child exists to copy its
            // slot from.
            if (dataButton != null) return;
            RectTransform cell = UiUtil.NewRect("rhui_playerdata", info);
            cell.anchorMin = skills.anchorMin; cell.anchorMax = skills.anchorMax; cell.pivot = skills.pivot;
            cell.anchoredPosition = skills.anchoredPosition;
            cell.sizeDelta = skills.sizeDelta;
            Sprite png = MenuArt.Own("menu_playerdata");
            if (png != null)
                cell.gameObject.AddComponent<IconButton>().Build(png, new Vector2(38f, 38f), "Character",
                    () => { if (PovBridge.Active) { StripPages.Close(); PovPage.Toggle(); } else StripPages.Toggle(StripPage.Character); },
                    () => PovBridge.Active ? PovPage.Open : StripPages.Is(StripPage.Character), coloured: true, povArt: "menu_playerdata");   // the stats & effects card
            else  // no player-data texture: the Man rune instead
                cell.gameObject.AddComponent<IconButton>().Build(ShapeArt.Rune("mannaz", B), new Vector2(24f, B), "Character",
                    () => { if (PovBridge.Active) { StripPages.Close(); PovPage.Toggle(); } else StripPages.Toggle(StripPage.Character); },
                    () => PovBridge.Active ? PovPage.Open : StripPages.Is(StripPage.Character));
            dataButton = cell.gameObject;
            MenuArt.AddGlow(cell, info);   // its glow behind, like every icon's
        }

        private CanvasGroup stripGroup;   // vanilla panel's, when the popup behind it hides
        /// <summary>
        /// The info panel's strip hides while a popup is up, unless that popup lives inside
        /// the panel itself.
        /// </summary>
        private void StripUnderPopup(InventoryGui g, bool hide)
        {
            Transform panel = g.m_infoPanel;
            if (panel == null) return;
            if (hide)
            {
                // CanvasGroup alpha applies to every child, so hiding the panel would also hide a
                // popup parented inside it. In that case the strip stays visible.
                if ((g.m_textsDialog != null && g.m_textsDialog.transform.IsChildOf(panel))
                    || (g.m_trophiesPanel != null && g.m_trophiesPanel.transform.IsChildOf(panel))
                    || (g.m_achievementsPanel != null && g.m_achievementsPanel.transform.IsChildOf(panel))
                    || (g.m_skillsDialog != null && g.m_skillsDialog.transform.IsChildOf(panel))) hide = false;
            }
            if (stripGroup == null)
            {
                // A CanvasGroup is added only when something must be hidden. Nothing is added for
                // a strip that is never hidden.
                if (!hide) return;
                stripGroup = panel.GetComponent<CanvasGroup>() ?? panel.gameObject.AddComponent<CanvasGroup>();
            }
            float want = hide ? 0f : 1f;
            if (stripGroup.alpha != want)
            {
                stripGroup.alpha = want;
                // Raycasts are blocked as well, so the invisible strip cannot be clicked.
                stripGroup.blocksRaycasts = !hide;
                stripGroup.interactable = !hide;
            }
        }
        protected override void HideVanilla(bool on)
        {
            InventoryGui gui = InventoryGui.instance;
            // The data button is visible only while on and while the info panel exists.
            if (dataButton != null) dataButton.SetActive(on && gui != null && gui.m_infoPanel != null);
            if (on && gui != null) DataButton(gui);
            if (on && gui != null && !Plugin.ShowVanillaSkills)
                VanillaHider.Hide("Vanilla skills button", () => gui.m_infoPanel == null ? null : gui.m_infoPanel.Find("Skills") as RectTransform);
            else VanillaHider.Restore("Vanilla skills button");
            // with vanilla Skills shown, the data button stays to its left
            if (dataButton != null && gui != null && gui.m_infoPanel != null)
            {
                var rt = dataButton.transform as RectTransform;
                var skills = gui.m_infoPanel.Find("Skills") as RectTransform;
                // FitIcons orders buttons by x. Moving the data button 1 unit left of Skills makes
                // it take the earlier slot when both share the same position.
                if (rt != null && skills != null && Plugin.ShowVanillaSkills && rt.localPosition.x >= skills.localPosition.x)
                    rt.localPosition = new Vector3(skills.localPosition.x - 1f, rt.localPosition.y, rt.localPosition.z);
            }
            // the loot filter button is hidden while on
            if (on && PovBridge.Active && PovBridge.LootFilterIcon != null)
                VanillaHider.Hide("PoV loot filter button", () => PovBridge.LootFilterIcon);
            else VanillaHider.Restore("PoV loot filter button");

            if (gui != null) MenuArt.SkinStrip(gui.m_infoPanel, !PovLook.On && (on || (Plugin.Enabled.Value && Enabled.Value)));
            if (gui != null) StripUnderPopup(gui, Plugin.Enabled.Value && Enabled.Value && !PovLook.On && UiStyle.VanillaPopup);

            if (!on && nameRect != null) nameRect.anchoredPosition = nameHome;   // hand the name back
            if (!on) RestoreIconHeights();               // only this styler writes them
            // After restoring, both flags are cleared, so the next Tick stashes a fresh home and
            // scale.
            if (on || !moved || info == null) return;
            info.sizeDelta = infoSize; info.anchoredPosition = infoPos;       // leave it as found
            // The found x scale is restored on all three axes.
            if (scaled) info.localScale = Vector3.one * baseScale;
            moved = false; scaled = false;
        }
    }

    /// <summary>One icon: a dark well, the icon inside. Hover and open state on the icon.</summary>
    public class IconButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        private Image icon;
        private Image well;
        private string tip;
        /// <summary>Second line of the tooltip.</summary>
        public string TipBody;
        private Action click;
        private Func<bool> on;
        private bool hover;
        private bool coloured;
        public void Build(Sprite sprite, Vector2 iconSize, string tooltip, Action onClick, Func<bool> isOn,
            bool coloured = false, string povArt = null)
        {
            this.tip = tooltip; click = onClick; on = isOn; this.coloured = coloured;
            RectTransform cell = (RectTransform)transform;
            well = gameObject.AddComponent<Image>();
            well.raycastTarget = true;
            // A white sprite, so the colour set in LateUpdate is the well's actual colour.
            well.sprite = ShapeArt.RoundRect(cell.sizeDelta.x, cell.sizeDelta.y, 7f, Color.white, Color.white);
            icon = UiUtil.NewImage("Icon", cell, UiStyle.Rest);
            icon.sprite = sprite;
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            RectTransform ir = icon.rectTransform;
            ir.anchorMin = ir.anchorMax = new Vector2(.5f, .5f);
            ir.sizeDelta = iconSize;
            // A strip icon repaints under the main theme
            if (povArt != null) ThemeSwap.AddLook(icon.gameObject, _ =>
            { icon.sprite = IconSkin.ThemeArt(povArt) ?? sprite; ir.sizeDelta = iconSize * MenuArt.IconScale; });
        }
        // Colour and hover state are applied LAST, every frame, on top of whatever the game
        // did in between.
        private void LateUpdate()
        {
            bool frame = hover || (on != null && on());
            if (coloured) MenuArt.Hover(icon, frame, hover);     // panel gold; frame only when open
            else icon.color = frame ? UiStyle.Hover : UiStyle.Selected;   // never gold
            // The well stays a raycast target even at alpha 0, so the whole cell still takes hover
            // and clicks.
            well.color = new Color(.024f, .024f, .028f, (hover && !coloured) ? .45f : 0f);   // the well darkens on hover, no outline
            if (hover && !string.IsNullOrEmpty(tip)) UiTooltip.Show(tip, TipBody ?? "");
        }
        public void OnPointerEnter(PointerEventData e) { hover = true; }
        public void OnPointerExit(PointerEventData e) { hover = false; }
        /// <summary>
        /// A disabled object gets no pointer exit, so hover is cleared here. Otherwise a button
        /// shown again would keep its hover look and tooltip.
        /// </summary>
        private void OnDisable() { hover = false; }
        /// <summary>
        /// Only left clicks act.
        /// </summary>
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && click != null) click(); }
    }
}
