/*
 * A clickable tile that serves both as a wide row, with the icon on the left and the name beside
 * it, and as a square box with both centred. Create builds the background, outline, icon and label
 * once. Show sets the art, text, selected and marked state, click action and tooltip on each
 * redraw. LateUpdate eases a hover amount every frame and recolours from that state, using theme
 * sprites when a theme is active. Pointer events set the hover flag, and only a left click runs
 * the action.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor {
  // A box in the look chooser: a worn piece in the list on the left, or a look in the grid.
  // Its hover fades in LateUpdate.
  public class PovLookCell : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {
    private Image back, outline, icon;
    private Sprite ownBack, ownLine;
    private TMP_Text label;
    private Action click;
    private string tip, tipBody;
    private bool hover, selected, marked;
    /// <summary>
    /// Hover amount from 0 to 1, eased in LateUpdate and fed through PovEase.Smooth before use.
    /// </summary>
    private float lit;
    /// <summary>
    /// Only greys the icon; whether a click does anything depends on the action given to Show.
    /// </summary>
    public bool Locked;

    private static readonly Color RestBack = new Color(0.024f, 0.024f, 0.028f, 0.8f);
    private static readonly Color LitBack = new Color(0.075f, 0.066f, 0.052f, 0.92f);

    public static PovLookCell Create(RectTransform parent, float w, float h) {
      var root = UiUtil.NewRect("Look", parent);
      root.anchorMin = root.anchorMax = root.pivot = new Vector2(0, 1);
      root.sizeDelta = new Vector2(w, h);
      var c = root.gameObject.AddComponent<PovLookCell>();
      c.back = root.gameObject.AddComponent<Image>();
      var own = ShapeArt.RoundRect(w, h, 7f, Color.white, Color.white);
      c.back.sprite = own;
      c.back.color = RestBack;
      c.back.raycastTarget = true;
      c.outline = UiUtil.NewImage("Outline", root, Color.clear);
      c.outline.sprite = ShapeArt.RoundRectLine(w, h, 7f, 1f);
      c.outline.raycastTarget = false;
      UiUtil.Stretch(c.outline.rectTransform, 0f);
      // Kept so LateUpdate can go back to the cell's own sprites whenever no theme skin is
      // returned.
      c.ownBack = own;
      c.ownLine = c.outline.sprite;

      var icon = UiUtil.NewImage("Icon", root, Color.white);
      icon.raycastTarget = false;
      icon.preserveAspect = true;

      // A wide cell puts the icon on the left with the name beside it; a square one centres both.
      bool wide = w > h * 1.5f;
      // A 186 by 42 cell is wide because 186 is more than 63, so its icon is 32 square; a 64 by 64
      // cell is square and gets a centred 48 icon.
      float side = wide ? h - 10f : h - 16f;
      c.icon = icon;
      var rt = icon.rectTransform;
      rt.anchorMin = rt.anchorMax = new Vector2(wide ? 0 : 0.5f, 0.5f);
      rt.pivot = new Vector2(wide ? 0 : 0.5f, 0.5f);
      rt.sizeDelta = new Vector2(side, side);
      rt.anchoredPosition = new Vector2(wide ? 6 : 0, 0f);

      var label = UiUtil.NewText("Name", root, wide ? 13 : 11, UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero);
      label.raycastTarget = false;
      label.textWrappingMode = TextWrappingModes.NoWrap;
      label.overflowMode = TextOverflowModes.Ellipsis;
      label.alignment = wide ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Center;
      var lr = label.rectTransform;
      lr.anchorMin = Vector2.zero;
      lr.anchorMax = Vector2.one;
      // In a wide cell the name starts past the icon, which sits 6 in from the left and is side
      // wide.
      lr.offsetMin = new Vector2(wide ? side + 12f : 2f, 0f);
      lr.offsetMax = new Vector2(wide ? -8f : -2f, 0f);
      c.label = label;
      return c;
    }

    public void Show(Sprite art, string text, bool isSelected, bool isMarked, Action onClick,
      string tipTitle, string tipText) {
      icon.sprite = art;
      icon.enabled = art != null;
      if (label.text != (text ?? "")) label.text = text ?? ""; // only rewrites a name that changed
      selected = isSelected;
      marked = isMarked;
      // A null action leaves the cell doing nothing when clicked.
      click = onClick;
      tip = tipTitle;
      tipBody = tipText;
    }

    private void LateUpdate() {
      // The frame time is capped at 0.05 so one slow frame cannot jump the fade. At 60 frames a
      // second lit moves about 0.12 a frame, so a full fade takes roughly 0.14 seconds.
      lit = Mathf.MoveTowards(lit, hover ? 1f : 0f, Mathf.Min(Time.unscaledDeltaTime, 0.05f) / 0.14f);
      float e = PovEase.Smooth(lit);
      // The theme's button box when a theme is active; otherwise the plain fill is ownBack.
      var rr = back.rectTransform.rect;
      var skin = PovTheme.Active ? PovTheme.Button(rr.width, rr.height, "normal") : null;
      back.sprite = skin != null ? skin : ownBack;
      outline.sprite = skin != null ? PovTheme.Button(rr.width, rr.height, "hover") : ownLine;
      back.color = skin != null ? Color.white : Color.Lerp(RestBack, LitBack, e);
      Color line = selected ? UiStyle.Hover : marked ? UiStyle.Selected : ShapeArt.GoldBottom;
      // A selected or marked outline stays fully opaque; otherwise its alpha goes from 0.3 at rest
      // to 0.75 at full hover.
      line.a = selected || marked ? 1f : 0.3f + 0.45f * e;
      outline.color = skin != null ? new Color(1, 1, 1, selected ? 1f : marked ? 0.7f : e) : line;
      label.color = selected ? UiStyle.Hover : UiStyle.Rest;
      Color iconColour = Locked ? new Color(0.45f, 0.45f, 0.45f, 0.45f) : Color.white;
      if (icon.color != iconColour) icon.color = iconColour;
      if (hover && !string.IsNullOrEmpty(tip)) UiTooltip.Show(tip, tipBody ?? "");
    }

    public void OnPointerEnter(PointerEventData e) { hover = true; }
    public void OnPointerExit(PointerEventData e) { hover = false; }
    /// <summary>
    /// Clears hover when the cell is switched off, so a reused cell does not come back lit.
    /// </summary>
    private void OnDisable() { hover = false; lit = 0f; }
    public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) click?.Invoke(); }
  }
}
