using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
/// <summary>
/// Confirmation dialogs, restyled in place. They are the game's own UnifiedPopup,
/// so the structure is kept and dressed per frame: a plate fitted behind the type
/// and the buttons, and the buttons given the mod's chip. It runs only while a
/// popup is actually up and the mod is enabled.
/// </summary>
public class PopupPlate : MonoBehaviour {
 static readonly AccessTools.FieldRef<UnifiedPopup> instance =
RhSafe.StaticFieldRef<UnifiedPopup>(typeof(UnifiedPopup), "instance", "CydaDor\\Controls\\PopupPlate.cs", 16);
 static readonly AccessTools.FieldRef<UnifiedPopup, GameObject> parentRef =
RhSafe.FieldRef<UnifiedPopup, GameObject>("popupUIParent", "CydaDor\\Controls\\PopupPlate.cs", 17);

 static readonly string[] buttonFields = {
"buttonLeft", "buttonCenter", "buttonRight", "buttonConfirm" };

 RectTransform plate;
 Vector2 plateSize, plateCentre;
 int plateLook = -1;
 const float PadX = 40f, PadY = 30f;

 void LateUpdate() {
 UnifiedPopup popup = null; try { popup = instance(); }
 catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Controls\\PopupPlate.cs", 26, "LateUpdate"); }
 // Styled unless Clean: under the POV look, at the main menu, or in settings.
 bool elden = !UiStyle.Clean && (PovLook.On || FejdStartup.instance == null || SettingsWindow.IsOpen);
 if (popup == null || !Plugin.Enabled.Value || !(UiStyle.Clean || elden)
  || !UnifiedPopup.IsVisible()) return;

 GameObject parent = null;
 try { parent = parentRef(popup); } catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Controls\\PopupPlate.cs", 32, "LateUpdate"); }
 if (parent == null || !parent.activeInHierarchy) return;
 var pr = (RectTransform)parent.transform;

 // Content bounds, in the dialog's own space.
 float xMin = float.MaxValue, yMin = float.MaxValue;
 float xMax = float.MinValue, yMax = float.MinValue;

 // Everything the dialog actually has: the type's glyph bounds and the
 // buttons below them.
 foreach (TMP_Text t in pr.GetComponentsInChildren<TMP_Text>(false)) {
 if (t == null || string.IsNullOrWhiteSpace(t.text)) continue;
 // Our own plate's text is skipped, so the plate can't grow to fit itself.
 if (UnderOurs(t.transform, pr)) continue;
 var tb = t.textBounds;
 // Text with almost no laid-out width adds nothing to the bounds.
 if (tb.size.x < 1f) continue;
 Grow(pr, t.transform.TransformPoint(tb.min), ref xMin, ref yMin, ref xMax, ref yMax);
 Grow(pr, t.transform.TransformPoint(tb.max), ref xMin, ref yMin, ref xMax, ref yMax);
 }
 foreach (string f in buttonFields) {
 Button b = null; try { b = Traverse.Create(popup).Field(f).GetValue<Button>(); }
 catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Controls\\PopupPlate.cs", 47, "LateUpdate"); }
 if (b == null || !b.gameObject.activeInHierarchy) continue;
 ((RectTransform)b.transform).GetWorldCorners(wc);
 Grow(pr, wc[0], ref xMin, ref yMin, ref xMax, ref yMax);
 Grow(pr, wc[2], ref xMin, ref yMin, ref xMax, ref yMax);
 DressButton(b);
 }
 // Nothing was found (min still above max), so no plate is built.
 if (xMin > xMax) return;

  if (elden) HideWood(pr);
 // Content of 300x120 gets a 380x180 plate.
 Vector2 size = new(Mathf.Round(xMax - xMin + PadX * 2f),
 Mathf.Round(yMax - yMin + PadY * 2f));
 Vector2 centre = new((xMin + xMax) / 2f, (yMin + yMax) / 2f);

 // Rebuild if the size, the place or the look changed.
 int look = UiLook.Current;
 // Within 2 units of size and centre the plate is kept, so small jitter doesn't rebuild it every
 // frame.
 bool keep = plate != null && plate.parent == pr && (plateSize - size).sqrMagnitude <= 4f
 && (plateCentre - centre).sqrMagnitude <= 4f && plateLook == look;
 if (!keep) {
 if (plate != null) UnityEngine.Object.Destroy(plate.gameObject);

 plate = UiUtil.NewRect("rhui_popup_plate", pr);
 plate.anchorMin = plate.anchorMax = plate.pivot = new Vector2(0.5f, 0.5f);
 plate.sizeDelta = size;
 plate.localPosition = new Vector3(centre.x, centre.y, 0f);
 // Kept out of any layout group on the dialog, which would otherwise move or size it.
 plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
 WindowB.Build(plate, size, false, 0f);
 // And off the buttons' path: the plate's art must not take their clicks.
 foreach (Image g in plate.GetComponentsInChildren<Image>()) g.raycastTarget = false;
 plateSize = size; plateCentre = centre; plateLook = look;
 }

 // Behind the type and the buttons, above the dim and the box: the plate is
 // placed after the leading children that fill the whole dialog.
 int below = 0;
 // Leading children covering over 95% of both dimensions count as backdrop. The first smaller or
 // non-graphic child ends the run.
 for (int i = 0; i < pr.childCount; i++) {
 var ch = pr.GetChild(i);
 if (ch == plate) continue;
 var g = ch.GetComponent<Graphic>();
 if (g == null) break;
 if (g.rectTransform.rect.width <= pr.rect.width * .95f) break;
 if (g.rectTransform.rect.height <= pr.rect.height * .95f) break;
 below = i + 1;
 }
 // Clamped so the index stays in range. Only set on change.
 if (plate.GetSiblingIndex() != Mathf.Min(below, pr.childCount - 1))
 plate.SetSiblingIndex(Mathf.Min(below, pr.childCount - 1));
 }

 /// <summary>Blank the dialog's own decorative art, keeping the full-size box and
 /// the surfaces inside buttons.</summary>
 static void HideWood(RectTransform parent) {
 foreach (Image im in parent.GetComponentsInChildren<Image>(false)) {
 if (im == null || im.sprite == null || UnderOurs(im.transform, parent)) continue;
 var rr = im.rectTransform.rect;
 if (rr.width > parent.rect.width * .95f && rr.height > parent.rect.height * .95f)
 continue; // the box is the one thing that must stay
 // An image inside a button belongs to the button
 if (im.GetComponentInParent<Button>() != null && im.GetComponent<Button>() == null)
 continue;
 // Alpha is zeroed on the renderer rather than disabling the object, so layout and the object stay
 // intact.
 if (im.canvasRenderer.GetAlpha() != 0f) im.canvasRenderer.SetAlpha(0f);
 }
 }

 /// <summary>Widens the bounds to take in a world point, in the parent's space.</summary>
 static readonly Vector3[] wc = new Vector3[4];
 static void Grow(RectTransform parent, Vector3 world, ref float xMin, ref float yMin, ref float xMax, ref float yMax) {
 Vector2 p = parent.InverseTransformPoint(world);
 xMin = Mathf.Min(xMin, p.x); xMax = Mathf.Max(xMax, p.x);
 yMin = Mathf.Min(yMin, p.y); yMax = Mathf.Max(yMax, p.y);
 }

 /// <summary>True when, between here and the popup's own box, anything of ours is in the way.</summary>
 static bool UnderOurs(Transform t, Transform root) {
 // The "rhui_" prefix marks every object this mod adds under the dialog.
 for (; t != null && t != root; t = t.parent)
 if (t.name.StartsWith("rhui_")) return true;
 return false;
 }

 static void DressButton(Button b) {
 var rt = (RectTransform)b.transform;
 Rect r = rt.rect;
 // Buttons under 10 units on a side are left alone.
 if (r.width < 10f || r.height < 10f) return;
 Transform found = rt.Find("rhui_popup_chip");
 var chip = found != null ? found.GetComponent<Image>() : null;
 // Already dressed at this size and still targeted, so there is nothing to redo.
 if (chip != null && (chip.rectTransform.rect.size - r.size).sqrMagnitude < 1f
 && b.targetGraphic == chip && chip.sprite != null) return;
 if (chip == null) {
 chip = UiUtil.NewImage("rhui_popup_chip", rt, Color.white);
 chip.raycastTarget = false;
 UiUtil.Stretch(chip.rectTransform, 0f);
 // First sibling, so it draws behind the button's text.
 chip.transform.SetAsFirstSibling();
 }

 var anim = b.GetComponent<Animator>();
 // With the Animator stopped, the colour tint set below is the transition in play.
 if (anim != null) anim.enabled = false;

 ModWindowSkins.Chip(chip, b, r);

 // The chip becomes the target graphic, so the tint colours act on it.
 b.targetGraphic = chip;
 ColorBlock c = b.colors;
 c.normalColor = Color.white;
 c.highlightedColor = new Color(1.30f, 1.25f, 1.15f, 1f);
 c.selectedColor = Color.white;
 c.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
 c.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);
 c.fadeDuration = 0.08f;
 b.colors = c;
 }
 }
}
