/*
 * Builds a fixed-size panel for the trash bin and keeps it beneath the player window. Build sizes
 * the frame from the bin's grid constants and places one RuneSlot per cell, plus two buttons wired
 * to TrashBin.ReturnAll and TrashBin.Confirm. Tick rewrites the header count. Extra is true only
 * while the bin is open and no container is open.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using GUIFramework;

// The trash bin as its own panel, following the player window: a header with
// the item count, the bin's grid, and buttons to return or delete everything.
// The game's InventoryGui supplies the input (slot clicks, ctrl+click, drag,
// split amount) through the bin's grid.

namespace CydaDor
{
    public class TrashPanel : CleanWindow
    {
        public override bool HasPartner => true;
        public override string Title => "Trash bin panel";
        protected override bool Extra => TrashBin.Open && !InvBridge.ContainerOpen;

        const float S = 52, G = 6f;
        const int W = TrashBin.W, H = TrashBin.H;
        const float RG = 12f;                     // row gap, matching the player grid
        const float P = 24f;      // side padding
        const float Top = 62f;    // grid start (header + gap)

        HeaderLine header;
        PlateButton confirm;

        protected override void Build()
        {
            // With 8 x 2 cells, gridW = 8*52 + 7*6 = 458 and gridH = 2*52 + 12 = 116. That gives
            // width = max(458 + 48, 420) = 506, btnY = 62 + 116 + 14 = 192 and height = 192 + 30 +
            // 22 = 244.
            float gridW = W * S + (W - 1) * G, gridH = H * S + (H - 1) * RG;
            float width = Mathf.Max(gridW + 2 * P, 420f), btnY = Top + gridH + 14f;
            float height = btnY + 30f + 22f;

            MakeFrame(new Vector2(width, height));
            header = HeaderLine.Create(Frame, width - 2 * P, RG);

            // Centred at the top of this panel.
            RectTransform hrt = (RectTransform)header.transform;
            hrt.pivot = hrt.anchorMax = hrt.anchorMin = new Vector2(0.5f, 1f);
            hrt.anchoredPosition = new Vector2(0f, -16f);

            float gx = (width - gridW) / 2f;
            // Slots get a getter rather than the grid itself, because TrashBin.Grid returns null
            // until InventoryGui and its player grid exist.
            System.Func<InventoryGrid> inv = () => TrashBin.Grid;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    Place((RectTransform)RuneSlot.Create(Frame, inv, new Vector2i(x, y),
                        x == 0 ? -1 : x == W - 1 ? 1 : 0).transform, gx + x * (S + G), Top + y * (S + RG), S, S);

            PlateButton returnAll = PlateButton.Create(Frame, "Return all", new Vector2(130f, 30f), TrashBin.ReturnAll, 13);
            Place((RectTransform)returnAll.transform, gx, btnY, 130f, 30f);
            returnAll.Interactable = () => TrashBin.Inv.NrOfItems() > 0;
            returnAll.Tip = "Return all";
            returnAll.TipBody = "Put everything back in your inventory.";

            confirm = PlateButton.Create(Frame, "Confirm delete", new Vector2(170f, 30f), TrashBin.Confirm, 13);
            // Right-aligned, so its right edge lands at gx + gridW, the grid's right edge (24 +
            // 458 = 482 at the sizes above).
            Place((RectTransform)confirm.transform, gx + gridW - 170f, btnY, 170f, 30f);
            confirm.Interactable = () => TrashBin.Inv.NrOfItems() > 0;
            confirm.Tip = "Confirm delete";
            confirm.TipBody = "Delete everything in the trash bin for good.\n" +
                "Closing the bin without confirming gives it all back.";
        }

        protected override void Tick()
        {
            // Counted with NrOfItemsIncludingStacks, like Confirm's message, while both buttons
            // test NrOfItems instead.
            int n = TrashBin.Inv.NrOfItemsIncludingStacks();
            header.Set("Trash", n == 0 ? "Empty" : n == 1 ? "1 item" : n + " items");
        }

        protected override Vector2 CurrentPosition
        {
            get
            {
                if (!FollowsPartner) return Position.Value + MenuRoom;
                foreach (UiElement e in UiRoot.Elements)
                    if (e is PlayerWindow pw && pw.Rect != null && pw.isActiveAndEnabled)
                    {
                        // Bottom-left of its body in this window's own space
                        RectTransform holder = (RectTransform)Rect.parent;
                        Rect r = pw.Rect.rect;
                        // Maps the player window's bottom-left corner into the holder's local
                        // space.
                        Vector2 bl = holder.InverseTransformPoint(pw.Rect.TransformPoint(new Vector2(r.xMin, r.yMin)));
                        // Places the panel 16 below that corner, measured from the holder's
                        // top-left, with pw.AppliedSlide taken off.
                        return new Vector2(bl.x, bl.y - 16f) - new Vector2(holder.rect.xMin, holder.rect.yMax) - pw.AppliedSlide;
                    }
                // With no active PlayerWindow, this falls back to the saved position, here without
                // MenuRoom added.
                return Position.Value;
            }
        }

        protected override void HideVanilla(bool on) { }
    }
}
