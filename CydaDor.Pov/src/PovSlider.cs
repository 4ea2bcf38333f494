/*
 * Builds a 0-to-1 slider out of plain UI pieces (track, fill, round handle, percentage label) and
 * keeps it bound both ways to a getter and a setter. Create wires a Unity Slider whose change
 * listener calls the setter only when the value really differs from the getter. Each frame,
 * LateUpdate pulls the slider back to the getter's value unless the left mouse button is down,
 * then Show refreshes the label.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
  // A volume slider on the loot filter page, 0 to 1, bound to a getter and a setter instead of a
  // game slider as KitSlider is. The value shows as a percentage to its right.
  public class PovSlider : MonoBehaviour {
    /// <summary>
    /// Read again every frame in LateUpdate, so changes to the bound value made elsewhere show up
    /// on the slider.
    /// </summary>
    private Func<float> get;
    private Slider slider;
    private TMP_Text value;

    public static PovSlider Create(RectTransform parent, float x, float y, float w, Func<float> get, Action<float> set) {
      var root = UiUtil.NewRect("Slider", parent);
      // Anchor and pivot sit at the parent's top-left, so x grows to the right and y grows
      // downward. y is negated because anchored y grows upward; for example, y = 30 puts the top
      // edge 30 units below the parent's top.
      root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 1f);
      root.sizeDelta = new Vector2(w, 20f);
      root.anchoredPosition = new Vector2(x, -y);
      var k = root.gameObject.AddComponent<PovSlider>();
      k.get = get;

      var track = UiUtil.NewImage("Track", root, Color.white);
      track.raycastTarget = true;
      var tr = track.rectTransform;
      tr.anchorMin = new Vector2(0, 0.5f); tr.anchorMax = new Vector2(1, 0.5f);
      tr.sizeDelta = new Vector2(0, 6); tr.anchoredPosition = Vector2.zero;
      track.sprite = ShapeArt.RoundRect(w, 6f, 3f, Color.white, Color.white);
      track.color = new Color(0.024f, 0.024f, 0.028f, 0.9f);

      var fillArea = UiUtil.NewRect("Fill Area", root);
      fillArea.anchorMin = new Vector2(0, 0.5f); fillArea.anchorMax = new Vector2(1, 0.5f);
      // The fill area stretches with the track but is 8 narrower (4 on each side) and 4 tall
      // inside the 6-tall track, so the fill sits inset.
      fillArea.sizeDelta = new Vector2(-8, 4);
      var fill = UiUtil.NewImage("Fill", fillArea, ShapeArt.GoldBottom);
      // anchorMax.x starts at 0; Slider moves it to the normalised value, so the fill grows from
      // the left edge.
      fill.rectTransform.anchorMin = Vector2.zero; fill.rectTransform.anchorMax = new Vector2(0, 1);
      fill.rectTransform.sizeDelta = Vector2.zero;

      var handleArea = UiUtil.NewRect("Handle Area", root);
      UiUtil.Stretch(handleArea, 0);
      // The handle area is inset 6 on each side, half of the 12-wide handle, so at 0 or 1 the
      // handle stays over the track.
      handleArea.offsetMin = new Vector2(6, 0); handleArea.offsetMax = new Vector2(-6, 0);
      var handle = UiUtil.NewImage("Handle", handleArea, UiStyle.Hover);
      handle.raycastTarget = true;
      handle.sprite = Theme.CircleSprite;
      handle.preserveAspect = true;
      handle.rectTransform.sizeDelta = new Vector2(12, 0);

      k.value = UiUtil.NewText("Value", root, 12, UiStyle.Muted, TextAnchor.MiddleLeft, new Vector2(40f, 20f));
      k.value.textWrappingMode = TextWrappingModes.NoWrap;
      var vr = k.value.rectTransform;
      // Anchored at the right-middle of the slider with a left pivot, so the label starts 8 units
      // past the end of the track.
      vr.anchorMin = vr.anchorMax = new Vector2(1f, 0.5f); vr.pivot = new Vector2(0f, 0.5f);
      vr.anchoredPosition = new Vector2(8f, 0f);

      var s = root.gameObject.AddComponent<Slider>();
      s.fillRect = fill.rectTransform;
      s.handleRect = handle.rectTransform;
      s.targetGraphic = handle;
      s.minValue = 0f; s.maxValue = 1f;
      // Set without notification so that building the control does not call the setter with the
      // value it has just read.
      s.SetValueWithoutNotify(get());
      // The setter runs only on a real change: an event whose value is within 0.0001 of get() is
      // dropped.
      s.onValueChanged.AddListener(v => { if (Mathf.Abs(get() - v) > 0.0001f) set(v); });
      k.slider = s;
      k.Show();
      return k;
    }

    private void Show() {
      // For example, 0.456 gives "46%". The label is assigned only when the shown number changes.
      string t = Mathf.RoundToInt(slider.value * 100f) + "%";
      if (value.text != t) value.text = t;
    }

    /// <summary>
    /// Runs after every Update of the frame and syncs only when get() differs by more than 0.0001.
    /// </summary>
    private void LateUpdate() {
      // While the left button is held the slider wins, so a drag is not pulled back.
      if (!Input.GetMouseButton(0) && Mathf.Abs(slider.value - get()) > 0.0001f)
        slider.SetValueWithoutNotify(get());
      Show();
    }
  }
}
