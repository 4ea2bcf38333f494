using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
	// Runs the skin while Path of Valheiman is installed. Everything visual applies to
	// a child rendered above the element, on a Graphic the game never touches.
	public partial class PovSkin: MonoBehaviour
	{
		/// <summary>
		/// Order matters: scrollbar parts are settled first, then refined windows, and only then
		/// the name and sprite rules, so an earlier match always wins over a later one.
		/// </summary>
		private static Kind Classify(Image img, Sprite sprite)
		{
			string go = img.name;
			string spriteName = sprite != null ? sprite.name : "";
			GamePart part = GameParts.OfSprite(spriteName);
			Rect rect = img.rectTransform.rect;

			// Scrollbars: only the bar itself and its handle are skinned.
			if (img.GetComponentInParent<Scrollbar>() is Scrollbar sb) {
				if ((sb.handleRect != null) && (img.transform == sb.handleRect)) {
					return Kind.ScrollHandle;
				}
				// Any other image inside the scrollbar keeps the game's look.
				return (img.transform == sb.transform) ? Kind.Scroll : Kind.AsIs;
			}

			Transform refined = RefinedWindow(img.transform);
			// Under PoV nothing inside a refined window is restyled, whatever the rules below say.
			if ((refined != null) && Pov) {
				// with PoV, refined windows keep their own look
				return Kind.AsIs;
			}

			if (refined != null) {
				Transform parent = img.transform.parent;
				// the window itself, its header and the close button stay
				if (img.transform == refined || go == "RefinedHeader" || go == "Close") {
					return Kind.AsIs;
				}
				if (parent == refined && go == "Body") {
					return Kind.RefinedBody;
				}
				// the window's frame shadow is hidden
				if (parent == refined && go == "SurfaceShadow") {
					return Kind.RefinedHide;
				}
				// the parts of the refined header are hidden
				if (parent != null && parent.name == "RefinedHeader") {
					return Kind.RefinedHide;
				}
				// shaped buttons and text fields without a sprite of their own
				Selectable selectable = img.GetComponent<Selectable>();
				if (Unnamed(sprite) && (selectable as Button) != null) {
					// only the button's background: targetGraphic decides
					if ((selectable.targetGraphic == img) || (selectable.targetGraphic == null)) {
						return Kind.Button;
					}
				}
				if (Unnamed(sprite) && (selectable as TMPro.TMP_InputField) != null) {
					return Kind.Field;
				}
				// the shadow directly beneath a button is hidden, the button's
				// unnamed Background is painted
				Button entryBox = (parent != null) ? parent.GetComponent<Button>() : null;
				if ((entryBox != null) && (go == "SurfaceShadow")) {
					return Kind.RefinedHide;
				}
				if ((entryBox != null) && (go == "Background") && Unnamed(sprite)
						&& (parent.name != "Close")) {
					return Kind.Painted;
				}
				// an Image that is the target graphic of the button it sits under
				if ((selectable == null) && Unnamed(sprite) && (entryBox != null)
						&& (entryBox.targetGraphic == img) && (parent.name != "Close")) {
					return Kind.Button;
				}
				// plain dark wells: no shape sprite, dark tint, text inside
				if (Unnamed(sprite) && (selectable == null)
						&& (img.GetComponent<Mask>() == null)
						&& (rect.width >= 80f) && (rect.height >= AmountH) && (img.color.a > 0.5f)) {
					// Weighted brightness of the tint; a tint of (0.1, 0.2, 0.1) gives 0.03 +
					// 0.118 + 0.011 = 0.159, under 0.25, so it counts as a dark well.
					float brightness = (img.color.r * 0.30f) + (img.color.g * 0.59f) + (img.color.b * 0.11f);
					if (brightness < 0.25f) {
						return Kind.Well;
					}
				}
			}

			// crafting tabs: the selected mark under a button -> the tab plate
			if ((go == "selected") && Unnamed(sprite) && (rect.width > 100f)
					&& (img.transform.parent != null)
					&& (img.transform.parent.GetComponent<Button>() != null)) {
				return Kind.TabMark;
			}
			// the selected mark of a row in the recipe list
			if ((go == "selected") && (rect.width > 100f) && InRecipeList(img.transform)) {
				return Kind.TabMark;
			}

			bool inset = part == GamePart.SunkenSlot;
			bool darken = part == GamePart.Darken;
			bool masked = img.GetComponent<Mask>() != null;

			// darkening graphics and masks stay as they are
			if (darken || masked) {
				return Kind.AsIs;
			}

			if ((go == "sunken") || inset) {
				return Kind.Hide;
			}

			// hotbar highlight: the ring becomes the cursor, its shadow hides
			Transform cursorParent = img.transform.parent, cursorGrand = (cursorParent != null) ? cursorParent.parent : null;
			if ((cursorParent != null) && (cursorParent.name == "selected") && (cursorGrand != null)
					&& cursorGrand.name.StartsWith("HotKeyElement")) {
				return go.StartsWith("shadow") ? Kind.Hide : Kind.HotbarCursor;
			}
			if ((go == "equiped")) {
				// equipped bag slot, inventory or container alike
				return Kind.Equipped;
			}
			if ((go == "queued") || (part == GamePart.SlotQueued)) {
				// a pending slot gets a frame
				return Kind.Frame;
			}
			if ((go == "dropFocus")) {
				// an item over a slot: left to the game
				return Kind.AsIs;
			}
			if ((go == "foodicon")) {
				// food chips on the bar
				return Kind.Badge;
			}
			if ((go == "res_icon")) {
				// material icons on the crafting form: smaller inside their own tiles
				return Kind.Shrink;
			}
			if ((go == "TabBorder") || (go == "Tab border")) {
				// tab borders are hidden
				return Kind.Hide;
			}
			if ((go == "bkg") && Unnamed(sprite) && (img.transform.parent != null)
					&& ((img.transform.parent.name == "PT_CraftCategory") || img.transform.parent.name.StartsWith("RecipeElement"))) {
				// crafting category and recipe rows
				return Kind.RowBack;
			}
			if ((go == "icon") && (img.transform.parent != null)
					&& ((img.transform.parent.name == "PT_CraftCategory") || img.transform.parent.name.StartsWith("RecipeElement"))) {
				// crafting category and recipe rows: icons scaled down uniformly
				return Kind.ListIcon;
			}

			if (part == GamePart.PanelMask) {
				// shape masks are hidden
				return Kind.Hide;
			}
			if (part == GamePart.Panel) {
				// whatever wood style, the panel becomes the one identity plate
				return Kind.Panel;
			}
			if (part == GamePart.Slot) {
				// A 64×64 slot stays a slot; 120×64 is wider than 100 and becomes a well.
				bool small = (rect.width <= 100f) && (rect.height <= 100f);
				return small ? Kind.Slot : Kind.Well;
			}
			if (part == GamePart.ButtonGlow) {
				return Kind.Hide;
			}
			Selectable selSel = img.GetComponent<Selectable>();
			if (part == GamePart.TabButton) {
				return (selSel != null) ? Kind.Tab : Kind.AsIs;
			}
			if (part == GamePart.Button) {
				return (selSel != null) ? Kind.Button : Kind.AsIs;
			}
			// Capital "Selected" is a different name from the lowercase "selected" handled above;
			// comparisons are case-sensitive.
			if ((go == "Selected")) {
				// crafting category tab plate: an Image, not a Button
				if ((spriteName == "Background") && (img.transform.parent != null)
						&& (img.transform.parent.GetComponent<Button>() != null)) {
					return Kind.TabMark;
				}
			}
			if (part == GamePart.Field) {
				return Kind.Field;
			}
			// Checked before the rule below, so with PoV a braid is hidden and only without it
			// becomes a rule.
			if (part == GamePart.Braid && Pov) {
				return Kind.Hide;
			}
			if (part == GamePart.Separator || part == GamePart.Braid) {
				return Kind.Rule;
			}
			return Kind.AsIs;
		}

		private Sprite Own(Sprite s)
		{
			// Null is returned without being registered.
			if (s != null) {
				this.ours.Add(s);
			}
			return s;
		}

		// Kinds whose art depends on the size alone: restyled only when the size changes.
		private static bool Still(Kind k)
		{
			return (k == Kind.Panel) || (k == Kind.Slot) || (k == Kind.Well) || (k == Kind.Hide) || (k == Kind.Field)
				|| (k == Kind.Scroll) || (k == Kind.ScrollHandle) || (k == Kind.RefinedHide);
		}

		private void StyleImage(Image img)
		{
			int id = img.GetInstanceID();
			// Instance ids alone cannot identify the image, so the stored object is compared as
			// well.
			if (this.imgs.TryGetValue(id, out ImgOrig cached) && !ReferenceEquals(cached.Img, img)) {
				this.imgs.Remove(id);   // ids recycled between Image objects
			}
			if (!this.imgs.TryGetValue(id, out ImgOrig rec)) {
				// an image already showing one of our sprites is not recorded
				if (ours.Contains(img.sprite)) {
					return;
				}
				rec = new ImgOrig {
					Img = img,
					Sprite = img.sprite,
					Type = img.type,
					Color = img.color,
					Enabled = img.enabled,
					Mat = (img.material != img.defaultMaterial) ? img.material : null
				};
				rec.Kind = Classify(img, rec.Sprite);
				rec.KindFor = rec.Sprite;
				// AsIs images are stored too, so they are only classified again when their sprite
				// changes.
				if (rec.Kind == Kind.AsIs) {
					imgs[id] = rec;
					return;
				}
				rec.Sel = img.GetComponent<Selectable>();
				if (rec.Sel != null) {
					rec.Transition = rec.Sel.transition;
					rec.States = rec.Sel.spriteState;
				}
				imgs[id] = rec;
			} else if ((img.sprite != rec.KindFor) && (img.sprite != null) && !this.ours.Contains(img.sprite)) {
				// the game gave this image another sprite since we looked: look
				// again instead of painting it with what it carried before
				rec.Sprite = img.sprite;
				rec.Type = img.type;
				Kind was = rec.Kind;
				rec.Kind = Classify(img, rec.Sprite);
				rec.KindFor = rec.Sprite;
				if ((was != Kind.AsIs) && (rec.Kind == Kind.AsIs)) {
					// The restyle is undone only when the kind turns to AsIs; other kind changes
					// are restyled in place.
					Undo(rec);   // the game now decides this one
				}
			}
			if (rec.Kind == Kind.AsIs) {
				return;
			}
			Rect r = img.rectTransform.rect;
			// Less than 2 units on either side is skipped without recording DoneSize, so the image
			// is styled once it has real size.
			if ((r.width < 2f) || (r.height < 2f)) {
				return; // minimized panes have no real geometry yet
			}
			// In quick mode, size-only kinds already styled at this size are
			// skipped while the image is not drawn.
			bool still = Still(rec.Kind);
			// The first styling at a given size always runs, because DoneSize is only written
			// below once nothing was skipped.
			if (this.quick && still && (rec.DoneSize == r.size) && (img.canvasRenderer.GetAlpha() == 0f)
					&& ((rec.Art != null) || (rec.Kind == Kind.Hide) || (rec.Kind == Kind.RefinedHide))) {
				return;
			}
			if (still) {
				// Stored before drawing, so the quick-mode check above compares against this size.
				rec.DoneSize = r.size;
			}
			switch (rec.Kind) {
				case Kind.Hide:
					Hide(img);
					break;
				case Kind.Panel:
					Panel(rec, r);
					break;
				case Kind.Slot: {
					Sprite ss = Pov ? PovTheme.Fit("rarity-slot.background", r.width, r.height) : null;
					if (ss != null) {
						Set(img, ss, new Color(PovTheme.SlotFill.r, PovTheme.SlotFill.g, PovTheme.SlotFill.b,
							PovTheme.SlotFill.a * Mathf.Max(0.35f, rec.Color.a)));
						Child(rec, r, "rhui_inset", () => PovTheme.Fit("rarity-slot.frame", r.width, r.height),
							PovTheme.CellFrame);
						Sunken(rec, r);
					} else {
						Set(img, ShapeArt.RoundRect(r.width, r.height, 7f, Color.white, Color.white),
							new Color(Dark.r, Dark.g, Dark.b, Dark.a * Mathf.Max(0.35f, rec.Color.a)));
						Child(rec, r, "rhui_inset", () => ShapeArt.InsetShadow(r.width, r.height, 7f, 7f), Color.white);
					}
					break;
				}
				case Kind.Well: {
					Sprite ss = Pov ? PovTheme.TileFill(r.width, r.height) : null;
					if (ss != null) {
						Set(img, ss, PovTheme.HexColor(PovTheme.SlotFill));
						Child(rec, r, "rhui_inset", () => PovTheme.TileEdge(r.width, r.height), PovTheme.SlotFrame);
					} else {
						Set(img, ShapeArt.RoundRect(r.width, r.height, 8f, Color.white, Color.white), Dark);
						Child(rec, r, "rhui_inset", () => ShapeArt.InsetShadow(r.width, r.height, 8f, 10f), Color.white);
					}
					break;
				}
				case Kind.HotbarCursor: {
					// The slot box is the highlight's grandparent; without it the image's own rect
					// is used.
					RectTransform frame = (img.transform.parent != null) ? (img.transform.parent.parent as RectTransform) : null;
					Rect box = (frame != null) ? frame.rect : r;
					Sprite eq = Pov ? PovTheme.Fit("rarity-slot.equipped", box.width, box.height) : null;
					if (eq != null) {
						Set(img, eq, Color.white);
					} else {
						// sized to the slot's own box
						Set(img, ShapeArt.RoundRectLine(box.width, box.height, 8f, 2f), UiStyle.Selected);
					}
					if (imgs.TryGetValue(img.GetInstanceID(), out ImgOrig hr) && (hr.Art != null) && (frame != null)) {
						// Centered pivot and anchors make sizeDelta the full size, independent of
						// the parent's rect.
						hr.Art.rectTransform.pivot = hr.Art.rectTransform.anchorMin = hr.Art.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
						// size in the image's own units, centered on the slot
						hr.Art.rectTransform.sizeDelta = new Vector2(box.width, box.height) /
							Mathf.Max(0.0001f, img.transform.lossyScale.x / Mathf.Max(0.0001f, frame.lossyScale.x));
						hr.Art.rectTransform.position = frame.TransformPoint(box.center);
					}
					break;
				}
				case Kind.Equipped: {
					Sprite eq = Pov ? PovTheme.Fit("rarity-slot.equipped", r.width, r.height) : null;
					if (eq != null) {
						Set(img, eq, Color.white);
					} else {
						Set(img, ShapeArt.RoundRectLine(r.width, r.height, 8f, 2f), UiStyle.Selected);
					}
					break;
				}
				case Kind.Frame: {
					// inside PT_CraftCell the frame reads as equipped
					if ((img.transform.parent != null) && (img.transform.parent.name == "PT_CraftCell")) {
						Sprite eq = Pov ? PovTheme.Fit("rarity-slot.equipped", r.width, r.height) : null;
						if (eq != null) { Set(img, eq, Color.white); }
						else { Set(img, ShapeArt.RoundRectLine(r.width, r.height, 8f, 2f), UiStyle.Selected); }
						break;
					}
					Sprite fr = Pov ? PovTheme.Fit("rarity-slot.frame", r.width, r.height) : null;
					if (fr != null) {
						Set(img, fr, UiStyle.Hover);
					} else {
						Set(img, ShapeArt.RoundRectLine(r.width, r.height, 9f, 1.5f), UiStyle.Hover);
					}
					break;
				}
				case Kind.Field: {
					Sprite ff = Pov ? PovTheme.TileFill(r.width, r.height) : null;
					if (ff != null) {
						Set(img, ff, PovTheme.HexColor(PovTheme.SlotFill));
						// Six narrower here and inset 3 on each side below, so the edge lines up
						// with the fill.
						Child(rec, r, "rhui_inset", () => PovTheme.TileEdge(r.width - 6f, r.height)
							?? ShapeArt.RoundRectLine(r.width - 6f, r.height, 4f, 1.5f), PovTheme.SlotFrame);
						Sunken(rec, r);
						// insets between the bars, or it would slide under the frame
						foreach (GameObject g in new[] { (rec.Art != null) ? rec.Art.gameObject : null, rec.Added, rec.Sunk }) {
							if (g != null) {
								RectTransform trt = g.transform as RectTransform;
								if (trt != null) {
									trt.offsetMin = new Vector2(3f, trt.offsetMin.y);
									trt.offsetMax = new Vector2(-3f, trt.offsetMax.y);
								}
							}
						}
					} else {
						// Radius kept under half the height: a height of 10 gives 4, 20 or more
						// gives 7.
						Set(img, ShapeArt.RoundRect(r.width, r.height, Mathf.Min(7f, r.height / 2f - 1f), Color.white, Color.white),
							new Color(0.024f, 0.024f, 0.028f, 0.6f));
					}
					break;
				}
				case Kind.Rule: {
					Sprite rule = Pov ? PovTheme.Rule(r.width, 2f) : null;
					Set(img, rule ?? ShapeArt.HRule(r.width, 1f), Color.white, true);
					ClipToPanel(rec);
					break;
				}
				case Kind.Scroll:
					// Radius of half the shorter side gives a pill; an 8×200 bar gets radius 4.
					Set(img, ShapeArt.RoundRect(r.width, r.height, Mathf.Min(r.width, r.height) / 2f,
						Color.white, Color.white), new Color(1f, 1f, 1f, 0.06f));
					break;
				case Kind.ScrollHandle:
					Set(img, ShapeArt.RoundRect(r.width, r.height, Mathf.Min(r.width, r.height) / 2f,
						Color.white, Color.white), new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, 0.7f));
					break;
				case Kind.TabMark: {
					if (img.GetComponentInParent<ScrollRect>() != null) {
						// a row inside a scrolling list: the selected band, kept
						// inside the list
						Set(img, SelectedBand(Mathf.Max(4f, r.width), Mathf.Max(4f, r.height)), Color.white);
						FitInList(rec, 4f, 8f);
						Resprite(rec, sz => SelectedBand(sz.x, sz.y));
						Transform nm = (img.transform.parent != null) ? img.transform.parent.Find("name") : null;
						if (nm != null) {
							TMPro.TMP_Text nt = nm.GetComponent<TMPro.TMP_Text>();
							// Added once per image; later passes find the component already there.
							if (nt != null && img.GetComponent<RowNameGold>() == null) {
								img.gameObject.AddComponent<RowNameGold>().Name = nt;
							}
						}
					} else {
						// the active tab: a tinted plate inside the tab
						Sprite tcf = Pov ? PovTheme.ChipPlate(r.width, r.height) : null;
						// The full-size plate only decides the alpha; the drawn plate is 10
						// narrower and 4 shorter than the tab.
						Sprite tcs = Pov ? PovTheme.ChipPlate(r.width - 10f, r.height - 4f) : null;
						Set(img, tcs ?? ShapeArt.RoundRect(r.width - 10f, r.height - 4f,
							Mathf.Min(r.height / 2f, 14f), Color.white, Color.white),
							new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b,
								(((tcf != null) ? 0.3f : 0.16f) / 0.7f) * Appearance.Opacity("OpSel")));
						FitInList(rec, 6f);
						Resprite(rec, sz => (Pov ? PovTheme.ChipPlate(sz.x, sz.y) : null) ?? ShapeArt.RoundRect(sz.x, sz.y,
							Mathf.Min(sz.y / 2f, 14f), Color.white, Color.white));
					}
					break;
				}
				case Kind.Button:
				case Kind.Tab:
					Chip(rec, r);
					break;
				case Kind.RefinedHide:
					Hide(img);
					break;
				case Kind.RefinedBody:
					RefinedPlate(rec);
					break;
				case Kind.Painted:
					PaintedPlate(rec, r);
					break;
				case Kind.RowBack: {
					RectTransform row = img.transform.parent as RectTransform;
					bool hover = (row != null) && UiUtil.Hovered(row);
					// Rows are transparent at rest and darken to 0.28 alpha only while hovered.
					Set(img, ShapeArt.RoundRect(r.width, r.height, 0f, Color.white, Color.white),
						hover ? new Color(0f, 0f, 0f, 0.28f) : Color.clear);
					FitInList(rec, 4f, 8f);
					Resprite(rec, sz => ShapeArt.RoundRect(sz.x, sz.y, 0f, Color.white, Color.white));
					break;
				}
				case Kind.ListIcon: {
					RectTransform t = img.rectTransform;
					if (rec.Icon == null) {
						rec.Icon = t;
						rec.IconScale = t.localScale;
					}
					// Scaled from the scale recorded at first sight, so repeated passes never
					// compound the shrink.
					Vector3 want = rec.IconScale * ListIconScale;
					if (t.localScale != want) {
						t.localScale = want;
					}
					break;
				}
				case Kind.Shrink: {
					RectTransform t = img.rectTransform;
					if (rec.Icon == null) {
						rec.Icon = t;
						rec.IconScale = t.localScale;
					}
					Vector3 want = rec.IconScale * ListIconScale;
					if (t.localScale != want) {
						t.localScale = want;
					}
					break;
				}
				case Kind.Badge: {
					// foodicon moves into the bar's top-right corner
					RectTransform t = img.rectTransform;
					// The game's layout is recorded once, before the first move, so it is not
					// overwritten by ours.
					if (!rec.Moved) {
						rec.Moved = true;
						rec.AMin = t.anchorMin;
						rec.AMax = t.anchorMax;
						rec.Piv = t.pivot;
						rec.Pos = t.anchoredPosition;
						rec.SizeD = t.sizeDelta;
					}
					RectTransform bar = (t.parent as RectTransform);
					// A bar 100 wide gives 32, limited to 14 at the least and RowNameMax at the
					// most; without a bar parent 20 is used.
					float d = (bar != null) ? Mathf.Clamp(bar.rect.width * 0.32f, 14f, RowNameMax) : 20f;
					// Pivot and anchors at the top-right corner make (-4, -4) an inward offset
					// from that corner.
					t.pivot = t.anchorMin = t.anchorMax = new Vector2(1f, 1f);
					t.anchoredPosition = new Vector2(-4f, -4f);
					t.sizeDelta = new Vector2(d, d);
					img.preserveAspect = true;
					break;
				}
			}
		}

		// One element's art: an image our element owns, exactly covering the
		// original, above it, on a Graphic the element does not write.
		private void Set(Image img, Sprite s, Color c, bool aspect = false)
		{
			// Images never recorded by StyleImage are left alone.
			if (!this.imgs.TryGetValue(img.GetInstanceID(), out ImgOrig rec)) {
				return;
			}
			Hide(img);
			// The game's own button colors animate the image it owns; we put ours
			// on a hidden graphic and turn the colors off, or they only tint an
			// invisible image while the art stays at rest.
			if ((rec.Sel != null) && ReferenceEquals(rec.Sel.targetGraphic, img) && (rec.Sel.transition != Selectable.Transition.None)) {
				// The original transition was stored at first sight in the record.
				rec.Sel.transition = Selectable.Transition.None;
			}
			if (rec.Art == null) {
				Orphans(img.transform, "rhui_art");
				rec.Art = UiUtil.NewImage("rhui_art", img.transform, Color.white);
				rec.Art.raycastTarget = false;   // every raycast target above a button blocks clicks on it
				UiUtil.Stretch(rec.Art.rectTransform, 0f);
				rec.Art.transform.SetAsFirstSibling();   // keeps the original icon on top
			}
			Image art = rec.Art;
			// Registered so that StyleImage recognises this sprite as ours and never records or
			// reclassifies by it.
			s = Own(s);
			// Each property is written only when it differs, so repeated passes do not mark the
			// graphic dirty.
			if (!ReferenceEquals(art.sprite, s)) {
				art.sprite = s;
			}
			if (art.type != Image.Type.Simple) {
				art.type = Image.Type.Simple;
			}
			if (art.preserveAspect != aspect) {
				art.preserveAspect = aspect;
			}
			if (art.color != c) {
				art.color = c;
			}
			// The art follows the original's enabled state, so a disabled element shows no art.
			if (art.enabled != img.enabled) {
				art.enabled = img.enabled;
			}
		}

		// Sets a text color, giving up on a text whose color keeps being written
		// back against ours.
		private void Tint(TMPro.TMP_Text t, Color c)
		{
			int id = t.GetInstanceID();
			this.tints.TryGetValue(id, out var rec);
			// After more than three write-backs the text is left to the game for good; a later
			// match of colors does not reset the count.
			if (rec.WriteBacks > 3) {
				return;   // written again and again against itself from here on
			}
			if (t.color == c) {
				return;   // what it should be: nothing to fight over
			}
			// A color other than the one we last wrote counts the loop.
			if ((rec.Written != t.color) && (rec.Written.a > 0f)) {
				rec.WriteBacks++;
				if (rec.WriteBacks > 3) {
					this.tints[id] = rec;
					return;
				}
			}
			t.color = c;
			rec.Written = c;
			this.tints[id] = rec;
		}
	}
}
