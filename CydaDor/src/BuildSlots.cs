/*
 * Replaces the look of each piece button in the build menu's grid with three added images (a
 * plate, a rim and a selection ring) and keeps their colours in step with the selected piece and
 * hover. LateUpdate sweeps the grid for buttons not yet tracked, calls Dress on each, drops
 * entries whose button was destroyed, and then recolours every tracked cell. Each Cell records the
 * button's original backing colour and icon size, so RestoreAll can put them back and destroy the
 * added images when On turns false or the component is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace CydaDor
{
    // The build menu's piece grid with its own tiles: a plate, a thin rim, a gold
    // ring for the selected piece, and a lighter edge under the pointer or the
    // gamepad's highlight. New cells are found by a sweep twice a second; their
    // colours follow every frame.
    public class BuildSlots : MonoBehaviour
    {
        private static bool On => Plugin.Enabled.Value && Pieces.BuildMenu.Value && UiStyle.CleanHud;
        /// <summary>
        /// Keyed by the button's GameObject; a destroyed key compares equal to null under Unity's
        /// overloaded equality, which is how the sweep finds entries to drop.
        /// </summary>
        private readonly Dictionary<GameObject, Cell> cells = new Dictionary<GameObject, Cell>();
        private float sweepAt;

        private sealed class Cell
        {
            public RectTransform Go;
            public BuildUiPieceButton Button;
            public Image Plate;
            public Image Edge;
            public Image Sel;
            public Image VanillaBg;
            public Image Icon;
            public Color BgColor;
            public Vector2 IconSize;
        }

        private void LateUpdate()
        {
            var hud = Hud.instance;
            Transform root = hud != null && hud.m_buildUi != null ? hud.m_buildUi.transform : null;
            if (root == null) return;

            // Restoring comes before the active check, so turning the option off undoes the cells
            // even while the build menu is closed.
            if (!On)
            {
                if (cells.Count > 0) RestoreAll();
                return;
            }
            if (!root.gameObject.activeInHierarchy) return;

            // dress new cells and forget destroyed ones, twice a second
            if (Time.unscaledTime > sweepAt)
            {
                sweepAt = Time.unscaledTime + 0.5f;
                foreach (var b in root.GetComponentsInChildren<BuildUiPieceButton>(false))
                    if (!cells.ContainsKey(b.gameObject)) Dress(b);
                List<GameObject> gone = null;
                // Dead keys go into a separate list, allocated only when one is found, because
                // removing from the dictionary while enumerating its keys would throw.
                foreach (var k in cells.Keys) if (k == null) (gone ?? (gone = new List<GameObject>())).Add(k);
                if (gone != null) foreach (var k in gone) cells.Remove(k);
            }

            // every frame: the selected piece's ring, the hover colours, and the
            // game's own cell backing kept clear
            Piece sel = Player.m_localPlayer != null ? Player.m_localPlayer.GetSelectedPiece() : null;
            // The gamepad's highlighted button is read only while a gamepad is active; otherwise
            // only pointer hover can light a cell.
            BuildUiPieceButton hover = ZInput.IsGamepadActive() && hud.m_buildUi != null ? PadHovered(hud.m_buildUi) : null;
            foreach (var c in cells.Values)
            {
                if (c.Go == null || !c.Go.gameObject.activeInHierarchy) continue;
                bool isSel = sel != null && c.Button != null && c.Button.Piece == sel;
                bool isPadHover = hover != null && c.Button == hover;
                bool lit = isPadHover || UiUtil.Hovered(c.Go);
                c.Sel.enabled = isSel;
                // Three cases: gamepad highlight uses the theme's hover colour, pointer hover a
                // dim grey, and an unlit cell near-black.
                c.Edge.color = isPadHover ? UiStyle.Hover : lit ? new Color(0.16f, 0.15f, 0.14f, 0.95f) : new Color(0, 0, 0, 0.85f);
                c.Plate.color = lit ? new Color(0.05f, 0.05f, 0.058f, 0.8f) : new Color(0.024f, 0.024f, 0.028f, 0.62f);
                // The backing is cleared again whenever its alpha is above zero, so any later
                // change to its colour is undone on the next frame.
                if (c.VanillaBg != null && c.VanillaBg.color.a > 0f) c.VanillaBg.color = Color.clear;
            }
        }

        // The game's own cell backing is made clear rather than removed, so it can be
        // put back, and the icon is shrunk to sit inside the new tile.
        private void Dress(BuildUiPieceButton b)
        {
            RectTransform rt = (RectTransform)b.transform;
            Vector2 r = rt.rect.size;
            if (r.x < 8f) return;                    // not laid out yet - next sweep gets it

            Image vb = rt.GetComponent<Image>();
            Transform iconT = rt.Find("Piece Icon");
            Image icon = iconT != null ? iconT.GetComponent<Image>() : null;
            // The original colour and icon size are captured before either is changed, so
            // RestoreAll can return them exactly.
            var cell = new Cell
            {
                Go = rt, Button = b, VanillaBg = vb,
                BgColor = vb != null ? vb.color : default,
                Icon = icon, IconSize = icon != null ? icon.rectTransform.sizeDelta : default,
            };
            if (vb != null) vb.color = Color.clear;
            if (icon != null)
            {
                // A 64x64 icon becomes about 47.4x47.4, with its aspect kept.
                icon.rectTransform.sizeDelta = icon.rectTransform.sizeDelta * 0.74f;
                icon.preserveAspect = true;
            }

            // The added images sit 2 units inside the cell on each side; a 70x70 cell gives 66x66
            // tiles.
            float w = r.x - 4f, h = r.y - 4f;
            cell.Plate = UiUtil.NewImage("rhui_slot", rt, Color.white);
            cell.Plate.raycastTarget = false;
            cell.Plate.sprite = ShapeArt.RoundRect(w, h, 7f, Color.white, Color.white);
            Center(cell.Plate.rectTransform, w, h);
            // Plate first and edge second among the children, so both are drawn beneath the icon.
            cell.Plate.transform.SetAsFirstSibling();

            cell.Edge = UiUtil.NewImage("rhui_slot_edge", rt, Color.white);
            cell.Edge.raycastTarget = false;
            cell.Edge.sprite = ShapeArt.RoundRectLine(w, h, 7f, 1.5f);
            Center(cell.Edge.rectTransform, w, h);
            cell.Edge.transform.SetSiblingIndex(1);

            cell.Sel = UiUtil.NewImage("rhui_slot_sel", rt, Color.white);
            cell.Sel.raycastTarget = false;
            cell.Sel.sprite = ShapeArt.GoldOutline(w, h, 7f, 2f, 0.80f);
            Center(cell.Sel.rectTransform, w, h);
            cell.Sel.enabled = false;

            EldenSkin.Dress(cell.Plate, () => EldenTheme.Square(w, h));
            EldenSkin.Dress(cell.Edge, () => EldenTheme.Outline(w, h, 0.3f));
            EldenSkin.Dress(cell.Sel, () => EldenTheme.SlotGlow(Mathf.Min(w, h)));
            // A button that returned early above is not recorded, so the next sweep tries it
            // again.
            cells[rt.gameObject] = cell;
        }

        private static void Center(RectTransform r, float w, float h)
        {
            // Anchors and pivot at the centre make sizeDelta the image's full size, independent of
            // the cell's size.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(w, h);
        }

        private void RestoreAll()
        {
            foreach (var c in cells.Values)
            {
                // Buttons already destroyed are skipped; the added images were their children.
                if (c.Go == null) continue;
                if (c.VanillaBg != null) c.VanillaBg.color = c.BgColor;
                if (c.Icon != null) c.Icon.rectTransform.sizeDelta = c.IconSize;
                foreach (var add in new[] { c.Plate, c.Edge, c.Sel })
                    if (add != null) Destroy(add.gameObject);
            }
            cells.Clear();
        }

        // the piece the gamepad has highlighted
        private static readonly AccessTools.FieldRef<BuildUi, BuildUiPieceButton> PadHovered =
            RhSafe.FieldRef<BuildUi, BuildUiPieceButton>("m_currentHoveredPieceButton", "CydaDor\\Skins\\BuildSlots.cs", 54);

        private void OnDestroy()
        {
            // Puts the game's backing and icon size back if this component goes away while cells
            // are dressed.
            RestoreAll();
        }
    }
}
