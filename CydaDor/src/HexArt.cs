using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// Path-of-Exile style shapes, drawn live so they stay crisp at any size and colour.
    public static class HexArt
    {
        /// <summary>
        /// Sprites are keyed by pixel size and rim flag, so sizes that round to the same pixel
        /// count share one sprite. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<(int, bool), Sprite> cache = new();
        private static readonly Dictionary<int, Sprite> funnels = new();
        private static readonly Dictionary<int, Sprite> goldRims = new();
        private static readonly Dictionary<int, Sprite> glows = new();

        public static Sprite Get(float size, bool rim = false)
        {
            // The texture is twice the requested size, e.g. size 24 gives a 48 px square.
            int s = Mathf.RoundToInt(size * 2);
            if (cache.TryGetValue((s, rim), out var cached))
                return cached;

            Texture2D tex = new(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            float c = s / 2f;
            // The hexagon has flat left and right sides, and its top and bottom points touch the
            // texture edge. For 48 px, c = 24 and inner is about 20.8.
            float inner = c * Mathf.Sin(Mathf.PI / 3f); // half the flat-to-flat width
            float pix = 1.5f; // anti-aliasing, in pixels
            Color32[] px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = Mathf.Abs(x + 0.5f - c);
                    float dy = Mathf.Abs(y + 0.5f - c);
                    // Distance inward from the nearest of the three pairs of parallel sides.
                    float d = inner - Mathf.Max(dx, dx * 0.5f + dy * Mathf.Sin(Mathf.PI / 3f));
                    float v = Mathf.Clamp01(d / pix);
                    // The rim keeps only a band inside the edge: alpha is full from 1.5 to 3 px in
                    // and gone by 4.5 px, e.g. 0.5 at d = 3.75.
                    if (rim) v *= 1f - Mathf.Clamp01((d - 3f) / pix);
                    // The pixels are white, so the Image colour tints the shape.
                    px[y * s + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(v * 255));
                }
            }
            // The texture gets no mipmaps, and its CPU copy is released, so its pixels cannot be
            // rewritten afterwards.
            tex.SetPixels32(px); tex.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
            cache[(s, rim)] = sprite;
            return sprite;
        }

        // The socket body: wide above, narrow below - into which the gem is set.
        public static Sprite Funnel(float size)
        {
            int s = Mathf.RoundToInt(size * 2);
            if (funnels.TryGetValue(s, out var cached)) return cached;

            Texture2D tex = new(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Row 0 is the texture's bottom, so u is 0 at the top and 1 at the bottom.
                    float u = 1f - (y + 0.5f) / s;
                    float dx = Mathf.Abs((x + 0.5f) / s - 0.5f);
                    // Wide and tapering over the upper part, then a narrow neck down to the foot.
                    float radius = u < 0.08f || u > 0.94f ? -1
                        : u < 0.55f ? Mathf.Lerp(0.46f, 0.10f, (u - 0.08f) / 0.47f)
                        : 0.10f;
                    // Radius and dx are fractions of the width, so multiplying by s gives pixels,
                    // with a 1.5 px soft edge. A radius of -1 leaves the top and bottom bands
                    // empty.
                    float cover = Mathf.Clamp01((radius - dx) * s / 1.5f);
                    px[y * s + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(cover * 255));
                }
            }
            tex.SetPixels32(px); tex.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
            funnels[s] = sprite;
            return sprite;
        }

        // One pixel of the hexagon: where we are, and how high up.
        static Sprite Paint(int s, Func<float, float, float, Color32> at)
        {
            Texture2D tex = new(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[s * s];
            // Up runs from 0 on the bottom row to 1 on the top. This does no caching itself; each
            // caller keeps its own.
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                    px[y * s + x] = at(Mathf.Abs(x + 0.5f - s / 2f), Mathf.Abs(y + 0.5f - s / 2f), (y + 0.5f) / s);
            tex.SetPixels32(px); tex.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
        }

        // Distance outward across the nearest pair of faces.
        static float Outline(float dx, float dy) => Mathf.Max(dx, dx * 0.5f + dy * Mathf.Sin(Mathf.PI / 3f));

        // A gold band just inside the border, brighter towards the top - the sign the socket is open.
        public static Sprite GoldRim(float size)
        {
            int s = Mathf.RoundToInt(size * 2);
            if (goldRims.TryGetValue(s, out var cached)) return cached;
            float inner = s / 2f * Mathf.Sin(Mathf.PI / 3f);
            return goldRims[s] = Paint(s, (dx, dy, up) =>
            {
                float t = inner - Outline(dx, dy);
                // The band is full from 1.2 to 1.8 px inside the edge and fades out by 0 and 3 px.
                // For example, t = 2.4 gives 0.5.
                float a = Mathf.Clamp01(t / 1.2f) * (1f - Mathf.Clamp01((t - 1.8f) / 1.2f));
                Color c = Color.Lerp(ShapeArt.GoldBottom, ShapeArt.GoldTop, up);
                c.a = a;
                return c;
            });
        }

        // A soft haze around and inside the border, to spread with a gem's light.
        public static Sprite Glow(float size, float spread)
        {
            // The spread adds room on every side: size 20 with spread 6 gives 64 px.
            int s = Mathf.RoundToInt((size + 2 * spread) * 2);
            if (glows.TryGetValue(s, out var cached)) return cached;
            // This is the same hexagon as Get(size), set in the middle of a larger square.
            float inner = size * Mathf.Sin(Mathf.PI / 3f);
            float reach = spread * 2;
            return glows[s] = Paint(s, (dx, dy, up) =>
            {
                float a = Mathf.Clamp01(1f + (inner - Outline(dx, dy)) / reach); // 1 on the edge, 0 at `spread`
                // Squaring eases the falloff: halfway out, the alpha is 0.25 rather than 0.5.
                a *= a;
                return new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
            });
        }
    }
}
