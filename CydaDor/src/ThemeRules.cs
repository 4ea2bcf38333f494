using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Pure theme rules, no registry, no scene text. A panel's visuals are cleared
    /// of their own fill, restyled as chips and wells, and given themed fonts,
    /// so a mod that hands back its own panel still comes out Runeheim. PopupSkins
    /// reuses these rules for prebuilt panels.
    /// </summary>
    public static class ThemeRules
    {
        /// <summary>
        /// Dress sets this before walking the graphics so Style can read the caller's choice
        /// without it being passed down. It is never reset, so it keeps the last Dress call's value
        /// until the next one, even when that call returns early.
        /// </summary>
        [System.ThreadStatic] private static bool keepOwnArt;

        // Fitted sizes, so when a mod reflows a panel the pieces are refitted to
        // their new size. Holding only the size is what makes the check cheap.
        private static readonly Dictionary<int, Vector2> fitted = new Dictionary<int, Vector2>();
        /// <summary>Drop every remembered size, so nothing kept from an old scene
        /// is compared against a new one.</summary>
        public static void Forget() => fitted.Clear();

        /// <summary>Has this object's size changed since it was last fitted? Records the new
        /// size when it has, so each resize is followed exactly once.</summary>
        private static bool Changed(UnityEngine.Component c, Vector2 size)
        {
            int key = c.GetInstanceID();
            // A move of under one unit counts as unchanged, so layout jitter does not refit. For
            // example, (200,40) to (200.5,40.5) gives sqrMagnitude 0.5 and is skipped.
            if (fitted.TryGetValue(key, out Vector2 old) && (old - size).sqrMagnitude < 1f) return false;
            fitted[key] = size;
            return true;
        }

        private static bool GenericSprite(string n) =>
            n == "Background" || n == "UISprite" || n == "Knob" || n == "InputFieldBackground" ||
            n == "Checkmark" || n == "DropdownArrow" || n.StartsWith("bkg");

        /// <summary>Dress a panel: clear its own fill, lay a chrome plate behind it and
        /// restyle its graphics, fields and buttons, so every mod's panel comes out
        /// Runeheim. Repeatable and size-keyed; a resized panel is dressed again.
        /// Pass an undo (from PopupSkins) when the mod owns the panel: everything
        /// restyled is kept first, so releasing the skin can put it back.</summary>
        public static void Dress(RectTransform panel, HashSet<int> done, ThemeUndo undo = null, bool noPlate = false, bool keepArt = false)
        {
            keepOwnArt = keepArt;
            Rect r = panel.rect;
            // A panel under 50 in either dimension, or not yet laid out, is skipped. A later call
            // can dress it once it has a size.
            if (r.width < 50f || r.height < 50f) return;

            Image panelImg = panel.GetComponent<Image>();
            // Only a fill that is still visible is kept and cleared. On a repeat pass the fill is
            // already clear, so Keep is not called again on the cleared state.
            if (panelImg != null && panelImg.color.a > 0f) { undo?.Keep(panelImg); panelImg.color = Color.clear; }

            // The chrome stands behind the content as its own plate, centred on the
            // panel and drawn first so the content paints over it. Rebuilt when the
            // panel's size changes. noPlate leaves it out for a panel that already
            // paints its own well.
            RectTransform plate = panel.Find("rhui_plate") as RectTransform;
            if (noPlate) plate = null;
            else
            {
                if (plate == null || (plate.sizeDelta - r.size).sqrMagnitude > 1f)
                {
                    if (plate != null) Object.Destroy(plate.gameObject);
                    plate = UiUtil.NewRect("rhui_plate", panel);
                    plate.anchorMin = plate.anchorMax = plate.pivot = new Vector2(0.5f, 0.5f);
                    plate.sizeDelta = r.size;
                    plate.anchoredPosition = r.center;
                    plate.SetAsFirstSibling();
                    // Without this, a layout group on the panel would move and resize the plate
                    // along with the content.
                    plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                    WindowB.Build(plate, r.size, false, 0f);
                    // The plate is decoration only; it never takes the pointer.
                    foreach (Image ci in plate.GetComponentsInChildren<Image>())
                        ci.raycastTarget = false;
                }
            }

            foreach (Graphic g in panel.GetComponentsInChildren<Graphic>(true))
            {
                if (g == null) continue;
                if (plate != null && g.transform.IsChildOf(plate)) continue;
                if (g.name.StartsWith("rhui_")) continue;
                // The panel's own fill was cleared above. Without this skip it is large and has no
                // Selectable, so Style would restamp it as a dark backer well.
                if (g == panelImg) continue;
                int id = g.GetInstanceID();
                if (done.Contains(id)) continue;
                // The caller owns done. Style returns false only for an image not yet measured, so
                // that image is left out and retried on the next Dress.
                if (Style(g, undo)) done.Add(id);
            }

            Fields(panel, undo);
            Buttons(panel, undo);
        }

        /// <summary>Theme every input field in a panel that passes its own sizing guard.
        /// <paramref name="undo"/> as with Dress: everything changed is kept first so a
        /// released skin puts it back. Own panels keep undo null.</summary>
        public static void Fields(RectTransform panel, ThemeUndo undo = null)
        {
            foreach (TMP_InputField f in panel.GetComponentsInChildren<TMP_InputField>(true))
            {
                if (f == null) continue;
                RectTransform rt = (RectTransform)f.transform;
                Rect hr = rt.rect;
                if (hr.width < 20f || hr.height < 12f) continue;   // a slider's background is not a field
                // The size guard comes first, so a too-small field never has its size recorded and
                // is checked again once it grows. A field already fitted at this size is skipped
                // whole.
                if (!Changed(f, hr.size)) continue;               // current at this size, leave it

                // A sibling background strip behind the field is cleared so the well shows.
                foreach (Transform sib in rt.parent)
                    if (sib != rt && sib.name == "bkg")
                        foreach (Image i in sib.GetComponentsInChildren<Image>(true)) { undo?.Keep(i); i.color = Color.clear; }
                // The field's own images go clear; our pieces and scrollbars stay.
                foreach (Image img in rt.GetComponentsInChildren<Image>(true))
                {
                    // The walk stops at the field itself, so a rhui_ name above the field does not
                    // count as ours.
                    if (UnderOurs(img.transform, rt)) continue;              // our own well or edge
                    if (img.GetComponentInParent<Scrollbar>() != null) continue;
                    undo?.Keep(img); img.color = Color.clear;
                }
                PopupSkins.Well(rt);

                undo?.Keep(f);
                f.transition = Selectable.Transition.ColorTint;
                f.spriteState = default;
                // An animator on the field would keep overwriting its colours.
                Animator fieldAnim = f.GetComponent<Animator>();
                if (fieldAnim != null) { undo?.Keep(fieldAnim); fieldAnim.enabled = false; }

                if (f.textViewport != null && f.textViewport != rt)
                {
                    RectTransform vp = f.textViewport;
                    undo?.Keep(vp);
                    // Stretched over the field with a small inset.
                    vp.anchorMin = Vector2.zero; vp.anchorMax = Vector2.one; vp.pivot = new Vector2(.5f, .5f);
                    // The inset is 12 on each side and 2 top and bottom, so a 200x30 field gets a
                    // 176x26 viewport.
                    vp.offsetMin = new Vector2(12f, 2f); vp.offsetMax = new Vector2(-12f, -2f);
                }

                // Text and placeholder fill the viewport and sit vertically centred.
                foreach (TMP_Text tx in new TMP_Text[] { f.textComponent, f.placeholder as TMP_Text })
                {
                    if (tx == null) continue;
                    undo?.Keep(tx);
                    undo?.Keep(tx.rectTransform);
                    tx.verticalAlignment = VerticalAlignmentOptions.Middle;
                    tx.margin = Vector4.zero;
                    RectTransform tr = tx.rectTransform;
                    tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.pivot = new Vector2(.5f, .5f);
                    tr.offsetMin = tr.offsetMax = Vector2.zero;
                }
                // Relays the label into its new rect now rather than on the field's next change.
                f.ForceLabelUpdate();
            }

            // Legacy fields get the same clearing and well, but their text is not repositioned.
            foreach (InputField u in panel.GetComponentsInChildren<InputField>(true))
            {
                if (u == null) continue;
                RectTransform rt = (RectTransform)u.transform;
                Rect hr = rt.rect;
                if (hr.width < 20f || hr.height < 12f || !Changed(u, hr.size)) continue;
                foreach (Image pi in rt.GetComponentsInChildren<Image>(true))
                {
                    if (UnderOurs(pi.transform, rt)) continue;
                    if (pi.GetComponentInParent<Scrollbar>() != null) continue;
                    undo?.Keep(pi); pi.color = Color.clear;
                }
                PopupSkins.Well(rt);
                undo?.Keep(u);
                u.transition = Selectable.Transition.ColorTint;
                u.spriteState = default;
                Animator anim = u.GetComponent<Animator>();
                if (anim != null) { undo?.Keep(anim); anim.enabled = false; }
            }
        }

        /// <summary>Is this transform one of our own pieces? UiUtil names them with
        /// the rhui_ prefix.</summary>
        private static bool UnderOurs(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
                if (t.name.StartsWith("rhui_")) return true;
            return false;
        }

        /// <summary>Restyle the native buttons: the target graphic becomes a chip, the
        /// transition becomes a colour tint, and large overlay images are cleared.
        /// Keyed per button, retried while sizes are still laying out.</summary>
        public static void Buttons(RectTransform panel, ThemeUndo undo = null)
        {
            foreach (Button b in panel.GetComponentsInChildren<Button>(true))
            {
                if (b == null || b.name.StartsWith("rhui_")) continue;
                RectTransform r = (RectTransform)b.transform;
                Rect hr = r.rect;
                if (hr.width < 10f || hr.height < 10f) continue;
                if (!Changed(b, hr.size)) continue;
                undo?.Keep(b);
                // An animator on the button would keep overwriting its colours.
                Animator anim = b.GetComponent<Animator>();
                if (anim != null) { undo?.Keep(anim); anim.enabled = false; }
                Image mi = b.targetGraphic as Image;
                if (mi != null && !(b.targetGraphic is RawImage)) Chip(mi, b, mi.rectTransform.rect, undo);
                b.transition = Selectable.Transition.ColorTint;
                b.spriteState = default;
                ColorBlock cb = b.colors;
                // These values are set after Chip, so Buttons' tint wins over the one Chip just
                // set.
                cb.normalColor = Color.white;
                cb.highlightedColor = new Color(1.3f, 1.25f, 1.15f, 1f);
                cb.selectedColor = Color.white;
                cb.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
                cb.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);
                cb.fadeDuration = .08f;
                b.colors = cb;

                // Large overlay art goes clear. A small icon button keeps its art,
                // it is the thing the button shows.
                foreach (Image img in b.GetComponentsInChildren<Image>(true))
                {
                    if (img == b.targetGraphic || img.name.StartsWith("rhui_")) continue;
                    string n = img.name.ToLowerInvariant();
                    // A small, roughly square icon button keeps its art. For example, 60x40 passes
                    // because 60 < 70 and 60 < 64, while 80x40 does not.
                    if (hr.width < 70f && hr.width < hr.height * 1.6f && (n.Contains("icon") || n == "image")) continue;
                    if (img.sprite != null && img.sprite.name.ToLowerInvariant().Contains("icon")) continue;
                    Rect ir = img.rectTransform.rect;
                    // Only images covering at least 70% of the width and 60% of the height are
                    // cleared. On a 200x50 button, a 150x35 image goes clear and a 100x50 image
                    // stays.
                    if (ir.width < hr.width * .7f || ir.height < hr.height * .6f) continue;
                    undo?.Keep(img);
                    img.color = Color.clear;
                }
            }
        }

        /// <summary>The shared pass over the graphics of a panel or a popup. Returns whether
        /// this one should count as done. Text gets the theme's fonts and orange turns to
        /// the hover colour; images become wells, chips, fills or rules by their role.</summary>
        private static bool Style(Graphic g, ThemeUndo undo)
        {
            // Everything the branches below may change is kept before any change. The Selectable's
            // transition and colours, the viewport's anchors and an image's sizeDelta (the braid
            // case) are all touched later.
            if (undo != null)
            {
                undo.Keep(g);
                undo.Keep(g.GetComponentInParent<Selectable>());
                foreach (Shadow s in g.GetComponents<Shadow>()) undo.Keep(s);
                TMP_InputField uf = g.GetComponentInParent<TMP_InputField>();
                if (uf != null && uf.textViewport != null) undo.Keep(uf.textViewport);
                if (g is Image) undo.Keep(g.rectTransform);
            }
            if (g is Text t)
            {
                // Legacy text counts as a heading from size 22, while TMP text below only does so
                // from 40.
                bool head = t.fontSize >= 22 || t.name.Contains("Title") || t.name.Contains("Header");
                Font font = head ? Fonts.LegacyHeading : Fonts.LegacyBody;
                // With no themed font loaded, the stock font stays.
                if (font != null) t.font = font;
                if (Orange(t.color)) t.color = UiStyle.Hover;
                foreach (Shadow s in t.GetComponents<Shadow>()) s.enabled = false;
                return true;
            }
            if (g is TMP_Text m)
            {
                TMP_FontAsset f = m.fontSize >= 40f || m.name.Contains("title") || m.name.Contains("Title") ? Fonts.Heading : Fonts.Body;
                if (f != null) m.font = f;
                if (Orange(m.color)) m.color = UiStyle.Hover;
                if (m.GetComponentInParent<TMP_InputField>() != null) m.verticalAlignment = VerticalAlignmentOptions.Middle;
                return true;
            }
            // Other graphics, such as a RawImage, are left untouched but still counted as done.
            if (!(g is Image img)) return true;                  // nothing to restyle
            Rect r = img.rectTransform.rect;
            // Before layout, rects can read as zero. Returning false leaves the image out of done
            // so a later pass styles it at its real size.
            if (r.width < 2f || r.height < 2f) return false;     // not measured yet, retry
            string n = img.name.ToLowerInvariant();
            Selectable sel = img.GetComponentInParent<Selectable>();

            // Scrollbar track and handle become flat pills, the handle in gold.
            if (img.GetComponentInParent<Scrollbar>() != null)
            {
                bool handle = n.Contains("handle");
                img.sprite = EldenTheme.Active
                    ? EldenTheme.Square(r.width, r.height)
                    : ShapeArt.RoundRect(r.width, r.height, Mathf.Min(r.width, r.height) / 2f, Color.white, Color.white);
                img.type = Image.Type.Simple;
                img.color = handle
                    ? new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, 0.7f)
                    : new Color(1f, 1f, 1f, 0.06f);
                return true;
            }
            // a braid becomes a one-pixel rule
            if (n.Contains("braid"))
            {
                img.sprite = ShapeArt.HRule(r.width, 1f);
                img.type = Image.Type.Simple; img.color = Color.white;
                img.rectTransform.sizeDelta = new Vector2(img.rectTransform.sizeDelta.x, 1f);
                return true;
            }
            if (n.Contains("fill"))
            {
                img.color = UiStyle.Selected;                    // the slider's gold fill
                return true;
            }
            if (VanillaSkin.DropdownList(img)) return true;
            // a dropdown's box becomes a well
            if (sel != null && sel.targetGraphic == img && (sel is Dropdown || sel is TMP_Dropdown))
            {
                img.sprite = FieldArt(r);
                img.type = Image.Type.Simple; img.color = Color.white;
                sel.transition = Selectable.Transition.ColorTint;
                sel.spriteState = default;
                ColorBlock dc = sel.colors;
                dc.normalColor = Color.white;
                dc.highlightedColor = new Color(1.25f, 1.2f, 1.1f, 1f);
                dc.selectedColor = Color.white;
                dc.pressedColor = new Color(.85f, .85f, .85f, 1f);
                sel.colors = dc;
                return true;
            }
            // a toggle outside a dropdown: the check goes gold, the box becomes a well
            Toggle tog = sel as Toggle;
            // Toggles inside a dropdown are left to the dropdown list and the rules below.
            if (tog != null && img.GetComponentInParent<Dropdown>(true) == null && img.GetComponentInParent<TMP_Dropdown>(true) == null)
            {
                if (img == tog.graphic)
                {
                    img.color = UiStyle.Hover;
                    return true;
                }
                if (img == tog.targetGraphic)
                {
                    img.sprite = FieldArt(r);
                    img.type = Image.Type.Simple; img.color = Color.white;
                    tog.transition = Selectable.Transition.ColorTint;
                    tog.spriteState = default;
                    return true;
                }
            }
            // an input field's own background becomes a well
            if (sel != null && sel.targetGraphic == img && (sel is TMP_InputField || sel is InputField))
            {
                Color well = new Color(0.024f, 0.024f, 0.028f, 0.6f);
                img.sprite = !PovTheme.Active
                    ? (EldenTheme.Active ? EldenTheme.Well(r.width, r.height) : ShapeArt.RoundRect(r.width, r.height, 7f, well, well))
                    : PovTheme.TileFill(r.width, r.height) ?? ShapeArt.RoundRect(r.width, r.height, 7f, Color.white, Color.white);
                img.type = Image.Type.Simple; img.color = Color.white;
                sel.transition = Selectable.Transition.ColorTint;
                sel.spriteState = default;
                TMP_InputField tf = sel as TMP_InputField;
                if (tf != null && tf.textViewport != null && tf.textViewport != (RectTransform)tf.transform)
                {
                    RectTransform vp = tf.textViewport;
                    vp.anchorMin = Vector2.zero; vp.anchorMax = Vector2.one; vp.pivot = new Vector2(.5f, .5f);
                    vp.offsetMin = new Vector2(12f, 2f); vp.offsetMax = new Vector2(-12f, -2f);
                }
                return true;
            }
            // a native button's own graphic is a chip
            if (sel != null && sel.targetGraphic == img && sel is Button)
            {
                Chip(img, sel, r, undo);
                return true;
            }
            // With keepArt, art that is not a known game part and not a generic
            // sprite is left as it is.
            if (keepOwnArt && img.sprite != null && GameParts.OfSprite(img.sprite.name) == GamePart.Unknown && !GenericSprite(img.sprite.name)) return true;
            // Large backers are restamped as dark wells.
            if (sel == null && r.width >= 80f && r.height >= 40f
                && !n.Contains("icon") && !n.Contains("standing") && !n.Contains("frame")
                && !n.Contains("map") && !n.Contains("preview") && !n.Contains("swatch"))
            {
                Color backer = new UnityEngine.Color(0.024f, 0.024f, 0.028f, .55f);
                img.sprite = !PovTheme.Active
                    ? (EldenTheme.Active ? EldenTheme.Well(r.width, r.height) : ShapeArt.RoundRect(r.width, r.height, 8f, backer, backer))
                    : PovTheme.TileFill(r.width, r.height) ?? ShapeArt.RoundRect(r.width, r.height, 8f, backer, backer);
                img.type = Image.Type.Simple; img.color = Color.white;
                return true;
            }
            // a row's own frame becomes a muted gold highlight band
            if (n == "frame")
            {
                img.color = new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, .25f);
                return true;
            }
            return true;
        }

        /// <summary>Field chrome follows the theme: the PoV tile while PoV is on, else the
        /// Elden well, else a dark rounded well.</summary>
        private static Sprite FieldArt(Rect r)
        {
            Color well = new Color(0.024f, 0.024f, 0.028f, 0.6f);
            // The corner stays under half the height. A 10-high field gets 4, and a 2-high one
            // gets 0.
            float corner = Mathf.Min(7f, r.height / 2f - 1f);
            if (!PovTheme.Active)
                return !EldenTheme.Active
                    ? ShapeArt.RoundRect(r.width, r.height, corner, well, well)
                    : EldenTheme.Well(r.width, r.height);
            // When TileFill gives no sprite, a plain white rounded well stands in.
            return PovTheme.TileFill(r.width, r.height) ?? ShapeArt.RoundRect(r.width, r.height, corner, Color.white, Color.white);
        }

        /// <summary>Is this colour the orange of the stock text?</summary>
        private static bool Orange(Color c) => c.r > .9f && c.g > .5f && c.g < .75f && c.b < .4f;

        /// <summary>Turn a selectable's graphic into a chip: the PoV button art when it is
        /// available, otherwise a dark rounded well with a faint gold edge and a hover.</summary>
        public static void Chip(Image img, Selectable sel, Rect r, ThemeUndo undo = null)
        {
            undo?.Keep(img); undo?.Keep(sel);
            sel.transition = Selectable.Transition.ColorTint;
            sel.spriteState = default;
            ColorBlock cb = sel.colors;
            cb.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);   // off toggles stay readable
            cb.fadeDuration = .08f;
            sel.colors = cb;
            // A button qualifies as wide only above 180x36. Otherwise the corner is half the
            // height capped at 14, so a 20-high toggle becomes a full pill (10) and a 30-high one
            // gets 14.
            bool wide = r.width > 180f && r.height > 36f;        // a panel button reads as a shape, a toggle as an edge
            float corner = wide ? 7f : Mathf.Min(r.height / 2f, 14f);

            bool elden = EldenTheme.Active;
            Sprite povBtn = PovTheme.Active ? PovTheme.Button(r.width, r.height, "normal") : null;
            if (povBtn != null)
            {
                img.sprite = povBtn; img.type = Image.Type.Simple; img.color = Color.white;
                Transform ownEdge = img.transform.Find("rhui_edge");
                // The PoV art carries its own frame. An edge left by an earlier chip is hidden,
                // not destroyed.
                if (ownEdge != null) ownEdge.gameObject.SetActive(false);
                ColorBlock cbP = sel.colors;
                cbP.normalColor = Color.white;
                cbP.highlightedColor = new Color(1.25f, 1.2f, 1.1f, 1f);
                cbP.selectedColor = Color.white;
                cbP.pressedColor = new Color(.8f, .8f, .8f, 1f);
                cbP.disabledColor = new Color(.55f, .55f, .55f, .6f);
                sel.colors = cbP;
                return;
            }
            img.sprite = elden ? EldenTheme.Well(r.width, r.height) : ShapeArt.RoundRect(r.width, r.height, corner,
                new Color(0.024f, 0.024f, 0.028f, wide ? .45f : .55f),
                new Color(0.024f, 0.024f, 0.028f, wide ? .45f : .55f));
            img.type = Image.Type.Simple; img.color = Color.white;

            // An existing edge is reused, so chipping the same graphic again does not stack edges.
            Image edge = img.transform.Find("rhui_edge")?.GetComponent<Image>() ?? UiUtil.NewImage("rhui_edge", img.transform, Color.white);
            edge.raycastTarget = false;
            edge.sprite = elden ? EldenTheme.Outline(r.width, r.height, 1f) : ShapeArt.RoundRectLine(r.width, r.height, corner, 1f);
            edge.color = new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b,
                wide ? .18f : .35f);
            UiUtil.Stretch(edge.rectTransform, 0f);
            // The edge is a child of the chip image, so it draws over the image. As first sibling,
            // it draws under the button's label and icons.
            edge.transform.SetAsFirstSibling();

            // Rest holds the edge's resting colour for the hover to return to. The component is
            // reused on a repeat pass rather than added twice.
            ChipHover hover = sel.GetComponent<ChipHover>() ?? sel.gameObject.AddComponent<ChipHover>();
            hover.Edge = edge; hover.Rest = edge.color;
            ColorBlock bl = sel.colors;
            bl.normalColor = Color.white;
            bl.highlightedColor = new Color(1.35f, 1.3f, 1.2f, 1f);
            bl.selectedColor = Color.white;
            bl.pressedColor = new Color(.8f, .8f, .8f, 1f);
            bl.disabledColor = new Color(.55f, .55f, .55f, .6f);
            sel.colors = bl;
        }
    }
}
