using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// Something other than a slot that takes the item being dragged when it is dropped on it.
    public interface IItemDropTarget { void TakeDragged(); }
    /// Persistent grid slot — glowing frame, icon, stack count, durability pip.
    public class RuneSlot : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public const float Size = 52f;
        public const float Gap = 6f;

        /// Extra air below a row that closes an inventory block — so the blocks separate in a glance
        /// instead of reading as one long column of boxes.
        public const float RowGap = 12f;
        public const float Corner = 7f;

        /// <summary>
        /// Read again every frame. When it is null or returns null, the cell shows as empty.
        /// </summary>
        public Func<InventoryGrid> Grid;
        public Vector2i Pos;
        /// The opacity slider values last applied; -1 makes the first frame apply them.
        private float opSlot = -1f, opSel = -1f, opHover = -1f;
        /// Whether an empty slot names itself in text rather than with its glyph.
        public bool UseLabel { get; private set; } = true;

        private Image bg, glow, icon, rule;
        private static readonly Color Good = Theme.Hex("#82ad63"), Bad = Theme.Hex("#b9473d");
        private Image durFill;
        private RectMask2D clip;
        private Image edge;
        private TMP_Text count, num, label;
        private Image emptyIcon;
        private readonly Image[] pips = new Image[MaxPips];
        private static readonly Color EmptyArt = new Color(0.8f, 0.8f, 0.8f, 0.6f);
        private string emptyName;
        private bool hover;
        /// <summary>
        /// A value of 1 means no pop is running. Animate resets it to 0 to start one.
        /// </summary>
        private float popT = 1f;
        /// The hover lift, eased between 0 and 1, and the item the cell showed last frame.
        private float lift;
        private ItemDrop.ItemData lastItem;
        private ItemDrop.ItemData item;
        private Color ruleRest;

        /// Hides the item icon, for cells whose art is drawn elsewhere.
        public bool HideIcon;
        private const int MaxPips = 6;
        private Image markFrame, markTag, markLook, frameArt, inset;
        /// The stock (Silver) slot art, remembered so switching back restores it.
        private Sprite ownBg, ownGlow, ownEdge;
        private Color ownBgColor, ownGlowColor, bgRaw, glowRaw, edgeRaw;
        /// Which look the slot art is skinned for, so LateUpdate doesn't re-fit sprites every
        /// frame. Null until the first pass.
        private int? skin;
        private Sprite ownEmpty;
        private Color ownEmptyColor;

        /// <summary>
        /// Builds the cell and its children, then hides the icon, glow and durability bar so
        /// LateUpdate decides what shows. rowEnd picks the bottom rule: -1 opens a block, 1 closes
        /// one, 2 closes it and ends the shelf, and any other value gives no rule sprite.
        /// </summary>
        public static RuneSlot Create(RectTransform parent, Func<InventoryGrid> grid, Vector2i pos, int rowEnd,
            string hotkey = null, string emptyName = null)
        {
            var rt = UiUtil.NewRect($"Slot {pos.x},{pos.y}", parent);
            rt.sizeDelta = new Vector2(Size, Size);
            var s = rt.gameObject.AddComponent<RuneSlot>();
            s.Grid = grid; s.Pos = pos;

            s.bg = rt.gameObject.AddComponent<Image>();
            s.bg.sprite = ShapeArt.RoundRect(Size, Size, Corner, Color.white, Color.white);
            s.bg.color = new Color(0.024f, 0.024f, 0.028f, 0.55f);
            s.bg.raycastTarget = true;
            // A recess reads as a slot even when empty.
            s.inset = UiUtil.NewImage("Inset", rt, Color.white);
            s.inset.sprite = ShapeArt.InsetShadow(Size, Size, Corner, 7f);
            UiUtil.Stretch(s.inset.rectTransform);
            s.inset.raycastTarget = false;

            s.glow = UiUtil.NewImage("Glow", rt, Color.white);
            UiUtil.Stretch(s.glow.rectTransform);
            s.glow.raycastTarget = false;
            s.glow.sprite = ShapeArt.RoundRectLine(Size, Size, Corner, 2f);
            s.glow.color = UiStyle.Selected;

            // Faint gold rule along the bottom.
            s.rule = UiUtil.NewImage("Rule", rt, Color.white);
            s.rule.raycastTarget = false;
            var rr = s.rule.rectTransform;
            rr.anchorMin = rr.anchorMax = new Vector2(0.5f, 0f);
            rr.pivot = new Vector2(0.5f, 1f);
            // The rule is 58 px wide, which is Size plus Gap. Centred on the cell, it reaches 3 px
            // into each gap, so neighbouring rules meet in one line.
            rr.sizeDelta = new Vector2(58f, 1f);
            rr.anchoredPosition = new Vector2(0f, -5f);
            s.ruleRest = new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.35f);
            // The rule fades in where a block opens and out where it closes.
            Color clear = new Color(1f, 1f, 1f, 0f);
            // Any value not listed leaves the sprite null. The Image then draws a plain solid bar
            // tinted by ruleRest.
            s.rule.sprite = rowEnd switch
            {
                -1 => ShapeArt.HGradient(58f, 1f, clear, Color.white),       // a block opens here
                1 => ShapeArt.HGradient(58f, 1f, Color.white, clear),        // a block closes here
                2 => ShapeArt.HFade(58f, 1f, Color.white, 0.6f, 0f),         // closes, and the shelf ends
                _ => null
            };

            s.edge = UiUtil.NewImage("Edge", rt, UiStyle.Hover);
            s.edge.sprite = ShapeArt.RoundRectLine(Size, Size, Corner, 1f);
            UiUtil.Stretch(s.edge.rectTransform);
            s.edge.raycastTarget = false;
            s.edge.enabled = false;

            // The icon draws into a clipped layer so zooming it never bleeds past the frame.
            var iconClip = UiUtil.NewRect("IconClip", rt);
            // An 8 px inset leaves a 36×36 icon area inside the 52 px cell.
            UiUtil.Stretch(iconClip, 8f);
            s.clip = iconClip.gameObject.AddComponent<RectMask2D>();

            s.icon = UiUtil.NewImage("Icon", iconClip, Color.white);
            UiUtil.Stretch(s.icon.rectTransform);
            s.icon.preserveAspect = true;
            s.icon.raycastTarget = false;

            // Durability pip along the bottom edge.
            var pip = UiUtil.NewRect("Dur", rt);
            pip.anchorMin = pip.anchorMax = new Vector2(0f, 0f);
            pip.pivot = new Vector2(0f, 0f);
            pip.anchoredPosition = new Vector2(7f, 4f);
            pip.sizeDelta = new Vector2(38f, 2f);
            s.durFill = pip.gameObject.AddComponent<Image>();
            s.durFill.raycastTarget = false;

            s.count = UiUtil.NewText("Count", rt, 12, UiStyle.Rest, TextAnchor.LowerRight);
            var cr = s.count.rectTransform;
            UiUtil.Stretch(cr);
            cr.offsetMin = new Vector2(3f, 3f); cr.offsetMax = new Vector2(-4f, -2f);
            s.count.alignment = TextAlignmentOptions.BottomRight;
            s.count.textWrappingMode = TextWrappingModes.NoWrap;

            if (hotkey != null)
            {
                s.num = UiUtil.NewText("Num", rt, 10, UiStyle.Muted, TextAnchor.UpperLeft);
                var nr = s.num.rectTransform;
                UiUtil.Stretch(nr);
                nr.offsetMin = new Vector2(5f, 3f); nr.offsetMax = new Vector2(-3f, -3f);
                s.num.alignment = TextAlignmentOptions.TopLeft;
                s.num.text = hotkey;
            }

            // Equipment slots mark an empty cell with their slot glyph.
            s.emptyName = emptyName;
            // A hotkey cell shrinks the glyph from 30 to 24 px and drops it 7 px, which keeps it
            // clear of the number in the corner.
            Sprite glyph = ShapeArt.SlotIcon(emptyName, hotkey != null ? 24f : 30f, 0.5f);
            if (glyph != null)
            {
                s.emptyIcon = UiUtil.NewImage("EmptyIcon", rt, new Color(0.27f, 0.205f, 0.115f, 1f));
                s.emptyIcon.sprite = glyph;
                s.emptyIcon.raycastTarget = false;
                var ar = s.emptyIcon.rectTransform;
                ar.anchorMin = ar.anchorMax = ar.pivot = new Vector2(0.5f, 0.5f);
                float artSize = (hotkey != null ? 24f : 30f);
                ar.sizeDelta = new Vector2(artSize, artSize);
                ar.anchoredPosition = new Vector2(0f, hotkey != null ? -7f : 0f);
            }
            // Without a glyph the slot names itself in text; the hidden image waits for a themed glyph.
            else if (emptyName != null)
            {
                s.emptyIcon = UiUtil.NewImage("EmptyIcon", rt, new Color(0.27f, 0.205f, 0.115f, 1f));
                s.emptyIcon.raycastTarget = false;
                s.emptyIcon.enabled = false;
                var ar = s.emptyIcon.rectTransform;
                ar.anchorMin = ar.anchorMax = ar.pivot = new Vector2(0.5f, 0.5f);
                float artSize = (hotkey != null ? 24f : 30f);
                ar.sizeDelta = new Vector2(artSize, artSize);
                ar.anchoredPosition = new Vector2(0f, hotkey != null ? -7f : 0f);

                s.label = UiUtil.NewText("Label", rt, 8,
                    new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.32f), TextAnchor.MiddleCenter);
                UiUtil.Stretch(s.label.rectTransform);
                s.label.alignment = TextAlignmentOptions.Midline;
                s.label.characterSpacing = 8f;
                s.label.text = emptyName.ToUpperInvariant();
                s.label.textWrappingMode = TextWrappingModes.NoWrap;
                s.label.margin = new Vector4(4, 0, 4, 0);
                s.label.enableAutoSizing = true;
                s.label.fontSizeMin = 4f;
                s.label.fontSizeMax = 8f;
            }
            s.glow.enabled = false;     // drawn only over a selected slot
            s.icon.enabled = false;     // an empty slot shows none
            s.durFill.enabled = false;
            s.rule.color = s.ruleRest;
            if (PovBridge.Present) s.BuildMarks(rt);
            return s;
        }

        /// <summary>
        /// Keeps the unfaded color so Opacities can re-fade from it. Fading the already-faded color
        /// would compound the slider.
        /// </summary>
        private void SetBg(Color c) { bgRaw = c; bg.color = Appearance.Fade(c, "OpSlot"); }

        /// The settings' opacity sliders, drawn against the colors the skins set — which is what lets
        /// the slot and its selection ring fade independently.
        private void Opacities()
        {
            float os = Appearance.Opacity("OpSlot"), osel = Appearance.Opacity("OpSel"),
                  oh = Appearance.Opacity("OpHover");
            if (os != opSlot)
            {
                opSlot = os;
                // A raw color with zero alpha and zero red counts as not yet recorded and is
                // skipped.
                if (bgRaw.a > 0f || bgRaw.r > 0f) bg.color = Appearance.Fade(bgRaw, "OpSlot");
            }
            if (osel != opSel)
            {
                opSel = osel;
                if (glowRaw.a == 0f && glowRaw.r == 0f) glowRaw = glow.color;
                glow.color = Appearance.Fade(glowRaw, "OpSel");
            }
            if (oh != opHover)
            {
                opHover = oh;
                // Nothing else sets edgeRaw, so the first pass captures the edge's creation color.
                // Later passes fade from that capture, not from the faded color.
                if (edgeRaw.a == 0f && edgeRaw.r == 0f) edgeRaw = edge.color;
                edge.color = Appearance.Fade(edgeRaw, "OpHover");
            }
        }

        /// Re-colours the cell art for the active theme. Stock restores the placeholder art;
        /// Path of Valheim fits its [rarity-slot.*] frame onto every cell, bare and socketed alike.
        internal void Skin()
        {
            int u = UiLook.Current;
            // Returns early while the look is unchanged, so sprites are re-fitted only when the
            // theme switches.
            if (skin == u) return;
            if (!skin.HasValue)
            {
                // This has to happen before any assignment below, or the stock art is lost and
                // cannot be restored.
                ownBg = bg.sprite; ownGlow = glow.sprite; ownEdge = edge.sprite;
                ownBgColor = bg.color; ownGlowColor = glow.color;
                if (emptyIcon != null) { ownEmpty = emptyIcon.sprite; ownEmptyColor = emptyIcon.color; }
            }
            skin = u;
            bool pov = u == UiLook.Pov;      // Path of Valheim
            bool elden = u == UiLook.Elden;    // Elden Ring

            bg.sprite = pov ? PovTheme.Fit("rarity-slot.background", Size, Size)
                : elden ? EldenTheme.SlotFloor(Size) : ownBg;
            SetBg(pov ? PovTheme.SlotFill : elden ? Color.white : ownBgColor);
            inset.enabled = !pov && !elden;        // the recess and the gold rule belong to the stock look
            rule.gameObject.SetActive(!pov && !elden);
            if (frameArt != null)
            {
                frameArt.enabled = pov;
                if (pov) frameArt.sprite = PovTheme.Fit("rarity-slot.frame", Size, Size);
            }

            // The PoV selection halo spreads a little past its cell.
            float ring = pov ? 1.8f : 0f;
            glow.sprite = pov ? PovTheme.Fit("rarity-slot.equipped", Size + 2 * ring, Size + 2 * ring)
                : elden ? EldenTheme.SlotGlow(Size) : ownGlow;
            glowRaw = pov || elden ? Color.white : ownGlowColor;
            glow.color = Appearance.Fade(glowRaw, "OpSel");
            glow.rectTransform.offsetMin = new Vector2(-ring, -ring);
            glow.rectTransform.offsetMax = new Vector2(ring, ring);
            edge.sprite = pov ? PovTheme.Fit("rarity-slot.frame", Size, Size)
                : elden ? EldenTheme.SlotEdge(Size) : ownEdge;

            if (emptyIcon != null)
            {
                // PoV and Elden get pale glyphs of the same name; the text caption then retires.
                Sprite art = pov ? IconSkin.PovGrey("slot_" + emptyName)
                    : elden ? IconSkin.ThemeArt("slot_" + emptyName) : null;
                emptyIcon.sprite = art ?? ownEmpty;
                emptyIcon.preserveAspect = true;
                emptyIcon.color = art != null ? EmptyArt : ownEmptyColor;
                // The text caption is used only while no glyph sprite exists.
                UseLabel = label != null && emptyIcon.sprite == null;
            }
        }

        /// Creates the per-cell PoV marks when Path of Valheim is present. A Path of Valheim
        /// item carries rarity, sockets, corrupted/unidentified/transmog state in its own marks.
        private void BuildMarks(RectTransform rt)
        {
            // The cell's own frame — drawn under the marks so the rarity tint reads as the border.
            frameArt = UiUtil.NewImage("PoV frame", rt, Color.white);
            UiUtil.Stretch(frameArt.rectTransform);
            frameArt.raycastTarget = false;
            frameArt.enabled = false;
            markFrame = UiUtil.NewImage("Rarity", rt, Color.white);
            markFrame.sprite = ShapeArt.RoundRectLine(46f, 46f, 5f, 1.5f);
            UiUtil.Stretch(markFrame.rectTransform, 3f);
            markFrame.enabled = false;
            // Up to six sockets sit in a row from the top-right corner leftward, spaced 7 px
            // apart: x = -6, -13, … -41. Each pip is 5 px wide, so a 2 px gap separates them.
            for (int i = 0; i < MaxPips; i++)
            {
                var pip = UiUtil.NewImage("Socket", rt, Color.white);
                pip.sprite = ShapeArt.Disc(6f);
                pip.enabled = false;
                var pr = pip.rectTransform;
                pr.pivot = new Vector2(1f, 1f);
                pr.anchorMin = pr.anchorMax = new Vector2(1f, 1f);
                pr.sizeDelta = new Vector2(5f, 5f);
                pr.anchoredPosition = new Vector2(-6f - i * 7f, -6f);
                pips[i] = pip;
            }
            markTag = UiUtil.NewImage("Tag", rt, Color.white);     // corrupted / unidentified
            markTag.enabled = false;
            var tr = markTag.rectTransform;
            tr.pivot = new Vector2(0.5f, 0.5f);
            tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
            tr.sizeDelta = new Vector2(6f, 6f);
            tr.localRotation = Quaternion.Euler(0, 0, 45f);
            tr.anchoredPosition = new Vector2(-16f, -13f);
            markLook = UiUtil.NewImage("Look", rt, LookViolet);    // transmog look
            markLook.enabled = false;
            markLook.raycastTarget = false;
            var lr = markLook.rectTransform;
            lr.pivot = new Vector2(0.5f, 0.5f);
            lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 0.5f);
            lr.sizeDelta = new Vector2(6f, 6f);
            lr.localRotation = Quaternion.Euler(0, 0, 45f);
            lr.anchoredPosition = new Vector2(-5f, -13f);
        }

        private static readonly Color LookViolet = new Color(0.78f, 0.45f, 1f, 1f);

        private void ShowMarks(PovMarks m)
        {
            // A null m fails this pattern. Every mark then switches off below.
            bool onFrame = m is { Frame: true };
            bool artPresent = skin == UiLook.Pov;
            if (artPresent)      // the frame art itself carries the rarity color
            {
                // The rarity tint is drawn at 0.9 alpha. The wash below moves the fill 20% toward
                // the rarity hue and keeps the fill's own alpha.
                frameArt.color = onFrame ? new Color(m.FrameColor.r, m.FrameColor.g, m.FrameColor.b, 0.9f)
                    : PovTheme.CellFrame;
                // A ruled cell takes its rarity as a wash under the art.
                SetBg(onFrame ? Color.Lerp(PovTheme.SlotFill, new Color(m.FrameColor.r, m.FrameColor.g,
                    m.FrameColor.b, PovTheme.SlotFill.a), 0.2f) : PovTheme.SlotFill);
            }
            // The thin rarity outline shows only when the PoV frame art is absent, because the art
            // already carries the tint.
            if (markFrame.enabled != (onFrame && !artPresent)) markFrame.enabled = onFrame && !artPresent;
            if (onFrame) markFrame.color = m.FrameColor;

            for (int i = 0; i < MaxPips; i++)
            {
                // Sockets beyond MaxPips are not shown.
                bool show = m != null && i < m.Sockets.Count;
                if (pips[i].enabled != show) pips[i].enabled = show;
                if (show) pips[i].color = m.Sockets[i];
            }
            // Corrupted wins, then unidentified; influenced alone takes the hover color.
            bool any = m != null && (m.Corrupted || m.Influenced || m.Unidentified);
            if (markTag.enabled != any) markTag.enabled = any;
            if (any)
                markTag.color = m.Corrupted ? Bad : m.Unidentified ? UiStyle.Muted : UiStyle.Hover;
            bool look = m != null && m.Transmogged;
            if (markLook.enabled != look) markLook.enabled = look;
        }

        private void LateUpdate()
        {
            // Skin runs first because ShowMarks reads skin and Opacities fades the colors Skin
            // sets.
            Skin();
            var grid = Grid?.Invoke();
            var inv = grid != null ? grid.GetInventory() : null;
            var player = Player.m_localPlayer;
            item = inv?.GetItemAt(Pos.x, Pos.y);
            bool has = item != null;

            // The glow marks equipped items, worn charms and cells PovBridge flags. It does not
            // mark the selection.
            bool equipped = has && player != null &&
                            (player.IsItemEquiped(item) || InventorySlots.IsWornCharm(item) || PovBridge.Glows(Pos));
            bool dragged = has && item == InvBridge.DragItem;

            glow.enabled = equipped;
            Opacities();
            rule.color = ruleRest;
            if (edge.enabled != hover) edge.enabled = hover;
            icon.enabled = has && !HideIcon;
            // The caption and the glyph never show together. Both hide when the cell holds an item
            // or SlotLabels is off.
            if (label != null) label.enabled = !has && Plugin.SlotLabels.Value && UseLabel;
            if (emptyIcon != null) emptyIcon.enabled = !has && Plugin.SlotLabels.Value && (label == null || !UseLabel);

            if (!has && hover && emptyName != null && InvBridge.DragItem == null)
                UiTooltip.Show(emptyName, "");
            if (markFrame != null) ShowMarks(has ? PovBridge.MarksOf(item) : null);
            // Animate runs before the empty-cell return, so the lift can still ease back after the
            // item leaves.
            Animate(has);

            if (!has)
            {
                count.text = "";
                durFill.enabled = false;
                return;
            }

            icon.sprite = IconClean.Get(item.GetIcon());
            // The clip rect's artwork lands on the screen altered by the canvas zoom, so its corner
            // softness is written in screen pixels rather than read as a constant.
            float zoom = clip.transform.lossyScale.x;
            // Only charm icons get a softened clip: 15 units times the canvas scale, so a zoom of
            // 2 gives 30 px. Other icons clip hard at 0.
            int px = Mathf.RoundToInt((InventorySlots.IsCharm(item) ? 15f : 0f) * zoom);
            var soft = new Vector2Int(px, px);
            if (clip.softness != soft) clip.softness = soft;
            // A dragged or in-flight item draws at 35%, multiplied by the OpIcon slider. At OpIcon
            // 0.8 the alpha is 0.28.
            icon.color = new Color(1f, 1f, 1f, (dragged || PovBridge.InFlight(item) ? 0.35f : 1f) * Appearance.Opacity("OpIcon"));

            var sh = item.m_shared;
            var kind = InventorySlots.KindAt(Pos.x, Pos.y);
            // A quiver holds arrows and bolts together to 300; an ordinary cell keeps the game's limit.
            int maxStack = kind == InventorySlots.Kind.Quiver && InventorySlots.IsAmmo(item) ? 300 : sh.m_maxStackSize;
            // The wallet is a pile of coin, not a bag of stacks to split.
            count.text = sh.m_maxStackSize > 1 || item.m_stack > 1
                ? (Plugin.StackMax.Value && sh.m_maxStackSize > 1 && kind != InventorySlots.Kind.Wallet
                    ? $"{item.m_stack}/{maxStack}" : item.m_stack.ToString())
                : "";

            bool showDur = sh.m_useDurability && item.GetMaxDurability() > 0f;
            durFill.enabled = showDur;
            if (showDur)
            {
                // Clamping keeps the bar within 38 px. At 0.4 it is 15.2 px wide and takes the
                // accent color: above 0.5 is good, above 0.25 is accent, and the rest is bad.
                float pct = Mathf.Clamp01(item.GetDurabilityPercentage());
                durFill.rectTransform.sizeDelta = new Vector2(38f * pct, 2f);
                durFill.color = pct > 0.5f ? Good : pct > 0.25f ? Theme.Accent : Bad;
            }

            if (hover && InvBridge.DragItem == null)
            {
                ItemTooltip.Show(item);
                // Shift brings up the carried gear beside it — but never over someone else's tooltip.
                if (CompareTip.Held && !PovItemTip.Takes) CompareTip.Show(item);
            }
        }

        /// Scales the icon layer: a lift while hovered and a short pop when a new item arrives.
        private void Animate(bool has)
        {
            if (clip == null) return;
            // A changed item pops; during the first second the scene is still loading, so nothing does.
            if (has && item != lastItem && lastItem != null || has && lastItem == null && Time.unscaledTime > 1f) popT = UiAnim.On ? 0f : 1f;
            // Emptying the cell clears lastItem, so the next item to arrive pops.
            lastItem = has ? item : null;

            lift = UiAnim.Toward(lift, hover && has ? 1f : 0f, UiAnim.Quick);
            // The snap, riding over the lift: out to +14% and back inside the Quick window, using the
            // game's own unscaled clock like the rest.
            float snap = 0f;
            if (popT < 1f)
            {
                // popT runs from 0 to 1 over twice UiAnim.Quick seconds, with the 0.14 snap
                // decaying as it goes.
                popT = Mathf.Min(1f, popT + Time.unscaledDeltaTime / (UiAnim.Quick * 2f));
                snap = 0.14f * (1f - UiAnim.EaseOut(popT));
            }
            // With Smooth(lift) at 1 and a pop just starting, the scale is 1 + 0.06 + 0.14 = 1.20.
            float s = 1f + 0.06f * UiAnim.Smooth(lift) + snap;
            // The scale is written only when it moves by more than 0.0005.
            if (Mathf.Abs(clip.transform.localScale.x - s) > 0.0005f) clip.transform.localScale = new Vector3(s, s, 1f);
        }

        public void OnPointerEnter(PointerEventData e) { hover = true; }
        public void OnPointerExit(PointerEventData e) { hover = false; }

        /// Where a carried charm really lands: dropped onto a charm cell another item holds, it goes
        /// to the other charm cell when that one is free.
        public static Vector2i DropCell(InventoryGrid g, Vector2i pos)
        {
            var drag = InvBridge.DragItem;
            var inv = g?.GetInventory();
            if (drag == null || inv == null || !InventorySlots.IsExtended(inv)
                || InventorySlots.KindAt(pos.x, pos.y) != InventorySlots.Kind.Charm
                || !InventorySlots.IsCharm(drag)) return pos;

            // otherCell is the other charm cell: index 1 when pos is cell 0, otherwise cell 0.
            var first = InventorySlots.CellOf(InventorySlots.Kind.Charm, 0);
            var otherCell = first.x == pos.x && first.y == pos.y
                ? InventorySlots.CellOf(InventorySlots.Kind.Charm, 1) : first;
            var occ = inv.GetItemAt(pos.x, pos.y);
            // The drop is redirected only when another item holds the target and the other charm
            // cell is free. Dropping onto the charm's own cell stays put.
            return occ != null && occ != drag && inv.GetItemAt(otherCell.x, otherCell.y) == null ? otherCell : pos;
        }

        /// <summary>
        /// The hover flag is cleared here so a slot that is hidden and later shown does not start
        /// out hovered.
        /// </summary>
        private void OnDisable() { hover = false; }

        public void OnPointerDown(PointerEventData e)
        {
            var grid = Grid?.Invoke();
            if (e.button == PointerEventData.InputButton.Left && grid != null)
                InvBridge.Select(grid, DropCell(grid, Pos));
            else if (e.button == PointerEventData.InputButton.Right && grid != null)
            {
                // In the player's own inventory Path of Valheim may take the item off first;
                // otherwise the game's own use/equip applies.
                bool own = Player.m_localPlayer != null && grid.GetInventory() == Player.m_localPlayer.GetInventory();
                // Outside the player's own inventory, or when TakeOff returns false, the game's
                // right-click applies.
                if (!own || !PovBridge.TakeOff(Pos)) InvBridge.RightClick(grid, Pos);
            }
        }

        public void OnPointerUp(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || InvBridge.DragItem == null) return;

            var hitGo = e.pointerCurrentRaycast.gameObject;
            var target = hitGo != null ? hitGo.GetComponentInParent<RuneSlot>() : null;
            var targetGrid = target != null ? target.Grid?.Invoke() : null;
            var hitTarget = hitGo != null ? hitGo.GetComponentInParent<IItemDropTarget>() : null;
            // A drop target found among the hit object's parents takes the item before any slot is
            // considered.
            if (hitTarget != null) hitTarget.TakeDragged();
            else if (target != null && target != this && targetGrid != null)
                InvBridge.Release(targetGrid, DropCell(targetGrid, target.Pos));
            else if (target == null && e.dragging)
            {
                // Released off the slots and off anything else that takes drops — the game's
                // outside-panel discard, unless the pointer is still over our own window.
                if (hitGo == null || hitGo.GetComponentInParent<InventoryWindow>() == null)
                    InvBridge.DropOutside();
            }
        }

        /// <summary>
        /// Implementing this handler makes the slot receive the click, so the click does not reach
        /// a parent's click handler.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        {
            // Clicks are claimed here; the window acts on OnPointerDown.
            var grid = Grid?.Invoke();
        }
    }
}
