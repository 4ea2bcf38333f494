/*
 * Builds a crafting window that stands in for the game's vanilla crafting panel, and refreshes it
 * every frame from that panel's live state. Build lays out the whole window once. That includes
 * tabs and buttons that forward clicks to the vanilla buttons, a search box, filter chips, a
 * scrolling recipe list of reusable rows, and a details column with its queue and requirement
 * rows. Tick reads InventoryGui each frame and fills in the header, the recipe list and the
 * details. Crafting itself goes through CraftQueue and InvBridge, and vanilla controls are clicked
 * through Press. HideVanilla undoes the input block and any hosted window, then hides or restores
 * the vanilla panel.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    public class CraftPanel : CleanWindow
    {
        /// <summary>
        /// Frame layout in pixels. Rows stack by increasing y: header at 16, tabs at 40, filter
        /// chips at ChipY and the list and details at Top. P is the edge padding, and LineH is the
        /// height of a list row, which is also reused for buttons and the scroll step.
        /// </summary>
        private const float W = 660f;
        private const float H = 556f;
        private const float P = 24f;
        private const float Top = 112f;
        private const float ChipY = 76f;
        private const float ListW = 236f;
        private const float LineH = 30f;
        private const float SearchW = 150f;
        private TMP_InputField search;
        /// <summary>
        /// Remembers whether GUIManager.BlockInput(true) is in force, so Tick toggles it only when
        /// search focus changes and HideVanilla can release it.
        /// </summary>
        private bool searchBlocks;
        /// <summary>
        /// Joined entry hashes and remaining counts of the queue as last drawn. ShowQueue rebuilds
        /// its cells only when this differs.
        /// </summary>
        private string queueSig = "";
        private HeaderLine header;
        private RuneButton tabCraft, tabUpgrade, tabSalvage, tabEnchant, tabVnei;
        /// <summary>
        /// The order of these labels is also the group order used when GroupRecipes sorts the list.
        /// Group always returns one of them.
        /// </summary>
        private static readonly string[] Filters = { "Weapons", "Armor", "Tools", "Ammo", "Food", "Utility", "Materials" };
        private RectTransform body;
        private RectTransform hostBelowTabs, hostFull;
        private PlateButton craft, repair, amtDown, amtUp, amtMax;
        private TMP_Text amtLabel;
        private RectTransform queueRow;
        private RuneButton qDown, qUp, variant;
        private TMP_Text itemName, itemSub, desc, qLabel;
        private RuneToken itemToken;
        private RectTransform listContent, reqRow, details;
        /// <summary>
        /// Pool of list rows, grown on demand by Line and never shrunk. Rows past the ones used in
        /// a tick are deactivated.
        /// </summary>
        private readonly List<CraftLine> lines = new List<CraftLine>();
        /// <summary>
        /// Refilled by InvBridge.Recipes each tick. Indices into it are what CraftLine.Recipe
        /// receives.
        /// </summary>
        private readonly List<InvBridge.RecipeRow> data = new List<InvBridge.RecipeRow>();
        /// <summary>
        /// Pool of requirement slots: an icon token and the count label under it.
        /// </summary>
        private readonly List<(RuneToken, TMP_Text)> reqs = new List<(RuneToken, TMP_Text)>();
        /// <summary>
        /// Raw vanilla description from the last tick, so TooltipText.Table reruns only when the
        /// text changes.
        /// </summary>
        private string lastDesc;

        public override bool HasPartner => true;
        public override string Title => "Crafting panel";

        /// <summary>
        /// Extra display condition: no StripPages page or PovPage is showing, and the vanilla
        /// crafting panel exists and is itself active.
        /// </summary>
        protected override bool Extra => !StripPages.AnyOpen && !PovPage.Showing
                                         && InventoryGui.instance.m_crafting != null
                                         && InventoryGui.instance.m_crafting.gameObject.activeSelf;

        protected override void Build()
        {
            MakeFrame(new Vector2(W, H));

            // Header: station name with its level.
            header = HeaderLine.Create(Frame, W - 2 * P, 12f, -1f, LineH);
            // The header is anchored and pivoted at the frame's top centre, so its position is 16
            // px below the top edge whatever the frame's width.
            RectTransform headerRect = (RectTransform)header.transform;
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.anchorMax = headerRect.anchorMin = new Vector2(0.5f, 1f);
            headerRect.anchoredPosition = new Vector2(0f, -16f);
            // The tabs drive the vanilla tab buttons.
            tabCraft = Word(Frame, "Craft", () => InventoryGui.instance.OnTabCraftPressed(), 90f, 14f);
            Place((RectTransform)tabCraft.transform, P, 40f, 90f, 26f);
            tabUpgrade = Word(Frame, "Upgrade", () => InventoryGui.instance.OnTabUpgradePressed(), 110f, 14f);
            Place((RectTransform)tabUpgrade.transform, 120f, 40f, 110f, 26f);
            // The vanilla tab for the current mode is the one left non-interactable, so that is
            // what marks our matching tab as selected.
            tabCraft.Selected = () => !InventoryGui.instance.m_tabCraft.interactable;
            tabUpgrade.Selected = () => !InventoryGui.instance.m_tabUpgrade.interactable;
            // Salvage / Enchant mirror the station's extra tabs and appear only
            // when the station offers them.
            tabSalvage = Word(Frame, "Salvage", () => PovHosted.Tab(InventoryGui.instance, "PT_TabSalvage")?.onClick.Invoke(), 84f, 13f);
            tabSalvage.Selected = () =>
            {
                var b = PovHosted.Tab(InventoryGui.instance, "PT_TabSalvage");
                return b != null && !b.interactable;
            };
            tabEnchant = Word(Frame, "Enchant", () => PovHosted.Tab(InventoryGui.instance, "PT_TabEnchant")?.onClick.Invoke(), 84f, 13f);
            tabEnchant.Selected = () =>
            {
                var b = PovHosted.Tab(InventoryGui.instance, "PT_TabEnchant");
                return b != null && !b.interactable;
            };
            // VNEI's own tab, mirrored.
            tabVnei = Word(Frame, "VNEI", () => PovHosted.VneiTab(InventoryGui.instance)?.onClick.Invoke(), 70f, 13f);
            // VNEI's selected state comes from PovHosted.VneiOpen rather than from the button's
            // interactable flag.
            tabVnei.Selected = () => PovHosted.VneiOpen(InventoryGui.instance);

            // Holds all of this panel's own content, so Tick can hide it in one step while an
            // external window is hosted.
            body = UiUtil.NewRect("Body", Frame);
            UiUtil.Stretch(body, 0f);
            // PoV windows are hosted in the panel while ours is on: one that
            // keeps the crafting tabs sits below them, the rest take the full area.
            hostBelowTabs = UiUtil.NewRect("PoV window below the tabs", Frame);
            // Starts at ChipY, just under the tab row (40 + 26), so the tabs stay usable. hostFull
            // starts at 44, over the tab row, which is why LayTabs hides the tabs for that case.
            Place(hostBelowTabs, P, ChipY, W - 2 * P, H - ChipY - P);
            hostFull = UiUtil.NewRect("PoV window", Frame);
            Place(hostFull, P, 44f, W - 2 * P, H - 44f - P);

            // Right-aligned: x = 660 − 24 − 150 = 486.
            search = SearchBox(body, W - P - SearchW, 40f, SearchW, 26f);
            // Filter chips under the tabs, one shared filter.
            float fx = P;
            foreach (string label in Filters)
            {
                // FilterChip.Create returns the chip's width, so each chip starts 6 px after the
                // previous one ends.
                fx += FilterChip.Create(body, label, fx, ChipY) + 6f;
            }

            // Recipe list panel and its lines (rows built once, recycled).
            float listH = H - Top - P;
            RectTransform list = UiUtil.NewRect("List", body);
            Place(list, P, Top, ListW, listH);
            Image panel = list.gameObject.AddComponent<Image>();
            panel.sprite = ShapeArt.RoundRect(ListW, listH, 8f,
                new Color(0.024f, 0.024f, 0.028f, 0.55f), new Color(0.024f, 0.024f, 0.028f, 0.55f));
            // The panel image takes raycasts so that drags and wheel input over empty parts of the
            // list still reach the ScrollRect.
            panel.raycastTarget = true;
            // Inset shadow inside the list.
            Image listInset = UiUtil.NewImage("Inset", list, Color.white);
            listInset.sprite = ShapeArt.InsetShadow(ListW, listH, 8f, 10f);
            UiUtil.Stretch(listInset.rectTransform, 0f);
            listInset.raycastTarget = false;
            EldenSkin.Dress(panel, () => EldenTheme.Well(ListW, listH), Color.white);
            EldenSkin.Dress(listInset, null, null, true);
            // Clips rows that scroll outside the list's bounds.
            list.gameObject.AddComponent<RectMask2D>();
            ScrollRect scroll = list.gameObject.AddComponent<ScrollRect>();
            listContent = UiUtil.NewRect("Content", list);
            // Content is pinned to the top and stretches the list's width. Its height is set each
            // tick from the rows laid out.
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = listContent.offsetMax = Vector2.zero;
            scroll.content = listContent;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Scales the wheel delta by the row height.
            scroll.scrollSensitivity = LineH;
            SmoothScroll.On(scroll);
            // Pre-builds 24 hidden rows so the first ticks need not create them. Line still grows
            // the pool past 24.
            for (int i = 0; i < 24; i++)
            {
                Line(i).gameObject.SetActive(false);
            }

            // A vertical divider between the craft list and the item panel.
            Image divider = UiUtil.NewImage("Divider", body, Color.white);
            divider.raycastTarget = false;
            // A horizontal rule rotated 90° becomes the vertical divider. Its centre is x = 236 +
            // 38 = 274, y = −(112 + 420 / 2) = −322, the middle of the list's height.
            divider.sprite = ShapeArt.HRule(420f, 1f);
            RectTransform dr = divider.rectTransform;
            dr.anchorMax = dr.anchorMin = new Vector2(0f, 1f);
            dr.pivot = new Vector2(0.5f, 0.5f);
            dr.sizeDelta = new Vector2(420f, 1f);
            dr.anchoredPosition = new Vector2(ListW + 38f, -(Top + listH / 2f));
            dr.localRotation = Quaternion.Euler(0f, 0f, 90f);
            // dx = 236 + 54 = 290 and dw = 660 − 290 − 24 = 346. All details children are placed
            // within this 346 px width.
            float dx = ListW + 54f, dw = W - dx - P;
            details = UiUtil.NewRect("Details", body);
            Place(details, dx, Top, dw, 420f);

            itemToken = RuneToken.Create(details, 46f);
            Place((RectTransform)itemToken.transform, 2f, 2f, 46f, 46f);
            itemName = UiUtil.NewText("Name", details, 16, UiStyle.Hover, TextAnchor.UpperLeft,
                Vector2.zero, true);
            Place(itemName.rectTransform, 60f, 6f, dw - 60f, 22f);
            itemName.characterSpacing = 4f;
            itemName.textWrappingMode = TextWrappingModes.NoWrap;
            itemName.overflowMode = TextOverflowModes.Ellipsis;
            itemSub = UiUtil.NewText("Sub", details, 13, UiStyle.Muted, TextAnchor.UpperLeft,
                Vector2.zero);
            Place(itemSub.rectTransform, 60f, LineH, dw - 60f, 18f);
            Image rule = UiUtil.NewImage("Rule", details, Color.white);
            rule.raycastTarget = false;
            rule.sprite = ShapeArt.HRule(dw, 1f);
            Place(rule.rectTransform, 0f, 58f, dw, 1f);

            desc = UiUtil.NewText("Description", details, 15, UiStyle.Rest, TextAnchor.UpperLeft,
                Vector2.zero);
            Place(desc.rectTransform, 0f, 68f, dw, 190f);
            // The description box is a fixed 190 px tall, and longer text is cut off rather than
            // growing into the queue row at 266.
            desc.overflowMode = TextOverflowModes.Truncate;
            desc.richText = true;

            // Queue row: up to nine pending recipes, oldest first, click to remove.
            queueRow = UiUtil.NewRect("Queue", details);
            Place(queueRow, 0f, 266f, dw, LineH + 2f);
            reqRow = UiUtil.NewRect("Requirements", details);
            Place(reqRow, 0f, 304f, dw, 66f);

            // While the station is in salvage mode and the selected recipe isn't the one crafting,
            // this calls InvBridge.Craft directly and skips the queue. Every other press goes to
            // CraftQueue.Press.
            craft = PlateButton.Create(details, "Craft", new Vector2(SearchW, 34f),
                () =>
                {
                    if (PovHosted.Salvaging(InventoryGui.instance) && !CraftQueue.CraftingSelected())
                    {
                        InvBridge.Craft();
                    }
                    else
                    {
                        CraftQueue.Press();
                    }
                },
                15f);
            Place((RectTransform)craft.transform, 14f, 379f, SearchW, 34f);
            // Stays clickable while the selected recipe is crafting, even if the vanilla craft
            // button is not, so the press can reach CraftQueue. Tick shows "Cancel" on hover in
            // that state.
            craft.Interactable = () => CraftQueue.CraftingSelected()
                                       || (InventoryGui.instance.m_craftButton != null
                                           && InventoryGui.instance.m_craftButton.interactable);
            // Floored at 0.02 while the selected recipe crafts, and −1 when it doesn't.
            craft.Progress = () => CraftQueue.CraftingSelected()
                ? Mathf.Max(0.02f, InvBridge.CraftProgress)
                : -1f;
            // Clamped to 1..99, with Shift stepping by 10. From 5, Shift− gives max(1, −5) = 1.
            // From 95, Shift+ gives min(99, 105) = 99.
            amtDown = PlateButton.Create(details, "-", new Vector2(26f, LineH),
                () => CraftQueue.Amount = Mathf.Max(1, CraftQueue.Amount - (Input.GetKey(KeyCode.LeftShift) ? 10 : 1)),
                15f);
            // Amount controls run right to left from the details' edge: − at 196, label at 224, +
            // at 266 and Max at 298 to 346. The quality controls below overlap this span, but Tick
            // never shows both sets at once.
            Place((RectTransform)amtDown.transform, dw - 150f, 381f, 26f, LineH);
            amtLabel = UiUtil.NewText("Amount", details, 15, UiStyle.Rest, TextAnchor.MiddleCenter,
                Vector2.zero, true);
            Place(amtLabel.rectTransform, dw - 122f, 381f, 40f, LineH);
            amtLabel.alignment = TextAlignmentOptions.Center;
            amtUp = PlateButton.Create(details, "+", new Vector2(26f, LineH),
                () => CraftQueue.Amount = Mathf.Min(99, CraftQueue.Amount + (Input.GetKey(KeyCode.LeftShift) ? 10 : 1)),
                15f);
            Place((RectTransform)amtUp.transform, dw - 80f, 381f, 26f, LineH);
            // Max sets the amount to what your materials allow.
            amtMax = PlateButton.Create(details, "Max", new Vector2(48f, LineH),
                () => CraftQueue.Amount = CraftQueue.Max(), 12f);
            Place((RectTransform)amtMax.transform, dw - 48f, 381f, 48f, LineH);
            amtMax.Tip = "Max";
            amtMax.TipBody = "As many as your materials allow.";

            // Sits at 394..478 on the tab row, left of the search box at 486.
            repair = PlateButton.Create(body, "Repair", new Vector2(84f, 26f), InvBridge.Repair, 12f);
            Place((RectTransform)repair.transform, 394f, 40f, 84f, 26f);
            repair.Interactable = () => InventoryGui.instance.m_repairButton != null
                                        && InventoryGui.instance.m_repairButton.interactable;

            // Quality steps click the vanilla quality buttons through Press, so the vanilla panel
            // keeps owning the chosen level.
            qDown = Word(details, "-", () => Press(InventoryGui.instance.m_qualityLevelDown), 26f, 18f);
            Place((RectTransform)qDown.transform, dw - 196f, 382f, 26f, LineH);
            qLabel = UiUtil.NewText("Quality", details, 13, UiStyle.Rest, TextAnchor.MiddleCenter,
                Vector2.zero, true);
            Place(qLabel.rectTransform, dw - 170f, 382f, 34f, LineH);
            qLabel.alignment = TextAlignmentOptions.Center;
            qUp = Word(details, "+", () => Press(InventoryGui.instance.m_qualityLevelUp), 26f, 18f);
            Place((RectTransform)qUp.transform, dw - 136f, 382f, 26f, LineH);
            qDown.Interactable = () => InventoryGui.instance.m_qualityLevelDown != null
                                       && InventoryGui.instance.m_qualityLevelDown.interactable;
            qUp.Interactable = () => InventoryGui.instance.m_qualityLevelUp != null
                                     && InventoryGui.instance.m_qualityLevelUp.interactable;

            variant = Word(details, "Style", () => Press(InventoryGui.instance.m_variantButton), 70f, 13f);
            Place((RectTransform)variant.transform, dw - 70f, 26f, 70f, 26f);
        }

        /// <summary>
        /// Adds a 6×6 gold square rotated 45° into a diamond. It is anchored to the parent's right
        /// edge when side ≥ 0, otherwise to the left edge, and moved by side × −8 px: side 1 sits 8
        /// px in from the right, side −1 sits 8 px in from the left.
        /// </summary>
        private static void Diamond(RectTransform parent, int side)
        {
            var d = UiUtil.NewImage("Diamond", parent, ShapeArt.GoldBottom);
            d.raycastTarget = false;
            RectTransform r = d.rectTransform;
            r.anchorMax = r.anchorMin = new Vector2(side >= 0 ? 1 : 0, 0.5f);
            r.sizeDelta = new Vector2(6f, 6f);
            r.anchoredPosition = new Vector2(side * -8f, 0f);
            r.localRotation = Quaternion.Euler(0f, 0f, 45f);
        }

        private static void Press(Button b)
        {
            // A missing or non-interactable vanilla button is ignored, so our controls never fire
            // what the vanilla panel has disabled.
            if (b == null || !b.interactable)
            {
                return;
            }

            try
            {
                // Exceptions from the vanilla click handlers are logged as warnings instead of
                // escaping into the UI code that called Press.
                b.onClick.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Crafting button: " + e.Message);
            }
        }

        /// <summary>
        /// Upgrade rows carry their own Item. Other rows fall back to the item the recipe produces,
        /// or to null when there is neither.
        /// </summary>
        static ItemDrop.ItemData RowItem(InvBridge.RecipeRow r) => r.Item ?? (r.Recipe != null && r.Recipe.m_item != null ? r.Recipe.m_item.m_itemData : null);

        // Buckets a crafted item (and a resource) into the filter chips.
        public static string Group(ItemDrop.ItemData it)
        {
            if (it == null)
            {
                return "Materials";
            }

            // Null items and any item type not listed here fall into "Materials", so every row
            // matches exactly one chip label.
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return "Weapons";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return "Armor";
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return "Tools";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "Ammo";
                case ItemDrop.ItemData.ItemType.Consumable:
                    return "Food";
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "Utility";
                default:
                    return "Materials";
            }
        }

        /// <summary>
        /// Builds a single-line TMP input of at most 40 characters over a rounded background and a
        /// faint gold outline. Text and placeholder share a masked area inset from the box.
        /// </summary>
        public static TMP_InputField SearchBox(RectTransform parent, float x, float y, float w, float h)
        {
            RectTransform root = UiUtil.NewRect("rhui_search", parent);
            Place(root, x, y, w, h);
            var bg = root.gameObject.AddComponent<Image>();
            bg.raycastTarget = true;
            bg.sprite = ShapeArt.RoundRect(w, h, 7f,
                new Color(0.024f, 0.024f, 0.028f, 0.6f), new Color(0.024f, 0.024f, 0.028f, 0.6f));
            var edge = UiUtil.NewImage("Edge", root,
                new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.35f));
            edge.raycastTarget = false;
            edge.sprite = ShapeArt.RoundRectLine(w, h, 7f, 1f);
            UiUtil.Stretch(edge.rectTransform, 0f);
            PovTheme.SkinSearch(bg, edge, w, h);

            RectTransform area = UiUtil.NewRect("Text Area", root);
            UiUtil.Stretch(area, 0f);
            // Insets the text 10 px from each side and 2 px from top and bottom. The RectMask2D
            // then clips scrolled text to that area.
            area.offsetMin = new Vector2(10f, 2f);
            area.offsetMax = new Vector2(-10f, -2f);
            area.gameObject.AddComponent<RectMask2D>();
            TMP_Text ph = UiUtil.NewText("Placeholder", area, 13, UiStyle.Muted,
                TextAnchor.MiddleLeft, Vector2.zero, true);
            UiUtil.Stretch(ph.rectTransform, 0f);
            ph.text = "Search...";
            ph.fontStyle = FontStyles.Italic;
            ph.alignment = TextAlignmentOptions.Left;
            TMP_Text txt = UiUtil.NewText("Text", area, 13, UiStyle.Rest,
                TextAnchor.MiddleLeft, Vector2.zero, true);
            UiUtil.Stretch(txt.rectTransform, 0f);
            txt.alignment = TextAlignmentOptions.Left;
            txt.textWrappingMode = TextWrappingModes.NoWrap;

            var input = root.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = area;
            input.textComponent = txt;
            input.placeholder = ph;
            input.targetGraphic = bg;
            input.caretColor = UiStyle.Hover;
            input.selectionColor = new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 0.3f);
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = 40;
            var c = input.colors;
            // All tint states are white so the input's colour transitions leave the skinned
            // background unchanged.
            c.normalColor = c.highlightedColor = c.selectedColor = c.pressedColor = Color.white;
            input.colors = c;
            UiUtil.ShowCaret(input, input.caretColor);
            return input;
        }

        /// <summary>
        /// Runs each frame while the panel is shown. The header, search and hosting steps always
        /// run; the list and details only while no external window is hosted.
        /// </summary>
        protected override void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            // Falls back to "Crafting" when the vanilla station label is missing or empty.
            string station = gui.m_craftingStationName != null && !string.IsNullOrEmpty(gui.m_craftingStationName.text)
                             ? Strip(gui.m_craftingStationName.text) : "Crafting";
            // The level is shown only while the vanilla level root counts as visible to
            // VanillaHider, otherwise it is left blank.
            string level = gui.m_craftingStationLevelRoot != null && VanillaHider.On(gui.m_craftingStationLevelRoot.gameObject)
                           && gui.m_craftingStationLevel != null ? "Level " + Strip(gui.m_craftingStationLevel.text) : "";
            header.Set(station, level);

            // BlockInput is called only on focus changes, so typing in the search box doesn't also
            // drive game controls.
            bool blocksNow = search != null && search.isFocused;
            if (blocksNow != searchBlocks)
            {
                searchBlocks = blocksNow;
                GUIManager.BlockInput(blocksNow);
            }

            // A PoV window open at the station is hosted here, below the tabs
            // or over the full area. A host that fails falls back to our panel.
            RectTransform pov = PovHosted.InCrafting(gui);
            // A window that can't be hosted is treated as absent, so this panel's own body is
            // shown instead.
            if (pov != null && !PovHosted.Host(pov, PovHosted.KeepsTabs(pov) ? hostBelowTabs : hostFull, 0f, 0f))
            {
                pov = null;
            }
            // Tabs stay visible with no hosted window, or with one that keeps them.
            LayTabs(gui, pov == null || PovHosted.KeepsTabs(pov));
            if (body.gameObject.activeSelf != (pov == null))
            {
                body.gameObject.SetActive(pov == null);
            }

            if (pov != null)
            {
                return;
            }

            InvBridge.Recipes(data);
            InvBridge.RecipeRow sel = InvBridge.Selected;
            // Search text is trimmed, so a field holding only spaces filters nothing.
            string f = search != null ? search.text.Trim() : "";
            bool anyFilter = false;
            foreach (string g in Filters)
            {
                if (FilterChip.IsOn(g))
                {
                    anyFilter = true;
                }
            }

            // A filter that hides the selected recipe clears the selection.
            if (anyFilter && sel.Recipe != null
                && !FilterChip.IsOn(Group(sel.Item ?? (sel.Recipe.m_item != null ? sel.Recipe.m_item.m_itemData : null))))
            {
                InvBridge.SetRecipe(-1);
                sel = InvBridge.Selected;
            }

            // shown counts every row used, headers included. y is the next row's top offset in the
            // content, starting 6 px down.
            int shown = 0;
            float y = 6f;
            string lastGroup = null;
            var order = new List<int>();
            for (int i = 0; i < data.Count; i++) order.Add(i);
            // Sorts by the row's group position in Filters, breaking ties by original index so
            // recipes keep their vanilla order within a group. Rows [Food, Weapon, Food] at 0, 1,
            // 2 come out as 1, 0, 2, since Weapons is index 0 and Food index 4.
            if (Plugin.GroupRecipes.Value) order.Sort((a, b) => Array.IndexOf(Filters, Group(RowItem(data[a]))).CompareTo(Array.IndexOf(Filters, Group(RowItem(data[b])))) is int c && c != 0 ? c : a.CompareTo(b));
            foreach (int i in order)
            {
                InvBridge.RecipeRow row = data[i];
                // With ShowUncraftable off, rows the player can't craft are dropped before any
                // filter is applied.
                if (!Plugin.ShowUncraftable.Value && !row.CanCraft) continue;
                // Both the recipe and the item must match, so two upgrade rows for the same recipe
                // select separately.
                bool isSel = row.Recipe == sel.Recipe && row.Item == sel.Item;
                ItemDrop.ItemData it = row.Item ?? (row.Recipe != null && row.Recipe.m_item != null
                                        ? row.Recipe.m_item.m_itemData : null);
                if (anyFilter && !FilterChip.IsOn(Group(it)))
                {
                    continue;
                }

                // Matches the search text anywhere in the localized item name, ignoring case.
                // While a search is typed, rows with no item are hidden.
                if (f.Length > 0 && (it == null
                                     || Localization.instance.Localize(it.m_shared.m_name)
                                         .IndexOf(f, StringComparison.OrdinalIgnoreCase) < 0))
                {
                    continue;
                }

                // In grouped mode a header row is inserted each time the group changes. It uses a
                // pooled row and advances y by one row height.
                if (Plugin.GroupRecipes.Value && Group(it) != lastGroup) { lastGroup = Group(it); Line(shown++).Header(lastGroup, y); y += LineH; }
                // The index passed is the row's position in data, not its place on screen.
                Line(shown++).Recipe(row, it, i, isSel, y);
                y += LineH;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                bool on = i < shown;
                if (lines[i].gameObject.activeSelf != on)
                {
                    lines[i].gameObject.SetActive(on);
                }
            }

            // Content height covers the rows plus 6 px at each end. Three rows with no headers
            // give y = 6 + 90 = 96 and a height of 102.
            listContent.sizeDelta = new Vector2(0f, y + 6f);
            // The repair button follows the vanilla repair button's visibility.
            repair.gameObject.SetActive(gui.m_repairButton != null && VanillaHider.On(gui.m_repairButton.gameObject));

            // Right panel: the chosen recipe, mirrored from the vanilla panel.
            bool show = sel.Recipe != null;
            details.gameObject.SetActive(show);
            if (!show)
            {
                return;
            }

            // The icon is hidden when vanilla has no sprite, so a blank token is shown rather than
            // an empty image.
            itemToken.Icon.sprite = gui.m_recipeIcon != null ? gui.m_recipeIcon.sprite : null;
            itemToken.Icon.enabled = itemToken.Icon.sprite != null;
            string title = gui.m_recipeName != null ? Strip(gui.m_recipeName.text).ToUpperInvariant() : "";
            // Assigned only on change, so the text isn't set again every frame.
            if (itemName.text != title)
            {
                itemName.text = title;
            }

            itemSub.text = gui.m_itemCraftType != null && VanillaHider.On(gui.m_itemCraftType.gameObject)
                           ? Strip(gui.m_itemCraftType.text) : "";
            string newDesc = gui.m_recipeDecription != null ? gui.m_recipeDecription.text : "";
            if (newDesc != lastDesc)
            {
                lastDesc = newDesc;
                desc.text = TooltipText.Table(newDesc);
            }

            ShowRequirements(gui);

            // InvBridge.Crafting is read before CraftQueue advances, and it later picks "Queue" or
            // the vanilla word for the button label.
            bool crafting = InvBridge.Crafting;
            CraftQueue.TrackSelection();
            CraftQueue.Tick();
            if (CraftQueue.CraftingSelected())
            {
                CraftQueue.Entry cur = CraftQueue.Current;
                // The 1-based position within a multi-count entry: with Total 5 and Done 2 this
                // gives " 3 / 5". A single craft shows no count.
                string pos = cur != null && cur.Total > 1
                    ? string.Format(" {0} / {1}", CraftQueue.Done(cur) + 1, cur.Total) : "";
                // Hovering while crafting shows "Cancel". Otherwise the label is "Crafting" plus
                // the position.
                craft.SetText(craft.Hovered ? "Cancel" : "Crafting" + pos);
            }
            else
            {
                string craftWord = "Craft";
                if (gui.m_craftButton != null)
                {
                    // The craft word is the vanilla button's own text, so it tracks what vanilla
                    // shows for the current mode.
                    TMP_Text ct = gui.m_craftButton.GetComponentInChildren<TMP_Text>();
                    if (ct != null)
                    {
                        craftWord = Strip(ct.text);
                    }
                }

                // The count suffix appears only for new crafts (no item selected) with an amount
                // above 1. Amount 3 reads "Craft x3", or "Queue x3" while another craft is
                // running.
                string suffix = sel.Item == null && CraftQueue.Amount > 1
                                ? string.Format(" x{0}", CraftQueue.Amount) : "";
                craft.SetText((crafting ? "Queue" : craftWord) + suffix);
            }

            ShowQueue();

            // True while the vanilla quality picker is visible and nothing is crafting. The
            // quality controls then take the amount controls' place.
            bool waiting = !crafting && gui.m_qualityPanel != null && VanillaHider.On(gui.m_qualityPanel.gameObject);
            // Amount stepper, hidden while upgrading an item or picking a quality.
            bool canAmount = !waiting && sel.Item == null;
            amtDown.gameObject.SetActive(canAmount);
            amtUp.gameObject.SetActive(canAmount);
            amtMax.gameObject.SetActive(canAmount);
            amtLabel.gameObject.SetActive(canAmount);
            if (canAmount)
            {
                amtLabel.text = "x" + CraftQueue.Amount;
            }

            qDown.gameObject.SetActive(waiting);
            qUp.gameObject.SetActive(waiting);
            qLabel.gameObject.SetActive(waiting);
            if (waiting && gui.m_qualityLevel != null)
            {
                qLabel.text = Strip(gui.m_qualityLevel.text);
            }

            // The Style button follows the vanilla variant button's visibility.
            variant.gameObject.SetActive(gui.m_variantButton != null && VanillaHider.On(gui.m_variantButton.gameObject));
        }

        // Lays the top tabs out left to right (Craft, Upgrade, then Salvage /
        // Enchant / VNEI when the game shows them); `show` is false while a
        // hosted PoV window takes the whole area.
        private void LayTabs(InventoryGui gui, bool show)
        {
            Button salv = PovHosted.Tab(gui, "PT_TabSalvage");
            Button ench = PovHosted.Tab(gui, "PT_TabEnchant");
            Button vnei = PovHosted.VneiTab(gui);
            // Each extra tab counts only if the game has it active and tabs are being shown at
            // all.
            bool hasSalvage = show && salv != null && salv.gameObject.activeSelf;
            bool hasEnchant = show && ench != null && ench.gameObject.activeSelf;
            bool hasVnei = show && vnei != null && vnei.gameObject.activeSelf;
            bool extra = hasSalvage || hasEnchant || hasVnei;
            float x = P;
            // Places each visible tab at the running x and advances x by its width plus 6 px.
            // Hidden tabs take no space.
            void Lay(RuneButton b, bool on, float w)
            {
                if (b.gameObject.activeSelf != on)
                {
                    b.gameObject.SetActive(on);
                }

                if (!on)
                {
                    return;
                }

                Place((RectTransform)b.transform, x, 40f, w, 26f);
                x += w + 6f;
            }

            bool hasUpgrade = show && gui.m_tabUpgrade != null && VanillaHider.On(gui.m_tabUpgrade.gameObject);
            // A Craft tab alone is hidden, since it shows only beside Upgrade or an extra tab.
            // With extras, tabs narrow: Craft at 24 (64 wide), Upgrade at 94 (88), Salvage at 188.
            Lay(tabCraft, show && gui.m_tabCraft != null && VanillaHider.On(gui.m_tabCraft.gameObject) && (hasUpgrade || extra),
                extra ? 64f : 90f);
            Lay(tabUpgrade, hasUpgrade, extra ? 88f : 110f);
            string salvName = "Salvage";
            if (hasSalvage)
            {
                // The salvage tab copies the game's tab text, and names over 8 characters get a
                // 110 px tab instead of 84.
                TMP_Text t = salv.GetComponentInChildren<TMP_Text>(true);
                salvName = t != null ? Strip(t.text) : salvName;
                tabSalvage.SetText(salvName);
            }

            Lay(tabSalvage, hasSalvage, salvName.Length > 8 ? 110f : 84f);
            Lay(tabEnchant, hasEnchant, 84f);
            string vneiName = "VNEI";
            if (hasVnei)
            {
                // Reads the TMP label first and falls back to a legacy UI Text. An empty result
                // reverts to "VNEI".
                TMP_Text t = vnei.GetComponentInChildren<TMP_Text>(true);
                if (t == null)
                {
                    Text legacy = vnei.GetComponentInChildren<Text>(true);
                    vneiName = legacy != null ? Strip(legacy.text) : vneiName;
                }
                else
                {
                    vneiName = Strip(t.text);
                }

                if (string.IsNullOrEmpty(vneiName))
                {
                    vneiName = "VNEI";
                }
            }

            if (hasVnei)
            {
                tabVnei.SetText(vneiName);
            }

            // Width grows 9 px per character with a 70 px minimum. "VNEI" gives 14 + 36 = 50, so
            // 70; a 10-letter name gives 104.
            Lay(tabVnei, hasVnei, Mathf.Max(70f, 14f + vneiName.Length * 9f));
        }

        private CraftLine Line(int i)
        {
            // Grows the pool up to index i, parenting new rows to the list content, so any index
            // is safe to request.
            while (lines.Count <= i)
            {
                lines.Add(CraftLine.Create(listContent));
            }

            return lines[i];
        }

        // The pending recipes, current first: icons with a remaining count and
        // progress on the one being crafted. Clicking one removes it from the
        // queue. Rebuilt only when the queue itself changes.
        private void ShowQueue()
        {
            List<CraftQueue.Entry> queue = CraftQueue.Queue;
            var sig = new StringBuilder();
            foreach (CraftQueue.Entry e in queue)
            {
                // An entry's hash code plus its remaining count. Adding, removing or finishing one
                // unit of any entry changes the signature and forces a rebuild.
                sig.Append(e.GetHashCode()).Append(':').Append(e.Left).Append(',');
            }

            string s = sig.ToString();
            if (s == queueSig)
            {
                return;
            }

            queueSig = s;
            // Children are destroyed in reverse order before the cells are rebuilt from scratch.
            for (int i = queueRow.childCount - 1; i >= 0; i--)
            {
                Destroy(queueRow.GetChild(i).gameObject);
            }

            // Only the first nine entries get cells. Later ones stay queued but aren't drawn until
            // earlier ones leave.
            const int cells = 9;
            int shown = Mathf.Min(queue.Count, cells);
            for (int i = 0; i < shown; i++)
            {
                CraftQueue.Entry e = queue[i];
                Sprite icon = e.Recipe.m_item.m_itemData.GetIcon();
                var cell = PlateButton.Create(queueRow, null, new Vector2(LineH, LineH),
                    () => CraftQueue.Remove(e), 0f, icon, new Vector2(22f, 22f));
                // Cells are 30 px wide on a 35 px pitch. The ninth starts at 280 and ends at 310,
                // within the 346 px row.
                Place((RectTransform)cell.transform, i * 35f, 1f, LineH, LineH);
                cell.Tip = Localization.instance.Localize(e.Recipe.m_item.m_itemData.m_shared.m_name);
                cell.TipBody = string.Format("{0} left. Click to take it out of the queue.", e.Left);
                // Progress is read through a closure, so the bar moves each frame without
                // rebuilding the row.
                cell.Progress = () => CraftQueue.Current == e
                                      ? Mathf.Max(0.02f, InvBridge.CraftProgress) : -1f;
                // A count badge is drawn only when more than one unit of the entry is left.
                if (e.Left > 1)
                {
                    TMP_Text num = UiUtil.NewText("Count", cell.transform, 10, UiStyle.Rest,
                        TextAnchor.LowerRight, Vector2.zero, true);
                    RectTransform nr = num.rectTransform;
                    nr.anchorMin = Vector2.zero;
                    nr.anchorMax = Vector2.one;
                    nr.offsetMin = new Vector2(2f, 1f);
                    nr.offsetMax = new Vector2(-3f, -1f);
                    num.alignment = TextAlignmentOptions.BottomRight;
                    num.text = e.Left.ToString();
                }
            }
        }

        // Mirrors the vanilla recipe requirement list: icon, stock in the bag
        // and nearby chests against the needed amount, red when short.
        private void ShowRequirements(InventoryGui gui)
        {
            int n = 0;
            if (gui.m_recipeRequirementList != null)
            {
                foreach (GameObject rg in gui.m_recipeRequirementList)
                {
                    // Only vanilla rows that are visible and have an active icon with a sprite are
                    // mirrored. n counts those, so our slots stay packed with no gaps.
                    if (rg == null || !VanillaHider.On(rg))
                    {
                        continue;
                    }

                    Image icon = rg.transform.Find("res_icon")?.GetComponent<Image>();
                    TMP_Text amount = rg.transform.Find("res_amount")?.GetComponent<TMP_Text>();
                    if (icon == null || !icon.gameObject.activeSelf || icon.sprite == null)
                    {
                        continue;
                    }

                    if (reqs.Count <= n)
                    {
                        RuneToken slot = RuneToken.Create(reqRow, 38f);
                        // On a 58 px pitch, the 38 px token at n·58 + 4 and the 58 px label at
                        // n·58 − 6 share a centre at n·58 + 23.
                        Place((RectTransform)slot.transform, n * 58 + 4, 2f, 38f, 38f);
                        TMP_Text count = UiUtil.NewText("Amount", reqRow, 13, UiStyle.Rest,
                            TextAnchor.UpperCenter, Vector2.zero, true);
                        Place(count.rectTransform, n * 58 - 6f, 44f, 58f, 18f);
                        count.textWrappingMode = TextWrappingModes.NoWrap;
                        count.alignment = TextAlignmentOptions.Top;
                        reqs.Add((slot, count));
                    }

                    // Vanilla marks a short resource by tinting its amount red. Here, low green
                    // and blue components count as that red.
                    bool red = amount != null && amount.color.g < 0.5f && amount.color.b < 0.5f;
                    reqs[n].Item1.Icon.sprite = icon.sprite;
                    Sprite rspr = icon.sprite;
                    ReadAmount(amount, out int rHave, out int rNeed);
                    // The tooltip body is built on hover, so the stock it shows is current. A
                    // stock below 0 means the resource couldn't be resolved, and only the needed
                    // amount is shown.
                    HoverTip.On(reqs[n].Item1.gameObject, () => ResName(rspr), () =>
                    {
                        int stock = Have(rspr);
                        int near = Near(rspr);
                        return stock < 0
                            ? string.Format("Needs {0}", rNeed)
                            : (near > 0 ? string.Format("In your bag: {0}\nIn nearby chests: {1}", stock, near)
                                        : string.Format("You have {0}", stock)) + string.Format("\nNeeds: {0}", rNeed);
                    });
                    Graphic rimg = reqs[n].Item1.GetComponent<Graphic>();
                    if (rimg != null)
                    {
                        rimg.raycastTarget = true;
                    }

                    int have = Have(icon.sprite);
                    // Combines bag and nearby stock and keeps the larger of that and vanilla's own
                    // count. Bag 3 plus chests 5 against vanilla's "3/10" gives "8/10" in red. If
                    // the resource can't be resolved, vanilla's count is used, and if that is −1
                    // only the need is shown.
                    int total = have >= 0 ? Mathf.Max(have + Near(icon.sprite), rHave) : rHave;
                    reqs[n].Item2.text = total >= 0 ? string.Format("{0}/{1}", total, rNeed) : rNeed.ToString();
                    // && binds before ||, so the label is red when vanilla marked it red or when a
                    // known total falls short of the need.
                    reqs[n].Item2.color = (red || total >= 0 && total < rNeed) ? Theme.Hex("#d9564a") : UiStyle.Rest;
                    n++;
                }
            }

            // Pooled slots beyond this tick's count are hidden but kept for reuse.
            for (int i = 0; i < reqs.Count; i++)
            {
                bool on = i < n;
                reqs[i].Item1.gameObject.SetActive(on);
                reqs[i].Item2.gameObject.SetActive(on);
            }
        }

        // Display name of the selected recipe's resource with this icon.
        private static string ResName(Sprite icon)
        {
            // Resources are matched by icon sprite identity. An empty name is returned when no
            // resource of the selected recipe has this icon.
            Recipe recipe = InvBridge.Selected.Recipe;
            if (recipe != null && recipe.m_resources != null)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    ItemDrop.ItemData item = req.m_resItem != null ? req.m_resItem.m_itemData : null;
                    if (item != null && item.GetIcon() == icon)
                    {
                        return Localization.instance.Localize(item.m_shared.m_name);
                    }
                }
            }

            return "";
        }

        // Reads a vanilla amount label: "have/need" or just "need".
        private static void ReadAmount(TMP_Text amount, out int have, out int need)
        {
            // "3/10" gives have 3 and need 10. "10" gives have −1 and need 10. A part that fails
            // to parse is set to 0 by int.TryParse, so "x/10" gives have 0.
            have = -1;
            need = 0;
            string text = amount != null ? Strip(amount.text) : "";
            int slash = text.IndexOf('/');
            if (slash < 0)
            {
                int.TryParse(text, out need);
                return;
            }

            int.TryParse(text.Substring(0, slash), out have);
            int.TryParse(text.Substring(slash + 1), out need);
        }

        // Item name token of the selected recipe's resource with this icon.
        private static string ResId(Sprite icon)
        {
            // Same icon matching as ResName, but returns the raw name token, or null when nothing
            // matches.
            Recipe recipe = InvBridge.Selected.Recipe;
            if (recipe == null || recipe.m_resources == null)
            {
                return null;
            }

            foreach (Piece.Requirement req in recipe.m_resources)
            {
                ItemDrop.ItemData item = req.m_resItem != null ? req.m_resItem.m_itemData : null;
                if (item != null && item.GetIcon() == icon)
                {
                    return item.m_shared.m_name;
                }
            }

            return null;
        }

        private static int Have(Sprite icon)
        {
            Player player = Player.m_localPlayer;
            string id = ResId(icon);
            // Returns −1 when there is no local player or the icon matches no resource, which
            // callers read as "unknown".
            if (player == null || id == null)
            {
                return -1;
            }

            return player.GetInventory().CountItems(id, -1, true);
        }

        private static int Near(Sprite icon)
        {
            Player player = Player.m_localPlayer;
            string id = ResId(icon);
            if (player == null || id == null)
            {
                // Returns 0 rather than −1 in the unresolved case, so adding it to a bag count
                // never lowers the total.
                return 0;
            }

            return InvActions.NearbyForCraft(player, id);
        }

        // Free placement uses the saved position; following the partner docks
        // the panel just right of the player window.
        protected override Vector2 CurrentPosition
        {
            get
            {
                if (!FollowsPartner)
                {
                    return Position.Value + MenuRoom;
                }

                foreach (UiElement e in UiRoot.Elements)
                {
                    if (e is PlayerWindow pw && pw.Rect != null && pw.isActiveAndEnabled)
                    {
                        // Converts the player window's top-right corner into canvas space, adds a
                        // 16 px gap and measures from the canvas's top-left. The window's slide
                        // offset is then subtracted.
                        RectTransform canvas = (RectTransform)Rect.parent;
                        Rect r = pw.Rect.rect;
                        Vector2 prTopRight = canvas.InverseTransformPoint(
                            pw.Rect.TransformPoint(new Vector3(r.xMax, r.yMax)));
                        Vector2 fromTopLeft = new Vector2(prTopRight.x + 16f, prTopRight.y)
                                              - new Vector2(canvas.rect.xMin, canvas.rect.yMax);
                        return fromTopLeft - pw.AppliedSlide;
                    }
                }

                // When following but no player window is active, the saved position is used
                // without MenuRoom.
                return Position.Value;
            }
        }

        protected override void HideVanilla(bool on)
        {
            InventoryGui gui = InventoryGui.instance;

            // The search's input block is released first when the panel turns off, so the game
            // never stays blocked after the panel is gone.
            if (!on && searchBlocks)
            {
                searchBlocks = false;
                GUIManager.BlockInput(false);
            }

            // A PoV window hosted here goes back to the crafting panel when ours
            // is switched off.
            if (!on && gui != null)
            {
                PovHosted.Release(gui.m_crafting);
            }

            // KeepVanillaHidden keeps the vanilla panel hidden and parked even while this panel is
            // off.
            if ((on || KeepVanillaHidden) && gui != null)
            {
                VanillaHider.Hide("Vanilla crafting panel", () => gui.m_crafting);
            }
            else
            {
                VanillaHider.Restore("Vanilla crafting panel");
            }

            VanillaHider.ParkCrafting(gui, (on || KeepVanillaHidden) && gui != null, "clean");
        }
    }
}
