using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor {

// A control in the window's flat language: a pale plate, hairline
// edge and gold type - with a charge meter that fills with progress, and a
// hover that kicks the gold on.
 public class PlateButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
    IPointerClickHandler, IPointerDownHandler, IPointerUpHandler {
 public Action OnClick;
 public Func<bool> Interactable;
 public Func<float> Progress; // 0-1 fills; -1 = no meter
 public Func<bool> Dim;       // fades the word and the icon
 public string Tip, TipBody;

 Image plate, fill, edge, icon;
 TMP_Text label;
 Sprite pill;
 bool hover, artOn;
 float glow;
 public bool Eased; // animate our own hover
 bool ownTheme; // on the default look, fall back to the mod's own icon skin
 const float Radius = 7f;
 string povIcon; Sprite ownIcon; Vector2 ownIconSize, povIconSize;
 bool iconArt;

 public static PlateButton Create(RectTransform parent, string text,
 Vector2 size, Action click, float fontSize = 14f,
 Sprite iconSprite = null, Vector2 iconSize = default, float iconTurn = 0f) {
 var go = UiUtil.NewRect("Button " + (text ?? "icon"), parent);
 go.sizeDelta = size;
 var b = go.gameObject.AddComponent<PlateButton>();
 b.OnClick = click;
 // Half the shorter side, so the ends round fully into a pill: a 120x32 button gets r = 16.
 float r = Mathf.Min(size.x, size.y) / 2f;

 b.plate = go.gameObject.AddComponent<Image>();
 b.plate.raycastTarget = true;
 // Radius fits our own height: a pill.
 Sprite sp = ShapeArt.RoundRect(size.x, size.y, r,
 Color.white, Color.white); // tinted at paint
 b.plate.sprite = sp; b.pill = sp;

 b.fill = UiUtil.NewImage("Fill", go, Color.white);
 b.fill.raycastTarget = false;
 UiUtil.Stretch(b.fill.rectTransform, 0f);
 b.fill.sprite = ShapeArt.RoundRect(size.x, size.y, r, Color.white, Color.white);
 b.fill.type = Image.Type.Filled;
 b.fill.fillMethod = Image.FillMethod.Horizontal;
 b.fill.fillOrigin = (int)Image.OriginHorizontal.Left;
 b.fill.fillAmount = 0f;

 b.edge = UiUtil.NewImage("Edge", go, Color.white);
 b.edge.raycastTarget = false;
 UiUtil.Stretch(b.edge.rectTransform, 0f);
 b.edge.sprite = ShapeArt.RoundRectLine(size.x, size.y, r, 1f);

 if (iconSprite != null) { // An icon centred on the plate
 b.icon = UiUtil.NewImage("Icon", go, UiStyle.Rest);
 b.icon.sprite = iconSprite;
 b.icon.raycastTarget = false;
 b.icon.preserveAspect = true;
 b.icon.rectTransform.anchorMin = b.icon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
 b.icon.rectTransform.sizeDelta = iconSize == default ? new Vector2(14, 14) : iconSize;
 b.icon.rectTransform.localRotation = Quaternion.Euler(0, 0, iconTurn);
 }
 if (!string.IsNullOrEmpty(text)) {
 b.label = UiUtil.NewText("Label", go,
 Mathf.RoundToInt(fontSize), UiStyle.Rest, TextAnchor.MiddleCenter, Vector2.zero, true);
 UiUtil.Stretch(b.label.rectTransform, 0f);
 b.label.alignment = TextAlignmentOptions.Midline;
 b.label.characterSpacing = 3f;
 b.label.textWrappingMode = TextWrappingModes.NoWrap;
 b.label.overflowMode = TextOverflowModes.Ellipsis;
 b.label.text = text.ToUpperInvariant();
 }
 b.Refresh();
 return b;
 }

 // Pair the icon with the theme's sigil when the POV set has one - returns
 // this for single-line pairing at the call site. Where no theme art
 // covers the button, the glyph stays the button's own.
 public PlateButton ThemeIcon(string art, float size, bool runeheimToo = false) {
  povIcon = art; ownTheme = runeheimToo;
  // Needs an icon: Create only makes one when iconSprite is non-null.
  ownIcon = icon.sprite; ownIconSize = icon.rectTransform.sizeDelta;
  povIconSize = new Vector2(size, size);
  return this;
 }

 public void SetText(string t) { // live state (a dungeon's count refreshing)
 if (label == null) return;
 t = (t ?? "").ToUpperInvariant();
 if (label.text != t) label.text = t;
 }
 public bool Hovered { get { return hover; } }

 /// <summary>
 /// Runs every frame, so Interactable, Progress and Dim are polled continuously rather than pushed.
 /// </summary>
 void LateUpdate() { Refresh(); }

 void Refresh() {
 // A null Interactable means always enabled.
 bool on = Interactable == null || Interactable();
 bool h = on && hover;
 // Un-animated the glow is on/off; animated it eases.
 glow = Eased || UiAnim.On ? Mathf.MoveTowards(glow, h ? 1f : 0f,
    Mathf.Min(Time.unscaledDeltaTime, 0.05f) / (UiAnim.On ? UiAnim.Quick * 1.4f : 0.14f)) : (h ? 1f : 0f);
 // The click is the plate's own beat - compressed while held, released
 // as it lets go.
 press = UiAnim.Toward(press, pressed && on ? 1f : 0f, UiAnim.Quick * 0.6f);
 // Fully held, the button shrinks to 95%.
 float ps = 1f - 0.05f * UiAnim.Smooth(press);
 // The threshold skips rewriting the scale on frames where nothing moved.
 if (Mathf.Abs(transform.localScale.x - ps) > 0.0005f)
  transform.localScale = new Vector3(ps, ps, 1f);

 float p = Progress != null ? Progress() : -1f;
 bool filling = p >= 0f;

 float gl01 = glow * Appearance.Glow;
 float d = Mathf.Clamp01(gl01);
 plate.color = Appearance.FillColor(new Color(0.024f, 0.024f, 0.028f,
    Mathf.Lerp(0.4f, 0.6f, d)),
    "OpButton");
 // The hairline is the gold's bottom tint: faint when disabled, brighter on hover.
 edge.color = filling ? Appearance.Fade(UiStyle.Selected, "OpSel")
 : new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b,
 !on ? 0.15f : Mathf.Clamp01(Mathf.Lerp(0.3f, 0.6f, d)));
 // Progress above 1 shows a full meter. Any negative value hides it.
 fill.fillAmount = filling ? Mathf.Clamp01(p) : 0f;
 // At rest (d = 0) the alpha is .22 / .7, about 0.31, times the OpSel opacity.
 fill.color = new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b,
 Mathf.Clamp01(Mathf.Lerp(.22f, .3f, d)) / .7f * Appearance.Opacity("OpSel"));
 Color word = !on ? new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.35f)
 : (filling ? UiStyle.Hover : Color.Lerp(UiStyle.Rest, UiStyle.Hover, Mathf.Clamp01(0.5f * gl01)));

 // Every button carries the heading typeface.
 if (label != null) {
 if (Fonts.Ready && Fonts.Heading != null && label.font != Fonts.Heading) label.font = Fonts.Heading;
 label.color = word;
 }

 var pr = ((RectTransform)transform).rect;
 // A running meter counts as "pressed" for the theme's plate art.
 string bstate = !on ? "disabled" : filling ? "pressed" : h ? "hover" : "normal";
 Sprite art = PovTheme.Active ? PovTheme.Button(pr.width, pr.height, bstate) : EldenTheme.Active ? EldenTheme.Button(pr.width, pr.height, bstate) : null; // The theme's own plate,
 // tinted by the state's opacity, with the flat edge hidden under it
 if (art != null) {
 plate.sprite = art;
 plate.color = new Color(1, 1, 1, Appearance.Opacity(
    filling ? "OpSel" : h ? "OpHover" : "OpButton"));
 edge.enabled = false; artOn = true;
 } else if (artOn) { // back off the art: restore the pill and its edge
 plate.sprite = pill; edge.enabled = true; artOn = false;
 }
 if (Dim != null && Dim()) word = new Color(word.r, word.g, word.b, word.a * 0.3f);

 // The theme's sigil where one exists, else the button's own icon.
 Sprite swap = povIcon != null ? IconSkin.ThemeArt(povIcon) ?? (ownTheme && UiLook.Current == UiLook.Runeheim ? IconSkin.Get(povIcon) : null) : null;
 // The sprite is swapped only when the theme art appears or disappears, and povIcon is only ever
 // set through ThemeIcon.
 if ((swap != null) != iconArt) {
 iconArt = swap != null;
 icon.sprite = swap ?? ownIcon; // Back to the one the button was dressed with
 icon.rectTransform.sizeDelta = iconArt ? povIconSize : ownIconSize;
 }
 // The icon tracks with the word and grows on hover.
 if (icon != null) {
 icon.color = iconArt ? new Color(1, 1, 1, word.a)
 : word;
 UiStyle.Grow(icon.transform, h);
 }
 // The label grows with the icon.
 if (label != null)
  UiStyle.Grow(label.transform, h);
 // Shown again every frame while hovered, as long as a Tip is set.
 if (hover && !string.IsNullOrEmpty(Tip)) UiTooltip.Show(Tip, TipBody ?? "");
 }

 bool pressed;
 float press;
 public void OnPointerDown(PointerEventData e) {
  // Only the left button compresses the plate.
  if (e.button == PointerEventData.InputButton.Left) pressed = true;
 }
 public void OnPointerUp(PointerEventData e) { pressed = false; }

 public void OnPointerEnter(PointerEventData e) { hover = true; }
 /// <summary>
 /// Leaving the button drops the press, so dragging off releases it.
 /// </summary>
 public void OnPointerExit(PointerEventData e) { hover = false; pressed = false; }

 // A press abandoned with the button (a dialog, a tab flip) must not survive the
 // button.
 void OnDisable() { hover = false; pressed = false; press = 0f; transform.localScale = Vector3.one; if (label != null) label.transform.localScale = Vector3.one; if (icon != null) icon.transform.localScale = Vector3.one; }

 public void OnPointerClick(PointerEventData e) {
 if (e.button != PointerEventData.InputButton.Left) return;
 // Interactable is checked again at click time, in case it changed since the last Refresh.
 if (Interactable != null && !Interactable()) return;
 // A throwing handler is logged and swallowed so one bad callback doesn't break the UI event.
 try { if (OnClick != null) OnClick(); } catch (Exception ex) {
 Plugin.Log.LogWarning("Button: " + ex.Message);
 }
 }
 }
}
