using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CydaDor {
    /// <summary>Restyles one of the game's own screens: same parts, themed; switching off puts them back.</summary>
    public class VanillaSkin : MonoBehaviour {
        /// <summary>Restyle one screen: each screen gets its own instance.</summary>
        public string Key;
        public System.Func<Transform> FindSource; // which game screen to restyle
        /// <summary>Per-screen on/off switch; the global switch is separate.</summary>
        public System.Func<bool> Enabled; // null = always on while the mod is on
        public System.Func<bool> Showing; // optional: is the game screen actually up
        public bool ForceClean; // per-instance override of UiStyle.Clean
        bool Clean => UiStyle.Clean || ForceClean;
        // each game control remembered as we first saw it: its own style and
        // its parts, so switching back to vanilla puts them back exactly
        readonly Dictionary<int, ImgOrig> imgs = new Dictionary<int, ImgOrig>();
        readonly Dictionary<int, TxtOrig> txts = new Dictionary<int, TxtOrig>();
        readonly Dictionary<int, SelOrig> sels = new Dictionary<int, SelOrig>();
        protected readonly Dictionary<int, Image> runes = new Dictionary<int, Image>();
        protected readonly List<Image> imgBuf = new List<Image>();
        protected readonly List<TMP_Text> txtBuf = new List<TMP_Text>();
        /// <summary>
        /// Static, so shared by every instance and keyed by instance ID. RestoreAll drops only the
        /// entries of boxes whose arrow it removes.
        /// </summary>
        static readonly Dictionary<int, Vector3> boxDone = new Dictionary<int, Vector3>();
        static readonly Dictionary<int, float> baseSize = new Dictionary<int, float>();
        /// <summary>
        /// -1 matches no Theme.Version, so the first Apply always counts as a theme change.
        /// </summary>
        int themeVersion = -1;
        readonly HashSet<int> released = new HashSet<int>();
        readonly Dictionary<int, Component> onOff = new Dictionary<int, Component>();
        bool applied;
        float nextPrune;
        /// <summary>Picks the buttons drawn lit in the accent colour (a screen's main action).</summary>
        public static Func<GameObject, bool> IsPrimary;

        void LateUpdate() { using (Perf.Time("skin")) LateUpdateTimed(); }
        void LateUpdateTimed() {
            bool is_enabled = false; Transform root = null;
            try {
                is_enabled = Plugin.Enabled.Value && (Enabled == null || Enabled());
                if (is_enabled) root = FindSource?.Invoke();
            } catch (Exception e) { RhSafe.Swallowed(e); }
            // RestoreAll runs once, on the frame the skin goes off or the screen disappears. After
            // that, applied stays false until Apply succeeds again.
            if (!is_enabled || root == null) { if (applied) RestoreAll(); return; }
            bool showing = true;
            try { showing = Showing == null || Showing(); }
            catch (Exception e) { RhSafe.Swallowed(e); }
            // A hidden screen keeps its styling: nothing is restored and nothing is reapplied
            // until it shows again.
            if (!showing) return;
            bool themeChanged = themeVersion != Theme.Version;
            themeVersion = Theme.Version;
            // applied is set only after Apply returns without throwing.
            try { Apply(root, themeChanged); applied = true; Prune(); }
            catch (Exception e) { Plugin.Log.LogWarning(Key + ": " + e.Message); }
        }
        void OnDestroy() {
            if (applied) RestoreAll();
        }
        /// <summary>Styled controls come and go (map pins, search results); drop the dead ones.</summary>
        /// <remarks>Kept stale, RestoreAll would touch objects nobody owns any more.</remarks>
        void Prune() {
            // Unscaled time keeps pruning going while the game is paused. Pruning runs at most
            // once every 10 seconds.
            if (Time.unscaledTime < nextPrune) return;
            nextPrune = Time.unscaledTime + 10f;
            // The keys are copied first: removing entries while enumerating a Dictionary throws. A
            // destroyed Unity object compares equal to null, so this catches objects the game has
            // destroyed.
            foreach (int id in new List<int>(imgs.Keys)) if (imgs[id].Img == null) imgs.Remove(id);
            foreach (int id in new List<int>(txts.Keys)) if (txts[id].Txt == null) txts.Remove(id);
            foreach (int id in new List<int>(sels.Keys)) if (sels[id].Sel == null) sels.Remove(id);
            foreach (int id in new List<int>(runes.Keys)) if (runes[id] == null) runes.Remove(id);
        }
        void Apply(Transform root, bool themeChanged) {
            // false skips inactive children. The shared buffers are reused so the scan allocates
            // no new list each frame.
            imgBuf.Clear(); root.GetComponentsInChildren(false, imgBuf);
            foreach (Image img in imgBuf) StyleImage(img, themeChanged);
            txtBuf.Clear(); root.GetComponentsInChildren(false, txtBuf);
            foreach (TMP_Text t in txtBuf) StyleText(t);
            Released(root);
        }
        // controls moved outside the screen we skinned: hand them back
        // with a plain colour-tint look
        void Released(Transform root) {
            foreach (var pair in sels) {
                Selectable s = pair.Value.Sel;
                // Each selectable is handed back once. The set is emptied only by RestoreAll.
                if (s == null || released.Contains(pair.Key) || s.transform.IsChildOf(root)) continue;
                released.Add(pair.Key);
                Image target = s.targetGraphic as Image;
                if (target != null && imgs.TryGetValue(target.GetInstanceID(), out ImgOrig o) && o.Kind == Kind.Button) {
                    Kit_(target, KitDraw.Look.Button, Theme.ButtonSprite, 1f);
                    LabelColour(target.transform, Theme.Muted);
                }
                s.transition = Selectable.Transition.ColorTint;
                ColorBlock c = s.colors;
                c.normalColor = Color.white;
                // Components above 1 make the hover brighter than the graphic's own colour.
                c.highlightedColor = new Color(1.3f, 1.25f, 1.15f, 1);
                c.selectedColor = Color.white;
                c.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1);
                c.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);
                c.fadeDuration = 0.08f;
                s.colors = c;
            }
        }
        void StyleImage(Image img, bool themeChanged) {
            if (IsOurs(img.transform) || ForeignUi.Skip(img.transform)) return;
            int id = img.GetInstanceID();
            if (!imgs.TryGetValue(id, out ImgOrig o)) {
                o = new ImgOrig { Img = img, Sprite = img.sprite, Type = img.type,
                    Color = img.color, Enabled = img.enabled, Aspect = img.preserveAspect,
                    Ppu = img.pixelsPerUnitMultiplier,
                    Mat = img.material != img.defaultMaterial ? img.material : null,
                    Kind = Classify(img, img.sprite) };
                o.KindFor = o.Sprite;
                imgs[id] = o;
            } else if (img.sprite != null && img.sprite != o.KindFor && !IsOurs(img.sprite)) {
                o.Sprite = img.sprite;
                o.Kind = Classify(img, o.Sprite);
                o.KindFor = o.Sprite;
            }
            // themed menus must own every image: cleaning one would put the
            // stock engraved window art back over the carved panel
            if (Clean) { o.Cleaned = true; if (!ThemedButton(img, o)) CleanImage(img); return; }
            // themed look: anything we do not recognise keeps its own appearance
            if (o.Kind == Kind.AsIs) return;
            Selectable s = img.GetComponent<Selectable>();
            // we draw the hover and pressed looks ourselves
            if (s != null) {
                if (o.Kind == Kind.Button || o.Kind == Kind.Tab || o.Kind == Kind.Slot) TakeOverTransition(s);
            }
            // An image with no Selectable counts as enabled.
            bool on = s == null || s.interactable;
            // An override sprite takes precedence over sprite, so it is cleared for the sprite set
            // below to show.
            img.overrideSprite = null;
            // The material is reset only when the original had a custom one, which RestoreAll puts
            // back.
            if (o.Mat != null && img.material != img.defaultMaterial) img.material = null;
            switch (o.Kind) {
                case Kind.Hide: img.enabled = false; break;
                case Kind.Panel:
                    // Panels keep the original colour's alpha, so a half-transparent game panel
                    // stays half-transparent.
                    Kit_(img, KitDraw.Look.Window, Theme.PanelSprite, o.Color.a);
                    break;
                case Kind.Slot:
                    bool hoverSlot = UiUtil.Hovered(img.rectTransform);
                    Kit_(img, hoverSlot ? KitDraw.Look.SlotHover : KitDraw.Look.Slot, hoverSlot ? Theme.SlotHoverSprite : Theme.SlotSprite, 1f);
                    break;
                case Kind.SlotEquipped:
                    Kit_(img, KitDraw.Look.SlotSel, Theme.SlotEquippedSprite, 1f);
                    break;
                case Kind.SlotSelected:
                    Kit_(img, KitDraw.Look.SlotSel, Theme.SlotSelectedSprite, 1f);
                    break;
                case Kind.Field:
                    // the input box is already a panel of its own: just give it the
                    // framed look, a box inside a box reads as a stuck-on patch
                    Use(img, Theme.FieldSprite, Color.white, o.Color.a);
                    break;
                case Kind.Divider: Use(img, Theme.DividerSprite, Color.white, o.Color.a); break;
                case Kind.Knot:
                    // the centre knot keeps its shape
                    img.sprite = Theme.YggdrasilSprite;
                    img.type = Image.Type.Simple;
                    img.preserveAspect = true;
                    img.color = Color.white;
                    break;
                case Kind.RowSelected: Use(img, Theme.RowSprite, Theme.Accent, 0.45f); break;
                case Kind.Button: {
                    bool h = on && UiUtil.Hovered(img.rectTransform);
                    bool prime = IsPrimary != null && IsPrimary(img.gameObject);
                    // A primary button is drawn lit even when not hovered. Hovering it lightens
                    // the accent toward white.
                    bool lit = h || prime;
                    Kit_(img, lit ? KitDraw.Look.ButtonHover : KitDraw.Look.Button,
                        !on ? Theme.ButtonDisabledSprite : lit ? Theme.ButtonHoverSprite : Theme.ButtonSprite,
                        on ? 1f : 0.5f);
                    Rune(img, h);
                    LabelColour(img.transform, !on ? Faded(Theme.Muted) :
                        prime ? (h ? Color.Lerp(Theme.Accent, Color.white, 0.3f) : Theme.Accent) :
                        h ? Theme.Text : Theme.Muted);
                    break;
                }
                case Kind.Tab: {
                    // A tab that is not interactable counts as the selected one.
                    bool sel = !on;
                    bool hover = on && UiUtil.Hovered(img.rectTransform);
                    // With the kit loaded, a tab at rest is fully transparent and a hovered one is
                    // half.
                    if (Kit.Loaded) Kit_(img, KitDraw.Look.Tab, null, sel ? 1f : hover ? 0.5f : 0);
                    else Use(img, sel || hover ? Theme.ButtonHoverSprite : Theme.ButtonSprite, Color.white, sel ? 1f : 0.5f);
                    LabelColour(img.transform, sel ? Theme.Accent : hover ? Theme.Text : Theme.Muted);
                    break;
                }
            }
        }
        /// <summary>Every unstyled button in a themed tree wears the same frame.</summary>
        bool ThemedButton(Image img, ImgOrig o) {
            var b = img.GetComponent<Button>();
            if (b == null) return false;
            // With the theme off, only the sprite and type are returned here. The image then goes
            // on to CleanImage.
            if (!PovTheme.Active) {
                // theme off: give back the original sprite if ours is still on it
                if (IsOurs(img.sprite) && o.Sprite != null) { img.sprite = o.Sprite; img.type = o.Type; }
                return false;
            }
            // Inside a TabHandler a non-interactable button is the active tab, so it draws
            // "pressed" rather than "disabled".
            bool inTabs = img.GetComponentInParent<TabHandler>() != null;
            bool bordered = o.Sprite != null && o.Sprite.border != Vector4.zero;
            if (!inTabs && !bordered) return false;
            // a list row's plate: the row itself carries the frame, a button here would box it again
            if (img.GetComponentInParent<ScrollRect>() != null) return false;
            Rect r = img.rectTransform.rect;
            // too small for the drawn plate: keep the original there
            if (r.width < 40f || r.height < 16f) return false;
            bool hover = b.interactable && UiUtil.Hovered(img.rectTransform);
            Sprite sprite = PovTheme.Button(r.width, r.height,
                !b.interactable ? (inTabs ? "pressed" : "disabled") : hover ? "hover" : "normal");
            if (sprite == null) return false;
            TakeOverTransition(b);
            img.overrideSprite = null;
            img.material = null;
            img.sprite = sprite;
            img.type = Image.Type.Simple;
            img.preserveAspect = false;
            img.color = Color.white;
            img.enabled = true;
            // the drawn plate carries the colours: a leftover render tint would stain it
            img.canvasRenderer.SetColor(Color.white);
            return true;
        }
        /// <summary>One shape for everything: none of it is stock atlas art anymore.</summary>
        void CleanImage(Image img) {
            // Names are lowercased for the matches below. A missing sprite gives an empty name,
            // which matches none of them.
            string nm = img.name.ToLowerInvariant();
            string sp = img.sprite != null ? img.sprite.name.ToLowerInvariant() : "";
            // logos keep their art
            if (nm.Contains("logo") || sp.Contains("logo")) return;
            // warning and info markers keep their own look
            if (nm == "warning" || nm == "info" || nm.Contains("warning")) return;
            // map pins keep their own art
            Minimap mm = Minimap.instance;
            if (mm != null && ((mm.m_pinRootLarge != null && img.transform.IsChildOf(mm.m_pinRootLarge)) ||
                (mm.m_pinRootSmall != null && img.transform.IsChildOf(mm.m_pinRootSmall)))) return;
            // dropdown caption box and its open list are handled on their own
            if (DropdownBox(img)) return;
            if (DropdownList(img)) return;
            // a Toggle's background and checkmark give way to our own switch
            Toggle tg = img.GetComponentInParent<Toggle>();
            if (tg != null && (img == tg.graphic || img == tg.targetGraphic ||
                (img.transform.IsChildOf(tg.transform) && img.GetComponentInChildren<TMP_Text>() == null))) {
                img.enabled = false;
                OnOffLabel(tg);
                return;
            }
            // a Slider's track and handle are its own parts
            Slider sl = img.GetComponentInParent<Slider>();
            if (sl != null) {
                img.overrideSprite = null;
                // the themed track and knob art, sized to the slider
                if (PovTheme.Active) {
                    Rect tr = img.rectTransform.rect;
                    bool handle = sl.handleRect != null && img.transform == sl.handleRect;
                    bool fill = sl.fillRect != null && img.transform == sl.fillRect;
                    // Fill gets no themed art and falls through to the fill rule below.
                    Sprite art = handle ? PovTheme.Knob(24, 14.4f) :
                        fill ? null : PovTheme.BarTrack(tr.width, tr.height);
                    if (art != null) {
                        img.sprite = art; img.type = Image.Type.Simple; img.color = Color.white;
                        img.preserveAspect = handle;
                        // The fallback path below scales the handle to 0.45; this undoes it.
                        if (handle) img.transform.localScale = Vector3.one; // the 0.45 is for the round dot
                        return;
                    }
                }
                if (sl.handleRect != null && img.transform == sl.handleRect) {
                    img.sprite = Theme.CircleSprite;
                    img.color = UiStyle.Hover;
                    img.preserveAspect = true;
                    img.type = Image.Type.Simple;
                    img.transform.localScale = Vector3.one * 0.45f;
                    return;
                }
                if (sl.fillRect != null && img.transform == sl.fillRect) {
                    img.sprite = null;
                    img.color = UiStyle.Selected;
                    return;
                }
                img.sprite = null;
                img.color = new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.22f);
                return;
            }
            // glyphs keep their own shape: re-tinting them would erase what they
            // mean (the control-format icons, the atlas icons)
            bool glyph = (img.sprite != null && (
                (img.sprite.texture != null && img.sprite.texture.name.Contains("IconAtlas")) ||
                sp.Contains("icon") || sp.Contains("key") || sp.Contains("mouse") ||
                sp.Contains("gamepad") || sp.Contains("xbox") || sp.Contains("ps4") ||
                sp.Contains("ps5") || sp.Contains("controller") || sp.Contains("joy")))
                || img.GetComponent<Mask>() != null;
            if (glyph) return;
            if (nm == "icon" || nm.EndsWith("_icon") || nm.StartsWith("icon") || (nm == "image" && img.transform.parent != null && img.transform.parent.GetComponent<Button>() == null)) return;
            // the active-tab marker would paint a solid bar under the whole UI
            if ((nm.Contains("selected") || nm.Contains("selection")) &&
                img.GetComponentInParent<TabHandler>() != null) { img.enabled = false; return; }
            // every item slot keeps the selected marker of its own type
            if (nm == "selected" && img.transform.parent != null && img.transform.parent.parent != null && img.transform.parent.parent.name.StartsWith("IconP")) return;
            if (nm.Contains("selected") || nm.Contains("selection")) {
                img.enabled = true;
                img.sprite = null; img.type = Image.Type.Simple;
                img.color = new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, 0.16f);
                return;
            }
            Button owner = img.GetComponentInParent<Button>();
            // a button's own decoration (not its background) keeps its art
            if (owner != null && owner.targetGraphic != img && img.transform != owner.transform && img.sprite != null) return;
            // plain images with their own stock art keep the art;
            // an unbordered slice stretches to a square - mush
            if (owner != null && img.sprite != null && img.sprite.border == Vector4.zero && img.type == Image.Type.Simple) return;
            // a control's hit area stays clickable, just invisible
            bool owns = img.GetComponent<Selectable>() != null ||
                (owner != null && owner.GetComponent<Graphic>() == null && img.transform.parent == owner.transform &&
                 (owner.targetGraphic == img || owner.targetGraphic == null || !owner.targetGraphic.raycastTarget));
            // A disabled Graphic gets no raycasts, but one at alpha 0 still does. So a control's
            // hit area is kept enabled and made see-through rather than switched off.
            if (img.raycastTarget && owns) {
                Color c = img.color;
                if (c.a != 0) img.color = new Color(c.r, c.g, c.b, 0);
                if (!img.enabled) img.enabled = true;
            } else {
                img.enabled = false;
            }
        }
        /// <summary>The dropdown's caption box: a drawn plate with our own arrow.</summary>
        internal static bool DropdownBox(Image img) {
            // Inactive parents count too, so templates and lists that are not open yet are found.
            TMP_Dropdown d = img.GetComponentInParent<TMP_Dropdown>(true);
            if (d == null) return false;
            if (img == d.targetGraphic) {
                Rect r = img.rectTransform.rect;
                // Returning true keeps every other rule off the box until it has a real size.
                if (r.width < 8f || r.height < 8f) return true; // not laid out yet
                // The z component carries the current look, so a look change redraws the box even
                // at the same size. Widths and heights are rounded, so sub-pixel layout jitter
                // does not force a redraw.
                Vector3 size = new Vector3(Mathf.Round(r.width), Mathf.Round(r.height), (float)UiLook.Current);
                Vector3 had;
                // Same size, same look and still shown: the plate from last time is kept.
                if (boxDone.TryGetValue(img.GetInstanceID(), out had) && had == size && img.enabled) return true;
                boxDone[img.GetInstanceID()] = size;
                img.overrideSprite = null;
                img.material = null;
                img.enabled = true;
                img.preserveAspect = false;
                ThemeRules.Chip(img, d, r);
                if (d.captionText != null) d.captionText.color = Theme.Text;
                // An arrow left from an earlier pass is reused by name. Its "rhui_" prefix keeps
                // IsOurs from styling it.
                Image arrow = img.transform.Find("rhui_ddarrow")?.GetComponent<Image>()
                    ?? UiUtil.NewImage("rhui_ddarrow", img.transform, Color.white);
                RectTransform a = arrow.rectTransform;
                // Example: a box 30 px high gives 8.4, clamped to 9; 40 px gives 11.2; 60 px gives
                // 16.8, clamped to 14.
                float size_px = Mathf.Clamp(r.height * 0.28f, 9f, 14f); // follows the box height
                arrow.sprite = ShapeArt.Arrow(size_px);
                arrow.type = Image.Type.Simple;
                arrow.preserveAspect = true;
                arrow.raycastTarget = false;
                arrow.color = new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 0.85f);
                a.localEulerAngles = new Vector3(0, 0, 180f); // point the arrow down
                a.anchorMax = a.anchorMin = new Vector2(1f, 0.5f);
                a.pivot = new Vector2(0.5f, 0.5f);
                a.sizeDelta = new Vector2(size_px, size_px);
                // Example: a box 30 px high puts the arrow 16 px in from the right edge; 60 px
                // high puts it 30 px in.
                a.anchoredPosition = new Vector2(-Mathf.Max(16f, r.height * 0.5f), 0);
                arrow.transform.SetAsLastSibling();
                return true;
            }
            // the foundation: only the caption and the box may show
            if (img.transform.parent == d.transform && img.GetComponentInChildren<TMP_Text>() == null) {
                // Any direct child of the dropdown without text is hidden unless it sits inside
                // the template.
                if (d.template == null || !img.transform.IsChildOf(d.template)) { img.enabled = false; return true; }
            }
            return false;
        }
        /// <summary>The open list of either dropdown kind: a surface with an edge, then the rows edge to edge.</summary>
        internal static bool DropdownList(Image img) {
            // TMP_Dropdown is looked for first, then the legacy Dropdown.
            Component owner = img.GetComponentInParent<TMP_Dropdown>(true);
            RectTransform template = (owner as TMP_Dropdown)?.template;
            if (owner == null) {
                Dropdown d2 = img.GetComponentInParent<Dropdown>(true);
                owner = d2; template = d2 != null ? d2.template : null;
            }
            // The dropdown's own image belongs to DropdownBox, not to the list.
            if (owner == null || img.transform == owner.transform) return false;
            Transform list = null;
            for (Transform t = img.transform; t != null && t != owner.transform; t = t.parent) {
                // The open list is matched by the name "Dropdown List" or as the template itself.
                // The walk stops at the dropdown.
                if (t.name == "Dropdown List" || (template != null && t == template)) { list = t; break; }
            }
            if (list == null) return false; // a row's icon, a custom child: stay out
            Rect r = img.rectTransform.rect;
            if (img.transform == list) {
                if (r.width < 4f || r.height < 4f) return true;
                Color oiled = new Color(0.03f, 0.03f, 0.034f, 0.96f);
                Sprite pov = PovTheme.Active ? PovTheme.TileFill(r.width, r.height) : null;
                // Theme priority: PovTheme tiles, then the Elden look, then a plain rounded plate.
                img.sprite = pov ?? (EldenTheme.Active ? ShapeArt.Custom("er_ddlist", r.width, r.height,
                    (float x, float y, int pw, int ph) => new Color(0.03f, 0.027f, 0.024f, 0.97f)) : ShapeArt.RoundRect(r.width, r.height, 7f, oiled, oiled));
                img.type = Image.Type.Simple;
                img.color = pov != null ? PovTheme.HexColor(new Color(0.06f, 0.07f, 0.08f, 0.98f)) : Color.white;
                img.enabled = true;
                img.overrideSprite = null;
                Image edge = img.transform.Find("rhui_ddedge")?.GetComponent<Image>()
                    ?? UiUtil.NewImage("rhui_ddedge", img.transform, Color.white);
                edge.raycastTarget = false;
                UiUtil.Stretch(edge.rectTransform);
                // The edge is drawn last, above the rows.
                edge.transform.SetAsLastSibling();
                if (pov != null) { edge.sprite = PovTheme.TileEdge(r.width, r.height); edge.color = PovTheme.SlotFrame; }
                else if (EldenTheme.Active) { edge.sprite = EldenTheme.Outline(r.width, r.height); edge.color = new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.4f); }
                else { edge.sprite = ShapeArt.RoundRectLine(r.width, r.height, 7f, 1.2f); edge.color = new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.45f); }
                return true;
            }
            if (img.GetComponentInParent<Scrollbar>() != null) {
                Scrollbar sb = img.GetComponentInParent<Scrollbar>();
                bool handle = sb.handleRect != null && img.transform == sb.handleRect;
                img.sprite = null;
                img.type = Image.Type.Simple;
                img.enabled = true;
                img.color = handle ? new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, 0.7f)
                                   : new Color(1, 1, 1, 0f);
                return true;
            }
            Toggle row = img.GetComponentInParent<Toggle>();
            // Non-row art in the list is hidden.
            if (row == null) { img.enabled = false; return true; }
            if (img == row.graphic) {
                img.sprite = Theme.CircleSprite; // a small dot marks the chosen row
                img.type = Image.Type.Simple;
                img.preserveAspect = true;
                img.color = UiStyle.Hover;
                img.enabled = true;
                // A 7 px dot, centred 14 px in from the row's left edge.
                RectTransform pip = img.rectTransform;
                pip.localScale = Vector3.one;
                pip.anchorMax = pip.anchorMin = new Vector2(0f, 0.5f);
                pip.pivot = new Vector2(0.5f, 0.5f);
                pip.sizeDelta = new Vector2(7f, 7f);
                pip.anchoredPosition = new Vector2(14f, 0);
                return true;
            }
            // ColorTint multiplies this image's own colour by the block's colour. At rest that is
            // 0.14 alpha times 0, so the row is invisible. On hover, press or select it is 0.14
            // times white, so the faint tint shows.
            if (img == row.targetGraphic) { // the row's hit box carries the hover tint
                img.sprite = null;
                img.type = Image.Type.Simple;
                img.enabled = true;
                img.raycastTarget = true;
                img.color = new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, 0.14f);
                row.transition = Selectable.Transition.ColorTint; // invisible at rest, tinted on hover
                ColorBlock cb = row.colors;
                cb.normalColor = new Color(1, 1, 1, 0f);
                cb.highlightedColor = cb.selectedColor = cb.pressedColor = Color.white;
                cb.colorMultiplier = 1f;
                cb.fadeDuration = 0.06f;
                row.colors = cb;
                return true;
            }
            img.enabled = false; // any other row art hides: the hover tint is the only selection look
            return true;
        }
        /// <summary>Toggles get our own switch in place of the stock checkbox.</summary>
        /// <remarks>SlideToggle for the option screens; the item info panel gets a SwordsToggle.</remarks>
        void OnOffLabel(Toggle t) {
            int k = t.GetInstanceID();
            // A switch destroyed elsewhere compares equal to null, so it gets built again.
            if (onOff.TryGetValue(k, out Component cached) && cached != null) return;
            cached = null;
            Transform infoPanel = InventoryGui.instance != null ? InventoryGui.instance.m_infoPanel : null;
            if (infoPanel != null && t.transform.IsChildOf(infoPanel)) {
                // inside the item info panel: a centred switch with a glow behind it
                const float CONTROL = 24f;
                // Example: a toggle row 18 px high still gets a 24 px switch.
                float h = Mathf.Max(CONTROL, ((RectTransform)t.transform).rect.height);
                SwordsToggle swords = SwordsToggle.Create(t.transform, h);
                swords.Source = t;
                RectTransform stp = (RectTransform)swords.transform;
                stp.pivot = new Vector2(0.5f, 0.5f);
                stp.anchorMax = stp.anchorMin = new Vector2(0.5f, 0.5f);
                stp.anchoredPosition = Vector2.zero;
                MenuArt.AddGlow(stp, infoPanel);
                onOff[k] = swords;
                return;
            }
            SlideToggle gt = SlideToggle.Create(t.transform, true);
            gt.Source = t;
            RectTransform gtp = (RectTransform)gt.transform;
            gtp.anchorMax = gtp.anchorMin = new Vector2(0f, 0.5f);
            gtp.pivot = new Vector2(0f, 0.5f);
            gtp.anchoredPosition = Vector2.zero;
            onOff[k] = gt;
            // carve the switch its space: a fixed text offset would land the label on top of the option's name
            foreach (TMP_Text txt in t.GetComponentsInChildren<TMP_Text>(true)) {
                RectTransform rt = txt.rectTransform;
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                float left = t.transform.InverseTransformPoint(corners[0]).x;
                float gap = left - ((RectTransform)t.transform).rect.xMin;
                if (gap < 50f && txt.alignment != TextAlignmentOptions.Right && txt.alignment != TextAlignmentOptions.MidlineRight)
                    rt.anchoredPosition += new Vector2(50f - gap, 0);
            }
        }
        static bool InCompendiumList(TMP_Text t) {
            var inv = InventoryGui.instance;
            return inv != null && inv.m_textsDialog != null && inv.m_textsDialog.m_listRoot != null &&
                t.transform.IsChildOf(inv.m_textsDialog.m_listRoot);
        }
        /// <summary>Unthemed text keeps the one house colour: not the game's hard gold or white.</summary>
        static void CleanText(TMP_Text t) {
            // the stock selection label stays hidden in the clean look
            if (t.name == "LabelSelected") {
                if (t.enabled) t.enabled = false;
                return;
            }
            // one tone on any button in the menus, plain-Button ones included
            Selectable sel = t.GetComponentInParent<Selectable>();
            if (sel != null && !(sel is Toggle) && !(sel is Slider) && !(sel is Scrollbar) && t.transform.IsChildOf(sel.transform) &&
                !(sel is TMP_InputField)) { // an input's inner text belongs to its field
                bool hover = sel.interactable && UiUtil.Hovered(sel.transform as RectTransform);
                // A non-interactable control inside a TabHandler reads as the selected tab.
                bool selected = !sel.interactable && sel.GetComponentInParent<TabHandler>() != null;
                t.color = selected ? UiStyle.Selected : (!sel.interactable ? new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.35f) : (hover ? UiStyle.Hover : UiStyle.Rest));
                if (t.horizontalAlignment == HorizontalAlignmentOptions.Center) UiStyle.Grow(t.transform, hover);
                else if (InCompendiumList(t)) {
                    int k = t.GetInstanceID();
                    // The base size is recorded once per text until RestoreAll, capped at 17. It is kept in a
                    // static shared by every instance.
                    if (!baseSize.TryGetValue(k, out float baseFs)) {
                        baseFs = Mathf.Min(t.enableAutoSizing ? t.fontSizeMax : t.fontSize, 17f);
                        t.enableAutoSizing = false; // one fixed size
                        t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
                        baseSize[k] = baseFs; t.fontSize = baseFs;
                    }
                    // Example: base 17 gives 18.36 on hover, moving at 20.4 pt per second, so the
                    // change takes about 0.07 s.
                    float target = hover ? baseFs * 1.08f : baseFs; // grows a little on hover: eased, not snapped
                    if (Mathf.Abs(t.fontSize - target) > 0.01f)
                        t.fontSize = Mathf.MoveTowards(t.fontSize, target, Time.unscaledDeltaTime * baseFs * 1.2f);
                }
                return;
            }
            Color c = t.color;
            // hardcoded saturated orange: fold it into the house colour
            if (c.r > 0.85f && c.g > 0.4f && c.g < 0.9f && c.b < 0.5f) {
                Color e = UiStyle.Rest; e.a = c.a;
                t.color = e;
            }
        }
        /// <summary>Our own objects, and those of the ported UI (PT_), are left alone.</summary>
        static bool IsOurs(Transform t) {
            for (; t != null; t = t.parent) {
                if (t.name.StartsWith("rhui_") || t.name.StartsWith("PT_") || t.GetComponent<RuneButton>() != null) return true;
            }
            return false;
        }
        void StyleText(TMP_Text t) {
            // our own labels stay as we laid them out
            if (IsOurs(t.transform) || ForeignUi.Skip(t.transform)) return;
            TxtOrig o = Keep(t);
            TMP_FontAsset font = Fonts.ForText(t, o.Font);
            if (font != null && t.font != font) t.font = font;
            // the settings screens measure their rows with the game's font, before the swap above: run the refit for them
            Loc.FitAny(t);
            // The clean look skips the accent mapping below.
            if (Clean) { CleanText(t); return; }
            Color c = t.color;
            // vanilla warning orange → theme accent (locstring colours and game labels)
            if (c.r > 0.85f && c.g > 0.4f && c.g < 0.9f && c.b < 0.5f) {
                Color a = Theme.Accent; a.a = c.a;
                t.color = a;
            }
            // runtime-built strings embed hardcoded orange tags the colour check
            // above never sees: only texts carrying the tag change
            string s = t.text;
            // Yellow tags are swapped only in texts that also carry an orange tag.
            if (s != null && s.IndexOf("<color=orange>", StringComparison.OrdinalIgnoreCase) >= 0) {
                o.Text = s;
                t.text = o.Tagged = s.Replace("<color=orange>", "<color=#b8946a>").Replace("<color=yellow>", "<color=#b8946a>");
            }
        }
        TxtOrig Keep(TMP_Text t) {
            int id = t.GetInstanceID();
            if (!txts.TryGetValue(id, out TxtOrig o)) {
                // Font, material, colour, size and alignment are recorded once, as first seen, for RestoreAll.
                o = new TxtOrig { Txt = t, Font = t.font, Mat = t.fontSharedMaterial, Color = t.color, Size = t.fontSize, SizeMax = t.fontSizeMax,
                    Auto = t.enableAutoSizing, Align = t.alignment, Wrap = t.textWrappingMode, Overflow = t.overflowMode };
                txts[id] = o;
            }
            return o;
        }
        void TakeOverTransition(Selectable sel) {
            int id = sel.GetInstanceID();
            // Only the first transition seen is recorded, so RestoreAll brings back the game's own
            // value, not the None set below.
            if (sels.ContainsKey(id)) return;
            sels[id] = new SelOrig { Sel = sel, Transition = sel.transition };
            sel.transition = Selectable.Transition.None;
        }
        /// <summary>Tints a button's label and caps its size at 22.</summary>
        void LabelColour(Transform button, Color c) {
            TMP_Text label = button.GetComponentInChildren<TMP_Text>();
            if (label == null) return;
            Keep(label);
            // A label at alpha 0 stays at 0. Any other label takes the full alpha of c.
            c.a *= label.color.a > 0 ? 1f : 0f; // a hidden label stays hidden
            label.color = c;
            // centre on the glyphs' midline rather than the line box
            if (label.alignment == TextAlignmentOptions.Center) label.alignment = TextAlignmentOptions.Midline;
            // Auto-sized labels are capped through their maximum; fixed ones directly.
            if (label.enableAutoSizing) label.fontSizeMax = Mathf.Min(label.fontSizeMax, 22f);
            else if (label.fontSize > 22f) label.fontSize = 22f;
        }
        /// <summary>One Algiz socket that appears on hover, the same on every button.</summary>
        void Rune(Image button, bool on) {
            int id = button.GetInstanceID();
            if (!runes.TryGetValue(id, out Image rune) || rune == null) {
                // A rune is created only the first time its button is hovered. After that it is
                // just switched on and off.
                if (!on) return;
                rune = UiUtil.NewImage("rhui_rune", button.transform, Theme.Accent);
                RectTransform rt = rune.rectTransform;
                // 16 px square, centred on the button's top edge and raised 2 px.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(16, 16);
                rt.anchoredPosition = new Vector2(0, 2);
                rune.preserveAspect = true;
                runes[id] = rune;
            }
            rune.sprite = Theme.AlgizSprite;
            rune.enabled = on;
        }
        static Color Faded(Color c) { c.a *= 0.5f; return c; }
        /// <summary>KitImage with the current (swapped) sprite as fallback; never raycasts or resizes.</summary>
        static void Kit_(Image d, KitDraw.Look look, Sprite fallback, float alpha) {
            // clean mode: no drawn border and no fill
            if (UiStyle.Clean) {
                var k0 = d.GetComponent<KitImage>();
                if (k0 != null) k0.enabled = false;
                d.sprite = null;
                d.color = Color.clear;
                return;
            }
            if (Kit.Loaded) {
                KitImage.On(d, look);
                d.color = new Color(1, 1, 1, alpha);
                d.fillCenter = true;
            } else {
                Use(d, fallback, Color.white, alpha);
            }
        }
        /// <summary>A sliced sprite with the given tint, its alpha scaled.</summary>
        static void Use(Image d, Sprite sprite, Color color, float alpha) {
            d.sprite = sprite;
            d.type = Image.Type.Sliced;
            d.fillCenter = true;
            d.pixelsPerUnitMultiplier = 1;
            d.preserveAspect = false;
            color.a *= alpha;
            d.color = color;
        }
        static bool IsOurs(Sprite s) { return s != null && s.texture != null && s.texture.name == "rhui"; }
        static Kind Classify(Image img, Sprite original) {
            string nm = img.name;
            string sn = original != null ? original.name : "";
            string parent = img.transform.parent != null ? img.transform.parent.name : "";
            // Names decide first. The sprite is looked at only when no name matches.
            if (nm == "sunken") return Kind.Hide;
            if (nm == "equiped") return Kind.SlotEquipped;
            if (nm == "queued") return Kind.SlotSelected;
            // A "selected" under an "Element" parent that is not an "InventoryElement" is a list
            // row's marker. Any other is a slot's.
            if (nm == "selected") return (parent.Contains("Element") && !parent.Contains("InventoryElement")) ? Kind.RowSelected : Kind.SlotSelected;
            bool button = img.GetComponent<Selectable>() != null;
            bool tabish = nm.ToLowerInvariant().Contains("tab");
            // Vanilla's shapes have no name of their own;
            // the sprite is the one thing they all still share.
            switch (GameParts.OfSprite(sn)) {
                case GamePart.SunkenSlot: return Kind.Hide;
                case GamePart.Slot: return Kind.Slot;
                case GamePart.SlotQueued: return Kind.SlotSelected;
                case GamePart.Panel: case GamePart.PanelMask: return Kind.Panel;
                // the thin glow strip under the toolbar buttons
                case GamePart.ButtonGlow: return Kind.Hide;
                case GamePart.Button: case GamePart.TabButton:
                    // Button art on an image with no Selectable stays as it is.
                    if (!button) return Kind.AsIs;                            // art on a plain image
                    return (sn == "button_tab" || tabish) ? Kind.Tab : Kind.Button;
                case GamePart.Field: return Kind.Field;
                case GamePart.Braid: return Kind.Divider;
                case GamePart.Knot: return Kind.Knot;
            }
            // other button art on something named as a tab
            if (sn.StartsWith("button") && tabish) return button ? Kind.Tab : Kind.AsIs;
            return Kind.AsIs;
        }
        void RestoreAll() {
            // applied is cleared first. What follows puts back what was recorded at first sight.
            applied = false;
            foreach (ImgOrig o in imgs.Values) {
                // Images classed AsIs are written back only if the clean look touched them.
                if (o.Img == null) continue;
                Transform ddArrow = o.Img.transform.Find("rhui_ddarrow");
                if (ddArrow != null) { Destroy(ddArrow.gameObject); boxDone.Remove(o.Img.GetInstanceID()); }
                Transform ddEdge = o.Img.transform.Find("rhui_ddedge");
                if (ddEdge != null) Destroy(ddEdge.gameObject);
                if (o.Kind == Kind.AsIs && !o.Cleaned) continue;
                var kit = o.Img.GetComponent<KitImage>();
                if (kit != null) Destroy(kit);
                o.Img.sprite = o.Sprite;
                o.Img.type = o.Type;
                o.Img.color = o.Color;
                o.Img.enabled = o.Enabled;
                o.Img.preserveAspect = o.Aspect;
                o.Img.pixelsPerUnitMultiplier = o.Ppu;
                if (o.Mat != null) o.Img.material = o.Mat;
            }
            foreach (TxtOrig o in txts.Values) {
                if (o.Txt == null) continue;
                o.Txt.font = o.Font;
                if (o.Mat != null) o.Txt.fontSharedMaterial = o.Mat;
                o.Txt.color = o.Color;
                o.Txt.alignment = o.Align;
                o.Txt.enableAutoSizing = o.Auto; o.Txt.fontSizeMax = o.SizeMax; o.Txt.fontSize = o.Size;
                o.Txt.textWrappingMode = o.Wrap; o.Txt.overflowMode = o.Overflow;
                baseSize.Remove(o.Txt.GetInstanceID());
                // Tags are put back only while the text still holds our rewrite.
                if (o.Tagged != null && o.Txt.text == o.Tagged) o.Txt.text = o.Text;
            }
            foreach (SelOrig o in sels.Values) {
                if (o.Sel != null) o.Sel.transition = o.Transition;
            }
            foreach (Image rune in runes.Values) if (rune != null) Destroy(rune.gameObject);
            foreach (Component gto in onOff.Values) if (gto != null) Destroy(gto.gameObject);
            onOff.Clear();
            // With the records cleared, the next Apply records the current state as the new
            // originals.
            imgs.Clear();
            txts.Clear();
            sels.Clear();
            runes.Clear();
            released.Clear();
        }

        enum Kind { AsIs, Panel, Slot, SlotEquipped, SlotSelected, Hide, Button, Tab, Field, Divider, Knot, RowSelected }
        /// <summary>
        /// KindFor is the sprite the Kind was worked out from. Sprite is the one RestoreAll puts
        /// back.
        /// </summary>
        class ImgOrig { public Image Img; public Sprite Sprite; public Sprite KindFor; public Image.Type Type; public Color Color; public bool Enabled, Aspect, Cleaned; public float Ppu; public Material Mat; public Kind Kind; }
        class TxtOrig { public TMP_Text Txt; public TMP_FontAsset Font; public Material Mat; public Color Color; public float Size, SizeMax; public bool Auto;
            public TextAlignmentOptions Align; public TextWrappingModes Wrap; public TextOverflowModes Overflow; public string Text, Tagged; }
        class SelOrig { public Selectable Sel; public Selectable.Transition Transition; }
    }
}
