/*
 * Moves the game's Repair button beside the crafting tabs, gives the tab labels one shared size,
 * and puts back everything the skin changed. AfterPovRepair runs after the game sets up the
 * button: when the skin is live it finds the rightmost active tab and hands RepairInRow a world
 * point and a size. Each first change records the value it replaced: in nudged, repairScale,
 * tabTextHome and the other home dictionaries. RestoreAll writes those values back, clears the
 * records and resets applied, so the next skin pass records fresh ones. OnDestroy runs RestoreAll
 * only while applied is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// The "Path of Valheiman" look: a skin the game's own crafting widgets are dressed in.
    ///
    /// <para>It restyles the widgets that are already there rather than drawing a panel over
    /// them: the Repair button, the station icon and its level, the tab labels, the recipe
    /// rows and their quality and binding texts.</para>
    ///
    /// <para>It is reversible. <see cref="RestoreAll"/> puts back every rect, font and sprite
    /// that was changed and destroys every object the skin drew itself.</para>
    /// </summary>
    public partial class PovSkin : MonoBehaviour
    {
        /// <summary>
        /// Runs after the game has set up its Repair button, and moves it next to the tabs
        /// while the skin is live and the button is shown.
        /// </summary>
        private static void AfterPovRepair()
        {
            // Any exception is handed to RhSafe.Swallowed instead of escaping from this method.
            try
            {
                // Nothing moves without a live skin, with PovLook.On false, or while the live
                // component is disabled or inactive.
                if (live == null || !PovLook.On || !live.isActiveAndEnabled) return;
                InventoryGui gui = InventoryGui.instance;
                // A missing InventoryGui or Repair button leaves repair null, and the check below
                // then skips the move.
                RectTransform repair = gui != null && gui.m_repairButton != null
                    ? (RectTransform)gui.m_repairButton.transform : null;
                // A button hidden in the hierarchy keeps the place the game gave it.
                if (repair != null && repair.gameObject.activeInHierarchy) live.RepairByTabs(gui, repair);
            }
            catch (Exception ex)
            {
                RhSafe.Swallowed(ex);
            }
        }

        /// <summary>
        /// The game's own Repair button, by the tabs: placed just right of the rightmost
        /// active button on the tab row, centred on the row's middle line, and scaled to the
        /// row's height.
        /// </summary>
        private void RepairByTabs(InventoryGui gui, RectTransform repair)
        {
            // The tab row is the craft tab's parent. Without a craft tab, or if that parent is not
            // a RectTransform, the method returns.
            RectTransform tabRow = gui.m_tabCraft != null
                ? gui.m_tabCraft.transform.parent as RectTransform : null;
            if (tabRow == null) return;
            // The rightmost active button on the row is measured, not the last child, and
            // anything on the row without a Button is not a tab.
            RectTransform bar = null;
            // Starting at float.MinValue means the first qualifying button always becomes the
            // first candidate.
            float right = float.MinValue;
            Vector3[] corners = new Vector3[4];
            foreach (Transform t in tabRow)
            {
                // Inactive children are skipped, along with any child that has no Button
                // component.
                if (!t.gameObject.activeInHierarchy || t.GetComponent<Button>() == null) continue;
                ((RectTransform)t).GetWorldCorners(corners);
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[2].x
                // is the right edge in world space.
                if (corners[2].x > right) { right = corners[2].x; bar = (RectTransform)t; }
            }
            // With no active button on the row, there is nothing to place the Repair button
            // beside.
            if (bar == null) return;
            // The winner's corners are read again, because later children in the loop overwrote
            // the shared array.
            bar.GetWorldCorners(corners);
            // A zero or negative vertical scale falls back to 1, so the division below cannot
            // divide by zero.
            float barScale = bar.lossyScale.y > 0f ? bar.lossyScale.y : 1f;
            // Dividing the bar's world height by its scale gives its height in local units. For
            // example, 60 world units at lossyScale 1.5 gives barSize 40.
            float barSize = (corners[1].y - corners[0].y) / barScale;
            // The centre goes 8 units plus half the size past the bar's right edge, scaled to
            // world space, which leaves an 8-unit gap. With barSize 40 and scale 1.5 the centre
            // sits 42 world units right of the edge. y is the bar's middle line, and z keeps the
            // button's own depth.
            Vector3 world = new Vector3(corners[2].x + (8f + barSize / 2f) * barScale,
                (corners[0].y + corners[1].y) / 2f, repair.position.z);
            // Since a world point is passed, the root and centreInRoot arguments are not used.
            RepairInRow(gui, repair, null, Vector2.zero, barSize, world);
        }

        /// <summary>
        /// Hides the "RepairSimple" box beside the Repair button, scales the button so its
        /// width becomes <paramref name="size"/>, and centres it on <paramref name="world"/>
        /// or, without one, on <paramref name="centreInRoot"/> measured from the top left of
        /// <paramref name="root"/>. The first scale and position are recorded for the unskin.
        /// </summary>
        private void RepairInRow(InventoryGui gui, RectTransform repair, RectTransform root, Vector2 centreInRoot, float size, Vector3? world = null)
        {
            // The RepairSimple box is looked up among the Repair button's siblings.
            Transform simple = repair.parent != null ? repair.parent.Find("RepairSimple") : null;
            if (simple != null)
            {
                // The CanvasGroup is fetched, or added, only once and then cached. RestoreAll sets
                // its alpha back to 1 and turns raycasts back on.
                if (repairBox == null)
                    repairBox = simple.GetComponent<CanvasGroup>() ?? simple.gameObject.AddComponent<CanvasGroup>();
                // Writes happen only when the box is still visible, so repeat calls change
                // nothing.
                if (repairBox.alpha != 0f)
                {
                    repairBox.alpha = 0f;
                    repairBox.blocksRaycasts = false;
                }
            }
            // Only the first scale is kept. Later calls must not overwrite it, or the unskin would
            // restore a skinned scale.
            if (!repairScale.HasValue) repairScale = repair.localScale;
            // The first anchoredPosition goes into nudged, which RestoreAll writes back.
            if (!nudged.ContainsKey(repair)) nudged[repair] = repair.anchoredPosition;

            // rect.width ignores localScale, so s is the absolute scale that makes the width equal
            // size. With width 80 and size 40, s is 0.5. A width of 1 or less falls back to size,
            // which gives s = 1.
            float curW = repair.rect.width > 1f ? repair.rect.width : size;
            float s = size / curW;
            Vector3 target = new Vector3(s, s, 1f);
            // The small threshold avoids rewriting a scale that is already close enough.
            if ((repair.localScale - target).sqrMagnitude > 1e-4f) repair.localScale = target;

            // Corners rather than centre + half-width: this holds for any pivot.
            Vector3 goal = world ?? root.TransformPoint(new Vector3(
                root.rect.xMin + centreInRoot.x, root.rect.yMax + centreInRoot.y, 0f));
            // The goal point in the root is taken from the root's top-left corner, so a point
            // below the top needs a negative centreInRoot.y.
            Vector3[] c = new Vector3[4];
            repair.GetWorldCorners(c);
            // Corner 0 is bottom-left and corner 2 is top-right, so their average is the button's
            // world centre whatever its pivot.
            Vector3 delta = goal - ((c[0] + c[2]) / 2f);
            // z is zeroed so the move never changes the button's depth.
            delta.z = 0f;
            // The move is made in world space through position, which works whatever anchors the
            // button has.
            if (delta.sqrMagnitude > 1e-4f) repair.position += delta;

            // As the last sibling the button draws above the other children of its parent.
            if (repair.GetSiblingIndex() != repair.parent.childCount - 1) repair.SetAsLastSibling();
        }

        /// <summary>
        /// Grows the union rect <paramref name="x0"/>..<paramref name="x1"/> and
        /// <c>-y1</c>..0, in anchoredPosition space, to take in <paramref name="cell"/>.
        /// Inactive cells are left out.
        /// </summary>
        private static void Grow(RectTransform cell, ref float x0, ref float x1, ref float y1)
        {
            // Only activeSelf is checked, so a cell whose parent is inactive still counts.
            if (cell == null || !cell.gameObject.activeSelf) return;
            // anchoredPosition is treated as the cell's left and top edge, with y growing downward
            // as it becomes more negative.
            Vector2 p = cell.anchoredPosition;
            Vector2 sd = cell.rect.size;
            x0 = Mathf.Min(x0, p.x);
            x1 = Mathf.Max(x1, p.x + sd.x);
            // Example: p = (10, -30) and size (50, 20) push x0 to at most 10, x1 to at least 60
            // and y1 to at least 50.
            y1 = Mathf.Max(y1, -p.y + sd.y);
        }

        /// <summary>Moves <paramref name="rect"/> to <paramref name="pos"/>, recording where it was the first time.</summary>
        private void Place(RectTransform rect, Vector2 pos)
        {
            if (rect == null) return;
            // Only the first position is recorded, so RestoreAll returns the rect to where it was
            // before any skin move.
            if (!nudged.ContainsKey(rect)) nudged[rect] = rect.anchoredPosition;
            // A squared distance of 0.01 means moves under 0.1 units are skipped.
            if ((rect.anchoredPosition - pos).sqrMagnitude > 0.01f) rect.anchoredPosition = pos;
        }

        /// <summary>
        /// Gives every visible tab label one size, in upper case: the largest size any of them
        /// would use, shrunk until the widest label fits its tab. Only refits when the labels'
        /// texts or widths change.
        /// </summary>
        private void EqualTabs(InventoryGui gui)
        {
            List<TMP_Text> labels = new List<TMP_Text>();
            // There are five candidate tabs. The PovHosted lookups may return null, and a null tab
            // is skipped.
            foreach (Button tab in new Button[] { gui.m_tabCraft, gui.m_tabUpgrade, PovHosted.Tab(gui, "PT_TabSalvage"), PovHosted.Tab(gui, "PT_TabEnchant"), PovHosted.VneiTab(gui) })
            {
                if (tab == null || !tab.gameObject.activeInHierarchy) continue;
                TMP_Text label = tab.GetComponentInChildren<TMP_Text>(true);
                // Labels with empty text do not take part in sizing.
                if (label != null && !string.IsNullOrEmpty(label.text)) labels.Add(label);
            }
            // With fewer than two labels there is nothing to make equal.
            if (labels.Count < 2) return;

            // The signature joins each label's text and rounded width, such as
            // "Craft|120;Upgrade|118;". If it matches the last one, the earlier fit still holds.
            StringBuilder sig = new StringBuilder();
            foreach (TMP_Text label in labels)
                sig.Append(label.text).Append('|').Append(Mathf.Round(label.rectTransform.rect.width)).Append(';');
            if (sig.ToString() == tabSig) return;
            tabSig = sig.ToString();

            float size = 0f;
            foreach (TMP_Text label in labels)
            {
                // A label's style is saved only the first time it is seen, and RestoreAll restores
                // that saved style.
                if (!tabTextHome.ContainsKey(label))
                    tabTextHome[label] = (label.fontStyle, label.enableAutoSizing, label.fontSize);
                // An auto-sizing label contributes its fontSizeMax. Any other label contributes
                // its saved original size rather than the current size, which an earlier pass may
                // already have lowered.
                size = Mathf.Max(size, label.enableAutoSizing ? label.fontSizeMax : tabTextHome[label].Size);
            }
            // If the largest size is below 6, the labels are left unchanged.
            if (size < 6f) return;

            float fit = 1f;
            foreach (TMP_Text label in labels)
            {
                // Auto-sizing is turned off, because otherwise TextMeshPro would replace the
                // shared size.
                label.enableAutoSizing = false;
                label.fontStyle |= FontStyles.UpperCase;
                label.fontSize = size;
                // margin.x and margin.z are the left and right margins, so room is the usable
                // width.
                float room = label.rectTransform.rect.width - label.margin.x - label.margin.z;
                // The width is measured on the upper-case text, because the UpperCase style just
                // added will draw it that way.
                float need = label.GetPreferredValues(label.text.ToUpperInvariant(), 0f, 0f).x;
                // Rects 4 units wide or less are ignored. fit ends as the smallest room-to-need
                // ratio.
                if (room > 4f && need > room) fit = Mathf.Min(fit, room / need);
            }
            // The size is floored to a half point, with a minimum of 8. For example, size 24 with
            // fit 0.8 gives 19.2, which becomes 19. Size 10 with fit 0.5 gives 5, which is raised
            // to 8.
            float shared = Mathf.Max(8f, Mathf.Floor(size * fit * 2f) / 2f);
            foreach (TMP_Text label in labels) label.fontSize = shared;
        }

        /// <summary>Puts back everything the skin changed and destroys what it drew.</summary>
        private void RestoreAll()
        {
            skipCache.Clear();
            leave.Clear();
            // Tab labels get back the style, auto-size flag and size found on first sight.
            foreach (KeyValuePair<TMP_Text, (FontStyles Style, bool Auto, float Size)> home in tabTextHome)
            {
                if (home.Key == null) continue;
                home.Key.fontStyle = home.Value.Style;
                home.Key.enableAutoSizing = home.Value.Auto;
                home.Key.fontSize = home.Value.Size;
            }
            tabTextHome.Clear();
            // A null signature makes the next EqualTabs run refit even if the labels look
            // unchanged.
            tabSig = null;
            RestoreStrip();

            InventoryGui gui = InventoryGui.instance;
            // The tuple holds anchorMin, anchorMax, pivot, anchoredPosition and sizeDelta, in that
            // order.
            if (stationHome.HasValue && gui != null && gui.m_minStationLevelIcon != null)
            {
                RectTransform icon = gui.m_minStationLevelIcon.rectTransform;
                var home = stationHome.Value;
                icon.anchorMin = home.Item1;
                icon.anchorMax = home.Item2;
                icon.pivot = home.Item3;
                icon.anchoredPosition = home.Item4;
                icon.sizeDelta = home.Item5;
            }
            // The record is cleared even when the game's icon is gone, so no stale value is used
            // later.
            stationHome = null;

            foreach (var quality in qualityHome)
            {
                RectTransform rect = quality.Key;
                if (rect == null) continue;
                var home = quality.Value;
                rect.anchorMin = home.Min;
                rect.anchorMax = home.Max;
                rect.pivot = home.Pivot;
                rect.anchoredPosition = home.Pos;
                rect.sizeDelta = home.Size;
                TMP_Text text = rect.GetComponent<TMP_Text>();
                if (text != null)
                {
                    text.alignment = home.Alignment;
                    text.enableAutoSizing = home.Auto;
                    text.fontSize = home.FontSize;
                }
            }
            qualityHome.Clear();
            qualityMoved.Clear();

            // Inactive objects are included, so every PovDurability gets undone, hidden ones too.
            foreach (PovDurability durability in FindObjectsByType<PovDurability>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                durability.Undo();

            // Objects the skin created are destroyed rather than restored.
            if (resultIcon != null)
            {
                Destroy(resultIcon.gameObject);
                resultIcon = null;
            }
            if (stationLevel != null)
            {
                Destroy(stationLevel.gameObject);
                stationLevel = null;
            }
            if (levelGroup != null)
            {
                levelGroup.alpha = 1f;
                levelGroup.blocksRaycasts = true;
            }
            if (stationIconSize.HasValue && gui != null && gui.m_craftingStationIcon != null)
                gui.m_craftingStationIcon.rectTransform.sizeDelta = stationIconSize.Value;
            stationIconSize = null;
            // The cached box stays assigned and is shown again with raycasts on.
            if (repairBox != null)
            {
                repairBox.alpha = 1f;
                repairBox.blocksRaycasts = true;
            }
            if (repairScale.HasValue && gui != null && gui.m_repairButton != null)
                gui.m_repairButton.transform.localScale = repairScale.Value;
            repairScale = null;

            // Each moved row reverses its offsets: icon and durability shift back by IconDx, and
            // the row by Dy.
            foreach (Transform row in rowsMoved)
            {
                if (row == null || !rowHomes.TryGetValue(row, out RowHome home)) continue;
                foreach (string child in new string[] { "icon", "Durability" })
                {
                    if (row.Find(child) is RectTransform moved)
                        moved.anchoredPosition -= new Vector2(home.IconDx, 0f);
                }
                if (row is RectTransform rowRect)
                    rowRect.anchoredPosition += new Vector2(0f, home.Dy);
                if (row.Find("name") is RectTransform nameRect && nameRect.GetComponent<TMP_Text>() is TMP_Text name)
                {
                    nameRect.offsetMin = home.NameMin;
                    nameRect.offsetMax = home.NameMax;
                    name.margin = home.Margin;
                    name.enableAutoSizing = home.Auto;
                    name.fontSize = home.Size;
                    name.fontStyle = home.Style;
                    name.overflowMode = home.Overflow;
                    name.alignment = home.NameAlign;
                    // The saved bool maps back to Normal or NoWrap wrapping.
                    name.textWrappingMode = home.Wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
                }
                // The quality text is restored only for rows that had one when they were recorded.
                if (home.HasQ && row.Find("QualityLevel") is RectTransform qRect)
                {
                    qRect.anchorMin = home.QMin;
                    qRect.anchorMax = home.QMax;
                    qRect.pivot = home.QPiv;
                    qRect.anchoredPosition = home.QPos;
                    qRect.sizeDelta = home.QSize;
                    TMP_Text qText = qRect.GetComponent<TMP_Text>();
                    if (qText != null) qText.alignment = home.QAlign;
                }
            }
            rowsMoved.Clear();
            rowHomes.Clear();
            rowNames.Clear();

            // Each call has its own try, so a failure in one still lets the others and the rest of
            // the restore run.
            try
            {
                CraftAmountSize(gui, false);
            }
            catch (Exception ex)
            {
                RhSafe.Swallowed(ex);
            }
            try
            {
                PlaceBag(gui, false);
            }
            catch (Exception ex)
            {
                RhSafe.Swallowed(ex);
            }
            try
            {
                ChestSort(gui, false);
            }
            catch (Exception ex)
            {
                RhSafe.Swallowed(ex);
            }

            // Binding texts get back their rect and alignment.
            foreach (var binding in bindingHome)
            {
                if (binding.Key == null) continue;
                RectTransform rect = binding.Key;
                var home = binding.Value;
                rect.anchorMin = home.Min;
                rect.anchorMax = home.Max;
                rect.pivot = home.Pivot;
                rect.anchoredPosition = home.Pos;
                rect.sizeDelta = home.Size;
                TMP_Text text = rect.GetComponent<TMP_Text>();
                if (text != null) text.alignment = home.Alignment;
            }
            bindingHome.Clear();

            HotbarUnderBag(false);
            wasOpen = false;
            amountHome.Clear();
            amountText = null;
            amountSpan = false;

            // The gear and move buttons are reactivated if the skin left them hidden.
            foreach (RectTransform button in new RectTransform[] { gearButton, moveButton })
            {
                if (button != null && !button.gameObject.activeSelf) button.gameObject.SetActive(true);
            }
            if (gpFrame != null)
            {
                Destroy(gpFrame);
                gpFrame = null;
            }

            foreach (var board in boardHome)
            {
                if (board.Key == null) continue;
                board.Key.anchoredPosition = board.Value.Item1;
                board.Key.sizeDelta = board.Value.Item2;
                board.Key.localScale = board.Value.Item3;
            }
            boardHome.Clear();

            // nudged is applied after the board, so a rect recorded in both ends up at its nudged
            // position.
            foreach (KeyValuePair<RectTransform, Vector2> moved in nudged)
            {
                if (moved.Key != null) moved.Key.anchoredPosition = moved.Value;
            }

            foreach (var tab in tabHome)
            {
                if (tab.Key == null) continue;
                tab.Key.anchorMin = tab.Value.Min;
                tab.Key.anchorMax = tab.Value.Max;
                tab.Key.pivot = tab.Value.Pivot;
                tab.Key.anchoredPosition = tab.Value.Pos;
                tab.Key.sizeDelta = tab.Value.Size;
            }
            tabHome.Clear();

            foreach (KeyValuePair<Image, bool> aspect in tabAspect)
            {
                if (aspect.Key != null) aspect.Key.preserveAspect = aspect.Value;
            }
            tabAspect.Clear();

            foreach (KeyValuePair<TMP_Text, VerticalAlignmentOptions> align in titleAlign)
            {
                if (align.Key != null) align.Key.verticalAlignment = align.Value;
            }
            foreach (var look in titleLook)
            {
                if (look.Key == null) continue;
                look.Key.font = look.Value.Font;
                look.Key.fontSize = look.Value.Size;
                look.Key.fontStyle = look.Value.Style;
                look.Key.characterSpacing = look.Value.Spacing;
                look.Key.enableAutoSizing = look.Value.Auto;
            }
            titleLook.Clear();
            titleAlign.Clear();
            // nudged is cleared only after the tabs and titles, once its values have been written
            // back.
            nudged.Clear();
            // With applied false, OnDestroy will not run the restore a second time.
            applied = false;

            foreach (ImgOrig orig in imgs.Values)
            {
                // Entries whose Kind is still the default value are not undone.
                if (orig.Kind != default) Undo(orig);
            }
            foreach (TxtOrig orig in txts.Values)
            {
                if (orig.Txt == null) continue;
                orig.Txt.font = orig.Font;
                if (orig.Mat != null) orig.Txt.fontSharedMaterial = orig.Mat;
                // Each group of text settings is restored only if its flag shows that the skin
                // changed it.
                if (orig.WeSet)
                {
                    orig.Txt.enableAutoSizing = orig.Auto;
                    orig.Txt.fontSizeMin = orig.Min;
                    orig.Txt.fontSizeMax = orig.Max;
                    orig.Txt.fontSize = orig.Size;
                }
                if (orig.MarginSet) orig.Txt.margin = orig.Margin;
                if (orig.Unwrapped) orig.Txt.textWrappingMode = orig.Wrap;
                if (orig.Widened)
                {
                    RectTransform rect = orig.Txt.rectTransform;
                    rect.anchorMin = orig.WAMin;
                    rect.anchorMax = orig.WAMax;
                    rect.anchoredPosition = orig.WPos;
                    rect.sizeDelta = orig.WSize;
                }
            }
            // Clearing these records makes the next skin pass save fresh originals.
            imgs.Clear();
            txts.Clear();
            ours.Clear();
        }

        /// <summary>
        /// Destroying the component while skinned restores the game's widgets first.
        /// </summary>
        private void OnDestroy()
        {
            if (applied) RestoreAll();
        }

        /// <summary>What each image and text looked like before the skin changed it.</summary>
        private readonly Dictionary<int, ImgOrig> imgs = new Dictionary<int, ImgOrig>();
        /// <summary>
        /// The text counterpart of imgs, read by the loop at the end of RestoreAll.
        /// </summary>
        private readonly Dictionary<int, TxtOrig> txts = new Dictionary<int, TxtOrig>();
        /// <summary>The sprites the skin built itself.</summary>
        private readonly HashSet<Sprite> ours = new HashSet<Sprite>();
        /// <summary>
        /// These reusable lists avoid allocating new ones on each pass.
        /// </summary>
        private readonly List<Image> imgBuf = new List<Image>();
        private readonly List<TMP_Text> txtBuf = new List<TMP_Text>();
        private int lastAppearance = -1;
        private readonly HashSet<Graphic> hidden = new HashSet<Graphic>();
        private readonly List<Graphic> hiddenGone = new List<Graphic>();
        private readonly List<Canvas> povCanvases = new List<Canvas>();
        private readonly List<Transform> treeWindows = new List<Transform>(); // windows that paint their own wood
        private readonly List<RectTransform> rtBuf = new List<RectTransform>(); // cell rects for the board
        private int listCount = -1;
        /// <summary>
        /// Keyed by an int and a flag, with a time limit and a root per entry. RestoreAll clears
        /// it.
        /// </summary>
        private readonly Dictionary<(int, bool), (bool Skip, float Until, Transform Root)> skipCache = new Dictionary<(int, bool), (bool, float, Transform)>();
        /// <summary>
        /// RestoreAll empties this along with skipCache.
        /// </summary>
        private readonly Dictionary<long, (bool Skip, int ParentId, Component Comp)> leave = new Dictionary<long, (bool, int, Component)>();
        private readonly Dictionary<int, (Color Written, int WriteBacks)> tints = new Dictionary<int, (Color, int)>();
        private readonly Dictionary<RectTransform, Vector2> stripHome = new Dictionary<RectTransform, Vector2>();
        private readonly List<Graphic> stripHidden = new List<Graphic>();
        private readonly List<GameObject> stripOurs = new List<GameObject>(); // self-cloned hover overlays
        private readonly List<(Image Hover, RectTransform Btn)> stripHover = new List<(Image, RectTransform)>(); // hover overlay sizing
        private readonly Dictionary<Selectable, Selectable.Transition> stripTransition = new Dictionary<Selectable, Selectable.Transition>();
        private readonly Dictionary<RectTransform, (Vector2 Pos, Vector2 Size, Vector3 Scale)> boardHome = new Dictionary<RectTransform, (Vector2, Vector2, Vector3)>();
        private readonly Dictionary<Transform, (string Item, bool Fired)> cellState = new Dictionary<Transform, (string, bool)>();
        private readonly List<Transform> cellBuf = new List<Transform>();
        /// <summary>
        /// The first anchoredPosition of every rect moved through Place or RepairInRow.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector2> nudged = new Dictionary<RectTransform, Vector2>();
        private readonly List<string> hotbarHidden = new List<string>();
        private readonly Dictionary<TMP_Text, VerticalAlignmentOptions> titleAlign = new Dictionary<TMP_Text, VerticalAlignmentOptions>(); // the tab row's vertical centring
        /// <summary>The title look the tabs were built with, restored on every unskin.</summary>
        private readonly Dictionary<TMP_Text, (TMP_FontAsset Font, float Size, FontStyles Style, float Spacing, bool Auto)> titleLook = new Dictionary<TMP_Text, (TMP_FontAsset, float, FontStyles, float, bool)>();
        /// <summary>
        /// The full rect state each tab had before the skin, restored and cleared in RestoreAll.
        /// </summary>
        private readonly Dictionary<UnityEngine.RectTransform, (Vector2 Min, Vector2 Max, Vector2 Pivot, Vector2 Pos, Vector2 Size)> tabHome = new Dictionary<UnityEngine.RectTransform, (Vector2, Vector2, Vector2, Vector2, Vector2)>();
        private readonly List<PovSkin.TabLayout> tabsToCenter = new List<PovSkin.TabLayout>();
        private readonly Dictionary<UnityEngine.UI.Image, bool> tabAspect = new Dictionary<UnityEngine.UI.Image, bool>();
        /// <summary>The recipe rows that were moved, restored from <see cref="rowHomes"/> on unskin.</summary>
        private readonly HashSet<Transform> rowsMoved = new HashSet<Transform>();
        private readonly HashSet<TMP_Text> rowNames = new HashSet<TMP_Text>();
        /// <summary>
        /// The saved offsets and name and quality styling per row, which RestoreAll reverses.
        /// </summary>
        private readonly Dictionary<Transform, RowHome> rowHomes = new Dictionary<Transform, RowHome>();
        private int rowsCount = -1;
        private readonly Dictionary<RectTransform, (Vector2 Pos, Vector2 Size)> amountHome = new Dictionary<RectTransform, (Vector2, Vector2)>();
        private readonly Dictionary<RectTransform, (Vector2 Min, Vector2 Max, Vector2 Pivot, Vector2 Pos, Vector2 Size, TextAlignmentOptions Alignment)> bindingHome = new Dictionary<RectTransform, (Vector2, Vector2, Vector2, Vector2, Vector2, TextAlignmentOptions)>();
        /// <summary>
        /// RestoreAll clears this together with qualityHome.
        /// </summary>
        private readonly HashSet<Transform> qualityMoved = new HashSet<Transform>();
        private readonly Dictionary<RectTransform, (Vector2 Min, Vector2 Max, Vector2 Pivot, Vector2 Pos, Vector2 Size, TextAlignmentOptions Alignment, bool Auto, float FontSize)> qualityHome = new Dictionary<RectTransform, (Vector2, Vector2, Vector2, Vector2, Vector2, TextAlignmentOptions, bool, float)>();
        /// <summary>The tab labels' style as found, restored on unskin.</summary>
        private readonly Dictionary<TMP_Text, (FontStyles Style, bool Auto, float Size)> tabTextHome = new Dictionary<TMP_Text, (FontStyles, bool, float)>();
    }
}
