/*
 * Builds a crafting window that mirrors the game's own InventoryGui crafting panel, which
 * HideVanilla hides and parks while this window is in use. Build lays out every control once. Tick
 * then reads the vanilla widgets on each call and copies their texts, icons, visibility and
 * interactable state across, so the vanilla GUI stays the source of truth. Presses go back through
 * InvBridge or through the vanilla buttons' own onClick handlers. Recipe rows and requirement
 * tiles are pooled views that only grow, and unused ones are hidden.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static CydaDor.KitDraw;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Image = UnityEngine.UI.Image;

namespace CydaDor
{
    /// <summary>
    /// Crafting and upgrading. A recipe list on the left with its own
    /// scroll, details on the right: icon, name, table text, what it
    /// needs, and the button row that only holds what applies now.
    /// </summary>
    public class CraftingWindow : InventoryWindow
    {
        /// <summary>
        /// Window size, list width and the vertical step between recipe rows. A row is 34 tall (see
        /// RecipeRowView.Create), so the 38 step leaves a 4-pixel gap.
        /// </summary>
        const float W = 700f, H = 660f;
        const float ListW = 240f, RowH = 38f;

        public override string Title { get { return "Crafting window"; } }
        /// <summary>
        /// True only while CleanHud is off and the vanilla crafting panel object is active; it is
        /// false whenever m_crafting is null.
        /// </summary>
        protected override bool Extra
        {
            get
            {
                return !UiStyle.CleanHud
                    && InventoryGui.instance.m_crafting != null
                    && InventoryGui.instance.m_crafting.gameObject.activeSelf;
            }
        }

        /// <summary>
        /// Controls created in Build and refreshed in Tick; Tick assumes Build has already run.
        /// </summary>
        TMP_Text title, level, itemName, itemSub, desc;
        Image itemIcon;
        Image progressBack, progressFill;
        TMP_Text progressText;
        RuneButton tabCraft, tabUpgrade, craft, cancel, repair;
        RuneButton qDown, qUp, variant;
        TMP_Text qLabel;

        /// <summary>
        /// Pools of row and tile views that grow to the largest count seen and are never destroyed.
        /// data is refilled from InvBridge on each Tick.
        /// </summary>
        readonly List<RecipeRowView> rows = new List<RecipeRowView>();
        readonly List<InvBridge.RecipeRow> data = new List<InvBridge.RecipeRow>();
        readonly List<ReqView> reqs = new List<ReqView>();
        RectTransform listContent, reqRow;
        ScrollRect scroll;
        /// <summary>
        /// Last raw description seen, so TableText only runs when the vanilla text changes. It
        /// starts as null, so the first Tick always writes desc, even when the text is empty.
        /// </summary>
        string lastDesc = null;

        protected override void Build()
        {
            // Margins used throughout are 36 pixels from the frame edge, and content starts 114
            // pixels below the top, under the title and the tab row.
            Rect.sizeDelta = new Vector2(W, H);
            MakeFrame();

            title = UiParts.Title(Frame, "Crafting", 32f, 36f);
            level = UiParts.Label(Frame, "", 14, Theme.Muted, TextAnchor.UpperRight);
            UiParts.Place(level.rectTransform, new Vector2(1f, 1f), new Vector2(-36f, -34f), new Vector2(200f, 20f));

            tabCraft = RuneButton.Create(Frame, "Craft", new Vector2(100f, 30f), () => InventoryGui.instance.OnTabCraftPressed());
            UiParts.Place(tabCraft.transform as RectTransform, new Vector2(0f, 1f), new Vector2(36f, -76f), new Vector2(100f, 30f));
            tabUpgrade = RuneButton.Create(Frame, "Upgrade", new Vector2(110f, 30f), () => InventoryGui.instance.OnTabUpgradePressed());
            UiParts.Place(tabUpgrade.transform as RectTransform, new Vector2(0f, 1f), new Vector2(142f, -76f), new Vector2(110f, 30f));
            // The current tab is taken to be the one whose vanilla button is not interactable, so
            // Selected is the negation of Interactable.
            tabCraft.Selected = () => !InventoryGui.instance.m_tabCraft.interactable;
            tabUpgrade.Selected = () => !InventoryGui.instance.m_tabUpgrade.interactable;
            tabCraft.Interactable = () => InventoryGui.instance.m_tabCraft.interactable;
            // Upgrade is clickable only while the vanilla upgrade tab is both interactable and
            // reported visible by VanillaHider.
            tabUpgrade.Interactable = () => InventoryGui.instance.m_tabUpgrade.interactable
                && VanillaHider.On(InventoryGui.instance.m_tabUpgrade.gameObject);

            float top = 114f;

            // Left: the recipe list with its own scroll.
            var listBox = UiUtil.NewRect("List", Frame);
            // Anchored to the left edge and stretched vertically: 36 in from the left and bottom,
            // 114 down from the top, and ListW (240) wide.
            listBox.anchorMin = new Vector2(0f, 0f);
            listBox.anchorMax = new Vector2(0f, 1f);
            listBox.pivot = new Vector2(0f, 1f);
            listBox.offsetMin = new Vector2(36f, 36f);
            listBox.offsetMax = new Vector2(36f + ListW, -top);
            UiUtil.Look(listBox.gameObject.AddComponent<Image>(), Look.Well, Theme.SlotSprite);
            // RectMask2D clips rows that scroll outside the box.
            listBox.gameObject.AddComponent<RectMask2D>();
            scroll = listBox.gameObject.AddComponent<ScrollRect>();
            listContent = UiUtil.NewRect("Content", listBox);
            // Content is pinned to the top and spans the full width. Its height starts at zero and
            // is set in Tick from the row count, which gives the ScrollRect its scroll range.
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = listContent.offsetMax = Vector2.zero;
            scroll.content = listContent;
            scroll.horizontal = false;
            // Clamped movement stops scrolling past either end, and horizontal scrolling is off
            // because rows span the full width.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            SmoothScroll.On(scroll);

            // Right: details.
            float dx = 36f + ListW + 18f;
            var right = UiUtil.NewRect("Details", Frame);
            right.anchorMin = Vector2.zero;
            right.anchorMax = Vector2.one;
            right.offsetMin = new Vector2(dx, 36f);
            right.offsetMax = new Vector2(-36f, -top);

            itemIcon = UiUtil.NewImage("Icon", right, Color.white);
            itemIcon.preserveAspect = true;
            UiParts.Place(itemIcon.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(52f, 52f));
            itemName = UiUtil.NewText("Name", right, 20, Theme.Accent, TextAnchor.UpperLeft);
            itemName.textWrappingMode = TextWrappingModes.NoWrap;
            itemName.overflowMode = TextOverflowModes.Ellipsis;
            // Name width fills the details column after the icon: 700 - 294 - 36 - 62 = 308
            // pixels. Long names end in an ellipsis instead of wrapping.
            UiParts.Place(itemName.rectTransform, new Vector2(0f, 1f), new Vector2(62f, -2f), new Vector2(W - dx - 36f - 62f, 26f));
            itemSub = UiParts.Label(right, "", 13, Theme.Muted, TextAnchor.UpperLeft);
            UiParts.Place(itemSub.rectTransform, new Vector2(0f, 1f), new Vector2(62f, -30f), new Vector2(W - dx - 36f - 62f, 18f));
            UiParts.Divider(right, 64f, 0f);

            desc = UiUtil.NewText("Description", right, 14, Theme.Text, TextAnchor.UpperLeft);
            desc.overflowMode = TextOverflowModes.Truncate;
            var dr = desc.rectTransform;
            dr.anchorMin = new Vector2(0f, 0f); dr.anchorMax = new Vector2(1f, 1f);
            // The description fills the band from 76 below the top, under the icon and divider,
            // down to 128 above the bottom, above the requirements and buttons. Overflow is
            // truncated.
            dr.offsetMin = new Vector2(0f, 128f); dr.offsetMax = new Vector2(0f, -76f);

            reqRow = UiUtil.NewRect("Requirements", right);
            reqRow.anchorMin = new Vector2(0f, 0f);
            reqRow.anchorMax = new Vector2(1f, 0f);
            reqRow.pivot = new Vector2(0f, 0f);
            // A 58-pixel band, 56 to 114 above the bottom, that holds the 50-pixel requirement
            // tiles.
            reqRow.offsetMin = new Vector2(0f, 56f);
            reqRow.offsetMax = new Vector2(0f, 114f);

            // Craft and Cancel share the bottom-right corner. Tick shows Craft only when not
            // crafting and Cancel only while crafting, so they never overlap.
            craft = RuneButton.Create(right, "Craft", new Vector2(150f, 40f), InvBridge.Craft, true);
            UiParts.Place(craft.transform as RectTransform, new Vector2(1f, 0f), new Vector2(0f, 6f), new Vector2(150f, 40f));
            craft.Interactable = () => InventoryGui.instance.m_craftButton != null
                && InventoryGui.instance.m_craftButton.interactable;
            cancel = RuneButton.Create(right, "Cancel", new Vector2(100f, 34f), InvBridge.CancelCraft);
            UiParts.Place(cancel.transform as RectTransform, new Vector2(1f, 0f), new Vector2(0f, 8f), new Vector2(100f, 34f));
            repair = RuneButton.Create(right, "Repair", new Vector2(100f, 34f), InvBridge.Repair);
            UiParts.Place(repair.transform as RectTransform, new Vector2(0f, 0f), new Vector2(0f, 8f), new Vector2(100f, 34f));
            repair.Interactable = () => InventoryGui.instance.m_repairButton != null
                && InventoryGui.instance.m_repairButton.interactable;

            // The quality stepper sits left of the Craft button: minus at -240, the level label at
            // -195, plus at -160 from the right edge.
            qDown = RuneButton.Create(right, "-", new Vector2(30f, 30f), () => Press(InventoryGui.instance.m_qualityLevelDown));
            UiParts.Place(qDown.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-240f, 10f), new Vector2(30f, 30f));
            qLabel = UiParts.Label(right, "", 14, Theme.Text, TextAnchor.MiddleCenter);
            UiParts.Place(qLabel.rectTransform, new Vector2(1f, 0f), new Vector2(-195f, 10f), new Vector2(40f, 30f));
            qUp = RuneButton.Create(right, "+", new Vector2(30f, 30f), () => Press(InventoryGui.instance.m_qualityLevelUp));
            UiParts.Place(qUp.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-160f, 10f), new Vector2(30f, 30f));
            qDown.Interactable = () => InventoryGui.instance.m_qualityLevelDown != null
                && InventoryGui.instance.m_qualityLevelDown.interactable;
            qUp.Interactable = () => InventoryGui.instance.m_qualityLevelUp != null
                && InventoryGui.instance.m_qualityLevelUp.interactable;
            variant = RuneButton.Create(right, "Style", new Vector2(90f, 30f), () => Press(InventoryGui.instance.m_variantButton));
            UiParts.Place(variant.transform as RectTransform, new Vector2(1f, 1f), new Vector2(0f, -34f), new Vector2(90f, 30f));

            // The progress bar spans the gap between Repair, which is 100 wide at the left, and
            // Cancel, which is 100 wide at the right, via the 120 and -112 insets.
            progressBack = UiUtil.NewImage("Progress", right, Color.white);
            progressBack.type = Image.Type.Sliced;
            var pb = progressBack.rectTransform;
            pb.anchorMin = new Vector2(0f, 0f); pb.anchorMax = new Vector2(1f, 0f);
            pb.offsetMin = new Vector2(120f, 18f); pb.offsetMax = new Vector2(-112f, 32f);
            progressFill = UiUtil.NewImage("Fill", progressBack.rectTransform, Theme.Accent);
            progressFill.type = Image.Type.Sliced;
            var pf = progressFill.rectTransform;
            // The fill is anchored to the left edge with zero anchor width. Tick widens it by
            // moving anchorMax.x to the craft progress, inset 2 pixels inside the back.
            pf.anchorMin = Vector2.zero; pf.anchorMax = new Vector2(0f, 1f);
            pf.offsetMin = new Vector2(2f, 2f); pf.offsetMax = new Vector2(-2f, -2f);
            pf.pivot = new Vector2(0f, 0.5f);
            progressText = UiParts.Label(right, "Crafting...", 13, Theme.Muted, TextAnchor.MiddleCenter);
            var pt = progressText.rectTransform;
            pt.anchorMin = new Vector2(0f, 0f); pt.anchorMax = new Vector2(1f, 0f);
            pt.offsetMin = new Vector2(120f, 34f); pt.offsetMax = new Vector2(-112f, 52f);
        }

        /// <summary>
        /// Bar sprites come from the theme, so they are reapplied here after the base theme pass
        /// rather than set once in Build.
        /// </summary>
        protected override void ApplyTheme()
        {
            base.ApplyTheme();
            progressBack.sprite = Theme.BarBackSprite;
            progressFill.sprite = Theme.BarFillSprite;
        }

        protected override void Tick()
        {
            InventoryGui g = InventoryGui.instance;
            // Falls back to "Crafting" when there is no station name text, for example at an empty
            // name.
            title.text = g.m_craftingStationName != null && !string.IsNullOrEmpty(g.m_craftingStationName.text)
                ? Strip(g.m_craftingStationName.text) : "Crafting";

            // The level is shown only while the vanilla level root is visible; otherwise the label
            // is blanked.
            bool levelOn = g.m_craftingStationLevelRoot != null
                && VanillaHider.On(g.m_craftingStationLevelRoot.gameObject);
            level.text = levelOn && g.m_craftingStationLevel != null
                ? "Level " + Strip(g.m_craftingStationLevel.text) : "";
            tabUpgrade.gameObject.SetActive(g.m_tabUpgrade != null && VanillaHider.On(g.m_tabUpgrade.gameObject));

            // The matching recipes.
            InvBridge.Recipes(data);
            while (rows.Count < data.Count) rows.Add(RecipeRowView.Create(listContent, rows.Count));
            InvBridge.RecipeRow sel = InvBridge.Selected;
            for (int i = 0; i < rows.Count; i++)
            {
                bool on = i < data.Count;
                // SetActive is called only when the state actually changes.
                if (rows[i].gameObject.activeSelf != on) rows[i].gameObject.SetActive(on);
                if (!on) continue;
                var d = data[i];
                // Both Recipe and Item must match, so upgrade rows that share one recipe but carry
                // different items are told apart.
                bool chosen = d.Recipe == sel.Recipe && d.Item == sel.Item;
                rows[i].Show(d, chosen);
                ((RectTransform)rows[i].transform).anchoredPosition = new Vector2(0f, -8f - i * RowH);
            }
            // Content height covers every row plus the lead, e.g. 5 recipes give 5*38 + 8 = 198,
            // which sets how far the list scrolls.
            listContent.sizeDelta = new Vector2(0f, data.Count * RowH + 8f);

            // Details for the chosen recipe.
            bool any = sel.Recipe != null;
            itemIcon.enabled = any && g.m_recipeIcon != null && g.m_recipeIcon.sprite != null;
            if (itemIcon.enabled) itemIcon.sprite = g.m_recipeIcon.sprite;
            itemName.text = any && g.m_recipeName != null ? Strip(g.m_recipeName.text) : "";
            itemSub.text = any && g.m_itemCraftType != null
                && VanillaHider.On(g.m_itemCraftType.gameObject) ? Strip(g.m_itemCraftType.text) : "";

            string newDesc = any && g.m_recipeDecription != null ? g.m_recipeDecription.text : "";
            // Reformatting only on change avoids rebuilding the table string on every Tick.
            if (newDesc != lastDesc)
            {
                lastDesc = newDesc;
                desc.text = TableText(newDesc);
            }
            ShowRequirements(g, any);

            // Craft and cancel.
            bool crafting = InvBridge.Crafting;
            craft.gameObject.SetActive(any && !crafting);
            if (g.m_craftButton != null)
            {
                // The Craft button copies its label from the vanilla craft button, which may read
                // differently on the upgrade tab.
                var lbl = g.m_craftButton.GetComponentInChildren<TMP_Text>();
                if (lbl != null) craft.SetText(Strip(lbl.text));
            }
            cancel.gameObject.SetActive(crafting);
            progressBack.gameObject.SetActive(crafting);
            progressText.gameObject.SetActive(crafting);
            if (crafting)
                progressFill.rectTransform.anchorMax = new Vector2(
                    Mathf.Max(0.02f, InvBridge.CraftProgress), 1f);

            // Repair follows only the vanilla button's visibility, independent of whether a recipe
            // is selected.
            repair.gameObject.SetActive(g.m_repairButton != null && VanillaHider.On(g.m_repairButton.gameObject));

            // Quality stepper: shown along with the vanilla quality panel.
            bool q = any && !crafting && g.m_qualityPanel != null
                && VanillaHider.On(g.m_qualityPanel.gameObject);
            qDown.gameObject.SetActive(q);
            qUp.gameObject.SetActive(q);
            qLabel.gameObject.SetActive(q);
            if (q && g.m_qualityLevel != null) qLabel.text = Strip(g.m_qualityLevel.text);
            variant.gameObject.SetActive(any && g.m_variantButton != null
                && VanillaHider.On(g.m_variantButton.gameObject));
        }

        /// <summary>
        /// Forwards a click to a vanilla button only when it exists and is interactable. Any
        /// exception from the vanilla handler is logged as a warning instead of being passed on to
        /// the UI event that triggered it.
        /// </summary>
        static void Press(Button b)
        {
            if (b == null || !b.interactable) return;
            try { b.onClick.Invoke(); } catch (Exception e)
            {
                Plugin.Log.LogWarning("Crafting button: " + e.Message);
            }
        }

        // Requirement tiles from the vanilla row's children. Their colour
        // shows whether you have enough, so read it before tinting ours.
        void ShowRequirements(InventoryGui g, bool any)
        {
            // n counts the tiles filled so far. When nothing is selected it stays 0, so every tile
            // is hidden.
            int n = 0;
            if (any && g.m_recipeRequirementList != null)
            {
                foreach (GameObject r in g.m_recipeRequirementList)
                {
                    // Only vanilla rows that VanillaHider reports as visible and that have an
                    // active icon with a sprite become tiles; others are skipped without using a
                    // slot.
                    if (r == null || !VanillaHider.On(r)) continue;
                    var icon = r.transform.Find("res_icon")?.GetComponent<Image>();
                    var amount = r.transform.Find("res_amount")?.GetComponent<TMP_Text>();
                    var name = r.transform.Find("res_name")?.GetComponent<TMP_Text>();
                    if (icon == null || !icon.gameObject.activeSelf || icon.sprite == null) continue;
                    if (reqs.Count <= n) reqs.Add(ReqView.Create(reqRow, reqs.Count));
                    // A vanilla amount counts as lacking when both its green and blue channels are
                    // below 0.5: (1, 0.2, 0.2) is lacking, white (1, 1, 1) is not.
                    bool lacking = amount != null && amount.color.g < 0.5f && amount.color.b < 0.5f;
                    reqs[n].Show(icon.sprite, amount != null ? amount.text : "",
                        name != null ? name.text : "", lacking);
                    n++;
                }
            }
            for (int i = 0; i < reqs.Count; i++)
                if (reqs[i].gameObject.activeSelf != (i < n)) reqs[i].gameObject.SetActive(i < n);
        }

        /// <summary>
        /// A single shared builder reused by every TableText call, so no new builder is allocated
        /// per call.
        /// </summary>
        static readonly StringBuilder sb = new StringBuilder();
        // The recipe's description as tables: "Label: value" lines get the
        // label muted and the value placed at 58% of the width.
        public static string TableText(string s)
        {
            // Null or empty input returns an empty string without touching the builder.
            if (string.IsNullOrEmpty(s)) return "";
            sb.Clear();
            foreach (string line in s.Split('\n'))
            {
                int c = line.IndexOf(": ", StringComparison.Ordinal);
                // A line is tabled only when ": " appears after at least one character and before
                // index 40, and the line has no <pos tag already. For "Damage: 12", c = 6, so
                // "Damage" is muted and "12" is placed at 58%.
                if (c > 0 && c < 40 && line.IndexOf("<pos", StringComparison.Ordinal) < 0)
                    sb.Append("<color=#969ca2>").Append(line, 0, c).Append("</color><pos=58%>")
                      .Append(line, c + 2, line.Length - c - 2);
                else sb.Append(line);
                // Each line is rejoined with a newline, and the final trailing one is cut below.
                sb.Append('\n');
            }
            if (sb.Length > 0) sb.Length--;
            // Orange and yellow colour tags in the text are both swapped for one fixed colour.
            return sb.ToString()
                .Replace("<color=orange>", "<color=#b8946a>")
                .Replace("<color=yellow>", "<color=#b8946a>");
        }

        protected override void HideVanilla(bool on)
        {
            var g = InventoryGui.instance;
            // Hides the vanilla panel only when asked and an InventoryGui exists; otherwise it
            // restores it under the same key.
            if (on && g != null)
                VanillaHider.Hide("Vanilla crafting panel", () => g.m_crafting);
            else VanillaHider.Restore("Vanilla crafting panel");
            // ParkCrafting runs in both cases and is told to park only when hiding with a live
            // InventoryGui.
            VanillaHider.ParkCrafting(g, on && g != null, "window");
        }
    }
}
