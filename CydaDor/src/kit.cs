using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Utils;

namespace CydaDor {
// The theme kit as sprites and textures loaded from the mod's "theme" folder.
public static class Kit {
  /// <summary>
  /// Keyed by texture. After the first call the stored copy is returned, so later edits to that
  /// texture are not seen here.
  /// </summary>
  static readonly Dictionary<Texture2D, Color[]> pixels = new Dictionary<Texture2D, Color[]>();
  // A cached pixel array -- GetPixels() copies the whole texture on every call,
  // so repeated lookups go through this cache.
  public static Color[] Pixels(Texture2D t) {
    if (t == null) return null;
    Color[] px;
    if (!pixels.TryGetValue(t, out px)) { px = t.GetPixels(); pixels[t] = px; }
    return px;
  }
  public static bool Loaded {
    get; private set;
  }

  public static Sprite Panel;
  public static Sprite Slot;
  public static Sprite SlotSel;
  public static Sprite Button;
  public static Sprite ButtonHover;
  public static Sprite Tab;
  public static Texture2D CornerL, CornerS; // corner ornaments (mirrored per corner)
  public static Sprite Crest, CrestS, MenuPlate, Gem;
  public static Color[] GemPixels; // the gem's pixels, read once at load
  public static int GemW, GemH;
  static Texture2D panelTex;
  static bool tried;

  public static void Load() {
    // Runs at most once. A failed attempt, such as a missing folder, also sets tried, so it is
    // never retried.
    if (tried) return;
    tried = true;
    string dir = Path.Combine(Plugin.ModDir, "theme");
    if (!Directory.Exists(dir)) { Plugin.Log.LogWarning("No theme folder: " + dir); return; }
    panelTex = Tex(dir, "panel");
    // 200 pixels per unit and a uniform nine-slice border in pixels; 0 means no border.
    Slot = Make(dir, "slot", 200f, 24);
    SlotSel = Make(dir, "slot_sel", 200f, 24);
    Button = Make(dir, "button", 200f, 30);
    ButtonHover = Make(dir, "button_hover", 200f, 30);
    Tab = Make(dir, "tab", 200f, 24);
    Crest = Make(dir, "n_crest", 200f, 0);
    CrestS = Make(dir, "n_crest_s", 200f, 0);
    CornerL = Tex(dir, "n_corner_l");
    CornerS = Tex(dir, "n_corner_s");
    // The gem, CPU-side: its pixels are read once here and pasted by KitDraw.
    Texture2D gemTex = Tex(dir, "n_gem");
    if (gemTex != null) {
      GemPixels = gemTex.GetPixels();
      GemW = gemTex.width;
      GemH = gemTex.height;
    }
    MenuPlate = Make(dir, "menu_plate", 200f, 160);
    Gem = Make(dir, "orn_gem", 200f, 0);
    // Only the large corner and the crest are required. Any other piece may still be null, so
    // callers check each one.
    Loaded = CornerL != null && Crest != null;
    Plugin.Log.LogInfo(Loaded ? "Elden Ring kit loaded (Tarnished Ember)"
      : "Elden Ring kit incomplete; using the code-drawn look");
  }

  // The fill is composited under the panel texture inside a 14px inset,
  // giving one nine-sliced plate (96px border) instead of two stacked images.
  public static Sprite BuildPanel(Color fill) {
    if (panelTex == null) return null;
    int w = panelTex.width, h = panelTex.height;
    Color[] src = panelTex.GetPixels(), dst = new Color[src.Length];
    for (int y = 0; y < h; y++)
      for (int x = 0; x < w; x++) {
        int i = y * w + x;
        // The fill lies only inside a 14px inset. On a 256px texture it covers x and y from 14
        // through 241, and beyond that only the panel texture shows.
        bool inFill = x >= 14 && y >= 14 && x < w - 14 && y < h - 14;
        Color f = inFill ? fill : Color.clear;
        Color b = src[i];
        // "Over" with the panel on top of the fill, un-premultiplied by dividing by a. Zero alpha
        // returns clear instead of dividing by zero.
        float a = b.a + f.a * (1f - b.a);
        dst[i] = a <= 0f ? Color.clear
          : new Color((b.r * b.a + f.r * f.a * (1f - b.a)) / a, (b.g * b.a + f.g * f.a * (1f - b.a)) / a,
            (b.b * b.a + f.b * f.a * (1f - b.a)) / a, a);
      }
    // Mipmaps are created and Apply(true) fills them, so trilinear filtering stays smooth when
    // scaled down.
    var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
    tex.wrapMode = TextureWrapMode.Clamp;
    tex.filterMode = FilterMode.Trilinear;
    tex.name = "rhui";
    tex.SetPixels(dst);
    tex.Apply(true, false);
    // The 96px border stays unscaled when the plate is sliced.
    return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 320f,
      0, SpriteMeshType.FullRect, new Vector4(96, 96, 96, 96));
  }

  static Texture2D Tex(string dir, string name) {
    string p = Path.Combine(dir, name + ".png");
    // A missing piece is logged and returns null instead of throwing.
    if (!File.Exists(p)) { Plugin.Log.LogWarning("Missing kit piece " + p); return null; }
    var t = AssetUtils.LoadTexture(p, false);
    if (t != null) { t.wrapMode = TextureWrapMode.Clamp; t.name = "rhui"; }
    return t;
  }

  static Sprite Make(string dir, string name, float ppu, int border) {
    var tex = Tex(dir, name);
    if (tex == null) return null;
    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
      new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect,
      new Vector4(border, border, border, border));
  }
}
}
