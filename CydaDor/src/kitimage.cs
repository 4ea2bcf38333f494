using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
// The generated visuals are NATIVE-SIZE: sliced or stretched, the corners
// would grow with the rect. So the image is Simple and the sprite is
// regenerated whenever the rect changes size.
[RequireComponent(typeof(Image))]
public class KitImage : MonoBehaviour {
  public KitDraw.Look Look;
  Image img;
  int w = -1, h = -1;
  KitDraw.Look drawn;
  int version = -1;

  public static KitImage On(Image img, KitDraw.Look look) {
    // Reuses an existing component so repeated calls never stack them.
    var k = img.GetComponent<KitImage>();
    if (k == null) k = img.gameObject.AddComponent<KitImage>();
    k.Look = look;
    k.img = img;
    k.Refresh();
    return k;
  }

  /// <summary>
  /// Checked every frame to catch size, look and theme changes; the early return in Refresh keeps
  /// unchanged frames cheap.
  /// </summary>
  void LateUpdate() { Refresh(); }

  public void Refresh() {
    if (img == null) img = GetComponent<Image>();
    Rect r = ((RectTransform)transform).rect;
    int rw = Mathf.RoundToInt(r.width), rh = Mathf.RoundToInt(r.height);
    // Below Get's minimums the current sprite is kept.
    if (rw < 8 || rh < 4) return;
    // The null check forces a redraw once the old sprite has been destroyed by a theme change.
    if (rw == w && rh == h && drawn == Look && version == Theme.Version && img.sprite != null) return;
    w = rw;
    h = rh;
    drawn = Look;
    version = Theme.Version;
    img.sprite = KitDraw.Get(w, h, Look);
    // Simple shows the raster unsliced. overrideSprite is cleared so it cannot hide the generated
    // sprite.
    img.type = Image.Type.Simple;
    img.preserveAspect = false;
    img.overrideSprite = null;
  }
}
}
