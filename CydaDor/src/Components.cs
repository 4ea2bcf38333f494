/*
 * Two row widgets for the kit's menus: WorldRow stands in for a vanilla world button, and
 * KitToggle stands in for a vanilla Toggle or a bool getter and setter. Each is built once by a
 * static Create and then refreshed from outside. WorldRow is redrawn when Show is called, and
 * KitToggle redraws itself every LateUpdate. Pointer events only set a hover flag, which takes
 * effect at the next redraw. Clicks go to the vanilla control, or to the setter, rather than
 * holding state here.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor {
  // A world row: name on the left, seed on the right. Clicking it
  // forwards to the vanilla button it stands in for.
  public class WorldRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {
    private Image bg;
    private TMP_Text name_;
    private TMP_Text seed;
    private Button vanilla;
    private bool hover;

    /// <summary>
    /// The row is pinned to the parent's top edge, is 36px tall and is inset 10px on each side. The
    /// name fills the left 65% and the seed fills the right 35%, each with 14px of padding at its
    /// outer edge.
    /// </summary>
    public static WorldRow Create(RectTransform parent, int i) {
      var t = UiUtil.NewRect("World " + i, parent);
      t.anchorMin = new Vector2(0, 1);
      t.anchorMax = new Vector2(1, 1);
      t.pivot = new Vector2(.5f, 1);
      t.offsetMin = new Vector2(10, -36);
      t.offsetMax = new Vector2(-10, 0);
      var row = t.gameObject.AddComponent<WorldRow>();
      row.bg = t.gameObject.AddComponent<Image>();
      row.bg.type = Image.Type.Sliced;
      row.bg.raycastTarget = true;
      row.name_ = UiParts.Label(t, "", 16, Theme.Text, TextAnchor.MiddleLeft);
      row.name_.rectTransform.anchorMin = Vector2.zero;
      row.name_.rectTransform.anchorMax = new Vector2(.65f, 1);
      row.name_.rectTransform.offsetMin = new Vector2(14, 0);
      row.name_.rectTransform.offsetMax = Vector2.zero;
      row.name_.alignment = TextAlignmentOptions.Left;
      row.seed = UiParts.Label(t, "", 13, Theme.Muted, TextAnchor.MiddleRight);
      row.seed.rectTransform.anchorMin = new Vector2(.65f, 0);
      row.seed.rectTransform.anchorMax = Vector2.one;
      row.seed.rectTransform.offsetMin = Vector2.zero;
      row.seed.rectTransform.offsetMax = new Vector2(-14, 0);
      row.seed.alignment = TextAlignmentOptions.Right;
      return row;
    }

    /// <summary>
    /// Text is assigned only when it differs, so calling Show repeatedly with the same values does
    /// not reassign it. The hover flag is read only here, so a hover change shows at the next Show
    /// call.
    /// </summary>
    public void Show(Button v, string name, string seed, bool selected) {
      vanilla = v;
      if (name_.text != name) {
        name_.text = name;
      }
      if (this.seed.text != seed) {
        this.seed.text = seed;
      }
      bg.sprite = Theme.RowSprite;
      // Selected wins over hover, which wins over a clear background. Under the clean style the
      // background is cleared again and the name color carries the state instead.
      bg.color = selected ? new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, .45f) : hover ? new Color(1, 1, 1, .07f) : Color.clear;
      if (UiStyle.Clean) {
        bg.color = Color.clear;
        name_.color = selected ? UiStyle.Selected : hover ? UiStyle.Hover : UiStyle.Rest;
      } else {
        name_.color = Theme.Text;
      }
    }

    public void OnPointerEnter(PointerEventData e) => hover = true;
    public void OnPointerExit(PointerEventData e) => hover = false;

    public void OnPointerClick(PointerEventData e) {
      // The vanilla button is whatever the last Show passed in, so a click before the first Show
      // does nothing.
      if (e.button == PointerEventData.InputButton.Left && vanilla != null && vanilla.interactable) {
        vanilla.onClick.Invoke();
      }
    }
  }

  // A toggle that mirrors either a vanilla Toggle or a bool getter and
  // setter. Under the clean style it shows as a sliding switch.
  public class KitToggle : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
    /// <summary>
    /// The Toggle is fetched through this delegate each frame and on each click, rather than being
    /// stored once.
    /// </summary>
    private Func<Toggle> target;
    public Func<bool> Get;
    public Action<bool> Set;
    public bool RadioOnly;  // a click only ever turns it on
    public bool SwitchLeft; // switch at the left, label after it
    private Image box, mark;
    private TMP_Text label;
    private SlideToggle sw;  // clean style only
    private bool hover;
    private bool forceClean;

    // A toggle bound to a config entry.
    public static KitToggle Create(RectTransform parent, string text, ConfigEntry<bool> entry) {
      // The config overload passes no target, so Get is set and the Get/Set path is always used
      // for it.
      var t = Create(parent, text, (Func<Toggle>) null);
      t.Get = () => entry.Value;
      t.Set = v => entry.Value = v;
      return t;
    }

    public static KitToggle Create(RectTransform parent, string text, Func<Toggle> target) {
      var t = UiUtil.NewRect("Toggle " + text, parent);
      var hit = t.gameObject.AddComponent<Image>();
      hit.color = Color.clear;
      hit.raycastTarget = true;
      var kt = t.gameObject.AddComponent<KitToggle>();
      kt.target = target;
      // Force is read only once, at creation, while UiStyle.Clean is read again every frame in
      // LateUpdate.
      kt.forceClean = UiStyle.Force > 0;

      kt.box = UiUtil.NewImage("Box", t, Color.white);
      UiParts.Place(kt.box.rectTransform, new Vector2(0, .5f), Vector2.zero, new Vector2(26, 26));
      UiUtil.Look(kt.box, KitDraw.Look.Slot, Theme.SlotSprite);
      kt.mark = UiUtil.NewImage("Mark", kt.box.rectTransform, Theme.Accent);
      UiUtil.Stretch(kt.mark.rectTransform, 8);
      if (UiStyle.Clean) {
        kt.box.enabled = false;
        kt.mark.enabled = false;
      }

      kt.label = UiParts.Label(t, text, 17, Theme.Text, TextAnchor.MiddleLeft);
      // Sliding switch, shown only under the clean style
      kt.sw = SlideToggle.Create(t, false);
      RectTransform rt = (RectTransform) kt.sw.transform;
      rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1, .5f);
      rt.anchoredPosition = Vector2.zero;

      kt.label.rectTransform.anchorMin = Vector2.zero;
      kt.label.rectTransform.anchorMax = Vector2.one;
      // The 34px left offset clears the 26px box. LateUpdate replaces this offset once the clean
      // style applies.
      kt.label.rectTransform.offsetMin = new Vector2(34, 0);
      kt.label.rectTransform.offsetMax = Vector2.zero;
      kt.label.alignment = TextAlignmentOptions.Left;
      return kt;
    }

    private void LateUpdate() {
      Toggle t = target != null ? target() : null;
      // Get takes priority over the target. A Get-bound toggle always counts as active. With
      // neither Get nor a target, the toggle reads as off and inactive.
      bool on = Get != null ? Get() : t != null && t.isOn;
      bool active = Get != null || (t != null && t.interactable);
      mark.enabled = on;
      label.color = !active ? new Color(Theme.Muted.r, Theme.Muted.g, Theme.Muted.b, .5f)
                            : hover ? Theme.Text : Theme.Muted;
      UiUtil.Look(box, on || hover ? KitDraw.Look.SlotHot : KitDraw.Look.Slot, Theme.SlotSprite);
      if (UiStyle.Clean || forceClean) {
        box.enabled = false;
        mark.enabled = false;
        // The switch sits at the right edge, or at the left beside the
        // label when SwitchLeft is set; radio-only toggles have none
        bool switchShown = !RadioOnly;
        if (sw.gameObject.activeSelf != switchShown) {
          sw.gameObject.SetActive(switchShown);
        }
        // The label is pushed 56px clear of the switch on the switch's side. Offsets and anchors
        // are rewritten only when they change. Auto-sizing then caps the size at the current font
        // size and lets it shrink to 13.
        float off = 56;
        Vector2 lmin = switchShown && SwitchLeft ? new Vector2(off, 0) : Vector2.zero;
        Vector2 lmax = switchShown && !SwitchLeft ? new Vector2(-off, 0) : Vector2.zero;
        RectTransform lrt = label.rectTransform;
        if (lrt.offsetMin != lmin || lrt.offsetMax != lmax) {
          lrt.offsetMin = lmin;
          lrt.offsetMax = lmax;
          if (switchShown) {
            label.enableAutoSizing = true;
            label.fontSizeMin = 13;
            label.fontSizeMax = label.fontSize;
          }
          RectTransform se = (RectTransform) sw.transform;
          Vector2 at = new Vector2(SwitchLeft ? 0 : 1, .5f);
          se.pivot = se.anchorMin = se.anchorMax = at;
          se.anchoredPosition = Vector2.zero;
        }
        if (switchShown) {
          // The switch carries the state, the label keeps one color
          label.color = !active ? new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, .35f)
                                : hover ? UiStyle.Hover : UiStyle.Rest;
          sw.Set(on, hover && active, active);
        } else {
          // Without a switch, the label color carries the state: the selected color when on, and
          // the rest color at 0.6 alpha when off.
          label.color = !active ? new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, .35f)
                                : on ? UiStyle.Selected : hover ? UiStyle.Hover : new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, .6f);
        }
        return;
      }
      // Outside the clean style the box returns, and the mark follows the on state set above.
      box.enabled = true;
      if (sw.gameObject.activeSelf) {
        sw.gameObject.SetActive(false);
      }
    }

    public void OnPointerEnter(PointerEventData e) => hover = true;
    public void OnPointerExit(PointerEventData e) => hover = false;

    public void OnPointerClick(PointerEventData e) {
      if (e.button != PointerEventData.InputButton.Left) {
        return;
      }
      if (Get != null) {
        // RadioOnly always writes true; otherwise the value flips. The interactable check applies
        // only on the Toggle path.
        Set?.Invoke(RadioOnly || !Get());
      } else {
        Toggle t = target != null ? target() : null;
        if (t != null && t.interactable) {
          t.isOn = RadioOnly || !t.isOn;
        }
      }
    }
  }
}
