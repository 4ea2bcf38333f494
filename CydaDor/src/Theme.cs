/*
 * Generates the UI look at runtime. Build scales a base palette by the clamped brightness setting,
 * then fills the public sprite fields, mostly by computing every texel from signed distances to
 * rounded rectangles, segments and circles and layering them with Over, and in places by reworking
 * PNG art from the mod's art folder. Each builder fills a Color array, wraps it with NewTex and
 * returns a sprite, most with 9-slice borders so they stretch over panels, slots, buttons and
 * bars. The sprite fields stay null until Build runs, and Build must lift Panel, Panel2 and Inset
 * before any builder reads them. AddFrame and RuneFont attach the optional frame and rune label to
 * a live panel.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;

namespace CydaDor
{
    public static class Theme
    {
        // leather dark iron
        static readonly Color PanelBase = Hex("#17191b");
        /// <summary>
        /// Builders never read the base shades directly; Build scales them by the brightness factor
        /// into Panel, Panel2 and Inset, and the builders use those.
        /// </summary>
        static readonly Color Panel2Base = Hex("#1e2124");
        static readonly Color InsetBase = Hex("#0f1112");
        /// <summary>
        /// Rewritten on every Build call, so they only hold the lifted palette after Build has run.
        /// </summary>
        public static Color Panel, Panel2, Inset;
        /// <summary>
        /// These edge, text and accent colours are fixed and are not scaled by brightness.
        /// </summary>
        public static readonly Color Edge = Hex("#7b8288");
        public static readonly Color EdgeHi = Hex("#b7bec4");
        public static readonly Color EdgeDark = Hex("#08090a");
        public static readonly Color Text = Hex("#e4e6e8");
        public static readonly Color Muted = Hex("#969ca2");
        public static readonly Color Accent = Hex("#b8946a");

        /// <summary>
        /// Build assigns every one of these; Reset clears only PanelSprite.
        /// </summary>
        public static Sprite FillSprite, PanelSprite, PanelFrameSprite, SlotSprite, SlotSelectedSprite,
            SlotEquippedSprite, ButtonSprite, ButtonHoverSprite, ButtonPressedSprite, ButtonDisabledSprite,
            BarFillSprite, BarBackSprite, DividerSprite, YggdrasilSprite, KnotSprite,
            FieldSprite, RowSprite, RuneSprite, RuneGlowSprite, CircleSprite, MinimapRingSprite;

        /// <summary>
        /// Incremented at the start of each Build, before the sprites are rebuilt.
        /// </summary>
        public static int Version;

        /// <summary>
        /// Supersampling factor of the knot frame: its 96-texel canvas covers S / FrameSS = 48
        /// layout units, and BuildKnotFrame halves each texel coordinate to match.
        /// </summary>
        const int FrameSS = 2;
        /// <summary>
        /// AddFrame pushes the frame's offsets out by this amount on every side, and BuildKnotFrame
        /// uses the same value to inset its outer rim line.
        /// </summary>
        public const float FrameOverhang = 6f;
        static TMP_FontAsset runeFont;
        /// <summary>
        /// Set on the first lookup, but the getter searches again whenever the cached font is still
        /// null, so a font that is never found is searched for on every access.
        /// </summary>
        static bool runeFontLooked;
        /// <summary>
        /// When false, AddFrame removes earlier frame objects and adds nothing.
        /// </summary>
        public static bool UseKnotFrame = false;

        /// <summary>
        /// The sprites are baked into textures here, so a change to the brightness or opacity
        /// settings has no visible effect until Build runs again.
        /// </summary>
        public static void Build()
        {
            Version++;
            // With k = 2.5, a channel of 0.1 becomes 0.25, while a channel of 0.5 would clamp at
            // 1.
            float k = Mathf.Clamp(Plugin.Brightness.Value, 0.5f, 2.5f);
            Panel = Lift(PanelBase, k); Panel2 = Lift(Panel2Base, k); Inset = Lift(InsetBase, k);
            FillSprite = BuildPanelFill();
            PanelSprite = BuildSoftPanel();
            PanelFrameSprite = BuildPlankFrame();
            KnotFrameSprite = BuildKnotFrame();
            // BuildRing, BuildCircle and BuildRuneBezel take the square texture size as their
            // argument.
            RingSprite = BuildRing(128);
            // One builder makes all four slot states, so their shapes match and only shading and
            // ring colour differ.
            SlotSprite = BuildEmberSlot(SlotLook.Normal);
            SlotHoverSprite = BuildEmberSlot(SlotLook.Hover);
            SlotSelectedSprite = BuildEmberSlot(SlotLook.Selected);
            SlotEquippedSprite = BuildEmberSlot(SlotLook.Equipped);
            // Normal and Disabled yield fully transparent textures; only Hover and Pressed draw an
            // accent line.
            ButtonSprite = BuildRuneButton(ButtonState.Normal);
            ButtonHoverSprite = BuildRuneButton(ButtonState.Hover);
            ButtonPressedSprite = BuildRuneButton(ButtonState.Pressed);
            ButtonDisabledSprite = BuildRuneButton(ButtonState.Disabled);
            // The key cap reuses the solid Normal button from BuildButton.
            KeySprite = BuildKeyCap();
            AlgizSprite = BuildAlgiz();
            AlgizPlainSprite = BuildAlgiz(halo: false);
            BarGlowSprite = BuildBarGlow();
            BarFillSprite = BuildBaseBarFill();
            BarBackSprite = BuildBaseBarTrough();
            DividerSprite = BuildDividerLine();
            YggdrasilSprite = BuildYggdrasil();
            KnotSprite = BuildKnot();
            FieldSprite = BuildField();
            RowSprite = BuildRow();
            RuneSprite = BuildRune(false);
            RuneGlowSprite = BuildRune(true);
            CircleSprite = BuildCircle(128);
            MinimapRingSprite = BuildRuneBezel(512);
            // Panel gets the clamped opacity as alpha only when Kit.Loaded is true, and only code
            // that reads Panel after this point sees it, because the sprites above are already
            // baked.
            Kit.Load();
            if (Kit.Loaded)
                Panel = new Color(Panel.r, Panel.g, Panel.b,
                    Mathf.Clamp(Plugin.PanelOpacity.Value, 0.3f, 1f));
        }

        /// <summary>
        /// More sprite fields, all assigned by Build.
        /// </summary>
        public static Sprite KeySprite, BarGlowSprite, AlgizSprite, AlgizPlainSprite;
        public static Sprite SlotHoverSprite;
        // 9-slice: dark fill + iron frame + art corners
        static Sprite BuildPanel() { return BuildPanel(true); }
        /// <summary>
        /// Fallback iron frame on a 512x384 canvas. d is the texel distance to the nearest canvas
        /// edge, so the frame is a band of constant width along all four sides, the fill sits
        /// inside it, and corner art is composited last. With withFill false the interior stays
        /// transparent, which BuildPlankFrame relies on.
        /// </summary>
        static Sprite BuildPanel(bool withFill) 
        {
            const int W = 512, H = 384, pad = 84, border = 40, bevel = 6, tick = 20;
            // The art is used only when it is exactly W by H; any other size, or a missing file,
            // skips the corner overlay.
            var art = LoadArt("panel_frame_iron_knot");
            Color[] artPx = art != null && art.width == W && art.height == H ? art.GetPixels() : null;
            var px = new Color[W * H];
            Color iron = Hex("#3d4247"), ironLo = Hex("#2a2e33"), black = Hex("#0b0c0d"), ember = Hex("#a07c4a");
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Integer coordinates make d a whole number, which decides exactly which rows fall
                // in the narrow bands below.
                float d = Mathf.Min(Mathf.Min(x, W - 1 - x), Mathf.Min(y, H - 1 - y));
                // fabric: subtle banded pile, near-static
                float cloth = 1f + 0.035f * Mathf.Sin(x * 0.9f + Mathf.Sin(y * 0.05f) * 3f);
                // The fill starts at border - bevel = 34 texels in, under the last frame rows, so
                // no gap opens between frame and fill.
                Color center = withFill && d >= border - bevel ? new Color(Panel.r * cloth, Panel.g * cloth, Panel.b * cloth, 0.97f) : Color.clear;
                if (d < border)
                {
                    // iron frame: machined bevel
                    float machine = 1f + 0.06f * (Hash(x / 3, y / 3) - 0.5f);
                    // The iron darkens from iron to ironLo across the 40-texel band, and machine
                    // adds about ±3% grain, constant over each 3x3 block.
                    Color metal = Color.Lerp(iron, ironLo, d / border) * machine;
                    metal.a = 1f;
                    Color c = metal;
                    // Bands from the outside in: d 0–3 is a black outline, 4–5 a highlight, 19–21
                    // an ember line (|d - 20| < 1.2), 34–35 a bevel highlight (|d - 34.5| < 1),
                    // and 36–39 a transition toward the interior.
                    if (d < 4) c = black;
                    else if (d < 6) c = Color.Lerp(c, EdgeHi, 0.55f);
                    else if (Mathf.Abs(d - tick) < 1.2f)
                        c = Color.Lerp(c, ember, 0.85f);
                    else if (Mathf.Abs(d - (border - bevel + 0.5f)) < 1.0f)
                        c = Color.Lerp(c, EdgeHi, 0.45f);
                    else if (d >= border - 4f)
                        c = withFill ? Color.Lerp(c, center, (d - (border - 4f)) / 4f) 
                            : new Color(c.r, c.g, c.b, Mathf.Clamp01(1f - (d - (border - 4f)) / 1.5f));
                    // This overrides any alpha set above, leaving only the outermost texel partly
                    // transparent: d = 0 gives 0.5, and every deeper frame texel is opaque.
                    c.a = Mathf.Clamp01(d + 0.5f);
                    // The frame goes over the fill, so where both exist the opaque frame colour
                    // wins.
                    center = Over(c, center);
                }
                if (artPx != null)
                {
                    float ex = Mathf.Min(x, W - 1 - x), ey = Mathf.Min(y, H - 1 - y);
                    // Art touches only the four 84-texel corner squares, where both edge distances
                    // are under pad.
                    if (ex < pad && ey < pad)
                    {
                        Color a = artPx[y * W + x];
                        // Art alpha is boosted fourfold (0.25 becomes 1), then faded toward the
                        // square's inner side: at max(ex, ey) = 62 the factor is 1, at 73 it is
                        // 0.5, and at 84 it is 0.
                        a.a = Mathf.Clamp01(a.a * 4f) * Mathf.Clamp01((pad - Mathf.Max(ex, ey)) / (tick + 2f));
                        center = Over(a, center);
                    }
                }
                px[y * W + x] = center;
            }
            // The uniform 84-texel border equals pad, so the art corners are never stretched.
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H),
                new Vector2(0.5f, 0.5f), 160, 0, SpriteMeshType.FullRect,
                new Vector4(pad, pad, pad, pad));
        }

        /// <summary>
        /// A flat 64x64 tile of the panel colour with a faint ripple that varies with x only, using
        /// the clamped opacity setting as alpha.
        /// </summary>
        static Sprite BuildPanelFill()
        {
            const int SS = 64, pad = 4;
            var px = new Color[SS * SS];
            for (int y = 0; y < SS; y++)
            for (int x = 0; x < SS; x++)
            {
                float cloth = 1f + 0.035f * Mathf.Sin(x * 0.9f);
                var center = new Color(Panel.r * cloth, Panel.g * cloth, Panel.b * cloth, Mathf.Clamp(Plugin.PanelOpacity.Value, 0.3f, 1f));
                px[y * SS + x] = center;
            }
            return Sprite.Create(NewTex(SS, SS, px), new Rect(0, 0, SS, SS),
                new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect,
                new Vector4(pad, pad, pad, pad));
        }

        /// <summary>
        /// Deterministic value in 0..1 for an integer cell. The coordinates are mixed into a bit
        /// pattern, scrambled by a polynomial, masked to 31 bits and divided by 2^31 - 1. Callers
        /// pass x / 3 and y / 3, so each 3x3 texel block shares one value and the grain is coarse
        /// rather than per-pixel.
        /// </summary>
        static float Hash(int x, int y)
        {
            uint n = (uint)(x * 73856093 ^ y * 19349663);
            n = (n << 13) ^ n; return (float)((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 2147483647f;
        }

        static Sprite BuildSlotEquipped()
        {
            const int S = 96, inset = 4, corner = 22;
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float d = RoundRectDist(x + 0.5f, y + 0.5f, inset, inset, S - inset, S - inset, corner);
                Color c = Color.clear;
                if (d < 0f)
                {
                    // g is 1 at the edge and 0 from 9 texels inward, so the wash only tints a band
                    // along the border; at d = -4.5, g = 0.5 and alpha = 0.1.
                    float g = Mathf.Clamp01(1f + d / 9f);
                    c = new Color(Accent.r, Accent.g, Accent.b, 0.4f * g * g);
                    float e = Mathf.Abs(d + 2.5f);
                    // The line colour is the accent pushed 35% toward a warm light; its alpha is 1
                    // within one texel of d = -2.5 and falls to 0 two texels away.
                    if (e < 2f) c = new Color(Mathf.Lerp(Accent.r, 1f, 0.35f),
                                              Mathf.Lerp(Accent.g, 0.85f, 0.35f),
                                              Mathf.Lerp(Accent.b, 0.6f, 0.35f), Mathf.Clamp01(2f - e));
                }
                else if (d < 6f)
                    c = new Color(Accent.r, Accent.g, Accent.b, 0.35f * (1f - d / 6f));
                px[y * S + x] = c;
            }
            return Sprite.Create(NewTex(S, S, px), new Rect(0, 0, S, S),
                new Vector2(0.5f, 0.5f), 150, 0, SpriteMeshType.FullRect, new Vector4(30, 30, 30, 30));
        }

        /// <summary>
        /// Hover gets an EdgeHi ring, Selected an Accent ring twice as wide, and Normal and
        /// Equipped an EdgeDark ring; every state except Normal gets the warm wash.
        /// </summary>
        public enum SlotLook { Normal, Hover, Selected, Equipped }

        /// <summary>
        /// The unselected look is a filled stone with a radial shade and a dark edge band; the
        /// selected look is only an accent outline with a soft inner glow and no fill.
        /// </summary>
        static Sprite BuildSlot(bool selected)
        {
            const int S = 96, inset = 4, corner = 22;
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float d = RoundRectDist(x + 0.5f, y + 0.5f, inset, inset, S - inset, S - inset, corner);
                Color c = Color.clear;
                if (!selected)
                {
                    if (d < 0f)
                    {
                        // n is the distance to the point (48, 55.68), divided by 52.8 and clamped,
                        // so the fill shades from Panel2 near that point to Inset further away.
                        float n = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(48, 48 * 1.16f)) / (48 * 1.1f));
                        c = Color.Lerp(Panel2, Inset, n); c.a = 0.92f;
                        // The last 3 texels inside the edge are pulled 60% toward EdgeDark.
                        if (d > -3f) c = Color.Lerp(c, EdgeDark, 0.6f);
                    }
                    // Antialiases the outline: d = 0 gives half alpha, and outside the shape c is
                    // already clear.
                    c.a *= Mathf.Clamp01(-d + 0.5f);
                }
                else
                {
                    float edge = Mathf.Abs(d + 2.5f);
                    // A sharp line centred 2.5 texels inside the edge, full within 0.6 texels of
                    // it, plus a 0.25-strength tent that peaks 6 texels in and reaches zero at the
                    // edge and 12 texels in.
                    float a = Mathf.Clamp01(1.6f - edge) + Mathf.Clamp01(1f - Mathf.Abs(d + 6f) / 6f) * 0.25f;
                    c = new Color(Accent.r, Accent.g, Accent.b, Mathf.Clamp01(a));
                }
                px[y * S + x] = c;
            }
            return Sprite.Create(NewTex(S, S, px), new Rect(0, 0, S, S),
                new Vector2(0.5f, 0.5f), 150, 0, SpriteMeshType.FullRect, new Vector4(30, 30, 30, 30));
        }

        public enum ButtonState { Normal, Hover, Pressed, Disabled }

        /// <summary>
        /// Solid rounded button whose body fills rows 5 and up, with a drop shadow in the five rows
        /// below cast by the same shape moved 5 texels down. Pressed scales the fill to 75% and
        /// Hover to 110%; Disabled desaturates it by 60% and uses 0.6 alpha. Point filtering
        /// without mipmaps keeps the thin outline hard.
        /// </summary>
        static Sprite BuildButton(ButtonState st)
        {
            const int W = 256, H = 80, corner = 12;
            float tint = st == ButtonState.Pressed ? 0.75f : st == ButtonState.Hover ? 1.10f : 1f;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float d = RoundRectDist(x + 0.5f, y + 0.5f, 0, 5, W, H, corner);
                Color c;
                if (d > 0f)
                {
                    float dd = RoundRectDist(x + 0.5f, y + 0.5f + 5f, 0, 5, W, H, corner);
                    // Under the shifted shape the shadow is 0.45 opaque; beyond it the shadow
                    // loses 0.15 per texel and is gone 3 texels out.
                    c = new Color(0, 0, 0, dd < 0 ? 0.45f : Mathf.Clamp01(0.45f - dd * 0.15f));
                    if (y >= 5) c.a = 0f;
                }
                else
                {
                    c = Panel2 * tint; c.a = 1f;
                    if (st == ButtonState.Disabled) { var g = (c.r + c.g + c.b) / 3; c = Color.Lerp(c, new Color(g, g, g), 0.6f); c.a = 0.6f; }
                    // The outer 2.2 texels become the black outline; Disabled keeps it at 0.6
                    // alpha to match the faded body.
                    if (d > -2.2f) c = new Color(0, 0, 0, st == ButtonState.Disabled ? 0.6f : 1f);
                    c.a *= Mathf.Clamp01(-d + 0.5f);
                }
                px[y * W + x] = c;
            }
            // In Unity's left, bottom, right, top order, the bottom slice of 17 includes the 5
            // shadow rows.
            return Sprite.Create(NewTex(W, H, px, crisp: true), new Rect(0, 0, W, H),
                new Vector2(0.5f, 0.5f), 200, 0, SpriteMeshType.FullRect, new Vector4(16, 17, 16, 14));
        }

        /// <summary>
        /// White rounded row highlight, so its hue comes from the colour it is drawn with. The
        /// first three columns keep full strength, and the rest are scaled to 0.55.
        /// </summary>
        static Sprite BuildRow()
        {
            const int W = 64, H = 32;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // There is no +0.5 offset here, so the edge texel (d = -0.5) gets alpha 0.5 and
                // anything outside gets 0.
                float a = Mathf.Clamp01(-RoundRectDist(x + 0.5f, y + 0.5f, 0, 0, W, H, 5f));
                float l = x < 3 ? 1f : 0.55f;
                px[y * W + x] = new Color(1, 1, 1, a * l);
            }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100, 0,
                SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8));
        }

        // tekstikenttä
        static Sprite BuildField()
        {
            // Inset fill at 0.95 alpha with a 1-texel Edge border; rows 36 to 39 are darkened
            // toward black, from 9% up to 35% at row 39.
            const int W = 64, H = 40;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float d = Mathf.Min(Mathf.Min(x, W - 1 - x), Mathf.Min(y, H - 1 - y));
                Color c = Inset; c.a = 0.95f;
                if (y > H - 5) c = Color.Lerp(c, Color.black, 0.35f * (y - (H - 5)) / 4f);
                if (d < 1f) c = new Color(Edge.r, Edge.g, Edge.b, 0.9f);
                px[y * W + x] = c;
            }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100, 0,
                SpriteMeshType.FullRect, new Vector4(6, 6, 6, 6));
        }

        // HP/EITR/STA täyttöpalkit
        static Sprite BuildBarFill()
        {
            // The grey value depends only on the row. It climbs from 0.72 to 1 by t = 0.625, where
            // t * 1.6 reaches 1, and rows above t = 0.85 are dimmed to 90%. Repeat wrapping and a
            // zero border let the texture tile.
            const int W = 32, H = 16;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            {
                float t = y / (float)(H - 1);
                float g = Mathf.Lerp(0.72f, 1f, Mathf.Clamp01(t * 1.6f)) * (t > 0.85f ? 0.9f : 1f);
                for (int x = 0; x < W; x++) px[y * W + x] = new Color(g, g, g, 1f);
            }
            var tex = NewTex(W, H, px); tex.wrapMode = TextureWrapMode.Repeat;
            return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, Vector4.zero);
        }

        /// <summary>
        /// Trough with a 7-row patterned band at top and bottom and an Inset centre. Along each
        /// band u repeats every 12 texels and is shifted by 0.9 of the band depth, so the stripes
        /// slant. cos(2πu) shapes each stripe, and sin(πw)^0.6 keeps the band brightest in its
        /// middle rows while it mixes dead toward flame.
        /// </summary>
        static Sprite BuildBarBack()
        {
            const int W = 112, H = 32;
            var px = new Color[W * H];
            Color dead = Hex("#2a1e14"), flame = Hex("#b08a5e");
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                Color c = new Color(Inset.r, Inset.g, Inset.b, 0.95f);
                bool top = y >= H - 7, bot = y < 7;
                if (top || bot)
                {
                    float w = ((top ? y - (H - 7) : y) + 0.5f) / 7f;
                    // u is wrapped into 0..1 by hand because C# % keeps the sign of a negative
                    // dividend, which can happen for the first few columns.
                    float u = ((x - 8f) / 12f + w * 0.9f) % 1f; if (u < 0) u += 1;
                    float rune = 0.5f + 0.5f * Mathf.Cos(2f * Mathf.PI * u);
                    float m = Mathf.Pow(Mathf.Sin(Mathf.PI * w), 0.6f);
                    var fc = Color.Lerp(dead, flame, Mathf.Clamp01(0.15f + 0.85f * rune * m)); fc.a = 1f;
                    c = fc;
                }
                px[y * W + x] = c;
            }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8));
        }

        /// <summary>
        /// The vertical term is 0.7 for rows 3 and 4 (|y - 3.5| = 0.5) and zero elsewhere, giving a
        /// two-row line whose alpha ramps up over the first and last 100 columns. The 110-texel
        /// side borders keep those tapers fixed, so only the flat middle stretches.
        /// </summary>
        static Sprite BuildDividerLine()
        {
            const int W = 256, H = 8;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float v = Mathf.Clamp01(Mathf.Min(x, W - 1 - x) / 100f);
                    float gem = Mathf.Clamp01(1.2f - Mathf.Abs(y - (H - 1) / 2f)) * 0.85f * v;
                    px[y * W + x] = new Color(Edge.r, Edge.g, Edge.b, gem);
                }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100, 0,
                SpriteMeshType.FullRect, new Vector4(110, 0, 110, 0));
        }

        /// <summary>
        /// Round 256-texel emblem: a Panel2 disc with a two-tone rim, and, when hub_center loaded,
        /// that art resampled into the inner disc; without the art only the disc and rim are drawn.
        /// </summary>
        static Sprite BuildYggdrasil()
        {
            var art = LoadArt("hub_center");
            const int S = 256;
            var px = new Color[S * S];
            // R = 127 is the outer radius, and the art circle ends 6 texels inside it, at 121.
            float c = (S - 1) / 2f, R = S / 2f - 1, rim = 6f;
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(c, c));
                Color art3d = Color.clear;
                if (art != null && d < R - rim + 1f)
                {
                    float sumR = 0, sumG = 0, sumB = 0;
                    // Each output texel averages a 4x4 grid of bilinear samples, which smooths the
                    // downscale from the art.
                    for (int sy = 0; sy < 4; sy++)
                    for (int sx = 0; sx < 4; sx++)
                    {
                        float nx = ((x + (sx + 0.5f) / 4f) - c) / (R - rim);
                        float ny = ((y + (sy + 0.5f) / 4f) - c) / (R - rim);
                        // nx and ny span -1..1 across the inner disc, and GetPixelBilinear takes
                        // normalised coordinates, so the fixed centre and scale pick the same
                        // region of the art at any art resolution.
                        var cl = art.GetPixelBilinear(0.498f + nx * 0.385f, 0.480f + ny * 0.385f);
                        sumR += cl.r; sumG += cl.g; sumB += cl.b;
                    }
                    // The art alpha fades over the last texel before the rim, antialiasing the
                    // seam.
                    art3d = new Color(sumR / 16f, sumG / 16f, sumB / 16f, Mathf.Clamp01((R - rim) - d + 0.5f));
                }
                // The outer 2 texels are near-black, the next 4 a mix of Edge and EdgeHi, and
                // everything inside them Panel2.
                Color disc = d > R - rim ? (d > R - 2f ? Hex("#0b0c0d") : Color.Lerp(Edge, EdgeHi, 0.4f)) : Panel2;
                disc.a = 1f;
                var outc = Over(art3d, disc);
                // The final alpha cuts the disc at R with a one-texel ramp, replacing the opaque
                // alpha set above.
                outc.a = Mathf.Clamp01(R - d);
                px[y * S + x] = outc;
            }
            return Sprite.Create(NewTex(S, S, px), new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100);
        }

        /// <summary>
        /// A two-row Edge line through cy = 13.5 fades toward both ends, with an Accent diamond (L1
        /// distance under 10) and a smaller Panel2 diamond (under 6) laid over it, each with a
        /// one-texel antialiased edge.
        /// </summary>
        static Sprite BuildKnot()
        {
            const int W = 74, H = 28;
            var px = new Color[W * H];
            float cx = 37, cy = 13.5f;
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float d = Mathf.Abs(x - cx) + Mathf.Abs(y - cy);
                Color c = Color.clear;
                // reuna
                if (Mathf.Abs(y - cy) < 1f)
                    c = new Color(Edge.r, Edge.g, Edge.b, 0.8f * Mathf.Clamp01(1f - Mathf.Abs(x - cx) / cx));
                if (d < 10f) c = Over(new Color(Accent.r, Accent.g, Accent.b, Mathf.Clamp01(10f - d)), c);
                if (d < 6f) c = Over(new Color(Panel2.r, Panel2.g, Panel2.b, Mathf.Clamp01(6f - d)), c);
                px[y * W + x] = c;
            }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100);
        }

        /// <summary>
        /// White glyph from four segments on a 128 canvas, each texel taking its distance to the
        /// nearest segment. The stroke is opaque within 5.5 texels and gone at 6.5. With glow, a
        /// squared falloff that ends 30 texels out adds up to 0.6 alpha.
        /// </summary>
        static Sprite BuildRune(bool glow)
        {
            const int S = 128;
            var px = new Color[S * S];
            var segs = new[] { (new Vector2(44, 12), new Vector2(44, 116)),
                               (new Vector2(44, 116), new Vector2(84, 94)),
                               (new Vector2(84, 94), new Vector2(44, 70)),
                               (new Vector2(52, 70), new Vector2(88, 12)) };
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float d = float.MaxValue;
                foreach (var (a, b) in segs) d = Mathf.Min(d, SegDist(p, a, b));
                float stroke = Mathf.Clamp01(6.5f - d);
                float g = glow ? Mathf.Pow(Mathf.Clamp01(1f - d / 30f), 2f) * 0.6f : 0f;
                px[y * S + x] = new Color(1, 1, 1, Mathf.Clamp01(stroke + g));
            }
            return Sprite.Create(NewTex(S, S, px, crisp: true), new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 200);
        }

        /// <summary>
        /// Distance from p to segment ab: p is projected onto the line, and t is clamped to 0..1 so
        /// points past an end measure to that endpoint. For example, a = (0,0), b = (10,0) and p =
        /// (14,3) give t = 1.4, clamped to 1, and a distance of 5 to (10,0).
        /// </summary>
        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// White antialiased disc; for S = 128 the centre is 63.5, the radius 63, and alpha drops
        /// from 1 to 0 across the rim texel.
        /// </summary>
        static Sprite BuildCircle(int S)
        {
            var px = new Color[S * S];
            float c = (S - 1) / 2f, R = S / 2f - 1;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                    px[y * S + x] = new Color(1, 1, 1, Mathf.Clamp01(R - Vector2.Distance(new Vector2(x, y), new Vector2(c, c))));
            return Sprite.Create(NewTex(S, S, px), new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100);
        }

        /// <summary>
        /// Iron ring between R = S/3 - 1 and wall = 0.49 S, shaded from Panel2 at the inner edge to
        /// Panel at the outer, with block grain, a black outer lip and a highlight inside it. A
        /// dark band and a bright line run along the inner edge, with four diamond studs on it at
        /// quarter turns.
        /// </summary>
        static Sprite BuildMinimapRing(int S)
        {
            var px = new Color[S * S];
            float c = (S - 1) / 2f, R = S / 3f - 1, wall = S * 0.49f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float dx = x - c, dy = y - c, r = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c2 = Color.clear;
                    if (r > R - 0.5f && r < wall + 0.5f)
                    {
                        float t = (r - R) / (wall - R);
                        float mc = 1f + 0.06f * (Hash(x / 3, y / 3) - 0.5f);
                        Color iron = Color.Lerp(Panel2, Panel, t) * mc; iron.a = 1f;
                        if (wall - r < 4f) iron = Hex("#0b0c0d");
                        else if (wall - r < 6.5f) iron = Color.Lerp(iron, EdgeHi, 0.5f);
                        iron.a = Mathf.Clamp01(wall - r + 0.5f) * Mathf.Clamp01(r - (R - 0.5f));
                        c2 = iron;
                    }
                    // mustaa sisäreuna
                    if (r > R - 1f && r < R + 7)
                        c2 = Over(new Color(EdgeDark.r, EdgeDark.g, EdgeDark.b, Mathf.Clamp01(Mathf.Min(r - (R - 1), R + 7 - r))), c2);
                    float e = Mathf.Abs(r - (R + 1.5f));
                    if (e < 2f) c2 = Over(new Color(EdgeHi.r, EdgeHi.g, EdgeHi.b, Mathf.Clamp01(2 - e)), c2);
                    for (int k = 0; k < 4; k++)
                    {
                        // Sin for x and cos for y put the k = 0 stud on the centre's +y side; the
                        // others follow every quarter turn.
                        float ang = k * Mathf.PI / 2f, bx = c + Mathf.Sin(ang) * (R + 1.5f), by = c + Mathf.Cos(ang) * (R + 1.5f);
                        float sq = Mathf.Abs(x - bx) + Mathf.Abs(y - by);
                        // The k = 0 stud is a solid Accent diamond; the other three are Panel2
                        // with a 2-texel EdgeHi border (sq between 9 and 11).
                        if (sq < 11f) c2 = Over(k == 0 ? new Color(Accent.r, Accent.g, Accent.b, Mathf.Clamp01(11f - sq))
                            : sq < 9f ? new Color(Panel2.r, Panel2.g, Panel2.b, 1f)
                            : new Color(EdgeHi.r, EdgeHi.g, EdgeHi.b, Mathf.Clamp01(11f - sq)), c2);
                    }
                    px[y * S + x] = c2;
                }
            return Sprite.Create(NewTex(S, S, px), new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100);
        }

        // ---- helpers ----
        public static Color Hex(string h) { ColorUtility.TryParseHtmlString(h, out var c); return c; }
        /// <summary>
        /// Bright channels saturate first, so a high k flattens the differences between them.
        /// </summary>
        static Color Lift(Color c, float k) { return new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), c.a); }

        /// <summary>
        /// Every other field keeps its sprite until the next Build.
        /// </summary>
        public static void Reset() { PanelSprite = null; }
        /// <summary>
        /// The "over" blend on straight (non-premultiplied) colours: alpha is top + bottom·(1 -
        /// top), and the colour is the alpha-weighted mix divided by it. Red at 0.5 over opaque
        /// blue gives alpha 1 and colour (0.5, 0, 0.5). Two fully transparent inputs would divide
        /// by zero, so clear is returned instead.
        /// </summary>
        static Color Over(Color top, Color bottom)
        {
            float a = top.a + bottom.a * (1 - top.a);
            if (a <= 0) return Color.clear;
            return new Color(
                (top.r * top.a + bottom.r * bottom.a * (1 - top.a)) / a,
                (top.g * top.a + bottom.g * bottom.a * (1 - top.a)) / a,
                (top.b * top.a + bottom.b * bottom.a * (1 - top.a)) / a, a);
        }

        // rounded rect: etäisyys + reuna, ja cornerissa etäisyys keskiviivaan + säde
        static float RoundRectDist(float x, float y, float x0, float y0, float x1, float y1, float r)
        {
            // Negative inside, zero on the border, positive outside. Clamping the point into the
            // rect shrunk by r finds the nearest corner-circle centre.
            float cx = Mathf.Clamp(x, x0 + r, x1 - r);
            float cy = Mathf.Clamp(y, y0 + r, y1 - r);
            float edge = Mathf.Max(Mathf.Max(x0 - x, x - x1), Mathf.Max(y0 - y, y - y1));
            // && binds tighter than ||, so the box distance is used whenever the point lies in the
            // straight span on either axis. With a 0..64 rect and r = 5, point (32, 1) gives -1,
            // while (0.5, 0.5) lies in a corner square, sits 6.36 from (5, 5) and returns 1.36,
            // outside the rounded corner.
            if (x >= x0 + r && x <= x1 - r || y >= y0 + r && y <= y1 - r) return edge;
            return Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) - r;
        }

        /// <summary>
        /// Smooth textures get mipmaps and bilinear filtering; crisp ones get neither, so point
        /// sampling keeps thin lines hard. SetPixels takes rows from the bottom up, matching the y
        /// * W + x indexing every builder uses. Apply regenerates mip levels only when they exist
        /// and leaves the texture readable.
        /// </summary>
        static Texture2D NewTex(int w, int h, Color[] px, bool crisp = false)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, !crisp);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = crisp ? FilterMode.Point : FilterMode.Bilinear;
            t.name = "rhui";
            t.SetPixels(px); t.Apply(!crisp, false);
            return t;
        }

        /// <summary>
        /// A missing file logs a warning and returns null, and every caller here checks for null
        /// before using the texture.
        /// </summary>
        static Texture2D LoadArt(string name)
        {
            string p = System.IO.Path.Combine(Plugin.ModDir, "art", name + ".png");
            if (!System.IO.File.Exists(p)) { Plugin.Log.LogWarning("Missing art " + p); return null; }
            return Jotunn.Utils.AssetUtils.LoadTexture(p, false);
        }

        /// <summary>
        /// The 96-texel canvas is read as 48 units of two texels each. A one-unit Edge line sits ow
        /// units in from the canvas edge, and a fainter line another ow units further in; then a
        /// knot mask is stamped into each corner. The 44-texel border covers the 40-texel stamps,
        /// so slicing stretches only the straight lines between them.
        /// </summary>
        static Sprite BuildKnotFrame()
        {
            const int S = 96;
            const float SIZE = S / FrameSS;
            float ow = FrameOverhang;                // panelin ulkoreunan yli
            var px = new Color[S * S];
            var rim = Edge;
            var edgeHi = new Color(Edge.r, Edge.g, Edge.b, 0.6f);
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float px2 = (x + 0.5f) / 2f, py = (y + 0.5f) / 2f;
                // dx and dy are distances inside a rectangle inset by ow on every side; texels
                // where either is negative stay clear.
                float dx = Mathf.Min(px2 - ow, SIZE - ow - px2), dy = Mathf.Min(py - ow, SIZE - ow - py);
                float d = Mathf.Min(dx, dy);
                Color c = Color.clear;
                if (dx >= 0 && dy >= 0)
                {
                    if (d < 1f) c = rim;
                    else if (d >= ow && d < ow + 1f) c = edgeHi;
                }
                px[y * S + x] = c;
            }
            float[] mask = KnotMask(40);
            const int K = 40;
            // The mask goes on unmirrored at all four corners. Each texel is lerped toward opaque
            // EdgeHi by the mask value, and its alpha is raised to at least that value.
            foreach (var (ox, oy) in new[] { (0, 0), (S - K, 0), (0, S - K), (S - K, S - K) })
                for (int yy = 0; yy < K; yy++)
                for (int xx = 0; xx < K; xx++)
                {
                    float a = mask[yy * K + xx]; if (a <= 0) continue;
                    int i = (oy + yy) * S + ox + xx;
                    px[i] = Color.Lerp(px[i], new Color(EdgeHi.r, EdgeHi.g, EdgeHi.b, 1f), a);
                    px[i].a = Mathf.Max(px[i].a, a);
                }
            const int border = 44;
            return Sprite.Create(NewTex(S, S, px, crisp: true), new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 200,
                0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        /// <summary>
        /// Rasterises a knot as coverage of a point cloud in 100-unit space. Three loops of 160
        /// points each are ellipses with half-axes 13 and 24, centred 23 units from the hub and
        /// rotated by 0°, 120° and 240° about (50, 54). A 120-point circle of radius 17 surrounds
        /// the same hub.
        /// </summary>
        static float[] KnotMask(int size)
        {
            var pts = new System.Collections.Generic.List<Vector2>();
            for (int k = 0; k < 3; k++)
            {
                float an = k * 120f * Mathf.Deg2Rad, ca = Mathf.Cos(an), sa = Mathf.Sin(an);
                for (int n = 0; n < 160; n++)
                {
                    float u = n / 160f * Mathf.PI * 2f;
                    float lx = 13f * Mathf.Cos(u), ly = -23f + 24f * Mathf.Sin(u);
                    pts.Add(new Vector2(50 + lx * ca - ly * sa, 54 + lx * sa + ly * ca));
                }
            }
            for (int n = 0; n < 120; n++)
            {
                float u = n / 120f * Mathf.PI * 2f;
                pts.Add(new Vector2(50 + 17 * Mathf.Cos(u), 54 + 17 * Mathf.Sin(u)));
            }
            var arr = pts.ToArray();
            var m = new float[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int hit = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    // Each texel takes 4x4 subsamples mapped into 0..100, with y flipped so row 0
                    // lands near 100.
                    float px = (x + (sx + 0.5f) / 4f) / size * 100f, py = 100f - (y + (sy + 0.5f) / 4f) / size * 100f;
                    float best = 1e9f;
                    foreach (var p in arr) { float dx = p.x - px, dy = p.y - py, q = dx * dx + dy * dy; if (q < best) best = q; }
                    // A subsample counts when its nearest point is within 4 units (squared
                    // distance ≤ 16), and coverage is hits / 16. The search is brute force: for
                    // size 40 that is 1,600 texels × 16 samples × 600 points, about 15 million
                    // checks per call.
                    if (best <= 4f * 4f) hit++;
                }
                m[y * size + x] = hit / 16f;
            }
            return m;
        }

        public static Sprite KnotFrameSprite, RingSprite;

        /// <summary>
        /// With S = 128 the white band centres on radius 58.2 (64 - 4.8 - 1); it is opaque within
        /// 4.3 texels of that radius and fades to zero at 5.3.
        /// </summary>
        static Sprite BuildRing(int S)
        {
            var px = new Color[S * S];
            float c = S * 0.5f, outer = S * 0.075f;
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float r = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c));
                float a = Mathf.Clamp01(outer * 0.5f + 0.5f - Mathf.Abs(r - (c - outer * 0.5f - 1)));
                px[y * S + x] = new Color(1, 1, 1, a);
            }
            return Sprite.Create(NewTex(S, S, px, crisp: true), new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100);
        }

        /// <summary>
        /// Finds the first TMP font asset, among all loaded ones including those not in a scene,
        /// whose name contains "Rune".
        /// </summary>
        public static TMP_FontAsset RuneFont
        {
            get
            {
                if (!runeFontLooked || runeFont == null)
                {
                    runeFontLooked = true;
                    foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                        if (f.name.Contains("Rune")) { runeFont = f; break; }
                }
                return runeFont;
            }
        }

        /// <summary>
        /// Removes any frame or rune band left by an earlier call, then adds the frame only if
        /// UseKnotFrame is set. Destroy is deferred to the end of the frame, so the old children
        /// exist alongside the new ones until then.
        /// </summary>
        public static void AddFrame(RectTransform panel, bool runeBand = true)
        {
            if (panel == null) return;
            foreach (string n in new[] { "rhui_frame", "rhui_runeband" })
            {
                var ex = panel.Find(n); if (ex != null) UnityEngine.Object.Destroy(ex.gameObject);
            }
            if (!UseKnotFrame) return;
            var fo = new GameObject("rhui_frame", typeof(RectTransform), typeof(Image));
            var ft = (RectTransform)fo.transform;
            // Passing false keeps local layout values; as first sibling the frame draws behind the
            // panel's other children.
            ft.SetParent(panel, false); ft.SetAsFirstSibling();
            ft.anchorMin = Vector2.zero; ft.anchorMax = Vector2.one;
            // Full-stretch anchors with these offsets make the frame FrameOverhang larger than the
            // panel on every side.
            ft.offsetMin = new Vector2(-FrameOverhang, -FrameOverhang); ft.offsetMax = new Vector2(FrameOverhang, FrameOverhang);
            var img = fo.GetComponent<Image>();
            // With raycastTarget off, the decoration never catches pointer events meant for the
            // panel's controls.
            img.sprite = KnotFrameSprite; img.type = Image.Type.Sliced; img.raycastTarget = false;
            if (!runeBand) return;

            var ro = new GameObject("rhui_runeband", typeof(RectTransform), typeof(TextMeshProUGUI));
            var rt = (RectTransform)ro.transform;
            rt.SetParent(panel, false);
            // Pinned to the top-right corner, 22 units in from the right and 6 down, in a 160×18
            // box.
            rt.pivot = new Vector2(1, 1); rt.anchorMin = rt.anchorMax = new Vector2(1, 1);
            rt.anchoredPosition = new Vector2(-22, -6); rt.sizeDelta = new Vector2(160, 18);
            var tx = ro.GetComponent<TextMeshProUGUI>();
            var f = RuneFont;
            // Text is set only when a matching font exists; otherwise the label stays empty.
            if (f != null) { tx.font = f; tx.text = "R U N E H E I M"; }
            else tx.text = "";
            tx.fontSize = 13; tx.characterSpacing = 10; tx.alignment = TextAlignmentOptions.TopRight;
            tx.color = new Color(Edge.r, Edge.g, Edge.b, 0.7f);
            tx.raycastTarget = false;
        }

        /// <summary>
        /// Uses the plank art when present, boosting alpha fourfold so any alpha of 0.25 or more
        /// becomes opaque, with an 84-texel border at 220 pixels per unit. If the file is missing
        /// it falls back to the procedural frame without fill, which is 512x384 at 160 pixels per
        /// unit.
        /// </summary>
        static Sprite BuildPlankFrame()
        {
            var art = LoadArt("panel_frame_iron_plank");
            if (art == null) return BuildPanel(withFill: false);
            var px = art.GetPixels();
            for (int i = 0; i < px.Length; i++) px[i].a = Mathf.Clamp01(px[i].a * 4f);
            return Sprite.Create(NewTex(art.width, art.height, px), new Rect(0, 0, art.width, art.height),
                new Vector2(0.5f, 0.5f), 220f, 0, SpriteMeshType.FullRect, new Vector4(84, 84, 84, 84));
        }

        /// <summary>
        /// An overlay rather than a filled body. Hover and Pressed draw a three-row accent line at
        /// rows 3 to 5, with a glow band above it fading linearly over 21 rows; both fade in over
        /// 70 columns from each end. The 80-texel side borders keep those fades fixed in width as
        /// the button stretches.
        /// </summary>
        static Sprite BuildRuneButton(ButtonState st)
        {
            const int W = 256, H = 80;
            var px = new Color[W * H];
            bool active = st == ButtonState.Hover || st == ButtonState.Pressed;
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                Color c = Color.clear;
                if (active)
                {
                    float fade = Mathf.Clamp01(Mathf.Min(x, W - 1 - x) / 70f);
                    // Smoothstep, 3f² - 2f³: column 14 gives f = 0.2, which becomes 0.104, and
                    // column 35 stays at 0.5, so the ends start softly without a kink.
                    fade = fade * fade * (3f - 2f * fade);
                    if (y >= 3 && y <= 5) c = new Color(Accent.r, Accent.g, Accent.b, 0.95f * fade);
                    else if (y > 5 && y < 5 + 21f) c = new Color(Accent.r, Accent.g, Accent.b, 0.16f * fade * (1 - (y - 5) / 21f));
                    // Rows 3 to 5 are excluded, so pressing strengthens only the glow band, to at
                    // most 0.256 alpha.
                    if (st == ButtonState.Pressed && y > 5) c.a *= 1.6f;
                }
                px[y * W + x] = c;
            }
            return Sprite.Create(NewTex(W, H, px, crisp: true), new Rect(0, 0, W, H),
                new Vector2(0.5f, 0.5f), 200, 0, SpriteMeshType.FullRect, new Vector4(80, 8, 80, 8));
        }

        static Sprite BuildKeyCap() { return BuildButton(ButtonState.Normal); }

        // algiz rune
        static Sprite BuildAlgiz() { return BuildAlgiz(true); }
        /// <summary>
        /// A vertical stem with two arms from (64, 66). The stroke is opaque within 5 texels and
        /// gone at 6, and the optional halo adds up to 0.55 alpha out to 30 texels.
        /// </summary>
        static Sprite BuildAlgiz(bool halo)
        {
            const int S = 128;
            var px = new Color[S * S];
            var segs = new[] { (new Vector2(64, 10), new Vector2(64, 118)),
                               (new Vector2(64, 66), new Vector2(26, 112)),
                               (new Vector2(64, 66), new Vector2(102, 112)) };
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float d = float.MaxValue;
                foreach (var (a, b) in segs) d = Mathf.Min(d, SegDist(p, a, b));
                float stroke = Mathf.Clamp01(6f - d);
                float glow = halo ? Mathf.Pow(Mathf.Clamp01(1f - d / 30f), 2f) * 0.55f : 0f;
                px[y * S + x] = new Color(1, 1, 1, Mathf.Clamp01(stroke + glow));
            }
            return Sprite.Create(NewTex(S, S, px, crisp: true), new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 200);
        }

        /// <summary>
        /// Pill with corner radius 15. The grey value climbs from 0.78 at the first row to 1 at t =
        /// 0.55, and every row above that ends at exactly 1 after the clamps.
        /// </summary>
        static Sprite BuildPillFill()
        {
            const int W = 64, H = 32;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float d = RoundRectDist(x + 0.5f, y + 0.5f, 0, 0, W, H, 15f);
                float t = y / (float)(H - 1);
                float g = t > 0.55f ? Mathf.Lerp(1f, 1.18f, (t - 0.55f) / 0.45f) : Mathf.Lerp(0.78f, 1f, t / 0.55f);
                g = Mathf.Min(g, 1f) + Mathf.Max(0, g - 1f) * 0f;
                float wax = t > 0.6f ? (t - 0.6f) / 0.4f * 0.25f : 0f;
                var c = new Color(Mathf.Min(1f, g + wax), Mathf.Min(1f, g + wax), Mathf.Min(1f, g + wax), Mathf.Clamp01(-d + 0.5f));
                px[y * W + x] = c;
            }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 200,
                0, SpriteMeshType.FullRect, new Vector4(16, 16, 16, 16));
        }

        // top bottom inset
        static Sprite BuildPillTrough()
        {
            // Pill with corner radius 17: the last 1.5 texels form a channel halfway between Edge
            // and EdgeDark, the interior is Inset at 0.92, and rows 30 to 35 are darkened 30%
            // toward black.
            const int W = 64, H = 36;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float d = RoundRectDist(x + 0.5f, y + 0.5f, 0, 0, W, H, 17f);
                Color c = Inset; c.a = 0.92f;
                if (d > -1.5f) c = Color.Lerp(Edge, EdgeDark, 0.5f); // iron channel
                else if (y > H - 7) c = Color.Lerp(c, Color.black, 0.3f);                  // inset top light
                c.a *= Mathf.Clamp01(-d + 0.5f);
                px[y * W + x] = c;
            }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 200,
                0, SpriteMeshType.FullRect, new Vector4(18, 18, 18, 18));
        }

        /// <summary>
        /// Halo only outside a rounded rect inset 16 texels. Inside it alpha is zero; outside it is
        /// (1 - d/16)² × 0.75, starting at 0.75 on the rect edge and nearly zero at the canvas
        /// sides. The 31-texel border keeps the corners intact.
        /// </summary>
        static Sprite BuildBarGlow()
        {
            const int W = 96, H = 64;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float d = RoundRectDist(x + 0.5f, y + 0.5f, 16, 16, W - 16, H - 16, 15);
                float g = d <= 0 ? 0f : Mathf.Pow(Mathf.Clamp01(1f - d / 16f), 2f) * 0.75f;
                px[y * W + x] = new Color(1, 1, 1, g);
            }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 200,
                0, SpriteMeshType.FullRect, new Vector4(31, 31, 31, 31));
        }

        /// <summary>
        /// At S = 512 the inner radius is 169.67 and the outer wall 250.88 around centre 255.5. The
        /// ring is Panel2 with about ±2.5% block grain; its outer 4 texels are near-black, the next
        /// 2.5 a 45% highlight, and the innermost 3.5 a 75% highlight. Both edges get half-texel
        /// antialiasing, and the disc inside R stays transparent.
        /// </summary>
        static Sprite BuildRuneBezel(int S)
        {
            var px = new Color[S * S];
            float c = (S - 1) / 2f, R = S / 3f - 1, wall = S * 0.49f;
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float r = Vector2.Distance(new Vector2(x, y), new Vector2(c, c));
                Color c2 = Color.clear;
                if (r > R - .5f && r < wall + .5f)
                {
                    float mc = 1f + 0.05f * (Hash(x / 3, y / 3) - 0.5f);
                    Color iron = Panel2 * mc; iron.a = 1f;
                    if (wall - r < 4f) iron = Hex("#0b0c0d");
                    else if (wall - r < 6.5f) iron = Color.Lerp(iron, EdgeHi, 0.45f);
                    else if (r - R < 3.5f) iron = Color.Lerp(iron, EdgeHi, 0.75f);
                    iron.a = Mathf.Clamp01(wall - r + .5f) * Mathf.Clamp01(r - (R - .5f));
                    c2 = iron;
                }
                px[y * S + x] = c2;
            }
            return Sprite.Create(NewTex(S, S, px), new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100);
        }

        // The body: dark iron fill, shaded toward the edge, with a lit rim
        // and a soft inner edge glow; 9-sliced.
        static Sprite BuildSoftPanel()
        {
            // Texel coordinates are halved, so the 128-texel canvas holds a 64-unit rect with
            // 14-unit corners, and distances below are in two-texel units; alpha scales d by 2 to
            // antialias over one texel.
            float opacity = Mathf.Clamp(Plugin.PanelOpacity.Value, 0.3f, 1f);
            const int S = 128, corner = 14;
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float d = RoundRectDist((x + 0.5f) / 2f, (y + 0.5f) / 2f, 0, 0, S / 2, S / 2, corner);
                float a = Mathf.Clamp01(-d * 2f + 0.5f);
                if (a <= 0f) { px[y * S + x] = Color.clear; continue; }

                float depth = -d;                       // 0 at the edge, grows inward
                // Shade is 44% black at the edge and falls with the square of depth to zero at 18
                // units; depth 9 gives 0.11.
                float shade = 0.44f * Mathf.Pow(Mathf.Clamp01(1f - depth / 18f), 2f);
                Color c = Color.Lerp(Panel, Color.black, shade);
                c.a = opacity;

                // The edge line is opaque, and the line at depth 5 to 6 is at least 0.95 opaque
                // even when the opacity setting is lower.
                if (depth < 1f) { c = Edge; c.a = 1f; }                       // the edge itself
                else if (depth >= 5f && depth < 6f)                            // inner edge glow
                {
                    c = Color.Lerp(c, Edge, 0.7f);
                    c.a = Mathf.Max(c.a, 0.95f);
                }
                c.a *= a;                                                       // antialias the border
                px[y * S + x] = c;
            }
            // The 48-texel (24-unit) border keeps the corners, both lines and the shaded margin
            // out of the stretched centre.
            int border = 48;
            return Sprite.Create(NewTex(S, S, px, crisp: false), new Rect(0, 0, S, S),
                new Vector2(0.5f, 0.5f), 200, 0, SpriteMeshType.FullRect,
                new Vector4(border, border, border, border));
        }

        // clean rune-stone slot: soft shade, carved channel
        static Sprite BuildEmberSlot(SlotLook look)
        {
            // glow lives INSIDE the stone: a warm wash over its top part, and the
            // channel itself turns ember - so nothing sticks out of the border.
            Color inner = Color.Lerp(Inset, Accent, look == SlotLook.Selected ? 0.4f : 0.22f);
            // Warm rows are those with top > reach, so Selected (0.3) covers about 70% of the rows
            // and Hover and Equipped (0.55) about 45%.
            float reach = look == SlotLook.Selected ? 0.3f : 0.55f;   // how far down it lights
            bool warm = look != SlotLook.Normal;
            float stroke = look == SlotLook.Selected ? 2f : 1f;
            Color ring = look == SlotLook.Selected ? Accent
                       : look == SlotLook.Hover    ? EdgeHi : EdgeDark;

            const int S = 96, corner = 6;
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // Dividing by 1.5 fits a 64-unit rect with 6-unit corners onto the 96-texel
                // canvas; the alpha ramp scales d by 1.5 to stay one texel wide.
                float d = RoundRectDist((x + 0.5f) / 1.5f, (y + 0.5f) / 1.5f, 0, 0, 64, 64, corner);
                float a = Mathf.Clamp01(-d * 1.5f + 0.5f);
                if (a <= 0f) { px[y * S + x] = Color.clear; continue; }

                float top = 1f - (y + 0.5f) / S;
                Color c = Inset;
                if (warm && top > reach)
                    c = Color.Lerp(Inset, inner, (top - reach) / (1f - reach));
                c.a = 0.95f;

                float down = 64f - (y + 0.5f) / 1.5f;   // px below the top edge
                // Rows 86 to 95, where down drops below 7, are shaded, reaching the full 73% from
                // row 93 up.
                float shade = 0.73f * Mathf.Clamp01(1f - Mathf.Max(0f, down - 2f) / 5f);
                c = Color.Lerp(c, Color.black, shade);

                // stroke is 1 unit (1.5 texels), or 2 for Selected; the ring colour replaces wash
                // and shade entirely.
                if (-d < stroke)          // channel ring, any state
                {
                    c = ring;
                    c.a = 1f;
                }
                c.a *= a;
                px[y * S + x] = c;
            }
            // The 14-texel border covers the 9-texel corners (6 units × 1.5) and the ring.
            return Sprite.Create(NewTex(S, S, px), new Rect(0, 0, S, S),
                new Vector2(0.5f, 0.5f), 150, 0, SpriteMeshType.FullRect,
                new Vector4(14, 14, 14, 14));
        }

        // the bar fill: a clean rounded cap, lighter toward the top
        static Sprite BuildBaseBarFill()
        {
            // Fully rounded pill of radius H / 2 = 18. The grey value is near 1 at row 35, 0.86 at
            // t = 0.55 and about 0.62 at row 0. The 18-texel border keeps the round caps intact as
            // the width changes.
            const int W = 64, H = 36;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float d = RoundRectDist(x + 0.5f, y + 0.5f, 0, 0, W, H, H / 2f);
                float t = 1f - (y + 0.5f) / H;
                float v = t < 0.55f ? Mathf.Lerp(1f, 0.86f, t / 0.55f)
                                    : Mathf.Lerp(0.86f, 0.62f, (t - 0.55f) / 0.45f);
                px[y * W + x] = new Color(v, v, v, Mathf.Clamp01(-d + 0.5f));
            }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H),
                new Vector2(0.5f, 0.5f), 200, 0, SpriteMeshType.FullRect,
                new Vector4(18, 18, 18, 18));
        }

        // the empty band: thin border over a soft inset
        static Sprite BuildBaseBarTrough()
        {
            // Pill of radius 22. Texels with d above -0.5 are cleared; inward from there come a
            // 2-unit half-transparent Edge border, a 2-unit EdgeDark band, and an Inset core at
            // 0.95. Core rows from y = 33 up darken toward black, by up to 50%.
            const int W = 72, H = 44;
            var px = new Color[W * H];
            var border = new Color(Edge.r, Edge.g, Edge.b, 0.5f);
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float d = RoundRectDist(x + 0.5f, y + 0.5f, 0, 0, W, H, H / 2f);
                if (d > -0.5f) { px[y * W + x] = Color.clear; continue; }
                float edge = -d;
                Color c;
                if (edge < 2f) c = border;
                else if (edge < 4f) c = EdgeDark;
                else
                {
                    c = Inset;
                    float t = (y + 0.5f) / H;
                    if (t > 0.75f) c = Color.Lerp(c, Color.black, (t - 0.75f) / 0.25f * 0.5f);
                    c.a = 0.95f;
                }
                // Alpha ramps over the first unit inside the cut: edge 0.5 gives half, and 1 or
                // more keeps the band's own alpha.
                c.a *= Mathf.Clamp01(edge);
                px[y * W + x] = c;
            }
            return Sprite.Create(NewTex(W, H, px), new Rect(0, 0, W, H),
                new Vector2(0.5f, 0.5f), 200, 0, SpriteMeshType.FullRect,
                new Vector4(22, 22, 22, 22));
        }
    }
}
