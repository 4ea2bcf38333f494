using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor {
  // A square tile on the loot filter page: an item of a group, an item on the add page, or the
  // add tile itself. Its hover fades in LateUpdate, as PovLookCell's does.
  public class PovLootCell : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {
    private Image back, outline, icon;
    private Sprite ownBack, ownLine;
    private TMP_Text glyph, badge, stage;
    private Action click;
    private string tip, tipBody;
    private bool hover, lit, joining, staged;
    private float fade, alpha = 1f;

    private static readonly Color RestBack = new Color(0.024f, 0.024f, 0.028f, 0.8f);
    private static readonly Color LitBack = new Color(0.075f, 0.066f, 0.052f, 0.92f);

    public static PovLootCell Create(RectTransform parent, float size) {
      var root = UiUtil.NewRect("Loot", parent);
      root.anchorMin = root.anchorMax = root.pivot = new Vector2(0, 1);
      root.sizeDelta = new Vector2(size, size);
      var c = root.gameObject.AddComponent<PovLootCell>();
      c.back = root.gameObject.AddComponent<Image>();
      c.back.sprite = c.ownBack = ShapeArt.RoundRect(size, size, 6f, Color.white, Color.white);
      c.back.color = RestBack;
      c.back.raycastTarget = true;
      c.outline = UiUtil.NewImage("Outline", root, Color.clear);
      c.outline.sprite = c.ownLine = ShapeArt.RoundRectLine(size, size, 6f, 1f);
      UiUtil.Stretch(c.outline.rectTransform, 0f);
      c.icon = UiUtil.NewImage("Icon", root, Color.white);
      c.icon.preserveAspect = true;
      UiUtil.Stretch(c.icon.rectTransform, size * 0.14f);
      c.glyph = Text("Glyph", root, Mathf.RoundToInt(size * 0.5f), TextAlignmentOptions.Center);
      // The group number sits in the lower right corner, the staged sign in the upper left.
      c.badge = Text("Badge", root, 10, TextAlignmentOptions.BottomRight);
      c.stage = Text("Staged", root, 11, TextAlignmentOptions.TopLeft);
      return c;
    }

    private static TMP_Text Text(string name, RectTransform root, int size, TextAlignmentOptions align) {
      var t = UiUtil.NewText(name, root, size, UiStyle.Rest, TextAnchor.MiddleCenter, Vector2.zero);
      t.alignment = align;
      t.textWrappingMode = TextWrappingModes.NoWrap;
      t.raycastTarget = false;
      UiUtil.Stretch(t.rectTransform, 3f);
      return t;
    }

    // A pooled cell is set again for each view, so whatever was staged on it before is cleared.
    // It takes the name of what it shows.
    public void Set(Sprite art, string mark, int number, bool isLit, string tipTitle, string tipText, Action onClick) {
      name = "Loot " + tipTitle;
      icon.sprite = art;
      icon.enabled = art != null;
      glyph.text = mark ?? "";
      badge.text = number > 0 ? number.ToString() : "";
      lit = isLit;
      tip = tipTitle;
      tipBody = tipText;
      click = onClick;
      staged = false; alpha = 1f; stage.text = "";
    }

    // Waiting for Confirm: joining the group shown, or leaving it (drawn faded at alpha).
    public void Staged(bool join, float a) {
      staged = true; joining = join; alpha = a;
      stage.text = join ? "+" : "−";
    }

    private void LateUpdate() {
      fade = Mathf.MoveTowards(fade, hover ? 1f : 0f, Mathf.Min(Time.unscaledDeltaTime, 0.05f) / 0.14f);
      float e = fade * fade * (3f - 2f * fade);
      var rr = back.rectTransform.rect;
      var skin = PovTheme.Active ? PovTheme.Button(rr.width, rr.height, "normal") : null;
      back.sprite = skin != null ? skin : ownBack;
      outline.sprite = skin != null ? PovTheme.Button(rr.width, rr.height, "hover") : ownLine;
      back.color = skin != null ? Color.white : Color.Lerp(RestBack, LitBack, Mathf.Max(e, lit ? 0.6f : 0f));
      // Lit and joining cells keep a solid outline; the rest brighten from 0.3 to 0.75 on hover.
      Color line = staged && joining ? UiStyle.Selected : lit ? UiStyle.Hover : ShapeArt.GoldBottom;
      line.a = lit || staged && joining ? 1f : 0.3f + 0.45f * e;
      outline.color = skin != null ? new Color(1, 1, 1, lit || staged && joining ? 1f : e) : line;
      Color ic = new Color(1f, 1f, 1f, alpha);
      if (icon.color != ic) icon.color = ic;
      glyph.color = hover ? UiStyle.Hover : UiStyle.Rest;
      stage.color = joining ? UiStyle.Selected : UiStyle.Muted;
      if (hover && !string.IsNullOrEmpty(tip)) UiTooltip.Show(tip, tipBody ?? "");
    }

    public void OnPointerEnter(PointerEventData e) { hover = true; }
    public void OnPointerExit(PointerEventData e) { hover = false; }
    private void OnDisable() { hover = false; fade = 0f; }
    public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) click?.Invoke(); }
  }
}
