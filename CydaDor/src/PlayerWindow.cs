/*
 * Builds and updates the player inventory window in one of two layouts. Build chooses the framed
 * layout, which holds a GridView, weight and armor labels and a trash slot and is sized by Resize,
 * unless UiStyle.CleanHud routes to BuildClean. BuildClean places every slot by hand from the
 * top-left corner: the pack rows, a quick row, the PovBridge cells, worn gear around a character
 * preview, plus a header strip and a weight gauge. Tick refreshes the stats, and in the clean
 * layout it destroys and rebuilds everything when the bonus slot count or the PovBridge open-cell
 * signature changes. A non-null hName marks the clean layout as built. HideVanilla hides or parks
 * the game's own inventory, hotbar and minimap objects.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// The player inventory window: your inventory and character preview side by side.
    /// </summary>
    public class PlayerWindow : InventoryWindow
    {
        /// <summary>
        /// Framed layout only; Resize reads its Size, so Resize must not run in the clean layout,
        /// where this stays null.
        /// </summary>
        GridView grid;
        /// <summary>
        /// Framed-layout labels, rewritten on each Tick; weightIcon gets its sprite lazily in Tick.
        /// </summary>
        TMP_Text weight;
        TMP_Text armor;
        Image weightIcon;

        /// <summary>
        /// Side length of every square slot; Place(Component, …) sizes slots to it, and most
        /// clean-layout positions are multiples of it.
        /// </summary>
        const float S = 52f;
        /// <summary>
        /// Horizontal gap between pack columns, so one column step is S + G = 58.
        /// </summary>
        const float G = 6f;
        /// <summary>
        /// Vertical gap between rows (one row step is S + RG = 64); it also serves as the preview's
        /// corner radius and as the trash slot's bottom offset.
        /// </summary>
        const float RG = 12f;
        /// <summary>
        /// Left padding where the pack columns, the header line and the action buttons start.
        /// </summary>
        const float P = 24f;

        /// <summary>
        /// Header texts of the clean layout; hName doubles as the flag that the clean layout
        /// exists, and Tick nulls it before a rebuild.
        /// </summary>
        TMP_Text hName;
        TMP_Text hArmor;
        TMP_Text hWeight;
        Image hDia1;
        Image hDia2;
        /// <summary>
        /// The gauge fill; TickClean sets its anchorMax.x to the carried fraction, which is its
        /// whole width.
        /// </summary>
        Image wFill;
        RectTransform header;
        RawImage view;
        Image viewBack;
        /// <summary>
        /// Null in the framed layout and when InventorySlots is disabled, so the sibling raise
        /// later checks it.
        /// </summary>
        CharmGroup charms;

        public override string Title => "Inventory window";

        protected override bool HasCleanLayout => true;

        // The bonus rows and slots the layout was built for.
        int builtRows = -1;
        /// <summary>
        /// Recorded by BuildClean and compared by Tick with the live count; starting at -1 means no
        /// layout has been built yet.
        /// </summary>
        int builtSlots = -1;

        /// <summary>Height of the tab row above the window, zero when tabs are off.</summary>
        static float TabsH => InventoryTabs.Available ? 34f : 0f;
        /// <summary>Where the slots start, below the tab row when the tabs are showing.</summary>
        static float Top => 58f + TabsH;

        /// <summary>
        /// Chooses the layout once, when the window is built; the framed branch anchors everything
        /// to Frame's corners, and Resize fits the window to the grid.
        /// </summary>
        protected override void Build()
        {
            if (UiStyle.CleanHud) { BuildClean(); return; }

            MakeFrame();
            UiParts.Title(Frame, "Inventory", 32f, 36f);
            ActionButtons(Frame, new Vector2(148f, -28f));

            // The grid takes a delegate, so it reads InvBridge.PlayerGrid when it needs it rather
            // than holding one grid.
            grid = GridView.Create(Frame, () => InvBridge.PlayerGrid, true);
            RectTransform f = (RectTransform)grid.transform;
            // Top-left pivot and anchor make the grid's offset (36, -74) measure from the frame's
            // top-left corner; Resize pads by the same 36 and 74.
            f.pivot = new Vector2(0f, 1f); f.anchorMax = f.anchorMin = new Vector2(0f, 1f);
            f.anchoredPosition = new Vector2(36f, -74f);

            weightIcon = UiUtil.NewImage("WeightIcon", Frame, Theme.Muted);
            weightIcon.preserveAspect = true;
            // Weight icon and label sit on the bottom edge, 32 up; the armor label is anchored to
            // the bottom-right instead.
            UiParts.Place(weightIcon.rectTransform, new Vector2(0f, 0f), new Vector2(36f, 32f), new Vector2(18f, 18f));
            weight = UiParts.Label(Frame, "", 14, Theme.Muted, TextAnchor.MiddleLeft);
            UiParts.Place(weight.rectTransform, new Vector2(0f, 0f), new Vector2(60f, 32f), new Vector2(200f, 18f));
            armor = UiParts.Label(Frame, "", 14, Theme.Muted, TextAnchor.MiddleRight);
            UiParts.Place(armor.rectTransform, new Vector2(1f, 0f), new Vector2(-88f, 32f), new Vector2(200f, 18f));

            // Trash slot in the bottom-right corner, RG above the bottom edge.
            UiParts.Place((RectTransform)TrashSlot.Create(Frame, 40f, 7f).transform, new Vector2(1f, 0f),
                new Vector2(-32f, RG), new Vector2(40f, 40f));
            Resize();
        }

        /// <summary>
        /// The clean layout, fully rebuilt by Tick; all positions are y-down offsets from the
        /// top-left, applied through Place. With no tabs and no bonus rows: columnsW 458, columnsH
        /// 244, backpackH 326, frameW 512, frame width 878.
        /// </summary>
        void BuildClean()
        {
            // Stored so Tick can tell when the bonus slots change and a rebuild is needed.
            builtRows = InventorySlots.BonusRows;
            builtSlots = InventorySlots.BonusSlots;

            // Rows: the four main rows, then the bonus rows.
            int rows = 4 + builtRows;
            // Eight columns with seven gaps: 8·52 + 7·6 = 458; four rows with three gaps: 4·52 +
            // 3·12 = 244.
            float columnsW = S * 8 + G * 7;
            float columnsH = S * rows + (rows - 1) * RG;
            // Pack bottom plus two gaps; the Key, Coins and Food quick row is placed at this y.
            float backpackH = Top + columnsH + RG + RG;
            float frameW = P + columnsW + 30f;
            float previewW = 342f;
            float frameWWithPreview = frameW + previewW + P;
            float frameHWithPreview = backpackH + S + 22f;

            // Path of Valheiman's open cells: worn pieces go around the preview, the rest
            // in rows below the pack.
            List<PovBridge.Shown> open = PovBridge.OpenCells(Player.m_localPlayer);
            // Tick compares this hash against fresh cells every half second to decide on a
            // rebuild.
            builtPov = PovSignature(open);
            // Cells not worn go in rows under the pack; worn ones go into spots around the
            // preview.
            List<PovBridge.Shown> pouch = open.FindAll(c => !c.Worn);
            List<PovBridge.Shown> carry = open.FindAll(c => c.Worn);
            // The lantern first, so anything spare goes in after it.
            int lantern = carry.FindIndex(c => c.Id.StartsWith("utility") || c.Id == "belt.lantern");
            // Index 0 needs no move and -1 (not found) is skipped; because spots fill in order,
            // the lantern lands on the first spot, right column row 3.
            if (lantern > 0) { PovBridge.Shown s = carry[lantern]; carry.RemoveAt(lantern); carry.Insert(0, s); }
            // Ceiling division into rows of eight: 9 cells give 2 rows, 0 cells give 0.
            int povRows = (pouch.Count + 8 - 1) / 8;
            float povTop = backpackH + S + RG + 8f;
            // With no pouch cells, the content ends at the bottom of the quick row (backpackH +
            // S).
            float povGridH = povRows > 0 ? povTop + povRows * S + (povRows - 1) * RG : backpackH + S;

            // How many slots fit across the preview.
            int extraCols = Mathf.FloorToInt((previewW - 16f - S * 2f - RG + 6f) / (S + 6f));
            // The preview grows taller until every worn cell has a spot.
            int extraRows = Mathf.Max(5, Mathf.FloorToInt((povGridH - Top - 16f + RG) / 64f));
            bool dolls = InventorySlots.Enabled && WeaponSlotView.Available;
            while (extraRows - 4 + (extraRows - 5) + (dolls ? 1 : 2) * extraCols < carry.Count) extraRows++;
            // The preview is the taller of the content left of it and extraRows slots with RG gaps
            // plus 16 of padding.
            float viewH = Mathf.Max(povGridH - Top, 16f + extraRows * S + (extraRows - 1) * RG);
            // Gear sits flush with both edges: stride sized so slot 0 and the bottom slot meet them.
            float edgePitch = (viewH - 16f - S) / (extraRows - 1);
            float ExtraY(int r) => Top + 8f + r * edgePitch;
            float viewW = previewW;
            float previewLeft = frameW;
            // Left gear column 8 inside the preview's left edge; the right column ends 8 inside
            // its right edge.
            float charmX = frameW + 8f;
            float extraColX = frameW + previewW - 8f - S;
            frameHWithPreview = Mathf.Max(povGridH, Top + viewH) + 22f;
            // Rect is the window root; it is sized before Frame is created and stretched over it.
            Rect.sizeDelta = new Vector2(frameWWithPreview, frameHWithPreview);

            Frame = UiUtil.NewRect("Frame", Rect);
            UiUtil.Stretch(Frame, 0f);

            // The window art goes in first; tabAnchor keeps the child count right after it and is
            // handed to InventoryTabs.Create at the end.
            WindowB.Build(Frame, new Vector2(frameWWithPreview, frameHWithPreview), false, 0f);
            int tabAnchor = Frame.childCount;

            System.Func<InventoryGrid> playerGrid = () => InvBridge.PlayerGrid;

            // The header, riding at the top of the preview.
            header = UiUtil.NewRect("Header", Frame);
            // The header is anchored at the frame's top-centre, so its x is the preview's centre
            // minus half the frame width: 512 + 171 − 439 = 244.
            float headerX = previewLeft + previewW / 2f - frameWWithPreview / 2f;
            header.pivot = new Vector2(0.5f, 1f); header.anchorMax = header.anchorMin = new Vector2(0.5f, 1f);
            header.anchoredPosition = new Vector2(headerX, -23f - TabsH); header.sizeDelta = new Vector2(previewW, 20f);
            PovTheme.AddHeaderBar(header, previewW, 30f);
            hName = HeaderText("Name");
            hArmor = HeaderText("Armor");
            hWeight = HeaderText("Weight");
            // The diamonds' x positions are set each tick by TickClean between the three texts.
            hDia1 = Diamond(header); hDia2 = Diamond(header);

            // The under line, then the gauge that fills it with your weight.
            Image wLine = UiUtil.NewImage("WeightLine", Frame, new Color(1f, 1f, 1f, 0.1f));
            wLine.raycastTarget = false;
            RectTransform wl = wLine.rectTransform;
            wl.pivot = new Vector2(0.5f, 1f); wl.anchorMax = wl.anchorMin = new Vector2(0.5f, 1f);
            wl.sizeDelta = new Vector2(previewW - 40f, 2f);
            wl.anchoredPosition = new Vector2(headerX, -48f - TabsH);
            wFill = UiUtil.NewImage("Fill", wl, ShapeArt.GoldBottom);
            wFill.raycastTarget = false;
            RectTransform wf = wFill.rectTransform;
            // Left-anchored with zero sizeDelta, the fill's width is anchorMax.x times the line's
            // width, and it starts empty.
            wf.anchorMin = new Vector2(0f, 0f); wf.anchorMax = new Vector2(0f, 1f);
            wf.pivot = new Vector2(0f, 0.5f); wf.sizeDelta = Vector2.zero;

            // The inventory label, resting on the divider above your items.
            HeaderLine headerLine = HeaderLine.Create(Frame, columnsW, RG, 0f, 30f);
            RectTransform hl = (RectTransform)headerLine.transform;
            hl.pivot = new Vector2(0f, 1f); hl.anchorMax = hl.anchorMin = new Vector2(0f, 1f);
            hl.anchoredPosition = new Vector2(P, -18f - TabsH); hl.sizeDelta = new Vector2(columnsW, 20f);
            headerLine.Set("Inventory");

            // Sort, pull and store.
            ActionButtons(Frame, new Vector2(P, -13f - TabsH));

            if (PovBridge.Active)
            {
                PlateButton funnel = PlateButton.Create(Frame, null, new Vector2(28f, 28f), PovPage.ToggleLoot, 0f,
                    HexArt.Funnel(14f), new Vector2(14f, 14f));
                funnel.ThemeIcon("btn_filter", 22f);
                // Progress 0 while the loot page is open and -1 otherwise; the bin button uses the
                // same pair.
                funnel.Progress = () => PovPage.Loot ? 0f : -1f;     // works lit while the page is open
                funnel.Tip = "Loot filter";
                funnel.TipBody = "Choose which items you pick up and see.";
                Place((RectTransform)funnel.transform, P + 3 * (28f + 5f), 13f + TabsH, 28f, 28f);

                stackBtn = PlateButton.Create(Frame, null, new Vector2(28f, 28f), PovBridge.QuickStack, 0f,
                    ShapeArt.Arrow(14f), new Vector2(13f, 13f), 90f);
                stackBtn.Tip = "Stack nearby";
                stackBtn.TipBody = "Path of Valheiman's quick stack: tops up nearby chests that already hold your items."
                    + (PovBridge.QuickStackKey.Length > 0 ? "\nKey: " + PovBridge.QuickStackKey : "");
                Place((RectTransform)stackBtn.transform, P + 4 * (28f + 5f), 13f + TabsH, 28f, 28f);
                // Shown only while quick stack can run; Tick keeps this in step every half second.
                stackBtn.gameObject.SetActive(PovBridge.CanQuickStack);
            }

            // The pack: the main rows, then the bonus cells.
            for (int r = 0; r < rows; r++)
            {
                // Layout rows 0–3 draw grid rows 0–3, and layout row 4 onward draws grid rows 6
                // onward, so grid rows 4 and 5 are never drawn by this loop.
                int gridRow = r < 4 ? r : 6 + (r - 4);
                for (int c = 0; c < 8; c++)
                {
                    // In bonus rows, only cells InventorySlots.IsMain accepts get a slot, so those
                    // rows can have gaps.
                    if (r >= 4 && !InventorySlots.IsMain(c, gridRow)) continue;
                    // The fourth argument is -1 in column 0, 1 in column 7 and 0 between; the
                    // first row is labelled 1 to 8, and row r sits at Top + r·64.
                    Place(RuneSlot.Create(Frame, playerGrid, new Vector2i(c, gridRow), c == 0 ? -1 : (c == 7 ? 1 : 0),
                        r == 0 ? (c + 1).ToString() : null, null), P + c * (S + G), Top + r * (S + RG));
                }
            }

            // Key, wallet and food below the pack; the gear around the preview.
            bool own = InventorySlots.Enabled;
            // Transforms collected here are raised above the preview's images once those exist.
            List<Transform> saved = new List<Transform>();
            if (own)
            {
                // Key in column 0 and Coins in column 1 of the quick row; Food fills columns 5 to
                // 7.
                Quick(InventorySlots.CellOf(InventorySlots.Kind.Key, 0), 0, -1, "Key", backpackH);
                Quick(InventorySlots.CellOf(InventorySlots.Kind.Wallet, 0), 1, 1, "Coins", backpackH);
                // The charms sit in the left column of the preview.
                charms = CharmGroup.Create(Frame, playerGrid, charmX, ExtraY(4));
                for (int c = 0; c < 3; c++) Quick(InventorySlots.CellOf(InventorySlots.Kind.Food, c), 5 + c, c == 0 ? -1 : (c == 2 ? 1 : 0), "Food", backpackH);

                InventorySlots.Kind[] gear = {InventorySlots.Kind.Helmet, InventorySlots.Kind.Chest, InventorySlots.Kind.Legs, InventorySlots.Kind.Cape};
                InventorySlots.Kind[] extras = {InventorySlots.Kind.Belt, InventorySlots.Kind.Trinket, InventorySlots.Kind.Quiver};
                string[] gearNames = {"Head", "Chest", "Legs", "Cape"};
                string[] extraNames = {"Belt", "Trinket", "Quiver"};
                // Gear fills the left column rows 0–3 and extras fill the right column rows 0–2;
                // right row 3 is the pouch slot or the first spot.
                for (int i = 0; i < 4; i++)
                {
                    RuneSlot g = RuneSlot.Create(Frame, playerGrid, InventorySlots.CellOf(gear[i], 0), 2, null, gearNames[i]);
                    Place(g, charmX, ExtraY(i));
                    saved.Add(g.transform);
                    // Hide one piece's appearance, weight kept.
                    EyeToggle.Add((RectTransform)g.transform, (GearVisibility.Piece)i, InventorySlots.CellOf(gear[i], 0), playerGrid);
                    // Only the first three rows have an extra piece beside them.
                    if (i < extras.Length)
                    {
                        // Without Path of Valheiman the quiver is paired with its piece cell.
                        if (extras[i] == InventorySlots.Kind.Quiver && !PovBridge.Active)
                        {
                            Vector2i piece = InventorySlots.CellOf(InventorySlots.Kind.QuiverPiece, 0);
                            CharmGroup pair = CharmGroup.CreatePair(Frame, playerGrid, extraColX, ExtraY(i),
                                InventorySlots.CellOf(extras[i], 0), piece, "Quiver", "Quiver", -1f, true);
                            saved.Add(pair.transform);
                            EyeToggle.Add((RectTransform)pair.transform, GearVisibility.Piece.Quiver, piece, playerGrid);
                            // The pair replaces the single quiver slot, so the rest of this
                            // iteration is skipped.
                            continue;
                        }
                        RuneSlot e = RuneSlot.Create(Frame, playerGrid, InventorySlots.CellOf(extras[i], 0), 2, null, extraNames[i]);
                        Place(e, extraColX, ExtraY(i));
                        saved.Add(e.transform);
                        if (extras[i] == InventorySlots.Kind.Quiver)
                            EyeToggle.Add((RectTransform)e.transform, GearVisibility.Piece.Quiver, InventorySlots.CellOf(extras[i], 0), playerGrid);
                    }
                }
                // An empty pouch slot when Path of Valheiman isn't active.
                if (!PovBridge.Active)
                {
                    // Bound to no grid and cell (-1, -1), so it is drawn but holds no item.
                    RuneSlot pouchSlot = RuneSlot.Create(Frame, () => null, new Vector2i(-1, -1), 2, null, "Pouch");
                    Place(pouchSlot, extraColX, ExtraY(3));
                    saved.Add(pouchSlot.transform);
                }
            }

            // Path of Valheiman's other cells, eight to a row below the pack.
            for (int i = 0; i < pouch.Count; i++)
            {
                // Eight to a row. Column 0 that is also the last cell gets 2, column 0 gets -1,
                // the end of a row gets 1, and others get 0; with 9 cells the ninth, alone in row
                // 1, gets 2.
                int col = i % 8, er = i / 8;
                bool last = col == 7 || i == pouch.Count - 1;
                PovBridge.Shown cell = pouch[i];
                Place(RuneSlot.Create(Frame, playerGrid, cell.Pos, col == 0 ? (last ? 2 : -1) : (last ? 1 : 0),
                    cell.Key, cell.Name), P + col * (S + G), povTop + er * S + er * RG);
            }
            // Spots for worn cells along the preview's edges.
            List<Vector2> spots = new List<Vector2>();
            // The right column stops one row short because its bottom row holds the trash bin when
            // InventorySlots is on.
            for (int r = 3; r < extraRows - 1; r++) spots.Add(new Vector2(extraColX, ExtraY(r)));
            for (int r = 5; r < extraRows; r++) spots.Add(new Vector2(charmX, ExtraY(r)));
            // A bottom row across the preview, or the two weapon slots in its place.
            float barX = frameW + (previewW - (extraCols * S + (extraCols - 1) * G)) / 2f;
            if (!dolls) for (int k = 0; k < extraCols; k++) spots.Add(new Vector2(barX + k * (S + G), ExtraY(extraRows - 1)));
            if (dolls)
            {
                // The two weapon slots side by side under the preview.
                float cx = previewLeft + previewW / 2f;
                WeaponSlotView w = WeaponSlotView.Create(Frame, false);
                Place((RectTransform)w.transform, cx - 3f - S, ExtraY(extraRows - 1), S, S);
                saved.Add(w.transform);
                WeaponSlotView held = WeaponSlotView.Create(Frame, true);
                Place((RectTransform)held.transform, cx + 3f, ExtraY(extraRows - 1), S, S);
                saved.Add(held.transform);
            }
            // The top row is added last, so worn cells fill the sides and the bottom row before
            // the top.
            for (int k = 0; k < extraCols; k++) spots.Add(new Vector2(barX + k * (S + G), ExtraY(0)));
            // The while loop sized the spots to at least carry.Count, so each worn cell gets one;
            // carry order decides which spot it takes.
            for (int i = 0; i < carry.Count && i < spots.Count; i++)
            {
                PovBridge.Shown cell = carry[i];
                RuneSlot c = RuneSlot.Create(Frame, playerGrid, cell.Pos, 2, cell.Key, cell.Name);
                Place(c, spots[i].x, spots[i].y);
                saved.Add(c.transform);
            }

            // The trash bin button.
            PlateButton binBtn = PlateButton.Create(Frame, null, new Vector2(S, S), TrashBin.Press, 0f,
                ShapeArt.TrashCan(22f), new Vector2(22f, 22f));
            binBtn.ThemeIcon("btn_trash", 32f);
            binBtn.Progress = () => TrashBin.Open ? 0f : -1f;
            binBtn.Tip = "Trash bin";
            binBtn.TipBody = "Open the trash bin. Put items in, then press Confirm delete.\nClick it while carrying an item to throw that item in.";
            // Bottom-right of the preview when InventorySlots is on, otherwise column 7 of the
            // quick row.
            Place(binBtn, own ? extraColX : P + 7 * (S + G), own ? ExtraY(extraRows - 1) : backpackH);
            if (own) saved.Add(binBtn.transform);

            // The preview well's top-left corner: just right of the pack area, level with the
            // first row.
            float viewX = frameW;
            float viewT = Top;

            // The character preview: background, mask, view, inset and border.
            viewW = previewW;

            Image back = UiUtil.NewImage("ViewBack", Frame, Color.white);
            back.raycastTarget = false;
            back.sprite = ShapeArt.RoundRect(viewW, viewH, RG, new Color(0.02f, 0.02f, 0.025f, 0.15f),
                new Color(0.02f, 0.02f, 0.025f, 0.55f));
            Place(back.rectTransform, viewX, viewT, viewW, viewH);
            viewBack = back;

            Image mask = UiUtil.NewImage("ViewMask", Frame, Color.white);
            mask.raycastTarget = false;
            mask.sprite = ShapeArt.RoundRect(viewW, viewH, RG, Color.white, Color.white);
            Place(mask.rectTransform, viewX, viewT, viewW, viewH);
            // showMaskGraphic false keeps the rounded shape invisible but clips the view child to
            // it.
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            view = UiUtil.NewRawImage("View", mask.rectTransform);
            Place(view.rectTransform, 0f, 0f, viewW, viewH);
            view.gameObject.AddComponent<PreviewTurn>();

            // The same inset every window has, over the well.
            Image inset = UiUtil.NewImage("Inset", Frame, Color.white);
            inset.raycastTarget = false;
            inset.sprite = ShapeArt.InsetShadow(viewW, viewH, RG, 14f);
            Place(inset.rectTransform, viewX, viewT, viewW, viewH);

            // The aspect for the model, so it keeps its shape.
            PlayerPreview.ViewSize = new Vector2(viewW, viewH);

            // The border follows the look: PoV's tile edge, Elden's outline, gold otherwise.
            Image border = UiUtil.NewImage("ViewBorder", Frame, Color.white);
            border.raycastTarget = false;
            Place(border.rectTransform, viewX, viewT, viewW, viewH);
            // Made once and reused by the look callback for looks without their own border.
            Sprite gold = ShapeArt.GoldOutline(viewW, viewH, RG, 1.5f, 0.35f);
            ThemeSwap.AddLook(border.gameObject, look =>
            {
                // TileEdge can come back null, and the border then falls back to the other looks'
                // sprite and a white tint.
                Sprite shape = look == (int)ThemeSwap.Look.Pov ? PovTheme.TileEdge(viewW, viewH) : null;
                border.sprite = shape != null ? shape : (look == (int)ThemeSwap.Look.Elden
                    ? EldenTheme.Outline(viewW, viewH, 0.4f) : gold);
                border.color = shape != null ? PovTheme.SlotFrame : Color.white;
            });
            // The Elden dressing for the well, the mask and the inset.
            EldenSkin.Dress(back, () => EldenTheme.Well(viewW, viewH), Color.white, false);
            EldenSkin.Dress(mask, () => EldenTheme.Square(viewW, viewH), null, false);
            EldenSkin.Dress(inset, null, null, true);

            Image line = UiUtil.NewImage("Floor", Frame, Color.white);
            line.raycastTarget = false;
            line.sprite = ShapeArt.HRule(viewW, 1f);
            // A 1-pixel floor rule 5 below the preview's bottom edge.
            Place(line.rectTransform, viewX, viewT + viewH + 5f, viewW, 1f);

            // The slots around the preview are drawn over it.
            foreach (Transform t in saved) t.SetAsLastSibling();
            if (charms != null) charms.transform.SetAsLastSibling();

            // The gold divider between your items and the preview.
            Image divider = UiUtil.NewImage("Divider", Frame, Color.white);
            divider.raycastTarget = false;
            // Runs from Top down to 22 above the frame's bottom, matching the bottom margin used
            // for the frame height.
            float dividerLength = frameHWithPreview - 22f - Top;
            divider.sprite = ShapeArt.HRule(dividerLength, 1f);
            RectTransform d = divider.rectTransform;
            d.anchorMax = d.anchorMin = new Vector2(0f, 1f);
            // A horizontal rule rotated 90° about its centre becomes vertical; x = 24 + 458 + 15 =
            // 497 centres it in the 30-pixel gap between pack and preview.
            d.pivot = new Vector2(0.5f, 0.5f); d.sizeDelta = new Vector2(dividerLength, 1f);
            d.anchoredPosition = new Vector2(P + columnsW + 15f, -(Top + dividerLength / 2f));
            d.localRotation = Quaternion.Euler(0f, 0f, 90f);

            // The tab row, when tabs are available.
            if (InventoryTabs.Available)
                InventoryTabs.Create(Frame, P, 0f, TabsH + 6f, frameWWithPreview, frameHWithPreview - TabsH - 6f - 22f, tabAnchor);
        }

        // Sort, pull and store, in a row from the given start.
        static void ActionButtons(RectTransform parent, Vector2 start)
        {
            // Each entry holds icon, icon rotation, tip title, tip body and click action; the Pull
            // arrow turns 180° from the Store arrow.
            System.ValueTuple<Sprite, float, string, string, System.Action>[] items = {
                (ShapeArt.Bars(16f), 0f, "Sort", "Stack and sort your inventory.", InvActions.Sort),
                (ShapeArt.Arrow(14f), 180f, "Pull", "Top up your materials from nearby chests.", InvActions.Pull),
                (ShapeArt.Arrow(14f), 0f, "Store", "Put items into nearby chests that already hold them.", InvActions.Store)
            };
            for (int i = 0; i < items.Length; i++)
            {
                var it = items[i];
                PlateButton b = PlateButton.Create(parent, null, new Vector2(28f, 28f), it.Item5, 0f,
                    it.Item1, new Vector2(i == 0 ? 15 : 13, i == 0 ? 15 : 13), it.Item2);
                RectTransform tr = (RectTransform)b.transform;
                tr.pivot = new Vector2(0f, 1f); tr.anchorMax = tr.anchorMin = new Vector2(0f, 1f);
                tr.anchoredPosition = new Vector2(start.x + i * (28f + 5f), start.y);
                b.Tip = it.Item3;
                b.TipBody = it.Item4;
                if (i == 0) b.ThemeIcon("btn_sort", 22f); else b.ThemeIcon(i == 1 ? "btn_pull" : "btn_store", 24f);
                // Pull and Store follow Logistics.PullStoreOn (the server switch, off while PovStores is set); Sort stays usable.
                if (i > 0) b.Interactable = () => Logistics.PullStoreOn;
                // Buttons are still created and only deactivated, so the row keeps its layout.
                if (!InvActions.Available) b.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// A single slot on a row at y = top, in pack column col.
        /// </summary>
        void Quick(Vector2i cell, int col, int rowEnd, string name, float top)
        {
            Place(RuneSlot.Create(Frame, () => InvBridge.PlayerGrid, cell, rowEnd, null, name), P + col * (S + G), top);
        }

        /// <summary>
        /// Square S-sized slot at (x, y).
        /// </summary>
        static void Place(Component c, float x, float y)
        {
            Place((RectTransform)c.transform, x, y, S, S);
        }

        static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.pivot = new Vector2(0f, 1f); r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
            r.sizeDelta = new Vector2(w, h);
            // y is given growing downward and negated because the anchor is the top-left corner
            // and UI y points up.
            r.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>The header's text with the font and tracking it's drawn in.</summary>
        TMP_Text HeaderText(string name)
        {
            TMP_Text t = UiUtil.NewText(name, header, 12, UiStyle.Rest, TextAnchor.MiddleLeft,
                new Vector2(10f, 20f), true);
            RectTransform tr = t.rectTransform;
            // Anchored at the header's centre with a left pivot, so TickClean's x values are
            // offsets from the centre to each text's left edge.
            tr.anchorMax = tr.anchorMin = new Vector2(0.5f, 0.5f);
            tr.pivot = new Vector2(0f, 0.5f);
            t.characterSpacing = 6f; t.textWrappingMode = TextWrappingModes.NoWrap;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            return t;
        }

        /// <summary>A small gold bullet between the header's stats.</summary>
        static Image Diamond(RectTransform parent)
        {
            Image d = UiUtil.NewImage("Diamond", parent, ShapeArt.GoldBottom);
            d.raycastTarget = false;
            RectTransform dt = d.rectTransform;
            dt.pivot = new Vector2(0.5f, 0.5f); dt.anchorMax = dt.anchorMin = new Vector2(0.5f, 0.5f);
            dt.sizeDelta = new Vector2(5f, 5f);
            // A 5-pixel square turned 45° to read as a diamond.
            dt.localRotation = Quaternion.Euler(0f, 0f, 45f);
            return d;
        }
        void Resize()
        {
            Vector2 size = grid.Size;
            float bottom = S;

            // Matches the framed grid's placement: 36 of padding on each side, 74 above it, and S
            // + 6 below for the weight row and trash slot.
            Rect.sizeDelta = new Vector2(size.x + 36f * 2f, size.y + 74f + bottom + 6f);
        }

        // A signature of Path of Valheiman's open cells, so a change can rebuild the window.
        static int PovSignature(List<PovBridge.Shown> cells)
        {
            unchecked
            {
                int h = cells.Count;
                foreach (PovBridge.Shown c in cells) h = h * 31 + c.Id.GetHashCode();
                return h;
            }
        }

        int builtPov;
        /// <summary>
        /// Next unscaled time to check the PovBridge cells; 0 makes the first check happen at once.
        /// </summary>
        float povCheckAt;
        PlateButton stackBtn;

        protected override void Tick()
        {
            bool povChanged = false;
            // Only in the clean layout, and at most every half second of unscaled time, so a
            // paused time scale does not stop the checks.
            if (PovBridge.Present && hName != null && Time.unscaledTime >= povCheckAt)
            {
                povCheckAt = Time.unscaledTime + 0.5f;
                povChanged = PovSignature(PovBridge.OpenCells(Player.m_localPlayer)) != builtPov;
                // SetActive is called only when the state differs.
                if (stackBtn != null) { bool quick = PovBridge.CanQuickStack; if (stackBtn.gameObject.activeSelf != quick) stackBtn.gameObject.SetActive(quick); }
            }
            // A rebuild follows either a bonus slot count different from the one built or a
            // changed cell signature.
            if (hName != null && (builtSlots != InventorySlots.BonusSlots || povChanged))
            {
                // The bonus slots or Path of Valheiman's cells changed: lay the window out again.
                InventorySlots.ApplySize();
                // Destroy takes effect at the end of the frame, so BuildClean builds a fresh Frame
                // beside the outgoing children.
                foreach (Transform t in Rect) Object.Destroy(t.gameObject);
                // Cleared so a stale reference never survives; BuildClean assigns both again when
                // it applies.
                hName = null; charms = null;
                BuildClean();
            }

            Player p = Player.m_localPlayer;
            float w = p.GetInventory().GetTotalWeight();
            float max = p.GetMaxCarryWeight();

            // The clean layout returns here; the lines below drive only the framed layout.
            if (hName != null) { TickClean(p, w, max); return; }

            Resize();
            // Both numbers round up, so 149.2 of 300 reads "150 / 300".
            weight.text = string.Format("{0} / {1}", Mathf.CeilToInt(w), Mathf.CeilToInt(max));
            // Red over the limit, accent above 90%: with max 300, 271 shows the accent and 301
            // red.
            weight.color = w > max ? Theme.Hex("#b9473d") : (w > max * 0.9f ? Theme.Accent : Theme.Muted);
            armor.text = string.Format("Armor {0}", Mathf.RoundToInt(p.GetBodyArmor()));

            // Tried on every tick until IconSkin finds the sprite; until then the image keeps the
            // muted tint.
            if (weightIcon.sprite == null)
            {
                weightIcon.sprite = IconSkin.Get("weight_icon_32");
                weightIcon.color = weightIcon.sprite != null ? Color.white : Theme.Muted;
            }
        }

        /// <summary>The header stats, the weight gauge and the preview for the clean layout.</summary>
        void TickClean(Player p, float w, float max)
        {
            hName.text = p.GetPlayerName().ToUpperInvariant();
            hArmor.text = "ARMOR " + Mathf.RoundToInt(p.GetBodyArmor());
            hWeight.text = string.Format("WEIGHT {0} / {1}", Mathf.CeilToInt(w), Mathf.CeilToInt(max));
            hWeight.color = w > max ? Theme.Hex("#d9564a") : UiStyle.Rest;
            foreach (TMP_Text t in new[] { hName, hArmor, hWeight })
                if (Fonts.Ready && Fonts.Heading != null && t.font != Fonts.Heading) t.font = Fonts.Heading;
            // The tracked strip centered over the preview, scaled down while it would spill.
            float nw = hName.preferredWidth, aw = hArmor.preferredWidth, ww = hWeight.preferredWidth;
            // The 56 covers four 14-pixel steps: name to diamond, diamond to armor, armor to
            // diamond, diamond to weight.
            float total = nw + aw + ww + 56f;
            float x = -total / 2f;
            // Shrinks the strip to fit the header minus 8: a header of 342 and a strip of 400 give
            // 334 / 400 = 0.835; Max(1, total) keeps the divisor above zero.
            float scale = Mathf.Min(1f, (header.sizeDelta.x - 8f) / Mathf.Max(1f, total));
            // The scale is written only when it moves by more than 0.001.
            if (Mathf.Abs(header.localScale.x - scale) > 0.001f)
                header.localScale = new Vector3(scale, scale, 1f);
            Lay(hName, ref x, nw); x += 14f;
            hDia1.rectTransform.anchoredPosition = new Vector2(x, 0f); x += 14f;
            Lay(hArmor, ref x, aw); x += 14f;
            hDia2.rectTransform.anchoredPosition = new Vector2(x, 0f); x += 14f;
            Lay(hWeight, ref x, ww);
            // A zero max gives an empty gauge, and overweight clamps it full at 1, turning it red.
            float fill = max > 0f ? Mathf.Clamp01(w / max) : 0f;
            wFill.rectTransform.anchorMax = new Vector2(fill, 1f);
            wFill.color = w > max ? Theme.Hex("#d9564a") : ShapeArt.GoldBottom;
            // Runs each tick but returns early unless the panel's size or the hotbar look version
            // changed.
            InfoPlate();

            // The preview shows with the Character preview setting; the model is wanted while it does.
            bool show = Plugin.CharacterPreview.Value;
            if (viewBack != null) viewBack.enabled = show;
            if (view != null) view.enabled = show;
            if (!show) return;
            // The model is requested only while the preview is on; otherwise the method returns
            // before this.
            PlayerPreview.Wanted = true;
            if (view != null && view.texture != PlayerPreview.Texture) view.texture = PlayerPreview.Texture;
            // Kept clear until the preview texture exists and reports ready, so the view is blank
            // instead of stale.
            if (view != null) view.color = PlayerPreview.Texture != null && PlayerPreview.Ready ? Color.white : Color.clear;
        }

        /// <summary>
        /// -1 is never a looked-up version, so the first InfoPlate call always builds the plate.
        /// </summary>
        int infoLook = -1;

        /// <summary>The item info panel wears the hotbar's plate.</summary>
        void InfoPlate()
        {
            RectTransform p = InventoryGui.instance != null ? InventoryGui.instance.m_infoPanel as RectTransform : null;
            if (p == null) return;
            RectTransform under = p.Find("rhui_plate") as RectTransform;
            Vector2 size = p.rect.size;
            int look = Appearance.VersionOf(UiPart.IconHotbar);
            // Keeps the existing plate when its size is within 1 pixel of the panel's and the look
            // version is unchanged; otherwise it is destroyed and rebuilt.
            if (under != null && (under.sizeDelta - size).sqrMagnitude < 1f && infoLook == look) return;
            if (under != null) Object.Destroy(under.gameObject);
            infoLook = look;

            under = UiUtil.NewRect("rhui_plate", p);
            UiUtil.Stretch(under, 0f);
            // First sibling so it draws behind the panel's own contents.
            under.SetAsFirstSibling();
            under.gameObject.AddComponent<AppearancePart>().Part = UiPart.IconHotbar;
            using (Appearance.Scope a = Appearance.Use(UiPart.IconHotbar)) WindowB.Build(under, size);
            // With its stretched anchors, zero sizeDelta makes the plate match the panel again
            // after WindowB.Build.
            under.sizeDelta = Vector2.zero;
            // No image on the plate blocks clicks meant for the panel.
            foreach (Image img in under.GetComponentsInChildren<Image>()) img.raycastTarget = false;
        }

        static void Lay(TMP_Text t, ref float x, float width)
        {
            RectTransform r = t.rectTransform;
            r.sizeDelta = new Vector2(width + 2f, 20f);
            r.anchoredPosition = new Vector2(x, 0f);
            x += width;
        }

        protected override void HideVanilla(bool on)
        {
            InventoryGui gui = InventoryGui.instance;
            // The game's panels are also kept hidden whenever the plugin, this window and the
            // own-inventory mode are all enabled, even while on is false.
            bool ownOff = Plugin.Enabled.Value && Enabled.Value && Plugin.OwnInventory;
            if ((on || ownOff) && gui != null)
            {
                VanillaHider.Hide("Vanilla inventory panel", () => gui.m_player);
                VanillaHider.Park("Vanilla inventory grid", () => gui.m_playerGrid != null ? gui.m_playerGrid.gameObject : null);
                VanillaHider.Park("Vanilla armor box", () => gui.m_armor != null ? gui.m_armor.transform.parent.gameObject : null);
                VanillaHider.Park("Vanilla weight box", () => gui.m_weight != null ? gui.m_weight.transform.parent.gameObject : null);
            }
            else
            {
                VanillaHider.Restore("Vanilla inventory panel");
                VanillaHider.Unpark("Vanilla inventory grid");
                VanillaHider.Unpark("Vanilla armor box");
                VanillaHider.Unpark("Vanilla weight box");
            }

            // While the inventory is open, the hotbar and the minimap are hidden.
            if (on && gui != null)
            {
                VanillaHider.Hide("Hotbar (inventory open)", () =>
                    Hud.instance != null ? Hud.instance.GetComponentInChildren<HotkeyBar>(true)?.transform as RectTransform : null);
                VanillaHider.Hide("Minimap (inventory open)", () =>
                    Minimap.instance != null && Minimap.instance.m_smallRoot != null
                        ? Minimap.instance.m_smallRoot.transform as RectTransform : null);
            }
            else
            {
                VanillaHider.Restore("Minimap (inventory open)");
                VanillaHider.Restore("Hotbar (inventory open)");
            }
        }
    }
}
