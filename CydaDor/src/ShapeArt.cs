using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>Builds procedural sprites for CydaDor shapes, glyphs and rules.</summary>
public static class ShapeArt
{
    /// <summary>
    /// Unit sizes become pixel counts through this factor: 12.5 units gives 25 pixels, rounded.
    /// </summary>
    const int Ppu = 2; // pixels per unit, matched by consumers' sprites
    /// <summary>
    /// Main thread only, as a plain Dictionary; the background path never reads or writes it.
    /// </summary>
    static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
    /// <summary>
    /// Per thread: PreDraw on a worker raises this only for that thread, so main-thread draws
    /// running at the same time still build sprites.
    /// </summary>
    [System.ThreadStatic]
    static bool computeOnly;
    /// <summary>Base gold gradient, used when no frame colour override is set.</summary>
    public static readonly Color GoldTopBase = Theme.Hex("#f3d79a");
    public static readonly Color GoldBottomBase = Theme.Hex("#9c7640");
    /// <summary>Gold gradient under the active UI variables: the base palette
    /// unless a frame override moves it.</summary>
    public static Color GoldTop
    {
        get
        {
            var f = Appearance.Frame; // a frame override drives the gold gradient top
            // Lifts the override 45% toward white. A frame of (0.4, 0.2, 0.0) gives a top of
            // (0.67, 0.56, 0.45).
            return Appearance.Fade(f.HasValue ? Color.Lerp(f.Value, Color.white, 0.45f) : GoldTopBase, "OpFrame");
        }
    }
    public static Color GoldBottom
    {
        get
        {
            var f = Appearance.Frame;
            // Darkens RGB by 15% while an opaque frame stays opaque: alpha 1 × 0.85 + 0.15 = 1.
            return Appearance.Fade(f.HasValue ? f.Value * 0.85f + new Color(0, 0, 0, 0.15f) : GoldBottomBase, "OpFrame");
        }
    }
    /// <summary>Cache keys built around GoldTop use this suffix, so a frame override
    /// keys a distinct sprite.</summary>
    static string GoldKey(Color top) => top == GoldTopBase ? "" : "_f" + ColorUtility.ToHtmlStringRGBA(top);

    /// <summary>A cached sprite of arbitrary size, drawn by a caller-supplied
    /// pixel function that also receives the pixel dimensions.</summary>
    internal static Sprite Custom(string key, float w, float h,
        System.Func<float, float, int, int, Color> px, bool fullRect = true, bool trilinear = false)
    {
        // Sizes round to at least one pixel, and the key gains the pixel size so one key prefix
        // serves several sizes. No recipe is noted, so PreDraw never prepares these.
        int pw = Mathf.Max(1, Mathf.RoundToInt(w * Ppu));
        int ph = Mathf.Max(1, Mathf.RoundToInt(h * Ppu));
        return Make(key + "_" + pw + "x" + ph, pw, ph, (x, y) => px(x, y, pw, ph), fullRect, mips: trilinear);
    }

    // ---------- Background builds ----------
    // The pixel maths of a shape can run off the main thread: `Note` records the
    // recipe of the public call about to build a sprite, `PreDraw` replays such a
    // recipe in `computeOnly` mode so only the pixels are computed into `ready`,
    // and `UploadOne` turns one prepared entry into a sprite on the main thread.
    static readonly ConcurrentDictionary<string, Ready> ready = new ConcurrentDictionary<string, Ready>();
    /// <summary>
    /// Keys of every sprite created so far; written only by Create.
    /// </summary>
    static readonly ConcurrentDictionary<string, bool> cacheKeys = new ConcurrentDictionary<string, bool>();
    /// <summary>
    /// Set by Note and consumed by the next Make on the same thread. Being thread-static, a
    /// worker's replay cannot hand its recipe to a main-thread build.
    /// </summary>
    [System.ThreadStatic]
    static string noted;

    /// <summary>
    /// Pixels computed ahead of upload. W by H pixels, Full is the fullRect flag, and Data is
    /// row-major from the bottom row.
    /// </summary>
    class Ready
    {
        public int W, H;
        public bool Full;
        public Color32[] Data;
    }

    /// <summary>A main-thread draw may want this shape: record its replay recipe.</summary>
    static void Note(string method, params object[] args)
    {
        // Arguments must follow the public method's parameter order and count, defaults included,
        // or PreDraw drops the recipe.
        var sb = new System.Text.StringBuilder(method);
        foreach (var a in args)
        {
            // Colours are written as #RRGGBBAA so HexColor can read them back. Everything else
            // uses the invariant culture, so a float always has a dot. A gold ring records as
            // "Ring|24|1.5|True|False".
            sb.Append('|').Append(a is Color c ? "#" + ColorUtility.ToHtmlStringRGBA(c)
                : System.Convert.ToString(a, CultureInfo.InvariantCulture));
        }
        noted = sb.ToString();
    }

    /// <summary>Replays a recipe recorded by `Note`. `computeOnly` makes every
    /// Make call only do (or skip) the pixel build; the Sprite materialisation
    /// waits for `UploadOne` on the main thread.</summary>
    public static void PreDraw(string recipe)
    {
        var p = recipe.Split('|');
        // Shape methods must not be overloaded. With two public static methods of one name,
        // GetMethod throws instead of choosing one.
        var m = typeof(ShapeArt).GetMethod(p[0], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        if (m == null) return;
        var pi = m.GetParameters();
        // An unknown method or a wrong argument count is ignored, not reported.
        if (pi.Length != p.Length - 1) return;
        var args = new object[pi.Length];
        var inv = CultureInfo.InvariantCulture;
        for (int i = 0; i < pi.Length; i++)
        {
            var s = p[i + 1];
            var t = pi[i].ParameterType;
            if (t == typeof(Color)) args[i] = HexColor(s);
            else if (t == typeof(bool)) args[i] = bool.Parse(s);
            else args[i] = System.Convert.ChangeType(s, t, inv);
        }
        computeOnly = true;
        // The replayed method calls Note again, but Make drops that recipe in computeOnly mode, so
        // a replay never re-records itself. Clearing noted here leaves nothing pending if the
        // invoke throws.
        try { m.Invoke(null, args); } // thread-static flags: only this thread computes
        finally { computeOnly = false; noted = null; }
    }

    static Color HexColor(string v)
    {
        v = v.TrimStart('#');
        // A missing byte pair reads as 1, so a six-digit "#RRGGBB" gives an opaque colour.
        float B(int i) => i + 2 > v.Length ? 1f : System.Convert.ToInt32(v.Substring(i, 2), 16) / 255f;
        return new Color(B(0), B(2), B(4), B(6));
    }

    /// <summary>Materialises one prepared shape on the main thread; returns
    /// whether a pending entry was taken.</summary>
    public static bool UploadOne()
    {
        // Enumerating a ConcurrentDictionary while entries are removed does not throw.
        foreach (var kv in ready)
        {
            // Another caller may have taken this key since enumeration saw it; move on to the
            // next.
            if (!ready.TryRemove(kv.Key, out var r)) continue;
            // A key already built on the main thread drops its prepared pixels, yet the call still
            // counts as taking an entry.
            if (!cacheKeys.ContainsKey(kv.Key)) Create(kv.Key, r.W, r.H, r.Data, r.Full);
            // At most one texture upload per call, so a caller can spread uploads across frames.
            return true;
        }
        return false;
    }

    /// <summary>
    /// The key must encode everything that changes the pixels. A second call with the same key
    /// returns the first sprite, whatever its px function draws.
    /// </summary>
    static Sprite Make(string key, int w, int h, System.Func<float, float, Color> px,
        bool fullRect = false, int flat = 0, bool xFree = false, bool mips = false)
    {
        // The recipe is taken and cleared before any early return, so a recipe noted for one call
        // is never credited to a later Make on this thread, even when this call hits the cache.
        var noteKey = noted;
        noted = null; // a recipe belongs to this build only; never stale
        if (computeOnly)
        {
            // Shapes already prepared or already built are skipped. The check and the write are
            // separate steps, so two threads may compute the same key; the later write replaces
            // the earlier one with the same pixels.
            if (!ready.ContainsKey(key) && !cacheKeys.ContainsKey(key))
                ready[key] = new Ready { W = w, H = h, Full = fullRect, Data = Pixels(w, h, px, flat, xFree) };
            // A replay yields no sprite. Public shape methods return null while computeOnly is
            // set, and PreDraw discards the result.
            return null;
        }
        // Unity's == treats a destroyed sprite as null, so a cached sprite destroyed elsewhere is
        // rebuilt under its key.
        if (cache.TryGetValue(key, out var hit) && hit != null) return hit;
        using (Perf.Time("shapeart"))
        {
            // Only a main-thread build that actually creates a sprite passes its recipe to
            // ShapePrewarm. Cache hits and background replays never do.
            if (noteKey != null) ShapePrewarm.Note(noteKey);
            // Taking a prepared entry removes it, so UploadOne cannot upload the same key again.
            // Its pixels stand in for a fresh Pixels call because the key encodes the pixel size.
            return Create(key, w, h, ready.TryRemove(key, out var r)
                ? r.Data : Pixels(w, h, px, flat, xFree), fullRect, mips);
        }
    }

    /// <summary>With `flat` > 0 the shape promises that, inside the `flat`-pixel
    /// margins, a row is constant across x: the centre band of such a row is one
    /// sampled value copied out. The top and bottom margin rows are sampled in
    /// full unless `xFree` is set.</summary>
    static Color32[] Pixels(int w, int h, System.Func<float, float, Color> px, int flat, bool xFree)
    {
        // Row-major with row 0 at the bottom, the order SetPixels32 expects: index y*w + x.
        var a = new Color32[w * h];
        // The copied band needs room. With flat 7, both sides must exceed 16 pixels, which leaves
        // at least three centre columns and rows. Smaller shapes are sampled in full.
        bool split = flat > 0 && w > flat * 2 + 2 && h > flat * 2 + 2;
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            // With xFree every row is copied, the top and bottom margin rows included. That is
            // only right if the shape is constant across x in those rows too.
            if (!split || (!xFree && (y < flat || y >= h - flat)))
            {
                // Samples are taken at pixel centres, so px functions see x in 0.5 .. w − 0.5.
                for (int x = 0; x < w; x++) a[row + x] = px(x + 0.5f, y + 0.5f);
                continue;
            }
            for (int x = 0; x < flat; x++) a[row + x] = px(x + 0.5f, y + 0.5f);
            for (int x = w - flat; x < w; x++) a[row + x] = px(x + 0.5f, y + 0.5f);
            // The band value is sampled at x = w/2. For an even width this falls on the border
            // between the two middle pixels, not on a pixel centre.
            var band = px(w * 0.5f, y + 0.5f);
            for (int x = flat; x < w - flat; x++) a[row + x] = band;
        }
        return a;
    }

    static Sprite Create(string key, int w, int h, Color32[] data, bool fullRect, bool mips = false)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, mips);
        tex.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.name = "rhui_" + key;
        tex.SetPixels32(data);
        // No mipmaps. The second argument makes the texture unreadable, so its pixels cannot be
        // read back on the CPU afterwards.
        tex.Apply(mips, true); // uploaded; the CPU copy is released
        // Tight meshes for glyphs: a full-rect sprite draws its whole rectangle,
        // transparent corners included.
        bool tight = !fullRect && (long)w * h <= 65536;
        var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
            tight ? SpriteMeshType.Tight : SpriteMeshType.FullRect);
        // The cache holds these sprites without scene references, so an unused-asset sweep would
        // otherwise destroy them.
        tex.hideFlags |= HideFlags.DontUnloadUnusedAsset; // kept across unused-asset sweeps
        sprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        cache[key] = sprite;
        // cacheKeys mirrors the cache in a concurrent map, so background replays can see what
        // already exists without touching the plain dictionary.
        cacheKeys[key] = true;
        return sprite;
    }

    // ---------- Masks ----------
    /// <summary>Margin for the copied-band build: the corner radius plus slack.</summary>
    static int Flat(float px) => Mathf.CeilToInt(px) + 3;

    /// <summary>A hard-edged white disc of diameter `circle` (or `size` when
    /// `circle` is not positive), centred on a `size` square.</summary>
    public static Sprite MaskDisc(float size, float circle = -1f)
    {
        Note("MaskDisc", size, circle);
        int ms = Mathf.RoundToInt(size * Ppu); float cc = ms / 2f;
        // circle ≤ 0 falls back to size. r is a pixel radius: size 20 gives a 40-pixel square and
        // radius 20.
        float r = (circle > 0f ? circle : size) * Ppu / 2f;
        // Hard edge: alpha is 0 or 1, no antialiasing.
        return Make($"maskdisc{ms}_{Mathf.RoundToInt(r)}", ms, ms,
            (x, y) => new Color(1, 1, 1, Vector2.Distance(new Vector2(x, y), new Vector2(cc, cc)) <= r ? 1 : 0), true);
    }

    /// <summary>One half of a hard diagonal mask: the triangle on one side of
    /// the y = x line (y above it if `topLeft`), held back by `gap`. A masked
    /// image draws only its own triangle, so two halves with mirrored gradients
    /// compose a gradient split along the diagonal.</summary>
    public static Sprite MaskTriangle(float size, bool topLeft, float gap)
    {
        int ms = Mathf.RoundToInt(size * Ppu);
        float g = gap * Ppu;
        // Pixel centres exactly on y = x pass neither test, so with gap 0 the diagonal pixels are
        // blank in both halves. A positive gap widens that clear strip to |y − x| ≤ g.
        return Make($"masktri{ms}_{(topLeft ? 1 : 0)}_{Mathf.RoundToInt(g)}", ms, ms,
            (x, y) => new Color(1, 1, 1, (topLeft ? y - x : x - y) > g ? 1 : 0), true);
    }

    /// <summary>A diagonal stripe of `width` along the x = y line of a square,
    /// faded out within `inset` of either end.</summary>
    public static Sprite Diagonal(float size, float width, float inset, Color c)
    {
        int n = Mathf.RoundToInt(size * Ppu);
        float w = width * Ppu / 2f, ins = inset * Ppu;
        // Width is keyed in tenths of a pixel.
        return Make($"diag{n}_{Mathf.RoundToInt(w * 10)}_{Mathf.RoundToInt(ins)}_{ColorUtility.ToHtmlStringRGBA(c)}", n, n, (x, y) =>
        {
            // d is the perpendicular distance to y = x; t is the position along the diagonal.
            float d = Mathf.Abs(x - y) / 1.41421f;
            float t = (x + y) / 2f;
            // Coverage fades over 4 pixels past inset at each end. With inset 4 pixels, t = 6
            // gives half coverage.
            float cov = Mathf.Clamp01(w - d + 0.5f) * Mathf.Clamp01((Mathf.Min(t, n - t) - ins) / 4f);
            return new Color(c.r, c.g, c.b, c.a * cov);
        }, true);
    }

    /// <summary>An almond eye with a round pupil. `slashed` crosses out the
    /// anti-diagonal (the visibility-off state) in the same outlined style.</summary>
    public static Sprite Eye(float size, bool slashed)
    {
        int n = Mathf.RoundToInt(size * Ppu);
        float cx = n / 2f, half = n * 0.46f, hh = n * 0.27f, t = 1.5f;
        return Make($"eye{n}_{(slashed ? 1 : 0)}", n, n, (x, y) =>
        {
            float dx = x - cx, dy = y - cx;
            // A parabola: half-height hh at the centre, zero at |dx| = half.
            float env = hh * (1f - (dx / half) * (dx / half));
            float outline = Mathf.Abs(Mathf.Abs(dy) - env);
            float a = Mathf.Abs(dx) <= half ? Mathf.Clamp01(t - outline + 0.5f) : 0f;
            float p = Mathf.Clamp01(n * 0.13f - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
            a = Mathf.Max(a, p);
            if (slashed)
            {
                // Cut the almond back from the diagonal first; a one-pixel X
                // over the round iris looks like a speck, not a slash.
                float d1 = Mathf.Abs(dx + dy) / 1.41421f, d2 = Mathf.Abs(dx - dy) / 1.41421f;
                // The slash follows dx + dy = 0 and stops 0.45 n from the centre on either side,
                // 14.4 pixels for n = 32.
                float cut = (d2 < n * 0.45f) ? Mathf.Clamp01(t - d1 + 0.5f) : 0f;
                // keep clears the almond within 2.2 stroke widths of the slash, opening a gap on
                // both sides of it.
                float keep = (d2 < n * 0.45f) ? Mathf.Clamp01(d1 - t * 2.2f + 0.5f) : 1f;
                a = Mathf.Max(a * keep, cut);
            }
            return new Color(1, 1, 1, a);
        });
    }

    static Material clip;
    /// <summary>UI/Default material with UI alpha clipping enabled, so
    /// transparent fragments are discarded.</summary>
    public static Material ClipMaterial
    {
        get
        {
            if (clip == null)
            {
                // Created once on first use, so the first caller must be on the main thread.
                clip = new Material(Shader.Find("UI/Default"));
                clip.name = "rhui_ui_alphaclip";
                clip.EnableKeyword("UNITY_UI_ALPHACLIP");
            }
            return clip;
        }
    }

    /// <summary>A radial gradient disc: `inner` near a point just above the
    /// centre, turning to `outer` with distance from it.</summary>
    public static Sprite RadialDisc(float size, Color inner, Color outer)
    {
        Note("RadialDisc", size, inner, outer);
        int n = Mathf.RoundToInt(size * Ppu); float r = n / 2f;
        return Make($"rdisc{n}_{ColorUtility.ToHtmlStringRGB(inner)}_{ColorUtility.ToHtmlStringRGB(outer)}", n, n, (x, y) =>
        {
            var c = new Vector2(x, y);
            float d = Vector2.Distance(c, new Vector2(r, r));
            // The light spot sits 0.2 r above the centre and reaches outer at 1.4 r from it. With
            // r 20, the bottom edge centre is 24 away, so v = 0.86.
            float v = Mathf.Clamp01(Vector2.Distance(c, new Vector2(r, r * 1.2f)) / (r * 1.4f));
            var col = Color.Lerp(inner, outer, v);
            col.a = Mathf.Clamp01(r - d + 0.5f);
            return col;
        });
    }

    /// <summary>Horizontal translucent gradient with a gradual right edge.</summary>
    public static Sprite HFade(float w, float h, Color c, float mid, float end)
    {
        Note("HFade", w, h, c, mid, end);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.Max(1, Mathf.RoundToInt(h * Ppu));
        return Make($"hfade{pw}x{ph}_{ColorUtility.ToHtmlStringRGBA(c)}_{mid}_{end}", pw, ph, (x, y) =>
        {
            float u = x / pw;
            // Alpha runs from c.a to mid over the left 70% of the width, then from mid to end over
            // the last 30%. With pw 100, x = 35 is halfway from c.a to mid.
            float a = u < 0.7f ? Mathf.Lerp(c.a, mid, u / 0.7f) : Mathf.Lerp(mid, end, (u - 0.7f) / 0.3f);
            return new Color(c.r, c.g, c.b, a);
        }, true);
    }

    /// <summary>Horizontal blend from one color at the left to another at the
    /// right.</summary>
    public static Sprite HGradient(float w, float h, Color left, Color right)
    {
        Note("HGradient", w, h, left, right);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.Max(1, Mathf.RoundToInt(h * Ppu));
        return Make($"hgrad{pw}x{ph}_{ColorUtility.ToHtmlStringRGBA(left)}_{ColorUtility.ToHtmlStringRGBA(right)}", pw, ph,
            (x, y) => Color.Lerp(left, right, x / pw), true);
    }

    /// <summary>An HFade clipped to a rounded rect of radius `r`.</summary>
    public static Sprite HFadeRound(float w, float h, float r, Color c, float mid, float end)
    {
        Note("HFadeRound", w, h, r, c, mid, end);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.Max(1, Mathf.RoundToInt(h * Ppu));
        float pr = r * Ppu;
        return Make($"hfader{pw}x{ph}_{pr}_{ColorUtility.ToHtmlStringRGBA(c)}_{mid}_{end}", pw, ph, (x, y) =>
        {
            float u = x / pw;
            float a = u < 0.7f ? Mathf.Lerp(c.a, mid, u / 0.7f) : Mathf.Lerp(mid, end, (u - 0.7f) / 0.3f);
            // The same fade, multiplied by rounded-rect coverage.
            return new Color(c.r, c.g, c.b, a * Mathf.Clamp01(RoundDepth(x, y, pw, ph, pr) + 0.5f));
        });
    }

    /// <summary>Soft black inner shadow of a rounded rect: darkest at the rim,
    /// falling off over `spread`, with a wider band along the top edge.</summary>
    public static Sprite InsetShadow(float w, float h, float r, float spread)
    {
        Note("InsetShadow", w, h, r, spread);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.RoundToInt(h * Ppu);
        float pr = r * Ppu, ps = spread * Ppu;
        // The margin covers radius plus spread, so in the centre columns both shadow terms depend
        // on y alone and every row can be copied.
        return Make($"inset{pw}x{ph}_{pr}_{ps}", pw, ph, (x, y) =>
        {
            float depth = RoundDepth(x, y, pw, ph, pr);
            // Nothing is drawn outside the rounded rect.
            if (depth < 0) return Color.clear;
            // Row 0 is the bottom of the texture, so ph − y measures down from the top edge. This
            // band runs along the top, 1.9 times the spread deep.
            float fromTop = ph - y;
            float spread2 = ps * 1.9f;
            float rim = Mathf.Pow(1f - Mathf.Clamp01(depth / ps), 2f) * 0.75f;
            float topBand = Mathf.Pow(1f - Mathf.Clamp01(fromTop / spread2), 2f) * 0.6f;
            float a = Mathf.Clamp01(Mathf.Max(rim, topBand)) * Mathf.Clamp01(depth + 0.5f);
            return new Color(0, 0, 0, a);
        }, false, Flat(pr + ps), true);
    }

    /// <summary>Horizontal rule: transparent far horizontally, peaking in the middle.</summary>
    public static Sprite HRule(float w, float h = 1f)
    {
        var gt = GoldTop; var gb = GoldBottom; // gold rule takes the current gradient
        // The theme check comes before Note, so a theme-supplied rule leaves no recipe pending.
        if (PovTheme.Active) { var pov = PovTheme.Rule(w, h); if (pov != null) return pov; }
        Note("HRule", w, h);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.Max(1, Mathf.RoundToInt(h * Ppu));
        // The key gets the gold suffix whenever the top colour is not exactly the base, which a
        // Fade alone can cause. During a replay GoldTop is read on the replaying thread, so a
        // prepared entry matches only draws made under the same gradient.
        return Make($"hrule{pw}x{ph}{GoldKey(gt)}", pw, ph, (x, y) =>
        {
            // t is 0 at the centre and 1 at both ends. With pw 200, x = 170 gives t 0.7, where the
            // fade to transparent begins.
            float t = Mathf.Abs(x / pw - 0.5f) * 2f;
            var col = t < 0.7f ? Color.Lerp(gt, gb, t / 0.7f) : gb; // centre light, ends dark
            col.a = t < 0.7f ? 1f : Mathf.Lerp(1f, 0f, (t - 0.7f) / 0.3f);
            return col;
        }, true);
    }

    /// <summary>Vertical rule: gold centred, fading toward top and bottom down
    /// to `floor` opacity; a positive `floor` still closes to transparent in
    /// the last few pixels at each end.</summary>
    public static Sprite VRule(float w, float h, float floor = 0f)
    {
        var gt = GoldTop; var gb = GoldBottom;
        Note("VRule", w, h, floor);
        int pw = Mathf.Max(1, Mathf.RoundToInt(w * Ppu)), ph = Mathf.RoundToInt(h * Ppu);
        // Floor is keyed in hundredths, so floors within 0.005 of each other share a sprite.
        return Make($"vrule{pw}x{ph}_{Mathf.RoundToInt(floor * 100)}{GoldKey(gt)}", pw, ph, (x, y) =>
        {
            float fromCentre = Mathf.Abs(y / ph - 0.5f) * 2f;
            var col = Color.Lerp(gt, gb, Mathf.Clamp01(fromCentre / 0.7f));
            // Alpha stays 1 while fromCentre < 0.3 (the centre 30% of the height) and eases to
            // floor at the ends.
            col.a = Mathf.Lerp(floor, 1f, Mathf.SmoothStep(1f, 0f, Mathf.Clamp01((fromCentre - 0.3f) / 0.7f)));
            // Ramps to zero over the last 4 pixels at each end.
            if (floor > 0f) col.a *= Mathf.Clamp01((ph * 0.5f - Mathf.Abs(y - ph * 0.5f)) / 4f);
            return col;
        }, true);
    }

    // ---------- Gear: an 8-lobed cog ----------
    /// <summary>White cog with eight lobes and a round hole, tinted at the call site.</summary>
    public static Sprite Gear(float size)
    {
        int n = Mathf.RoundToInt(size * Ppu); float cc = n / 2f;
        return Make("gear" + n, n, n, (x, y) =>
        {
            var d = new Vector2(x - cc, y - cc);
            float r = d.magnitude;
            float ang = Mathf.Atan2(d.y, d.x);
            // The cosine of eight times the angle gives eight teeth; scaling by 3 sharpens them
            // before the clamp.
            float lobe = Mathf.Clamp01(Mathf.Cos(ang * 8f) * 3f + 0.5f); // 0 in the gaps
            // Outer radius is 0.74 cc in the gaps and 0.98 cc on a tooth.
            float outer = cc * (0.74f + 0.24f * lobe); // spiky outer cut
            float hole = cc * 0.32f;
            float a = Mathf.Clamp01(Mathf.Min(outer - r + 0.5f, r - hole + 0.5f));
            return new Color(1, 1, 1, a);
        });
    }

    // ---------- Disc: a white circle ----------
    /// <summary>A white antialiased disc, tinted at the call site.</summary>
    public static Sprite Disc(float size)
    {
        int n = Mathf.RoundToInt(size * Ppu); float r = n / 2f;
        return Make("disc" + n, n, n, (x, y) =>
            new Color(1, 1, 1, Mathf.Clamp01(r - Vector2.Distance(new Vector2(x, y), new Vector2(r, r)) + 0.5f)));
    }

    // ---------- Bars: three left-aligned rows ----------
    /// <summary>Three horizontal bars, left aligned: 0.07-thick bands at
    /// 0.78/0.5/0.22 of the height with lengths 0.84/0.62/0.4.</summary>
    public static Sprite Bars(float size)
    {
        int n = Mathf.RoundToInt(size * Ppu);
        float[] cy = { 0.78f, 0.5f, 0.22f }, len = { 0.84f, 0.62f, 0.4f };
        return Make("bars" + n, n, n, (x, y) =>
        {
            float u = (x + 0.5f) / n, v = (y + 0.5f) / n, a = 0f;
            for (int i = 0; i < 3; i++)
                a = Mathf.Max(a, Mathf.Clamp01((0.07f - Mathf.Abs(v - cy[i])) * n + 0.5f)
                    * Mathf.Clamp01((u - 0.08f) * n + 0.5f) * Mathf.Clamp01((0.08f + len[i] - u) * n + 0.5f));
            return new Color(1, 1, 1, a); // white mask; the caller tints
        });
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is the lid bar or the handle. The handle keeps its
    /// top strip (v ≥ 0.87) and two posts, leaving a hole between them.
    /// </summary>
    static bool TrashLid(float u, float v) =>
        v >= 0.73f && v <= 0.82f && u >= 0.1f && u <= 0.9f || // lid bar
            (v > 0.82f && v <= 0.94f && u >= 0.37f && u <= 0.63f && // handle
                (v >= 0.87f || u <= 0.44f || u >= 0.56f));

    static bool TrashBin(float u, float v)
    {
        if (v < 0.06f || v > 0.67f) return false;
        // Half-width grows from 0.27 at the foot to 0.35 at the top.
        float t = Mathf.Lerp(0.27f, 0.35f, (v - 0.06f) / 0.61f); // tapered bin body
        if (Mathf.Abs(u - 0.5f) > t) return false;
        // Two vertical slots 0.07 wide, at u 0.39 and 0.61, cut through the middle of the body.
        return !(v > 0.16f && v < 0.57f &&
            (Mathf.Abs(u - 0.39f) < 0.035f || Mathf.Abs(u - 0.61f) < 0.035f)); // two slots
    }

    /// <summary>A tapered bin under a lid with a handle, as a white mask
    /// tinted at the call site.</summary>
    public static Sprite TrashCan(float size)
    {
        int n = Mathf.RoundToInt(size * Ppu);
        return Make("trash" + n, n, n, (x, y) =>
        {
            // Alpha comes in steps of 1/16.
            int hits = 0; // 4x4 coverage so edges paint at sprite resolution
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++)
                if (TrashLid((x + (i + 0.5f) / 4f) / n, (y + (j + 0.5f) / 4f) / n) ||
                    TrashBin((x + (i + 0.5f) / 4f) / n, (y + (j + 0.5f) / 4f) / n)) hits++;
            return new Color(1, 1, 1, hits / 16f);
        });
    }

    /// <summary>An upward arrowhead with a notched base, as a white mask.</summary>
    public static Sprite Arrow(float size)
    {
        int n = Mathf.RoundToInt(size * Ppu);
        var tip = new Vector2(0.5f, 0.96f); var r = new Vector2(0.88f, 0.06f);
        var notch = new Vector2(0.5f, 0.32f); var l = new Vector2(0.12f, 0.06f);
        return Make("arrow" + n, n, n, (x, y) =>
        {
            int hits = 0;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++)
            {
                var p = new Vector2((x + (i + 0.5f) / 4f) / n, (y + (j + 0.5f) / 4f) / n);
                // Two triangles share the tip–notch edge; their union is the arrowhead with its
                // base notched up to v 0.32.
                if (Tri(p, tip, r, notch) || Tri(p, tip, notch, l)) hits++;
            }
            return new Color(1, 1, 1, hits / 16f); // white mask; the caller tints
        });
    }

    // ---------- Emblems and map marks: gold line art over a dark halo ----------
    static float RingDist(Vector2 p, float r) => Mathf.Abs(p.magnitude - r);

    /// <summary>
    /// Distance from p to the lines |x| + |y| = s: the L1 gap times 1/√2.
    /// </summary>
    static float DiamondDist(Vector2 p, float s) => Mathf.Abs(Mathf.Abs(p.x) + Mathf.Abs(p.y) - s) * 0.7071f;

    static float Segment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return Vector2.Distance(p, a + ab * u);
    }

    static bool Inside(Vector2 p, Vector2[] poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        return inside;
    }

    static float PolyDist(Vector2 p, Vector2[] poly)
    {
        // 9 exceeds any distance in the unit square the shapes use, so it stands for "no edge
        // yet".
        float d = 9f;
        // j trails i, so the closing edge from the last point back to the first is included.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            d = Mathf.Min(d, Segment(p, poly[j], poly[i]));
        return d;
    }

    /// <summary>Distance to an arch outline: two sides from `bottom` to `top`
    /// and a half circle of radius `hw` above.</summary>
    static float ArchDist(Vector2 p, float cx, float bottom, float hw, float top)
    {
        float d = Mathf.Min(Segment(p, new Vector2(cx - hw, bottom), new Vector2(cx - hw, top)),
            Segment(p, new Vector2(cx + hw, bottom), new Vector2(cx + hw, top)));
        var q = p - new Vector2(cx, top);
        // The half circle only counts above the top of the sides.
        if (q.y >= 0f) d = Mathf.Min(d, Mathf.Abs(q.magnitude - hw));
        return d;
    }

    static bool InArch(Vector2 p, float bottom, float hw, float top) =>
        Mathf.Abs(p.x) < hw && p.y > bottom && (p.y < top || (p - new Vector2(0f, top)).magnitude < hw);

    /// <summary>A gold line emblem (`save`, `loading`, or a ringed compass by
    /// default) over a soft dark halo.</summary>
    public static Sprite Emblem(string kind, float size)
    {
        int n = Mathf.RoundToInt(size * Ppu);
        // Stroke width in unit coordinates is 4.4 pixels, but at least 0.05 of the icon. With n =
        // 40, px is 0.025 and w = 0.11.
        float px = 1f / n, w = Mathf.Max(0.05f, 2.2f * px * 2f), halo = 2.2f * px * 2f;
        // A filled diamond: zero inside, so the core test paints it solid.
        float Diamond(Vector2 p, float s) => Mathf.Max(0f, (Mathf.Abs(p.x) + Mathf.Abs(p.y) - s) * 0.7071f - w / 2f);
        float Dist(Vector2 p)
        {
            switch (kind)
            {
                case "save":
                    return Mathf.Min(RingDist(p, 0.4f), Mathf.Min(DiamondDist(p, 0.2f), Diamond(p, 0.05f)));
                case "loading":
                    float ang = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
                    // 9 marks "far", leaving the ring open between 50 and 80 degrees.
                    float arc = ang > 50f && ang < 80f ? 9f : RingDist(p, 0.38f);
                    float studs = 9f;
                    foreach (var stud in new[] { new Vector2(0f, 0.38f), new Vector2(0.38f, 0f), new Vector2(0f, -0.38f), new Vector2(-0.38f, 0f) })
                        studs = Mathf.Min(studs, Diamond(p - stud, 0.045f));
                    return Mathf.Min(arc, Mathf.Min(studs, Diamond(p, 0.13f)));
                default:
                    float spokes = Mathf.Min(
                        Mathf.Min(Segment(p, new Vector2(0f, 0.3f), new Vector2(0f, 0.46f)), Segment(p, new Vector2(0f, -0.3f), new Vector2(0f, -0.46f))),
                        Mathf.Min(Segment(p, new Vector2(0.3f, 0f), new Vector2(0.46f, 0f)), Segment(p, new Vector2(-0.3f, 0f), new Vector2(-0.46f, 0f))));
                    return Mathf.Min(RingDist(p, 0.27f), Mathf.Min(spokes, Diamond(p, 0.12f)));
            }
        }
        return Make($"emblem_{kind}_{n}", n, n, (x, y) =>
        {
            float d = Dist(new Vector2((x + 0.5f) / n - 0.5f, (y + 0.5f) / n - 0.5f));
            float core = Mathf.Clamp01((w / 2f - d) / px + 0.5f);
            float glow = Mathf.Clamp01((w / 2f + halo - d) / px + 0.5f) * 0.55f;
            // Always the base gold, so the key carries no gold suffix.
            var gold = Color.Lerp(GoldBottomBase, GoldTopBase, y / n);
            float a = core + glow * (1f - core);
            if (a <= 0f) return Color.clear;
            var col = gold * core + new Color(0.03f, 0.03f, 0.035f, 1f) * (glow * (1f - core));
            // Gold over the dark halo is summed premultiplied, then divided by alpha. A halo-only
            // pixel at full glow has alpha 0.55 and the dark colour.
            return new Color(col.r / a, col.g / a, col.b / a, a);
        });
    }

    /// <summary>A map marker of the given `kind` (crypt, sunken, cave, mine,
    /// camp, tar, or a gem by default): gold outline, dark or `tint` fill, and
    /// a dark halo.</summary>
    public static Sprite MapMark(string kind, float size, Color tint)
    {
        int n = Mathf.RoundToInt(size * Ppu);
        // Stroke is 4.8 pixels, but at least 0.06 of the marker.
        float px = 1f / n, w = Mathf.Max(0.06f, 2.4f * px * 2f), halo = 2.4f * px * 2f;
        var dark = new Color(0.05f, 0.05f, 0.06f, 1f);
        System.Func<Vector2, (float dist, float fill, Color color)> shape;
        switch (kind)
        {
            case "crypt":
                shape = p => (Mathf.Min(ArchDist(p, 0f, -0.36f, 0.24f, 0.02f), Segment(p, new Vector2(-0.36f, -0.36f), new Vector2(0.36f, -0.36f))),
                    InArch(p, -0.36f, 0.24f, 0.02f) ? 1f : 0f, dark);
                break;
            case "sunken":
                shape = p => (Mathf.Min(ArchDist(p, 0f, -0.18f, 0.2f, 0.12f),
                        Mathf.Min(Segment(p, new Vector2(-0.38f, -0.26f), new Vector2(0.38f, -0.26f)), Segment(p, new Vector2(-0.3f, -0.38f), new Vector2(0.3f, -0.38f)))),
                    InArch(p, -0.18f, 0.2f, 0.12f) ? 1f : 0f, dark);
                break;
            case "cave":
                var mtn = new[] { new Vector2(-0.42f, -0.32f), new Vector2(-0.08f, 0.34f), new Vector2(0.06f, 0.14f), new Vector2(0.16f, 0.26f), new Vector2(0.42f, -0.32f) };
                shape = p => (PolyDist(p, mtn), InArch(p, -0.32f, 0.13f, -0.12f) ? 1f : 0f, dark);
                break;
            case "mine":
                shape = p => (Mathf.Min(Segment(p, new Vector2(-0.3f, -0.36f), new Vector2(0.22f, 0.24f)),
                    Mathf.Min(Segment(p, new Vector2(-0.06f, 0.36f), new Vector2(0.24f, 0.2f)), Segment(p, new Vector2(0.24f, 0.2f), new Vector2(0.38f, -0.1f)))), 0f, dark);
                break;
            case "camp":
                var tent = new[] { new Vector2(-0.38f, -0.32f), new Vector2(0f, 0.22f), new Vector2(0.38f, -0.32f) };
                var door = new[] { new Vector2(-0.08f, -0.32f), new Vector2(0f, -0.14f), new Vector2(0.08f, -0.32f) };
                shape = p => (Mathf.Min(PolyDist(p, tent),
                        Mathf.Min(Segment(p, new Vector2(0f, 0.22f), new Vector2(0f, 0.42f)), Segment(p, new Vector2(0f, 0.42f), new Vector2(0.16f, 0.36f)))),
                    Inside(p, door) ? 1f : 0f, dark);
                break;
            case "tar":
                var drop = new[] { new Vector2(-0.2f, 0.02f), new Vector2(0f, 0.4f), new Vector2(0.2f, 0.02f) };
                shape = p =>
                {
                    float body = (p - new Vector2(0f, -0.1f)).magnitude - 0.24f;
                    bool filled = body < 0f || Inside(p, drop);
                    return (Mathf.Min(Mathf.Abs(body), PolyDist(p, drop)), filled ? 1f : 0f, new Color(0.02f, 0.02f, 0.03f, 1f));
                };
                break;
            // Any other kind, unknown ones included, draws the gem, the only shape whose fill
            // takes tint.
            default:
                var gem = new[] { new Vector2(0f, 0.42f), new Vector2(0.3f, 0.12f), new Vector2(0.2f, -0.36f), new Vector2(-0.2f, -0.36f), new Vector2(-0.3f, 0.12f) };
                shape = p => (Mathf.Min(PolyDist(p, gem), Segment(p, new Vector2(-0.3f, 0.12f), new Vector2(0.3f, 0.12f))),
                    Inside(p, gem) ? 1f : 0f, tint);
                break;
        }
        return Make($"mapmark_{kind}_{n}_{ColorUtility.ToHtmlStringRGB(tint)}", n, n, (x, y) =>
        {
            var (d, fill, inner) = shape(new Vector2((x + 0.5f) / n - 0.5f, (y + 0.5f) / n - 0.5f));
            float core = Mathf.Clamp01((w / 2f - d) / px + 0.5f);
            float glow = Mathf.Clamp01((w / 2f + halo - d) / px + 0.5f) * 0.6f;
            var gold = Color.Lerp(GoldBottomBase, GoldTopBase, y / n);
            var under = fill > 0f ? inner : new Color(0.03f, 0.03f, 0.035f, 1f);
            // A filled interior stays fully backed; elsewhere only the halo backs the outline.
            float back = Mathf.Max(fill, glow);
            float a = core + back * (1f - core);
            if (a <= 0f) return Color.clear;
            var col = gold * core + under * (back * (1f - core));
            return new Color(col.r / a, col.g / a, col.b / a, a);
        });
    }

    /// <summary>A circular arrow (a ring open in its upper-left quarter with an
    /// arrowhead at the top), as a white mask.</summary>
    public static Sprite ResetArrow(float size)
    {
        int n = Mathf.RoundToInt(size * Ppu);
        float r = 0.34f, t = 0.11f;
        var c = new Vector2(0.5f, 0.5f);
        var top = c + new Vector2(0f, r);
        // h1 lies 0.2 left of the ring's top point and h2, h3 to its right, so the head points
        // left into the gap.
        var h1 = top + new Vector2(-0.2f, 0f); var h2 = top + new Vector2(0.06f, 0.16f); var h3 = top + new Vector2(0.06f, -0.16f);
        return Make("resetarrow" + n, n, n, (x, y) =>
        {
            int hits = 0;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++)
            {
                var p = new Vector2((x + (i + 0.5f) / 4f) / n, (y + (j + 0.5f) / 4f) / n);
                var d = p - c;
                float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                // && binds tighter than ||, so this is the ring band outside the 90–180 degree
                // gap, or the arrowhead.
                if (Mathf.Abs(d.magnitude - r) < t / 2f && !(ang > 90f && ang < 180f) || Tri(p, h1, h2, h3)) hits++;
            }
            return new Color(1, 1, 1, hits / 16f);
        });
    }

    static bool Tri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
        float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
        float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
        bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
        // Inside when the three edge tests do not disagree in sign, so either winding works and
        // points on an edge count as inside.
        return !(neg && pos);
    }

    /// <summary>An antialiased ring `thick` units wide. `gold` gives it a
    /// vertical gold gradient (white otherwise); `dots` cuts it into dashes,
    /// keeping about 7 of every 16 degrees.</summary>
    public static Sprite Ring(float size, float thick, bool gold = false, bool dots = false)
    {
        var gt = GoldTop; var gb = GoldBottom; // gold ring takes the current gradient
        Note("Ring", size, thick, gold, dots);
        int n = Mathf.RoundToInt(size * Ppu);
        // r = n/2 − 0.5 keeps the outer antialiased edge inside the texture; the inner edge sits t
        // pixels further in.
        float r = n / 2f - 0.5f, t = thick * Ppu;
        return Make($"ring{n}_{t}_{gold}_{dots}{GoldKey(gt)}", n, n, (x, y) =>
        {
            var d = new Vector2(x - n / 2f, y - n / 2f);
            float dist = d.magnitude;
            float a = Mathf.Clamp01(Mathf.Min(r - dist + 0.5f, dist - (r - t) + 0.5f));
            // The angle is shifted to 0..360, with 0 pointing to −x. 360 is not a multiple of 16,
            // so the dash at 352..359 runs into the one at 0..7, giving a longer dash on the left
            // side.
            if (dots && ((Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg + 180f) % 16f) > 7f) a = 0f;
            var col = gold ? Color.Lerp(gb, gt, y / n) : Color.white;
            col.a = a;
            return col;
        });
    }

    /// <summary>A wide three-stop gradient pill: `dark` left, `mid` at 60%,
    /// `bright` at the right, lightened a little over its upper half.</summary>
    public static Sprite GradientPill(float w, float h, Color dark, Color mid, Color bright)
    {
        Note("GradientPill", w, h, dark, mid, bright);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.RoundToInt(h * Ppu);
        float r = ph / 2f;
        return Make($"gpill{pw}x{ph}_{ColorUtility.ToHtmlStringRGBA(dark)}_{ColorUtility.ToHtmlStringRGBA(mid)}_{ColorUtility.ToHtmlStringRGBA(bright)}", pw, ph, (x, y) =>
        {
            // The capsule is the distance to the nearest point of the centre line from x = r to pw
            // − r.
            float ccx = Mathf.Clamp(x, r, pw - r);
            float a = Mathf.Clamp01(r - Vector2.Distance(new Vector2(x, y), new Vector2(ccx, r)) + 0.5f);
            float t = x / pw;
            var col = t < 0.6f ? Color.Lerp(dark, mid, t / 0.6f) : Color.Lerp(mid, bright, (t - 0.6f) / 0.4f);
            // A hard step at mid height, not a blend.
            if (y > ph * 0.5f) col = Color.Lerp(col, Color.white, 0.16f); // soft upper lighting
            col.a = a;
            return col;
        });
    }

    /// <summary>The slide toggle's pill shape.</summary>
    public static Sprite Pill(float w, float h) => SlideToggle.Pill(w, h);

    // ---------- Rounded rect: the inner floating box the gold frame wraps around ----------
    /// <summary>Depth from the rounded-rect boundary: positive inside, with the
    /// corners rounded to radius <paramref name="r"/>; elsewhere the distance
    /// to the nearest edge.</summary>
    static float RoundDepth(float x, float y, float w, float h, float r)
    {
        // ox and oy are how far the point lies past the corner centres. Both positive means it
        // sits in a corner square.
        float ox = Mathf.Max(new[] { r - x, x - (w - r), 0f });
        float oy = Mathf.Max(new[] { r - y, y - (h - r), 0f });
        // With w = h = 40 and r = 8, the pixel centre (1.5, 1.5) is 9.19 from the corner centre,
        // giving depth −1.19, so it is outside.
        if (ox > 0 && oy > 0) return r - Mathf.Sqrt(ox * ox + oy * oy);
        // Otherwise the distance to the nearest straight edge, negative outside.
        return Mathf.Min(Mathf.Min(x, w - x), Mathf.Min(y, h - y));
    }

    /// <summary>Filled rounded rect with a vertical gradient (top color at the
    /// top).</summary>
    public static Sprite RoundRect(float w, float h, float r, Color top, Color bottom)
    {
        Note("RoundRect", w, h, r, top, bottom);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.RoundToInt(h * Ppu);
        // Flat(pr) = ceil(pr) + 3, so a 9.2-pixel radius gives 13-pixel margins.
        float pr = r * Ppu;
        // Beyond the margins, depth depends on x only where it is at least pr + 3, and there alpha
        // is already 1. Every centre pixel therefore depends on y alone, and xFree can copy the
        // band in every row.
        return Make($"rrect{pw}x{ph}_{pr}_{ColorUtility.ToHtmlStringRGBA(top)}" +
            $"_{ColorUtility.ToHtmlStringRGBA(bottom)}", pw, ph, (x, y) =>
        {
            var col = Color.Lerp(bottom, top, y / ph);
            col.a *= Mathf.Clamp01(RoundDepth(x, y, pw, ph, pr) + 0.5f);
            return col;
        }, false, Flat(pr), true); // a solid central plateau each way: built in copied bands
    }

    /// <summary>White antialiased rounded-rect outline, tinted at draw time.</summary>
    public static Sprite RoundRectLine(float w, float h, float r, float t)
    {
        Note("RoundRectLine", w, h, r, t);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.RoundToInt(h * Ppu);
        float pr = r * Ppu, pt = t * Ppu; // pt: stroke thickness in pixels
        // In the centre columns any x-dependent depth exceeds pr + pt + 3, where the stroke is
        // already 0, so all rows copy, margins included.
        return Make($"rrline{pw}x{ph}_{pr}_{pt}", pw, ph, (x, y) =>
        {
            float depth = RoundDepth(x, y, pw, ph, pr);
            return new Color(1, 1, 1, Mathf.Clamp01(Mathf.Min(depth + 0.5f, pt - depth + 0.5f)));
        }, false, Flat(pr + pt), true);
    }

    /// <summary>Antialiased gold outline on a rounded rect, gradient plus alpha
    /// in one bake: opaque over the middle span and fading to `minAlpha` toward
    /// the left and right ends.</summary>
    public static Sprite GoldOutline(float w, float h, float r, float t, float minAlpha)
    {
        var gt = GoldTop; var gb = GoldBottom; // the outline takes the active gradient
        Note("GoldOutline", w, h, r, t, minAlpha);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.RoundToInt(h * Ppu);
        float pr = r * Ppu, pt = t * Ppu;
        // Gradient and alpha change with x across the full width, so margin rows are sampled in
        // full (xFree false). The copied band covers only interior rows, which are clear there.
        return Make($"goldline{pw}x{ph}_{pr}_{pt}_{Mathf.RoundToInt(minAlpha * 100)}{GoldKey(gt)}", pw, ph, (x, y) =>
        {
            float depth = RoundDepth(x, y, pw, ph, pr);
            float stroke = Mathf.Clamp01(Mathf.Min(depth + 0.5f, pt - depth + 0.5f));
            if (stroke <= 0f) return Color.clear;
            float u = Mathf.Abs(x / pw - 0.5f) * 2f;
            var col = Color.Lerp(gt, gb, Mathf.Clamp01(u / 0.7f));
            float span = u < 0.55f ? 1f : Mathf.SmoothStep(1f, 0f, (u - 0.55f) / 0.45f);
            col.a = stroke * Mathf.Lerp(minAlpha, 1f, span);
            return col;
        }, true, Flat(pr + pt), false);
    }

    /// <summary>Rounded rect interior glow: white whose alpha is strongest at
    /// the rim and falls off over `spread` inward.</summary>
    public static Sprite RoundRectGlow(float w, float h, float r, float spread)
    {
        Note("RoundRectGlow", w, h, r, spread);
        int pw = Mathf.RoundToInt(w * Ppu), ph = Mathf.RoundToInt(h * Ppu);
        float pr = r * Ppu, ps = spread * Ppu;
        return Make($"rrglow{pw}x{ph}_{pr}_{ps}", pw, ph, (x, y) =>
        {
            float depth = RoundDepth(x, y, pw, ph, pr);
            float b = depth < 0 ? 0 : Mathf.Pow(1 - Mathf.Clamp01(depth / ps), 2);
            return new Color(1, 1, 1, b * Mathf.Clamp01(depth + 0.5f));
        }, false, Flat(pr + ps), true);
    }

    // ---------- Glyph vectors: slot icons ----------
    static readonly Dictionary<string, float[][]> slotIcons = new Dictionary<string, float[][]>
    {
        // Polylines on a 16x16 grid, rasterised by SlotIcon. A helm.
        ["Head"] = new[] {
            new float[] { 3,7, 3,10, 5,13, 8,14, 11,13, 13,10, 13,7 },
            new float[] { 2,7, 14,7 }, new float[] { 8,7, 8,3 },
            new float[] { 4,7, 4,4 }, new float[] { 12,7, 12,4 }
        },
        // A tunic: shoulder yoke, straight body, a neck notch top center.
        ["Chest"] = new[] {
            new float[] { 4,14, 6,13, 10,13, 12,14, 14,11, 12,9, 12,2, 4,2, 4,9, 2,11, 4,14 },
            new float[] { 6,13, 8,11, 10,13 }, new float[] { 8,11, 8,2 }
        },
        // Two tapered legs joined by a waist bar
        ["Legs"] = new[] {
            new float[] { 4,14, 12,14, 13,2, 9.5f,2, 8,9, 6.5f,2, 3,2, 4,14 },
            new float[] { 4,12, 12,12 }
        },
        // A flowing panel from a clasp at the neck
        ["Cape"] = new[] {
            new float[] { 4,14, 12,14, 14,2, 11,3.5f, 8,2, 5,3.5f, 2,2, 4,14 },
            new float[] { 6,14, 5,8 }, new float[] { 10,14, 11,8 }
        },
        // A belt with a square buckle
        ["Belt"] = new[] {
            new float[] { 1,10, 6,10 }, new float[] { 10,10, 15,10 }, new float[] { 1,6, 6,6 },
            new float[] { 10,6, 15,6 }, new float[] { 6,12, 10,12, 10,4, 6,4, 6,12 },
            new float[] { 6,8, 10,8 }
        },
        // A charm on a loop
        ["Trinket"] = new[] {
            new float[] { 4,15, 8,8.5f, 12,15 }, new float[] { 8,8.5f, 11,5, 8,1.5f, 5,5, 8,8.5f }, new float[] { 5,5, 11,5 }
        },
        ["Quiver"] = new[] {
            new float[] { 5,2, 11,2, 12,10, 4,10, 5,2 }, new float[] { 6,10, 5,14 }, new float[] { 8,10, 8,15 }, new float[] { 10,10, 11,14 }
        },
        ["Charm"] = new[] { Circle(8, 8, 5.5f), new float[] { 8, 11, 10.5f, 8, 8, 5, 5.5f, 8, 8, 11 } },
        ["Key"] = new[] { Circle(5.5f, 10.5f, 3.2f), new float[] { 7.8f, 8.2f, 14, 2 }, new float[] { 11.2f, 4.8f, 13.4f, 7 }, new float[] { 13, 3, 15, 5 } },
        ["Coins"] = new[] { Circle(6.5f, 10, 4.5f), Circle(10.5f, 5.5f, 4) },
        ["Food"] = new[] { Circle(8, 7, 5.5f), new float[] { 8, 12.5f, 8, 15 }, new float[] { 8, 13.5f, 11.5f, 15 } },
        ["Ring"] = new[] { Circle(8, 6.5f, 5), new float[] { 5.5f, 11, 8, 15, 10.5f, 11, 5.5f, 11 } },
        ["Hand"] = new[] { new float[] { 5,2, 5,14 }, new float[] { 8,2, 8,15 }, new float[] { 11,2, 11,14 }, new float[] { 5,2, 11,2 }, new float[] { 11,6, 14,9 } },
        // A kit bag that closes with a drawstring
        ["Utility"] = new[] { new float[] { 4,10, 3,3, 13,3, 12,10, 4,10 }, new float[] { 6,10, 8,14, 10,10 } },
        // A closed book with its title band
        ["Tome"] = new[] { new float[] { 3,2, 3,14, 13,14, 13,2, 3,2 }, new float[] { 5.5f,2, 5.5f,14 }, new float[] { 8,10.5f, 11,10.5f }, new float[] { 8,7, 11,7 } },
        ["Earring"] = new[] { new float[] { 8, 15, 10.5f, 14, 10.5f, 12, 8, 10 }, new float[] { 8, 10, 10.5f, 6.5f, 8, 2, 5.5f, 6.5f, 8, 10 } },
        ["Lantern"] = new[] { new float[] { 5, 11, 11, 11, 12, 3, 4, 3, 5, 11 }, new float[] { 6, 11, 8, 15, 10, 11 }, new float[] { 8, 9, 9.5f, 6, 8, 4.5f, 6.5f, 6, 8, 9 } },
        ["Potion"] = new[] { new float[] { 6,14, 10,14 }, new float[] { 7,14, 7,10, 3,4, 4,2, 12,2, 13,4, 9,10, 9,14 }, new float[] { 5,7, 11,7 } },
        ["Heart"] = new[] { new float[] { 8, 2.5f, 2.6f, 8, 1.8f, 10.8f, 3, 13, 5.2f, 13.8f, 7, 13, 8, 11.4f, 9, 13, 10.8f, 13.8f, 13, 13, 14.2f, 10.8f, 13.4f, 8, 8, 2.5f } },
        ["Arrows"] = new[] { new float[] { 3,3, 13,13 }, new float[] { 13,13, 9,13 }, new float[] { 13,13, 13,9 }, new float[] { 3,3, 3,7 }, new float[] { 3,3, 7,3 } },
        ["Axe"] = new[] { new float[] { 5,2, 11,14 }, new float[] { 8.5f,9, 3,8, 2,13, 9,13 } },
        ["Pick"] = new[] { new float[] { 8,2, 8,12 }, new float[] { 2,9, 5,12, 11,12, 14,9 } },
        ["Chisel"] = new[] { new float[] { 6.5f,14, 9.5f,14, 9.5f,6, 8,2, 6.5f,6, 6.5f,14 }, new float[] { 6.5f,10, 9.5f,10 } },
        ["Sow"] = new[] { new float[] { 8,2, 8,9 }, new float[] { 8,9, 4,13, 3,9, 8,7 }, new float[] { 8,9, 12,13, 13,9, 8,7 }, new float[] { 3,2, 13,2 } },
        ["Hoe"] = new[] { new float[] { 4,2, 11,14 }, new float[] { 11,14, 14,13, 14,8 } },
        ["Hammer"] = new[] { new float[] { 8,2, 8,11 }, new float[] { 3,11, 13,11, 13,15, 3,15, 3,11 } },
        ["Rod"] = new[] { new float[] { 3,2, 12,14 }, new float[] { 12,14, 14,8, 14,5, 12,5, 12,7 } },
        ["Curious"] = new[] { new float[] { 4.5f,11, 5.5f,13.5f, 8,14.5f, 10.5f,13.5f, 11.5f,11, 10,9, 8,7.5f, 8,5 }, new float[] { 8,2, 8,2.4f } },
        ["Scythe"] = new[] { new float[] { 4,2, 11,14 }, new float[] { 11,14, 6,15, 2,12, 7,13, 11,14 } }
    };

    static float[] Circle(float cx, float cy, float r)
    {
        var poly = new float[42];
        // 21 points make 20 segments: the last repeats the first, closing the loop in 42 floats.
        for (int i = 0; i <= 20; i++)
        {
            float ang = i * Mathf.PI * 2f / 20f;
            poly[i * 2] = cx + Mathf.Cos(ang) * r;
            poly[i * 2 + 1] = cy + Mathf.Sin(ang) * r;
        }
        return poly;
    }

    /// <summary>Slot icon `name` as a white, gold-tintable mask; `weight` is the
    /// stroke half-width in 16-grid units.</summary>
    public static Sprite SlotIcon(string name, float size, float weight = 0.62f)
    {
        // An unknown or null name returns null rather than throwing.
        if (name == null || !slotIcons.TryGetValue(name, out var lines)) return null;
        int n = Mathf.RoundToInt(size * Ppu);
        // half is in pixels. Size 16 gives n 32 and scale 2, so the default weight is a 1.24-pixel
        // half-width.
        float scale = n / 16f, half = weight * scale;
        return Make($"sloticon_{name}_{n}_{Mathf.RoundToInt(weight * 100)}", n, n, (x, y) =>
        {
            float dist = 99f;
            var p = new Vector2(x, y);
            foreach (var segment in lines)
                for (int i = 0; i + 3 < segment.Length; i += 2)
                {
                    var a = new Vector2(segment[i] * scale, segment[i + 1] * scale);
                    var ab = new Vector2(segment[i + 2] * scale, segment[i + 3] * scale) - a;
                    // The floor keeps a zero-length segment from dividing by zero; such a segment
                    // draws a dot at a.
                    float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
                    dist = Mathf.Min(dist, Vector2.Distance(p, a + ab * u));
                }
            return new Color(1f, 1f, 1f, Mathf.Clamp01(half - dist + 0.5f));
        });
    }

    // ---------- Futhark rune vectors ----------
    // Segment lists (x1, y1, x2, y2) on a 10x14 grid (x right, y up from the
    // stone's foot). Elder futhark forms plus a sword glyph.
    static readonly Dictionary<string, float[]> runes = new Dictionary<string, float[]>
    {
        ["hagalaz"] = new[] { 2f, 1f, 2f, 13f, 8f, 1f, 8f, 13f, 2f, 9f, 8f, 5f },
        ["sowilo"] = new[] { 7f, 13f, 3f, 9f, 3f, 9f, 7f, 5f, 7f, 5f, 3f, 1f },
        ["ehwaz"] = new[] { 2f, 1f, 2f, 13f, 8f, 1f, 8f, 13f, 2f, 13f, 5f, 9f, 5f, 9f, 8f, 13f },
        ["algiz"] = new[] { 5f, 1f, 5f, 13f, 5f, 7f, 1f, 13f, 5f, 7f, 9f, 13f },
        // A sword: blade, crossguard and grip.
        ["sword"] = new[] { 5f, 3f, 5f, 14f, 2.5f, 4f, 7.5f, 4f, 5f, 0.5f, 5f, 3f },
        ["mannaz"] = new[] { 2f, 1f, 2f, 13f, 8f, 1f, 8f, 13f, 2f, 13f, 8f, 8f, 8f, 13f, 2f, 8f }
    };

    /// <summary>Futhark rune `name` as a white, gold-tintable mask, `h` units
    /// tall (width 10/14 of it); line weight scales with the size.</summary>
    public static Sprite Rune(string name, float h)
    {
        // An unknown name throws KeyNotFoundException here, unlike SlotIcon.
        float[] seg = runes[name];
        int n = Mathf.RoundToInt(h * Ppu), pw = Mathf.RoundToInt(h * Ppu * 10f / 14f);
        // half comes from h, not the grid. h 14 gives n 28, pw 20 and a 1.4-pixel half-width.
        float sx = pw / 10f, sy = n / 14f, half = 1.4f * h / 14f;
        return Make($"rune_{name}_{n}", pw, n, (x, y) =>
        {
            float dist = 99f;
            for (int i = 0; i < seg.Length; i += 4)
            {
                var a = new Vector2(seg[i] * sx, seg[i + 1] * sy);
                var b = new Vector2(seg[i + 2] * sx, seg[i + 3] * sy);
                var p = new Vector2(x, y);
                var ab = b - a;
                float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
                dist = Mathf.Min(dist, Vector2.Distance(p, a + ab * u));
            }
            return new Color(1, 1, 1, Mathf.Clamp01(half - dist + 0.5f));
        });
    }
}
