using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
// --- The kit, drawn in code, sized to the EXACT rect ------------------------
// Visuals are rasterized per request at the control's own size and cached by
// size+look. Layers, bottom to top:
//  1. the plate  -- rounded clip + inner fill + the iron band along every edge
//  2. the lines  -- rim light, shade line and ember line, inset, on the band
//  3. the trim   -- corner ornaments and gems pasted at native size
public static class KitDraw {
  public const float GemMinWidth = 170f;
  public const float GemClear = 30f;
  /// <summary>
  /// A 100×40 unit request rasterizes to 200×80 pixels.
  /// </summary>
  const int PxPerUnit = 2; // rasterize at 2x units for sharp edges

  static readonly Color Bronze = Theme.Hex("#8e5c33");
  static readonly Color Ember = Theme.Hex("#e0703a");
  static readonly Color IronTop = Theme.Hex("#433e3a");
  static readonly Color IronBot = Theme.Hex("#1d1a19");
  static readonly Color PlateTop = Theme.Hex("#221d1a");
  static readonly Color PlateBot = Theme.Hex("#110e0d");
  struct Line { public float Ins, W; public Color C; public Line(float i, float w, Color c) { Ins = i; W = w; C = c; } }
  static readonly Dictionary<long, Sprite> cache = new Dictionary<long, Sprite>();
  static int cacheVersion = -1;

  public enum Look { Window, Slot, SlotSel, Button, ButtonHover, Tab, Divider, Well,
    // names other callers use for the same plates
    SlotHot = SlotSel, SlotHover = SlotSel, Selected = SlotSel, Lit = SlotSel, Plain = Slot, Panel = Slot, Bar = Button, BarHover = ButtonHover }

  public static Sprite Get(int wU, int hU, Look look) {
    using (Perf.Scope scope = Perf.Time("kitdraw")) {
    if (cacheVersion != Theme.Version) {
      // A theme change invalidates every raster: destroy the old ones instead
      // of keeping a fresh set per change.
      foreach (Sprite old in cache.Values)
        if (old != null) { UnityEngine.Object.Destroy(old.texture); UnityEngine.Object.Destroy(old); }
      cache.Clear();
      cacheVersion = Theme.Version;
    }
    // Bounds the raster (at most 4800px per side) and keeps the key fields apart: 2400 fits in 12
    // bits, and the height field runs from bit 9 to bit 32. A 100×40 Slot outside the title scene
    // gets key (100<<33)|(40<<9)|(1<<1).
    wU = Mathf.Clamp(wU, 8, 2400);
    hU = Mathf.Clamp(hU, 4, 2400);
    // The title scene draws with a different fill, so it is part of the key.
    bool title = FejdStartup.instance != null;
    long key = ((long)wU << 33) | ((long)hU << 9) | ((long)look << 1) | (title ? 1L : 0L);
    Sprite s;
    // A sprite that has been destroyed compares equal to null, so it is drawn again.
    if (cache.TryGetValue(key, out s) && s != null) return s;
    s = Draw(wU * PxPerUnit, hU * PxPerUnit, look);
    cache[key] = s;
    return s;
    }
  }

  static Sprite Draw(int w, int h, Look look) {
    Color[] px = new Color[w * h];
    // Every look but Window counts as small, shrinking all insets to 45%.
    bool small = look != Look.Window;
    float s = small ? 0.45f : 1f; // every inset scales down on small controls
    float radius = look == Look.Window ? 6f : look == Look.Divider ? 0f : 10f;
    bool edgeBar = look == Look.SlotSel || look == Look.ButtonHover;
    Color ironTone = edgeBar ? Theme.Accent : Bronze;
    Line[] lines = new Line[] {
      new Line(2f * s, edgeBar ? 3 : 2, ironTone),         // rim light
      new Line(16f * s, 1f, ironTone), // shade line
      new Line(19f * s, 1f, edgeBar ? Theme.Accent : Ember) // ember line
    };
    float bandIns = 4f * s, bandW = 12f * s;
    bool plate = look != Look.Window && look != Look.Divider; // dark plate fill instead of the theme fill
    Color fill = Theme.Panel;
    float opacity = Plugin.PanelOpacity.Value;
    // The 0.3 floor also lifts the title value, so 0.25 becomes 0.3.
    fill.a = Mathf.Clamp(FejdStartup.instance != null ? 0.25f : opacity, 0.3f, 1f);
    bool glow = look == Look.SlotSel || look == Look.ButtonHover;
    float lastLine = 20f * s;
    // Divider and Well use their own rasters; the band and line setup above does not apply to
    // them.
    if (look == Look.Divider) return Divider(w, h);
    if (look == Look.Well) return Well(w, h);
    Color accent = Theme.Accent;
    // Rows are independent, so the raster runs in parallel.
    Parallel.For(0, h, y => {
      float ny = 1f - (y + .5f) / h; // 1 at the top
      for (int x = 0; x < w; x++) {
        float d = Dist(x + .5f, y + .5f, w, h, radius);
        // A pixel centre half a pixel or more outside the shape is fully clear. From -0.5 to 0.5,
        // cover gives an antialiased edge.
        if (d <= -.5f) { px[y * w + x] = Color.clear; continue; }
        Color c = Color.clear;
        float cover = Mathf.Clamp01(d + .5f);
        if (plate) {
          Color pl = Color.Lerp(PlateTop, PlateBot, ny);
          pl.a = 0.94f;
          c = Over(c, pl, cover);
        } else if (d > bandIns) {
          c = Over(c, fill, Mathf.Clamp01(d - bandIns));
        }
        // band FIRST so the lines sit on top of it
        float bd = Mathf.Min(d - bandIns, (bandIns + bandW) - d);
        float ba = Mathf.Clamp01(bd + .5f);
        if (ba > 0f) {
          // 0 at the band's outer edge, 1 at its inner edge. The Max keeps a zero-width band from
          // dividing by zero.
          float bandNy = Mathf.Clamp01((d - bandIns) / Mathf.Max(bandW, 1f));
          Color bt = Color.Lerp(IronTop, IronBot, bandNy);
          // Shifts each channel by up to ±0.035.
          float ns = (Hash(x, y) - .5f) * .07f;
          bt.r += ns; bt.g += ns; bt.b += ns; // grained iron
          bt.a = 1f;
          c = Over(c, bt, ba);
        }
        // Lines: rim light, shade and ember accent, inset, ON TOP of the band.
        foreach (Line l in lines) {
          float lw = Mathf.Max(1f, l.W);
          // Full inside [Ins, Ins+lw], with a half-pixel feather on each side. On a window the
          // shade line covers d 16..17.
          float la = Mathf.Clamp01(Mathf.Min(d - l.Ins, l.Ins + lw - d) + .5f);
          if (la > 0f) c = Over(c, l.C, la);
        }
        // The glow begins past the last line and fades inward, in the accent tone.
        if (glow && d > lastLine) {
          // Peak alpha is 0.5 with a squared falloff, reaching zero 28·s past lastLine (12.6px on
          // small controls).
          float ga = Mathf.Pow(Mathf.Clamp01(1f - (d - lastLine) / (14f * s * 2f)), 2f) * 0.5f;
          Color tone = accent;
          tone.a = 1f;
          c = Over(c, tone, ga);
        }
        // The tab wears a lit accent bar along its bottom edge.
        if (look == Look.Tab && y >= 2 && y < 6 && x > 12 && x < w - 12)
          c = Over(c, accent, 1f);
        px[y * w + x] = c;
      }
    });
    // Corner ornaments: the large set on windows, the small set on slots.
    if (look == Look.Window) {
      Corners(px, w, h, Kit.CornerL);
    } else if (look == Look.Slot || look == Look.SlotSel) {
      Corners(px, w, h, Kit.CornerS);
    }
    if (look == Look.Button || look == Look.ButtonHover) {
      // One gem near each end of a large enough button.
      if (Kit.GemPixels != null && h >= 40 && w >= 340f) {
        int gw = Kit.GemW, gh = Kit.GemH;
        // Centres the gem vertically, 20px in from each side.
        int inset = (h - gh) / 2, sideIns = 20;
        Paste(px, w, h, Kit.GemPixels, gw, gh, sideIns, inset, false, false);
        Paste(px, w, h, Kit.GemPixels, gw, gh, w - gw - sideIns, inset, false, false);
      }
    }
    return Finish(px, w, h);
  }

  static Sprite Well(int w, int h) {
    Color[] px = new Color[w * h];
    Parallel.For(0, h, y => {
      float ny = 1f - (y + .5f) / h; // 1 at the top
      for (int x = 0; x < w; x++) {
        float d = Dist(x + .5f, y + .5f, w, h, 8f);
        if (d <= -.5f) { px[y * w + x] = Color.clear; continue; }
        // The blend runs from 0.3 at the bottom to 0.5 at the top.
        Color c = Color.Lerp(PlateBot, PlateTop, .3f + ny * .2f);
        c.a = .9f * Mathf.Clamp01(d + .5f);
        // a soft shade along the well's inside edge
        float lip = Mathf.Pow(Mathf.Clamp01(1f - (d - 2f) / 14f), 2f) * 0.5f;
        c = Over(c, new Color(0f, 0f, 0f, 1f), lip);
        // The rim covers d 0..2.
        float inner = Mathf.Clamp01(Mathf.Min(d, 2f - d) + .5f); // bronze inner rim
        if (inner > 0f) c = Over(c, new Color(Bronze.r, Bronze.g, Bronze.b, .8f), inner);
        px[y * w + x] = c;
      }
    });
    return Finish(px, w, h);
  }

  // Section divider: bronze and ember lines fading toward both ends
  static Sprite Divider(int w, int h) {
    Color[] px = new Color[w * h];
    int mid = h / 2;
    for (int x = 0; x < w; x++) {
      float t = Mathf.Abs((x + .5f) / w * 2f - 1f); // 0 center .. 1 edge
      // Full alpha across the middle third, fading to zero at both ends.
      float a = Mathf.Clamp01((1f - t) * 3f);
      for (int dy = 0; dy < 2; dy++)
        px[(mid + 1 + dy) * w + x] = new Color(Bronze.r, Bronze.g, Bronze.b, a);
      px[(mid - 2) * w + x] = new Color(Ember.r, Ember.g, Ember.b, a * .6f);
    }
    return Finish(px, w, h);
  }

  // Pastes the ornament into all four corners, mirrored per corner.
  static void Corners(Color[] px, int w, int h, Texture2D orn) {
    if (orn == null) return;
    Color[] o = Kit.Pixels(orn);
    int ow = orn.width, oh = orn.height;
    // Skipped when two ornaments would overlap across the raster.
    if (ow * 2 > w || oh * 2 > h) return;
    // Row 0 is the bottom, so this is top-left; the flips mirror it into the other corners.
    Paste(px, w, h, o, ow, oh, 0, h - oh, false, false);
    Paste(px, w, h, o, ow, oh, w - ow, h - oh, true, false);
    Paste(px, w, h, o, ow, oh, 0, 0, false, true);
    Paste(px, w, h, o, ow, oh, w - ow, 0, true, true);
  }

  static void Paste(Color[] dst, int w, int h, Color[] src, int sw, int sh, int dx, int dy, bool flipX, bool flipY) {
    for (int y = 0; y < sh; y++)
      for (int x = 0; x < sw; x++) {
        int tx = dx + x, ty = dy + y;
        if (tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
        Color s = src[(flipY ? sh - 1 - y : y) * sw + (flipX ? sw - 1 - x : x)];
        // Fully transparent source pixels leave the destination as it was.
        if (s.a <= 0f) continue;
        int i = ty * w + tx;
        dst[i] = Over(dst[i], s, 1f);
      }
  }

  static Sprite Finish(Color[] px, int w, int h) {
    var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
    tex.wrapMode = TextureWrapMode.Clamp;
    tex.filterMode = FilterMode.Bilinear;
    tex.name = "rhui";
    tex.SetPixels(px);
    tex.Apply(false, false);
    return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 200f,
      0, SpriteMeshType.FullRect);
  }

  static Color Over(Color dst, Color src, float k) {
    float a = src.a * k;
    float outA = a + dst.a * (1f - a);
    // Zero combined alpha returns clear instead of dividing by zero.
    if (outA <= 0f) return Color.clear;
    return new Color((src.r * a + dst.r * dst.a * (1f - a)) / outA,
      (src.g * a + dst.g * dst.a * (1f - a)) / outA,
      (src.b * a + dst.b * dst.a * (1f - a)) / outA, outA);
  }

  // Distance inward from the edge of a rounded rect (negative outside);
  // a plain rect when radius is 0.
  static float Dist(float x, float y, float w, float h, float r) {
    float edge = Mathf.Min(Mathf.Min(x, w - x), Mathf.Min(y, h - y));
    if (r <= 0f) return edge;
    float cx = Mathf.Clamp(x, r, w - r), cy = Mathf.Clamp(y, r, h - r);
    // Inside the straight span on either axis the side distance holds; only the corner squares use
    // the arc. With r=10, pixel (3,4) measures to centre (10,10): 10 - √85 ≈ 0.78.
    if (x >= r && x <= w - r || y >= r && y <= h - r) return edge;
    return r - Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
  }

  // Deterministic per-pixel value noise 0..1.
  static float Hash(int x, int y) {
    unchecked {
      // unchecked lets the int products wrap instead of throwing.
      uint v = (uint)(x * 73856093 ^ y * 19349663);
      v = (v << 13) ^ v;
      // Masked to 31 bits and divided, giving 0..1.
      return ((float)(v * (v * v * 15731u + 789221u) + 1376312589u & 0x7fffffff)) / 2147483647f;
    }
  }
}
}
