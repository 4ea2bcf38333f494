/*
 * Draws an eight-slot hotbar of its own over the first inventory row and hides the game's
 * HotkeyBar while it is shown. Build creates each slot's images and texts once, choosing the clean
 * or kit layout from UiStyle.CleanHud at that moment. Tick then fills them from the local player's
 * inventory, equip state and PoV marks, and in clean mode re-skins the slot backs only when the
 * look or panel alpha changes. The S records in slots are the only link between the two passes.
 */
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    public class HotbarHud : UiElement
    {
        public override string Title { get { return "Hotbar"; } }

        /// <summary>
        /// Static, so it is shared by every HotbarHud and kept across rebuilds of this element.
        /// </summary>
        private static HotkeyBar vanilla;
        /// <summary>
        /// Slot i always shows inventory cell (i, 0), so an inventory narrower than eight columns
        /// leaves the rightmost slots empty.
        /// </summary>
        private const int Count = 8;
        /// <summary>
        /// Kit-layout slot edge and spacing; the bar comes to 8 × 58 + 7 × 6 = 506 wide and 58
        /// high.
        /// </summary>
        private const float Size = 58f, Gap = 6f;
        /// <summary>
        /// Durability bar colours: Good above half, Bad at a quarter or less, with Theme.Accent
        /// between.
        /// </summary>
        private static readonly Color Good = Theme.Hex("#82ad63");
        private static readonly Color Bad = Theme.Hex("#b9473d");

        /// <summary>
        /// Per-slot handles built by Build and read by Tick. The clean-mode fields stay null in the
        /// kit layout, and Tick tests Edge for null to tell the two layouts apart.
        /// </summary>
        private class S
        {
            public Image Bg, Icon, DurBack, DurFill;

            // Clean mode only: Edge is the slot's stroke, Glow the aura behind it, Pip the equipped mark.
            public Image Edge, Glow, Pip;

            // Clean mode with PoV only: a dark fill over the slot, driven by the forge mark's progress.
            public Image Reviving;

            // The clean back's sunken inset, and the back's own sprite kept to restore when no theme skins the slot.
            public Image Inset;
            public Sprite OwnBg;
            /// <summary>
            /// Num holds the fixed key number 1–8; Count shows the stack size and is blank for
            /// unstackable items and empty slots.
            /// </summary>
            public TMP_Text Num, Count;
        }
        private readonly S[] slots = new S[Count];

        // Clean mode uses slightly smaller slots with wider gaps.
        private const float CleanSize = 52f, CleanGap = 8f;

        protected override bool HasCleanLayout { get { return true; } }

        /// <summary>
        /// Edge strokes for the plain clean look: the 2-unit line marks an equipped or forge-marked
        /// slot, the 1-unit line every other slot. ShapeArt is called on each read.
        /// </summary>
        private static Sprite EdgeOn { get { return ShapeArt.RoundRectLine(CleanSize, CleanSize, 9f, 2f); } }
        private static Sprite EdgeOff { get { return ShapeArt.RoundRectLine(CleanSize, CleanSize, 9f, 1f); } }

        /// <summary>
        /// Starting at -1 makes the first clean-mode Tick see a change and skin the backs, as long
        /// as UiLook.Current is never -1.
        /// </summary>
        private int slotLook = -1;
        private float slotAlpha = 1f;

        protected override void Build()
        {
            // Clean mode is read once here, so size, gap and the set of child images follow the
            // mode at build time.
            bool clean = UiStyle.CleanHud;
            float size = clean ? CleanSize : Size, gap = clean ? CleanGap : Gap;
            // Width covers every slot plus the gaps between them; clean mode gives 8 × 52 + 7 × 8
            // = 472 by 52.
            Rect.sizeDelta = new Vector2(Count * size + (Count - 1) * gap, size);
            for (int i = 0; i < Count; i++)
            {
                S s = new S();
                RectTransform cell = UiUtil.NewRect("Slot" + (i + 1), Rect);
                // Each cell is offset by i × (size + gap), so the third kit slot (i = 2) sits at 2
                // × 64 = 128.
                UiParts.Place(cell, new Vector2(0, 0.5f), new Vector2(i * (size + gap), 0), new Vector2(size, size));
                // Not a raycast target, so the bar never takes the pointer.
                s.Bg = cell.gameObject.AddComponent<Image>(); s.Bg.type = Image.Type.Sliced; s.Bg.raycastTarget = false;

                // Clean mode: a drawn rounded slot with an inset, a glow, an edge stroke and an equipped pip instead of the kit frame.
                if (clean)
                {
                    // Type Simple and a white colour let the drawn two-tone sprite show as made;
                    // Tick later scales this colour's alpha by the panel alpha.
                    s.Bg.sprite = ShapeArt.RoundRect(size, size, 9f, new Color(0.03f, 0.03f, 0.035f, 0.78f), new Color(0.090f, 0.090f, 0.100f, 0.72f));
                    s.Bg.type = Image.Type.Simple; s.Bg.color = Color.white;
                    Image inset = UiUtil.NewImage("Inset", cell, new Color(0, 0, 0, 0.6f));

                    inset.sprite = ShapeArt.RoundRectGlow(size, size, 9f, 5f);
                    UiUtil.Stretch(inset.rectTransform, 0); inset.raycastTarget = false;
                    s.Inset = inset;
                    s.OwnBg = s.Bg.sprite;
                    s.Glow = UiUtil.NewImage("Glow", cell, new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 0.5f));
                    s.Glow.sprite = ShapeArt.RoundRectGlow(size, size, 9f, 14f);
                    UiUtil.Stretch(s.Glow.rectTransform, 0); s.Glow.raycastTarget = false;
                    s.Edge = UiUtil.NewImage("Edge", cell, UiStyle.SlotEdge(0.22f));
                    s.Edge.sprite = ShapeArt.RoundRectLine(size, size, 9f, 1f);
                    UiUtil.Stretch(s.Edge.rectTransform, 0); s.Edge.raycastTarget = false;
                    Image pipBack = UiUtil.NewImage("PipBack", cell, Color.black);
                    pipBack.raycastTarget = false;
                    // A 9 × 9 black square turned 45° into a diamond, hanging 8 units below the
                    // slot's bottom centre. Tick shows or hides this parent, not the coloured Pip
                    // inside it.
                    RectTransform pr = pipBack.rectTransform; pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0); pr.sizeDelta = new Vector2(9, 9); pr.anchoredPosition = new Vector2(0, -8); pr.localRotation = Quaternion.Euler(0, 0, 45);
                    s.Pip = UiUtil.NewImage("Pip", pr, UiStyle.Hover);
                    s.Pip.raycastTarget = false;
                    UiUtil.Stretch(s.Pip.rectTransform, 1.2f);
                }
                // Created after the back layers, so the icon draws over them, while later siblings
                // such as Reviving and the durability bar draw over the icon.
                s.Icon = UiUtil.NewImage("Icon", cell, Color.white); UiUtil.Stretch(s.Icon.rectTransform, 7); s.Icon.preserveAspect = true;

                // With PoV, a vertical fill overlay for the forge mark's progress.
                if (clean && PovBridge.Present)
                {
                    s.Reviving = UiUtil.NewImage("Reviving", cell, new Color(0, 0, 0, 0.55f));
                    s.Reviving.raycastTarget = false; UiUtil.Stretch(s.Reviving.rectTransform, 0);
                    s.Reviving.sprite = ShapeArt.RoundRect(size, size, 9f, Color.white, Color.white);
                    // Fills upward from the bottom: Tick sets fillAmount to the forge progress, so
                    // 0.4 darkens the lower 40% of the slot.
                    s.Reviving.type = Image.Type.Filled; s.Reviving.fillMethod = Image.FillMethod.Vertical; s.Reviving.fillOrigin = 0;
                    s.Reviving.enabled = false;
                }
                s.DurBack = UiUtil.NewImage("DurBack", cell, new Color(0, 0, 0, 0.65f));
                // A thin strip along the slot's bottom, inset 7 units each side, from 5 to 8 units
                // up (7 in clean mode).
                RectTransform back = s.DurBack.rectTransform; back.anchorMin = new Vector2(0, 0); back.anchorMax = new Vector2(1, 0); back.offsetMin = new Vector2(7, 5); back.offsetMax = new Vector2(-7, clean ? 7 : 8);
                s.DurFill = UiUtil.NewImage("DurFill", back, Good);
                // Tick moves anchorMax.x to the durability fraction, so the fill covers that share
                // of the strip from its left edge.
                RectTransform fill = s.DurFill.rectTransform; fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one; fill.offsetMax = fill.offsetMin = Vector2.zero; fill.pivot = new Vector2(0, 0.5f);

                s.Num = UiUtil.NewText("Num", cell, clean ? 11 : 12, clean ? UiStyle.Muted : Theme.Muted, TextAnchor.UpperLeft, Vector2.zero, true);
                RectTransform numR = s.Num.rectTransform; UiUtil.Stretch(numR, 0); numR.offsetMin = new Vector2(6, 3); numR.offsetMax = new Vector2(-4, -3);
                s.Num.text = (i + 1).ToString();
                s.Count = UiUtil.NewText("Count", cell, clean ? 12 : 13, clean ? UiStyle.Rest : Theme.Text, TextAnchor.LowerRight, Vector2.zero, true);
                RectTransform countR = s.Count.rectTransform; UiUtil.Stretch(countR, 0); countR.offsetMin = new Vector2(4, 3); countR.offsetMax = new Vector2(-5, -3);
                slots[i] = s;
            }
        }

        /// <summary>
        /// Theme changes are picked up in Tick, which re-skins when the look changes.
        /// </summary>
        protected override void ApplyTheme() { }

        /// <summary>
        /// Hidden while the inventory is open or sliding shut, and while a vanilla popup is up.
        /// </summary>
        protected override bool ShouldShow { get { return base.ShouldShow && !InventoryGui.IsVisible() && !InvSlide.Closing && !UiStyle.VanillaPopup; } }

        protected override void Tick()
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();

            // Slot backs are reskinned when the look or the panel alpha changes
            bool pov = PovTheme.Active, elden = EldenTheme.Active;
            int look = UiLook.Current;
            float alpha = UiStyle.PanelAlpha;
            // Mathf.Approximately keeps float noise in the alpha from re-skinning. Only clean mode
            // stores the new values, so in the kit layout the test stays true and does nothing.
            if (look != slotLook || !Mathf.Approximately(alpha, slotAlpha))
            {
                // Back sprite precedence: PoV's rarity slot art, then Elden's floor, then the
                // sprite Build drew. The fill's alpha is multiplied by the panel alpha, and the
                // inset shows only when neither theme is active.
                if (UiStyle.CleanHud) { slotLook = look; slotAlpha = alpha; foreach (S z in slots) { z.Bg.sprite = pov ? PovTheme.Fit("rarity-slot.background", CleanSize, CleanSize) : elden ? EldenTheme.SlotFloor(CleanSize) : z.OwnBg;
                        Color fill = pov ? PovTheme.SlotFill : Color.white; fill.a *= alpha;
                        z.Bg.color = fill; z.Inset.enabled = !pov && !elden; z.Inset.color = new Color(0, 0, 0, 0.6f * alpha); } }
            }
            for (int i = 0; i < Count; i++)
            {
                S s = slots[i];
                // Columns past the inventory's width count as empty instead of being read.
                ItemDrop.ItemData it = i < inv.GetWidth() ? inv.GetItemAt(i, 0) : null;
                bool equipped = it != null && p.IsItemEquiped(it);

                // Clean mode: the edge colour comes from the forge mark, the equipped state, PoV's marks or the theme.
                if (s.Edge != null)
                {
                    PovMarks marks = PovBridge.MarksOf(it);
                    bool forge = PovBridge.ForgeMark(it, out Color fc, out float reviving);
                    // First match wins: forge mark colour, then the hover colour for an equipped
                    // item, then a PoV frame mark, then the theme's default edge.
                    s.Edge.color = forge ? fc
                            : equipped ? UiStyle.Hover
                            : marks != null && marks.Frame ? marks.FrameColor
                            : (pov ? PovTheme.CellFrame : UiStyle.SlotEdge(0.22f));
                    s.Glow.enabled = false;
                    s.Edge.sprite = pov ? PovTheme.Fit("rarity-slot.frame", CleanSize, CleanSize) : elden
                            ? ((equipped || forge) ? EldenTheme.SlotGlow(CleanSize) : EldenTheme.SlotEdge(CleanSize))
                            : ((equipped || forge) ? EdgeOn : EdgeOff);

                    // Under the Elden theme an equipped slot's glow keeps its own colour.
                    if (elden && (equipped || forge) && !forge)
                    {
                        // Equipped without a forge mark under Elden: white leaves the SlotGlow
                        // sprite's own colours untinted, while a forge mark keeps its tint.
                        s.Edge.color = Color.white;
                    }
                    // The overlay is off when the forge progress is 0.
                    if (s.Reviving != null) { s.Reviving.enabled = reviving > 0f; s.Reviving.fillAmount = reviving; }
                    GameObject pip = s.Pip.transform.parent.gameObject;
                    // The diamond animates in only on the change to equipped; un-equipping hides
                    // it at once.
                    if (pip.activeSelf != equipped) { pip.SetActive(equipped); if (equipped) Appear.Play(pip.transform, 0.3f); }
                }
                else UiUtil.Look(s.Bg, equipped ? KitDraw.Look.Lit : KitDraw.Look.Panel, equipped ? Theme.SlotEquippedSprite : Theme.SlotSprite);

                s.Icon.enabled = it != null;
                // An empty slot clears its count and durability bar and skips the rest, and its
                // key number stays.
                if (it == null) { s.Count.text = ""; s.DurBack.enabled = s.DurFill.enabled = false; continue; }
                s.Icon.sprite = IconClean.Get(it.GetIcon());
                // Items PoV reports as in flight are shown at 35% opacity.
                s.Icon.color = PovBridge.InFlight(it) ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
                s.Count.text = it.m_shared.m_maxStackSize > 1 ? it.m_stack.ToString() : "";
                // The bar is shown only for items that use durability and have a positive maximum.
                bool dur = it.m_shared.m_useDurability && it.GetMaxDurability() > 0;
                s.DurBack.enabled = s.DurFill.enabled = dur;
                if (dur)
                {
                    float f = Mathf.Clamp01(it.GetDurabilityPercentage());
                    // The 0.001 floor keeps the fill from collapsing to zero width. Colour
                    // example: 0.6 is Good, 0.5 and 0.3 are Accent, 0.25 and below are Bad.
                    s.DurFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, f), 1);
                    s.DurFill.color = f > 0.5f ? Good : (f > 0.25f ? Theme.Accent : Bad);
                }
            }
        }

        // Hides the vanilla hotbar while ours is on; it is found once and looked up again only if destroyed.
        protected override void HideVanilla(bool on)
        {
            // With a vanilla popup up and both the plugin and this element enabled, the vanilla
            // bar is hidden even when the caller asks to show it.
            if (UiStyle.VanillaPopup && Plugin.Enabled.Value && Enabled.Value) { on = true; }
            if (on && Hud.instance != null)
            {
                if (vanilla == null) vanilla = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
                // The getter re-reads the cached field on each call and yields null once the bar
                // is gone.
                VanillaHider.Hide("Vanilla hotbar", () => vanilla != null ? vanilla.transform as RectTransform : null);
            }
            else VanillaHider.Restore("Vanilla hotbar");
        }

    }
}
