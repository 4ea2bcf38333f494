/*
 * Builds a thin frame of four untextured, non-raycast edge images over a parent rect, optionally
 * pushed outward, and lets its color be changed on all four edges at once. Create fills the sides
 * array, which the Color setter then writes through.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
// --- A thin frame of four edge images stretched over its parent rect.
public class Hairline : MonoBehaviour {
  readonly Image[] sides = new Image[4];
  Color color;

  // `outset` pushes the frame outside the parent's edges.
  public static Hairline Create(RectTransform parent, float thickness, Color color,
      float outset = 0f) {
    var rt = UiUtil.NewRect("rhui_hairline", parent);
    UiUtil.Stretch(rt);
    // Negative offsetMin and positive offsetMax grow the frame by outset on every side; outset 2
    // over a 100x50 parent gives 104x54.
    rt.offsetMin = new Vector2(-outset, -outset);
    rt.offsetMax = new Vector2(outset, outset);
    Hairline h = rt.gameObject.AddComponent<Hairline>();
    // [h][h][v][v] -- horizontals span the full width, verticals the gap
    for (int i = 0; i < 4; i++) {
      Image im = UiUtil.NewImage(i < 2 ? "H" : "V", rt, color);
      im.sprite = null;
      im.raycastTarget = false;
      var r = im.rectTransform;
      switch (i) {
        case 0: r.anchorMin=Vector2.zero; r.anchorMax=new Vector2(1,0);
                r.offsetMin=Vector2.zero; r.offsetMax=new Vector2(0,thickness); break;
        case 1: r.anchorMin=new Vector2(0,1); r.anchorMax=Vector2.one;
                r.offsetMin=new Vector2(0,-thickness); r.offsetMax=Vector2.zero; break;
        case 2: r.anchorMin=Vector2.zero; r.anchorMax=new Vector2(0,1);
                // Verticals stop thickness short of the top and bottom so corners aren't painted
                // twice; thickness 1 on a 54-high frame leaves verticals 52 high.
                r.offsetMin=new Vector2(0,thickness); r.offsetMax=new Vector2(thickness,-thickness); break;
        default:r.anchorMin=new Vector2(1,0); r.anchorMax=Vector2.one;
                r.offsetMin=new Vector2(-thickness,thickness); r.offsetMax=new Vector2(0,-thickness); break;
      }
      h.sides[i] = im;
    }
    h.color = color;
    return h;
  }

  public Color Color {
    get { return color; }
    set {
      // An unchanged color skips the per-image writes.
      if (value == color) return;
      color = value;
      foreach (var im in sides) if (im != null) im.color = value;
    }
  }
}
}
