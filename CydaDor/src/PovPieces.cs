/*
 * Builds HUD elements that show PoV's equipment slots and stand in for HUD pieces PoV draws.
 * PovCellBar makes one cell per slot id. Each tick it shows the slots Equipment reports open (and,
 * with OnlyFilled, only those holding an item), packs them left to right with an extra gap between
 * groups, and fills in icon, stack count, key label and frame colour. PovQuickCells and PovToolBar
 * supply slot lists, and the quick cells follow the vitals HUD until moved. PovHudPiece finds a
 * PoV piece by id, matches its own size to it every frame, and once moved or rescaled claims the
 * piece and drives its scale and position to match.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace CydaDor
{
    // A row of PoV equipment cells. A cell PoV keeps closed, or an empty one
    // where only filled cells show, takes its space back.
    public abstract class PovCellBar : UiElement
    {
        /// <summary>
        /// The order of ids is the left-to-right order of the cells.
        /// </summary>
        protected abstract string[] Ids { get; }
        /// <summary>
        /// Cells are S units square, G apart, with corners of radius R.
        /// </summary>
        private const float S = 44f, G = 6f, GroupGap = 14f, R = 8f;

        protected virtual bool OnlyFilled => false;
        /// <summary>
        /// Neighbouring shown cells with different group values get an extra 8 units between them.
        /// </summary>
        protected virtual int GroupOf(string id) => 0;

        /// <summary>
        /// Filled once by Build in Ids order; Tick walks the same list.
        /// </summary>
        private readonly List<Cell> cells = new List<Cell>();

        /// <summary>
        /// Keeps the cell's own sprites so they can be put back when PoV's theme turns off.
        /// </summary>
        private class Cell
        {
            public string Id;
            public RectTransform Root;
            public Image Bg, Edge, Icon;
            public Sprite OwnBg, OwnEdge;
            public TMP_Text Count, Key;
            public int Group;
        }

        protected override void ApplyTheme() { }
        protected override void HideVanilla(bool on) { }
        /// <summary>
        /// Hidden while the inventory is open or sliding shut, or while a vanilla popup is up.
        /// </summary>
        protected override bool ShouldShow => PovBridge.Active && base.ShouldShow && !InventoryGui.IsVisible()
            && !InvSlide.Closing && !UiStyle.VanillaPopup;

        /// <summary>
        /// The bar starts 1 unit wide; Tick sets the real width.
        /// </summary>
        protected override void Build()
        {
            Rect.sizeDelta = new Vector2(1, S);
            foreach (var id in Ids)
            {
                var root = UiUtil.NewRect("Cell " + id, Rect);
                // Anchored at the left middle, so anchoredPosition.x in Tick is the distance from
                // the bar's left edge.
                root.anchorMin = root.anchorMax = root.pivot = new Vector2(0, 0.5f);
                root.sizeDelta = new Vector2(S, S);
                var bg = root.gameObject.AddComponent<Image>();
                bg.raycastTarget = false;
                bg.sprite = ShapeArt.RoundRect(S, S, R, new Color(0.03f, 0.03f, 0.035f, 0.78f), new Color(0.09f, 0.09f, 0.1f, 0.72f));
                var cell = new Cell { Id = id, Root = root, Group = GroupOf(id), Bg = bg, OwnBg = bg.sprite };
                cell.Edge = UiUtil.NewImage("Edge", root, Color.white);
                cell.Edge.sprite = cell.OwnEdge = ShapeArt.RoundRectLine(S, S, R, 1f);
                UiUtil.Stretch(cell.Edge.rectTransform, 0f);
                cell.Icon = UiUtil.NewImage("Icon", root, Color.white);
                UiUtil.Stretch(cell.Icon.rectTransform, 7f);
                cell.Icon.preserveAspect = true;
                cell.Key = UiUtil.NewText("Key", root, 10, UiStyle.Muted, TextAnchor.UpperLeft);
                UiUtil.Stretch(cell.Key.rectTransform, 0f);
                cell.Key.rectTransform.offsetMin = new Vector2(5, 3); cell.Key.rectTransform.offsetMax = new Vector2(-3, -3);
                cell.Key.textWrappingMode = TextWrappingModes.NoWrap;
                cell.Count = UiUtil.NewText("Count", root, 12, UiStyle.Rest, TextAnchor.LowerRight);
                UiUtil.Stretch(cell.Count.rectTransform, 0f);
                cell.Count.rectTransform.offsetMin = new Vector2(3, 3); cell.Count.rectTransform.offsetMax = new Vector2(-4, -2);
                cell.Count.alignment = TextAlignmentOptions.BottomRight;
                cells.Add(cell);
            }
        }

        /// <summary>
        /// Time at which key labels are next read.
        /// </summary>
        private float keysAt;
        /// <summary>
        /// Which art the cells wear now. Sprites are swapped only when PovTheme.Active changes.
        /// </summary>
        private bool povCells;
        // Lays out the open cells and fills them from PoV's slots.
        protected override void Tick()
        {
            var player = Player.m_localPlayer;
            bool keys = Time.unscaledTime >= keysAt;
            if (keys) keysAt = Time.unscaledTime + 1f;
            var ammo = player.GetAmmoItem();
            // PoV's cell art while its theme is on, our own otherwise.
            bool pov = PovTheme.Active;
            if (pov != povCells)
            {
                povCells = pov;
                foreach (var c in cells)
                {
                    c.Bg.sprite = pov ? PovTheme.Fit("rarity-slot.background", S, S) : c.OwnBg;
                    c.Bg.color = pov ? PovTheme.SlotFill : Color.white;
                    c.Edge.sprite = pov ? PovTheme.Fit("rarity-slot.frame", S, S) : c.OwnEdge;
                }
            }
            float pos = 0;
            int seenGroup = -1;
            bool seen = false;
            foreach (var cell in cells)
            {
                var item = Valheiman.Api.Equipment.ItemIn(player, cell.Id);
                bool shown = Valheiman.Api.Equipment.IsOpen(player, cell.Id) && (!OnlyFilled || item != null);
                if (cell.Root.gameObject.activeSelf != shown) cell.Root.gameObject.SetActive(shown);
                if (!shown) continue;
                // With all six quick cells open, food sits at 0, 50 and 100 and potions at 158,
                // 208 and 258.
                if (seen && cell.Group != seenGroup) pos += 8f;
                seenGroup = cell.Group;
                seen = true;
                cell.Root.anchoredPosition = new Vector2(pos, 0);
                pos += S + G;
                // Key labels are read again once a second.
                if (keys) cell.Key.text = Valheiman.Api.Equipment.KeyLabel(cell.Id);
                cell.Icon.enabled = item != null;
                if (item != null) cell.Icon.sprite = IconClean.Get(item.GetIcon());
                // Empty for items that do not stack.
                string n = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
                if (cell.Count.text != n) cell.Count.text = n;
                var marks = PovBridge.MarksOf(item);
                // Frame colour priority: equipped item or current ammo, then a PoV mark frame,
                // then the theme frame, then Rest at 22% alpha.
                cell.Edge.color = item != null && (item == ammo || player.IsItemEquiped(item)) ? UiStyle.Hover
                    : marks != null && marks.Frame ? marks.FrameColor : pov ? PovTheme.CellFrame : new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.22f);
            }
            // Drops the trailing gap: with the six cells above, 308 - 6 gives 302. With nothing
            // shown, the width is 1.
            Rect.sizeDelta = new Vector2(seen ? pos - G : 1, S);
        }
    }

    // Your quick-use cells, standing where Valheiman's did.
    public class PovQuickCells : PovCellBar
    {
        public override string Title => "Quick cells";
        public override bool HasPartner => true;
        protected override string[] Ids => new[] { "food.0", "food.1", "food.2", "potion.0", "potion.1", "potion.2" };
        /// <summary>
        /// Food and potions form two groups, so a gap separates them.
        /// </summary>
        protected override int GroupOf(string id) => id.StartsWith("food") ? 0 : 1;

        // While you have not moved it, it follows the bars' end.
        protected override Vector2 CurrentPosition
        {
            // Stands 16 units right of the first active vitals HUD's content edge, aligned with
            // its bottom, measured from the parent's bottom-left corner. With no active vitals HUD
            // it uses the saved position.
            get
            {
                if (!FollowsPartner) return Position.Value;
                var parent = Rect.parent as RectTransform;
                foreach (var el in UiRoot.Elements)
                    if (el is VitalsHud vitals && vitals.Rect != null && vitals.isActiveAndEnabled && parent != null)
                    {
                        var r = vitals.Rect.rect;
                        var local = (Vector2)parent.InverseTransformPoint(
                            vitals.Rect.TransformPoint(new Vector2(r.xMin + vitals.ContentRight, r.yMin)));
                        return new Vector2(local.x + 16f, local.y) - parent.rect.min;
                    }
                return Position.Value;
            }
        }
    }

    // PoV's filled tool cells, shown while Alt is held or the layout is being edited.
    public class PovToolBar : PovCellBar
    {
        public override string Title => "Tool bar";
        protected override string[] Ids => new[] { "tool.0", "tool.1", "tool.2", "tool.3", "tool.4", "tool.5", "tool.6", "tool.7" };
        /// <summary>
        /// Empty tool slots take no space.
        /// </summary>
        protected override bool OnlyFilled => true;
        protected override bool ShouldShow => base.ShouldShow
            && (LayoutEditor.Editing || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
    }

    // A piece another mod draws, standing where it stands and where it is dragged.
    public abstract class PovHudPiece : UiElement
    {
        /// <summary>
        /// Hider ids hidden by StepAside, so restoring undoes exactly these.
        /// </summary>
        private static readonly List<string> stepped = new List<string>();

        // The HUD pieces PoV draws, and its quick cells as one more, step aside
        // for ours.
        public static void StepAside(bool hide)
        {
            if (!hide)
            {
                foreach (var id in stepped) VanillaHider.Restore(id);
                stepped.Clear();
                return;
            }
            // Each piece's rect is captured in its own closure, so the hider always gets that
            // piece's transform.
            foreach (var p in HudPieces.Pieces())
            {
                var rect = p.Rect;
                string id = "PoV HUD piece " + p.Id;
                VanillaHider.Hide(id, () => rect);
                if (!stepped.Contains(id)) stepped.Add(id);
            }
            // Valheiman's own quick cells, found by child name under the HUD root.
            var quick = Hud.instance != null && Hud.instance.m_rootObject != null
                ? Hud.instance.m_rootObject.transform.Find("Valheiman food and arrows") as RectTransform : null;
            if (quick != null)
            {
                VanillaHider.Hide("PoV HUD quick cells", () => quick);
                if (!stepped.Contains("PoV HUD quick cells")) stepped.Add("PoV HUD quick cells");
            }
        }

        /// <summary>
        /// Must match a piece id from HudPieces.
        /// </summary>
        protected abstract string Id { get; }
        private RectTransform piece;
        private float lookAt;
        /// <summary>
        /// The piece's scale when first moved. -1 means not read yet.
        /// </summary>
        private float homeScale = -1f;

        // Moved or resized in this layout.
        private bool Moved => !AtDefaultPosition || Mathf.Abs(Scale.Value - DefaultScale) > 0.001f;
        /// <summary>
        /// Set after the first Claim, so Claim is called only once.
        /// </summary>
        private bool claimed;

        protected override void Build() { Rect.sizeDelta = Vector2.one; }
        protected override void ApplyTheme() { }
        protected override void HideVanilla(bool on) { }
        protected override bool ShouldShow
        {
            get
            {
                if (!PovBridge.Active || !base.ShouldShow) return false;
                // Searched at most once a second until found, then kept.
                if (piece == null && Time.unscaledTime >= lookAt)
                {
                    lookAt = Time.unscaledTime + 1f;
                    foreach (var p in HudPieces.Pieces())
                        if (p.Id == Id) piece = p.Rect;
                }
                return piece != null && piece.gameObject.activeInHierarchy;
            }
        }

        // Where PoV puts the piece by default.
        protected override Vector2 CurrentPosition
        {
            get
            {
                var parent = Rect.parent as RectTransform;
                // While unmoved, the element stands on the piece's top-left screen corner. It
                // falls back to the saved position.
                if (Moved || piece == null || parent == null || !UiUtil.ScreenCorners(piece, out var tl, out _))
                    return Position.Value;
                return UiUtil.ScreenToLocal(parent, tl) - parent.rect.min;
            }
        }

        protected override void Tick()
        {
            var parent = Rect.parent as RectTransform;
            if (piece == null || parent == null || !UiUtil.ScreenCorners(piece, out var tl, out var br)) return;
            // We measure every frame, so the window is exactly theirs, moved or not.
            var size = UiUtil.ScreenToLocal(parent, br) - UiUtil.ScreenToLocal(parent, tl);
            // Divided by our scale so the scaled rect matches the piece on screen. For example, a
            // 200-unit-wide piece with a 1.25 scale gives a sizeDelta of 160.
            float f = Mathf.Max(0.01f, Rect.localScale.x);
            Rect.sizeDelta = size / f;
            // An unmoved piece is left entirely to PoV.
            if (!Moved) return;
            if (!claimed) { claimed = true; HudPieces.Claim(Id, "welnelix.cydador"); }
            // Their scale only means size relative to how it was made.
            if (homeScale < 0f) homeScale = piece.localScale.x;
            // For example, homeScale 0.8, Scale 1.5 and DefaultScale 1 give 1.2.
            float want = homeScale * Scale.Value / Mathf.Max(0.01f, DefaultScale);
            if (Mathf.Abs(piece.localScale.x - want) > 1e-3f) piece.localScale = new Vector3(want, want, 1f);
            // And lands exactly where we do: nudge by what the move did not cover.
            if (!UiUtil.ScreenCorners(Rect, out var ourTl, out _)
                || !UiUtil.ScreenCorners(piece, out var theirTl, out _)) return;
            var pparent = piece.parent as RectTransform;
            if (pparent == null) return;
            var offset = UiUtil.ScreenToLocal(pparent, ourTl) - UiUtil.ScreenToLocal(pparent, theirTl);
            // The offset is in the piece's parent space. Differences under 0.1 units are ignored.
            if (offset.sqrMagnitude > 0.01f) piece.localPosition += (Vector3)offset;
        }
    }

    /// <summary>
    /// Each subclass from here on only binds a title to one HudPieces id.
    /// </summary>
    public class PovPieceLevel : PovHudPiece
    {
        public override string Title => "PoV level";
        protected override string Id => "level";
    }

    public class PovPieceBuffs : PovHudPiece
    {
        public override string Title => "PoV effects";
        protected override string Id => "buffs";
    }

    public class PovPieceMonolith : PovHudPiece
    {
        public override string Title => "PoV rune monolith";
        protected override string Id => "monolith";
    }

    public class PovPieceGauges : PovHudPiece
    {
        public override string Title => "PoV gauges";
        protected override string Id => "gauges";
    }

    public class PovPieceQueue : PovHudPiece
    {
        public override string Title => "PoV crafting queue";
        protected override string Id => "craft-queue";
    }

    public class PovPieceTasks : PovHudPiece
    {
        public override string Title => "PoV followed tasks";
        protected override string Id => "tasks";
    }
}
