using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
  // Path of Valheiman framing: a band across the top of a window with a clasp at its
  // middle, shown while the theme is active.
  public class PovBand : MonoBehaviour
  {
    /// <summary>
    /// Band height in UI units; the clasp is sized from it.
    /// </summary>
    public float Height = 56f;
    public TMP_Text Title;
    public GameObject[] Replaces;
    // keeps the band and the clasp drawn over the window's other children
    public bool OnTop;

    private Image band;
    private Image clasp;
    private bool shown;
    private bool inited;
    private float forW = -1f;
    private TextAlignmentOptions titleAlign;

    public static PovBand Add(RectTransform window, float height, TMP_Text title = null, params GameObject[] replaces)
    {
      var b = window.gameObject.AddComponent<PovBand>();
      b.Height = height;
      b.Title = title;
      b.Replaces = replaces;
      return b;
    }

    // our images go just above the backdrop
    private void Build()
    {
      var rt = (RectTransform)transform;
      band = UiUtil.NewImage("rhui_povband", rt, Color.white);
      band.raycastTarget = false;
      var br = band.rectTransform;
      br.anchorMin = new Vector2(0f, 1f);
      br.anchorMax = new Vector2(1f, 1f);
      br.pivot = new Vector2(0.5f, 1f);
      br.sizeDelta = new Vector2(0f, Height);
      br.anchoredPosition = Vector2.zero;
      // The band goes right after the last child named rhui_backdrop; with no backdrop it lands at
      // index 0, behind every other child.
      int pos = 0;
      for (int i = 0; i < rt.childCount; i++)
        if (rt.GetChild(i).name == "rhui_backdrop") pos = i + 1;
      band.transform.SetSiblingIndex(pos);

      clasp = UiUtil.NewImage("rhui_povclasp", rt, Color.white);
      clasp.raycastTarget = false;
      clasp.preserveAspect = true;
      var cr = clasp.rectTransform;
      cr.anchorMax = cr.anchorMin = new Vector2(0.5f, 1f);
      cr.pivot = new Vector2(0.5f, 0.5f);
      // With the default height of 56 the clasp box is about 24.1 by 24.6.
      cr.sizeDelta = new Vector2(Height * 0.43f, Height * 0.44f);
      cr.anchoredPosition = new Vector2(0f, 2f);
      clasp.transform.SetSiblingIndex(pos + 1);
      // The title's own alignment is saved once, before the theme first changes it, so switching
      // the theme off can restore it.
      if (Title != null) titleAlign = Title.alignment;
      inited = true;
    }

    // built the first time the theme is on; switching the theme shows or hides our images,
    // centres the title and hides the objects we replace (or puts them back)
    private void LateUpdate()
    {
      bool on = PovTheme.Active;
      // The band and clasp stay null until the theme is first on. Since shown starts false, the
      // branch below is never reached before Build has run.
      if (!inited && on) Build();
      if (on != shown)
      {
        shown = on;
        band.enabled = on;
        clasp.enabled = on;
        if (Title != null) Title.alignment = on ? TextAlignmentOptions.Top : titleAlign;
        if (Replaces != null)
          foreach (var o in Replaces)
            if (o != null) o.SetActive(!on);
        // Forces the width check below to rebuild the sprites after every switch.
        forW = -1f;
      }
      if (!on) return;
      // Moving the band and then the clasp to the end leaves the clasp topmost, which is what this
      // test checks for.
      if (OnTop && clasp.transform.GetSiblingIndex() != transform.childCount - 1)
      {
        band.transform.SetAsLastSibling();
        clasp.transform.SetAsLastSibling();
      }
      float w = ((RectTransform)transform).rect.width;
      // Sprites are rebuilt only when the width moves by half a unit or more.
      if (Mathf.Abs(w - forW) < 0.5f) return;
      forW = w;
      band.sprite = PovTheme.TopBorder(w, Height);
      // A missing sprite hides the image instead of drawing a plain white rectangle.
      band.enabled = band.sprite != null;
      clasp.sprite = PovTheme.Clasp(Height);
      clasp.enabled = clasp.sprite != null;
    }
  }
}
