using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using Jotunn.Managers;

namespace CydaDor
{
    // The third option next to the drawn look and Path of Valheim: the Elden Ring look.
    // It uses near-black plates with thin warm lines that fade out at their ends, and dark sockets
    // with a pale rim. Bars get a clear border and a lit fill, and soft warm glows are added.
    // All pictures are generated pixel by pixel.
    public static class EldenTheme
    {
        // Only on the main thread, never while Path of Valheim is present; a look override wins over the choice.
        public static bool Active
        {
            get
            {
                // A missing ThemeChoice makes this false before Chosen can read it. Off the main
                // thread it is always false. A negative LookOverride means follow the user's
                // choice.
                return Plugin.ThemeChoice != null && Plugin.Enabled.Value &&
                       Thread.CurrentThread.ManagedThreadId == PovTheme.MainThread &&
                       !PovBridge.Present &&
                       (Appearance.LookOverride < 0 ? Chosen : Appearance.LookOverride == UiLook.Elden);
            }
        }
        private static bool Chosen
        {
            get
            {
                Plugin.ThemeKind k = Plugin.ThemeChoice.Value;
                if (k == Plugin.ThemeKind.EldenRing) return true;
                // Any other choice falls back to the last own theme, and only while Path of
                // Valheim is absent.
                if (k == Plugin.ThemeKind.Runeheim || PovBridge.Present) return false;
                return Plugin.LastOwnTheme != null && Plugin.LastOwnTheme.Value == Plugin.ThemeKind.EldenRing;
            }
        }

        // ---------------------------------------------------------------- pixel sprites

        private static float Smooth(float a, float b, float x) { if (x <= a) return 0; if (x >= b) return 1; float u = (x - a) / (b - a); return u * u * (3 - 2 * u); }
        // Fades a line in and out toward both of its ends.
        private static float Ends(float u, float edge) { return Smooth(0, edge, u) * Smooth(0, edge, 1 - u); }

        /// <summary>The plate: near-black, a shade lighter toward the top, with a thin line along the top and
        /// bottom edges that fades out at the ends.</summary>
        public static Sprite Window(float w, float h) => ShapeArt.Custom("er_win", w, h, (x, y, pw, ph) =>
        {
            // The +0.5 samples pixel centres, so u and v stay strictly between 0 and 1.
            float u = (x + 0.5f) / pw, v = (y + 0.5f) / ph;
            UnityEngine.Color c = UnityEngine.Color.Lerp(new UnityEngine.Color(0.030f, 0.027f, 0.023f), new UnityEngine.Color(0.050f, 0.045f, 0.038f), v);
            c.a = 1;
            // The lines are the two outermost pixel rows. Ends(u, 0.16) fades each line over the
            // outer 16% of the width. The line blends in at 0.6 across the middle, and alpha is
            // raised to at least that blend.
            if (y < 2f || y >= ph - 2)
            {
                float f = 0.6f * Ends(u, 0.16f);
                c = UnityEngine.Color.Lerp(c, Line, f); c.a = Mathf.Max(c.a, f);
            }
            return c;
        }, true);

        /// <summary>Lights up warm on hover, brighter and with an under-line when pressed.</summary>
        public static Sprite Button(float w, float h, string state)
        {
            // Any state other than "hover" or "pressed" yields a fully clear sprite. The state is
            // part of the cache key, so each state gets its own sprite.
            float strength = state == "hover" ? 0.20f : state == "pressed" ? 0.32f : 0;
            bool under = state == "pressed";
            return ShapeArt.Custom("er_btn_" + state, w, h, (x, y, pw, ph) =>
            {
                if (strength <= 0) return UnityEngine.Color.clear;
                float u = (x + 0.5f) / pw, v = (y + 0.5f) / ph;
                // sin(πu)^1.4 is 1 at the centre and 0 at the sides. For example, u = 0.25 gives
                // about 0.62.
                float f = Mathf.Pow(Mathf.Sin(Mathf.PI * u), 1.4f) * Smooth(0, 0.35f, v) * Smooth(0, 0.35f, 1 - v);
                UnityEngine.Color c = Warm; c.a = strength * f;
                if (under && y < 2f)
                {
                    float g = 0.7f * Ends(u, 0.2f);
                    c = UnityEngine.Color.Lerp(c, Line, g); c.a = Mathf.Max(c.a, g);
                }
                return c;
            }, true);
        }

        /// <summary>Socket floor: brighter in the middle and darker toward the edge, with a pale rim and a dark band inside it.</summary>
        public static Sprite SlotFloor(float s) => ShapeArt.Custom("er_slot2", s, s, (x, y, pw, ph) =>
        {
            // px and py run from -1 to 1. The larger of the two gives square rings, so shading
            // follows the square shape. Within 0.15 of the centre it stays at full brightness.
            float px = (x + 0.5f) / pw * 2 - 1, py = (y + 0.5f) / ph * 2 - 1;
            float d = Mathf.Max(Mathf.Abs(px), Mathf.Abs(py));
            UnityEngine.Color c = UnityEngine.Color.Lerp(new UnityEngine.Color(0.105f, 0.096f, 0.080f), new UnityEngine.Color(0.040f, 0.036f, 0.030f), Smooth(0.15f, 1, d));
            c.a = 0.93f;
            // The rim is tested first, so the outer two pixels are pale. Only the next two pixels
            // inward are darkened by 45%.
            if (x < 2f || y < 2f || x >= pw - 2 || y >= ph - 2) c = new UnityEngine.Color(0.56f, 0.53f, 0.46f, 0.42f);
            else if (x < 4f || y < 4f || x >= pw - 4 || y >= ph - 4)
                c = UnityEngine.Color.Lerp(c, UnityEngine.Color.black, 0.45f);
            c.a *= Corner(x, y, pw, ph, 2f);
            return c;
        }, true);

        /// <summary>Socket edge: transparent field, a solid rim and a faint band that fades inward.</summary>
        public static Sprite SlotEdge(float s) => ShapeArt.Custom("er_slotedge2", s, s, (x, y, pw, ph) =>
        {
            if (x < 2f || y < 2f || x >= pw - 2 || y >= ph - 2)
                return new UnityEngine.Color(1, 1, 1, Corner(x, y, pw, ph, 2f));  // the cell frame with rounded corners
            // d is the pixel distance to the nearest edge. The band is 0.18 at d of 2 and gone by
            // d of 9.
            float d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(pw - 1 - x, ph - 1 - y));
            return new UnityEngine.Color(1, 1, 1, 0.18f * (1 - Smooth(2f, 9f, d)));
        }, true);

        /// <summary>Equipped glow: pale warm inside, fading toward the edge, with a gold rim.</summary>
        public static Sprite SlotGlow(float s) => ShapeArt.Custom("er_slotglow4", s, s, (x, y, pw, ph) =>
        {
            float px = (x + 0.5f) / pw * 2 - 1, py = (y + 0.5f) / ph * 2 - 1;
            // Weighting py by 1.1 makes the glow fall off a little faster vertically than
            // horizontally.
            float radial = Mathf.Sqrt(px * px + py * py * 1.1f);
            UnityEngine.Color c = Warm; c.a = 0.09f * (1 - Smooth(0f, 1.05f, radial));
            float rim = Mathf.Min(Mathf.Min(x, y), Mathf.Min(pw - 1 - x, ph - 1 - y));
            float g = 0.12f * (1 - Smooth(1f, 4f, rim));
            if (g > 0) { c = UnityEngine.Color.Lerp(c, Gold, g); c.a = Mathf.Max(c.a, g); }
            // The outer two pixels are solid gold, replacing the glow. Only Corner rounds their
            // alpha.
            if (rim < 2f) { c = Gold; c.a = Corner(x, y, pw, ph, 2f); }
            return c;
        }, true);

        /// <summary>Bar empty: a dark slab with a clear border.</summary>
        public static Sprite BarTrack(float w, float h) => ShapeArt.Custom("er_bartrack", w, h, (x, y, pw, ph) =>
        {
            if (!(x < 2f || y < 2f || x >= pw - 2 || y >= ph - 2))
                return new UnityEngine.Color(0, 0, 0, 0.70f);
            return new UnityEngine.Color(Line.r, Line.g, Line.b, 0.35f);
        }, true);

        /// <summary>Bar fill in its own colour, darker at the bottom and lit toward the top, with a transparent
        /// 2px border. This sprite is cached per colour.</summary>
        public static Sprite BarFill(float w, float h, UnityEngine.Color color) => ShapeArt.Custom("er_barfill_" + ColorUtility.ToHtmlStringRGB(color), w, h, (x, y, pw, ph) =>
        {
            float v = (y + 0.5f) / ph;
            UnityEngine.Color.RGBToHSV(color, out float hh, out float ss, out float vv);
            // Same hue and saturation at 62% brightness. For example, a value of 0.8 gives 0.496
            // at the bottom row.
            UnityEngine.Color shadow = UnityEngine.Color.HSVToRGB(hh, ss, vv * 0.62f);
            UnityEngine.Color c = UnityEngine.Color.Lerp(shadow, color, v); c.a = 1;
            // The clear border matches BarTrack's 2px border, so the track's line stays visible
            // around the fill.
            return (x >= 2f && y >= 2f && x < pw - 2 && y < ph - 2) ? c : UnityEngine.Color.clear;
        }, true);

        /// <summary>A soft band, strongest in the middle and gone toward the edges.</summary>
        public static Sprite Band(float w, float h) => ShapeArt.Custom("er_band", w, h, (x, y, pw, ph) =>
        {
            float u = (x + 0.5f) / pw, v = (y + 0.5f) / ph;
            return new UnityEngine.Color(1, 1, 1, Mathf.Pow(Mathf.Sin(Mathf.PI * u), 1.2f) * Smooth(0, 0.3f, v) * Smooth(0, 0.3f, 1 - v));
        }, true);

        /// <summary>The inside of a window behind content that has no art: deep translucent, corners rounded.</summary>
        public static Sprite Well(float w, float h) => ShapeArt.Custom("er_well", w, h, (x, y, pw, ph) =>
            new UnityEngine.Color(0.018f, 0.016f, 0.014f, 0.62f * Corner(x, y, pw, ph, 2f)), true);

        /// <summary>A plain white box with slightly rounded corners.</summary>
        public static Sprite Square(float w, float h) => ShapeArt.Custom("er_square", w, h, (x, y, pw, ph) =>
            new UnityEngine.Color(1, 1, 1, Corner(x, y, pw, ph, 2f)), true);

        /// <summary>A thin line frame, transparent inside. Along each side the line is strongest in the
        /// middle and weaker toward its ends; alpha scales the whole frame.</summary>
        public static Sprite Outline(float w, float h, float alpha = 0.35f) => ShapeArt.Custom("er_outline" + Mathf.RoundToInt(alpha * 100f), w, h, (x, y, pw, ph) =>
        {
            if (!(x < 2f || y < 2f || x >= pw - 2 || y >= ph - 2)) return UnityEngine.Color.clear;     // transparent: panels keep their own fills inside
            float u = (x + 0.5f) / pw, v = (y + 0.5f) / ph;
            // Top and bottom rows fade along u, side columns along v, and corner pixels count as
            // rows. The Lerp keeps the faded ends at 45% instead of zero.
            float etch = y < 2f || y >= ph - 2 ? Ends(u, 0.12f) : Ends(v, 0.12f);      // whichever way the line runs, its ends fade
            return new UnityEngine.Color(Line.r, Line.g, Line.b, alpha * Mathf.Lerp(0.45f, 1f, etch) * Corner(x, y, pw, ph, 2f));
        }, true);

        /// <summary>A faint warm light around a rectangle.</summary>
        public static Sprite RectGlow(float w, float h) => ShapeArt.Custom("er_rectglow", w, h, (x, y, pw, ph) =>
        {
            float px = (x + 0.5f) / pw * 2 - 1, py = (y + 0.5f) / ph * 2 - 1;
            // Multiplying one falloff per axis gives a rectangular rather than round glow. It is
            // full within 0.15 of the centre on each axis.
            float soft = (1 - Smooth(0.15f, 1.05f, Mathf.Abs(px))) * (1 - Smooth(0.15f, 1.05f, Mathf.Abs(py)));
            UnityEngine.Color c = Gold; c.a = 0.6f * soft;
            return c;
        }, true);

        /// <summary>
        /// Coverage of a pixel in a rectangle rounded with radius r. Straight edges stay at 1. With
        /// r = 2, the corner pixel (0,0) lies about 2.12 from the inner corner and gets about 0.38.
        /// </summary>
        private static float Corner(float x, float y, int pw, int ph, float r)
        {
            float cx = Mathf.Clamp(x + 0.5f, r, pw - r), cy = Mathf.Clamp(y + 0.5f, r, ph - r);
            float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
            return Mathf.Clamp01(r - dist + 0.5f);
        }

        public static readonly UnityEngine.Color Ink = new Color32(233, 226, 208, 235);
        public static readonly UnityEngine.Color Dim = new Color32(169, 161, 140, 230);
        public static readonly UnityEngine.Color Gold = new Color32(241, 227, 184, 255);
        public static readonly UnityEngine.Color Pale = new Color32(216, 199, 154, 255);
        private static readonly UnityEngine.Color Line = new UnityEngine.Color(0.847f, 0.78f, 0.604f, 1f);
        private static readonly UnityEngine.Color Warm = new UnityEngine.Color(0.94f, 0.77f, 0.42f, 1f);
    }
}
