using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // The Path of Valheiman look: slate stone plates with gold lines, sockets and hexes. Its pieces are
    // drawn per size pixel by pixel like EldenTheme's; the art keys passed to Fit are read from Path of
    // Valheiman's own pictures (its folder or its assembly). Each new piece is noted for PovPrewarm.
    public static class PovTheme
    {
        // Awake's thread; off it the theme is never active.
        public static int MainThread = -1;

        // Only on the main thread and while Path of Valheiman is present: chosen outright or by Automatic.
        public static bool Active
        {
            get
            {
                if (Plugin.ThemeChoice == null || Plugin.Enabled == null || !Plugin.Enabled.Value || !PovBridge.Present
                    || Thread.CurrentThread.ManagedThreadId != MainThread) return false;
                var k = Plugin.ThemeChoice.Value;
                return k == Plugin.ThemeKind.PathOfValheiman || k == Plugin.ThemeKind.Automatic;
            }
        }

        // Changes whenever the look or the art read from Path of Valheiman changes; the look's number
        // (UiLook) itself while none of that art has been read.
        public static int ArtStamp => UiLook.Current + 3 * artReads;
        private static int artReads;

        public static readonly Color SlotFill = new Color(0.070f, 0.080f, 0.088f, 0.92f);
        public static readonly Color SlotFrame = new Color(0.600f, 0.520f, 0.380f, 0.85f);
        public static readonly Color CellFrame = new Color(0.820f, 0.780f, 0.700f, 1f);
        public static readonly Color Gold = new Color32(224, 189, 120, 255);
        public static readonly Color DeepGold = new Color32(178, 138, 76, 255);
        public static readonly Color Ink = new Color32(232, 227, 214, 245);
        public static readonly Color Dim = new Color32(162, 158, 148, 235);
        private static readonly Color StoneLo = new Color(0.050f, 0.056f, 0.062f, 1f);
        private static readonly Color StoneHi = new Color(0.105f, 0.114f, 0.122f, 1f);
        private static readonly Color Line = new Color(0.780f, 0.640f, 0.400f, 1f);

        // A colour as it reads on the slate: drawn a third toward a cool grey of its own lightness.
        public static Color HexColor(Color c) => Cool(c, 0.35f);
        // The stone's own tint: most of the way to that cool grey.
        public static Color StoneTint(Color c) => Cool(c, 0.7f);
        private static Color Cool(Color c, float t)
        {
            float g = c.grayscale;
            var grey = new Color(g * 0.92f, g * 0.99f, g * 1.06f, c.a);
            return Color.Lerp(c, grey, t);
        }

        // ---------------------------------------------------------------- drawing helpers

        private const float Ppu = 2f;   // pixels per unit, as ShapeArt draws
        private static readonly HashSet<string> made = new HashSet<string>();

        private static Sprite Draw(string key, float w, float h, Func<float, float, int, int, Color> px, string method, params object[] args)
        {
            if (w < 0.5f || h < 0.5f) return null;
            if (made.Add(key + "_" + Mathf.RoundToInt(w * Ppu) + "x" + Mathf.RoundToInt(h * Ppu)) && method != null)
                PovPrewarm.Note(method, args);
            return ShapeArt.Custom("pov_" + key, w, h, px, true);
        }

        // Signed distance in pixels to a rounded box inset from the sprite's edge (negative inside).
        private static float Box(float x, float y, int pw, int ph, float r, float inset = 0f)
        {
            float qx = Mathf.Abs(x - pw / 2f) - (pw / 2f - inset - r), qy = Mathf.Abs(y - ph / 2f) - (ph / 2f - inset - r);
            float ox = Mathf.Max(qx, 0f), oy = Mathf.Max(qy, 0f);
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        }
        // A bar with pointed ends, the look's tab shape.
        private static float TabDist(float x, float y, int pw, int ph, float inset = 0f)
        {
            float hx = pw / 2f - inset, hy = ph / 2f - inset, ax = Mathf.Abs(x - pw / 2f), ay = Mathf.Abs(y - ph / 2f);
            return Mathf.Max(ay - hy, (ax - (hx - hy) + ay - hy) * 0.7071f);
        }
        private static float Cover(float d) => Mathf.Clamp01(0.5f - d);
        private static float Band(float d, float width) => Cover(d) * Cover(-d - width);
        private static float Smooth(float a, float b, float v) { float u = Mathf.Clamp01((v - a) / (b - a)); return u * u * (3 - 2 * u); }
        // A little grain so the plates read as stone, the same for every size.
        private static float Grain(float x, float y)
        {
            float n = Mathf.Sin(x * 12.9898f + y * 78.233f) * 43758.547f;
            return n - Mathf.Floor(n);
        }
        private static Color Stone(float x, float y, int ph)
        {
            var c = Color.Lerp(StoneLo, StoneHi, y / ph);
            float g = (Grain(Mathf.Floor(x / 3f), Mathf.Floor(y / 3f)) - 0.5f) * 0.018f;
            return new Color(c.r + g, c.g + g, c.b + g, 1f);
        }
        private static Color Over(Color under, Color top, float a)
        {
            if (a <= 0f) return under;
            var c = Color.Lerp(under, top, a); c.a = Mathf.Max(under.a, a * top.a); return c;
        }
        private static Color With(Color c, float a) { c.a *= a; return c; }

        // ---------------------------------------------------------------- plates

        public static Sprite Window(float w, float h) => Draw("win", w, h, (x, y, pw, ph) =>
        {
            float d = Box(x, y, pw, ph, 6f);
            if (d > 0.5f) return Color.clear;
            var c = Stone(x, y, ph); c.a = 0.97f;
            c = Over(c, Line, 0.85f * Band(d + 3f, 2f));      // the gold line just inside the edge
            c = Over(c, Color.black, 0.5f * Band(d, 2.5f));    // a dark lip outside it
            c.a *= Cover(d);
            return c;
        }, nameof(Window), w, h);

        public static Sprite Tooltip(float w, float h, float head) => Draw("tip" + Mathf.RoundToInt(head), w, h, (x, y, pw, ph) =>
        {
            float d = Box(x, y, pw, ph, 5f);
            if (d > 0.5f) return Color.clear;
            var c = Stone(x, y, ph); c.a = 0.96f;
            float hy = ph - head * Ppu;
            if (head > 0f && y > hy) c = Color.Lerp(c, new Color(0.16f, 0.15f, 0.13f, 0.97f), 0.6f);
            if (head > 0f && Mathf.Abs(y - hy) < 1f) c = Over(c, Line, 0.7f * Smooth(0f, 0.2f, x / pw) * Smooth(0f, 0.2f, 1f - x / pw));
            c = Over(c, Line, 0.75f * Band(d + 2f, 1.5f));
            c.a *= Cover(d);
            return c;
        }, nameof(Tooltip), w, h, head);

        public static Sprite Button(float w, float h, string state)
        {
            float lift = state == "hover" ? 0.05f : state == "pressed" ? -0.02f : 0f;
            float line = state == "disabled" ? 0.3f : state == "hover" || state == "pressed" ? 1f : 0.7f;
            return Draw("btn_" + state, w, h, (x, y, pw, ph) =>
            {
                float d = Box(x, y, pw, ph, Mathf.Min(6f, ph / 4f));
                if (d > 0.5f) return Color.clear;
                var c = Stone(x, y, ph); c.r += lift; c.g += lift; c.b += lift; c.a = state == "disabled" ? 0.7f : 0.95f;
                if (state == "pressed") c = Color.Lerp(c, Color.black, 0.25f * (1f - y / ph));
                c = Over(c, Line, line * Band(d + 1.5f, 1.5f));
                c.a *= Cover(d);
                return c;
            }, nameof(Button), w, h, state);
        }

        public static Sprite TallButton(float w, float h, float radius) => Draw("tall" + Mathf.RoundToInt(radius), w, h, (x, y, pw, ph) =>
        {
            float d = Box(x, y, pw, ph, Mathf.Min(radius * Ppu, Mathf.Min(pw, ph) / 2f));
            if (d > 0.5f) return Color.clear;
            var c = Stone(x, y, ph); c.a = 0.95f;
            c = Over(c, Line, 0.8f * Band(d + 1.5f, 1.5f));
            c.a *= Cover(d);
            return c;
        }, nameof(TallButton), w, h, radius);

        // A plain white stone tile (tinted by the caller) and its edge line.
        public static Sprite TileFill(float w, float h) => Draw("tile", w, h, (x, y, pw, ph) =>
        {
            float g = 0.9f + 0.1f * y / ph + (Grain(Mathf.Floor(x / 3f), Mathf.Floor(y / 3f)) - 0.5f) * 0.06f;
            return new Color(g, g, g, Cover(Box(x, y, pw, ph, 4f)));
        }, nameof(TileFill), w, h);

        public static Sprite TileEdge(float w, float h) => Draw("tileedge", w, h, (x, y, pw, ph) =>
            new Color(1f, 1f, 1f, Band(Box(x, y, pw, ph, 4f), 2f)), nameof(TileEdge), w, h);

        public static Sprite ChipPlate(float w, float h) => Draw("chip", w, h, (x, y, pw, ph) =>
        {
            float d = Box(x, y, pw, ph, Mathf.Min(ph / 2f, 10f));
            return new Color(1f, 1f, 1f, Cover(d) * Mathf.Lerp(0.7f, 1f, Smooth(0f, 6f, -d)));
        }, nameof(ChipPlate), w, h);

        public static Sprite SlateTile() => Draw("slate", 64f, 64f, (x, y, pw, ph) =>
        {
            var c = Color.Lerp(StoneLo, StoneHi, 0.4f + 0.4f * Grain(Mathf.Floor(x / 8f), Mathf.Floor(y / 8f)));
            float g = (Grain(x, y) - 0.5f) * 0.02f;
            return new Color(c.r + g, c.g + g, c.b + g, 1f);
        }, nameof(SlateTile));

        // ---------------------------------------------------------------- lines and ornaments

        // A gold line fading out at both ends.
        public static Sprite Rule(float w, float h) => Draw("rule", w, h, (x, y, pw, ph) =>
        {
            float u = x / pw;
            return With(Line, Smooth(0f, 0.18f, u) * Smooth(0f, 0.18f, 1f - u));
        }, nameof(Rule), w, h);

        // The band across a window's top: a darker strip with a gold line at its foot.
        public static Sprite TopBorder(float w, float h) => Draw("top", w, h, (x, y, pw, ph) =>
        {
            float u = x / pw, ends = Smooth(0f, 0.06f, u) * Smooth(0f, 0.06f, 1f - u);
            var c = Color.Lerp(new Color(0.03f, 0.033f, 0.036f, 0.9f), new Color(0.12f, 0.12f, 0.11f, 0.9f), y / ph);
            c.a *= ends;
            if (y < 3f) c = Over(c, Line, 0.9f * ends);
            if (y >= 3f && y < 5f) c = Over(c, Color.black, 0.4f * ends);
            return c;
        }, nameof(TopBorder), w, h);

        // The diamond clasp astride a window's top edge.
        public static Sprite Clasp(float h) => Draw("clasp", h * 0.43f, h * 0.44f, (x, y, pw, ph) =>
        {
            float d = (Mathf.Abs(x - pw / 2f) / (pw / 2f) + Mathf.Abs(y - ph / 2f) / (ph / 2f) - 1f) * Mathf.Min(pw, ph) / 2f;
            if (d > 0.5f) return Color.clear;
            var c = Color.Lerp(DeepGold, Gold, y / ph);
            c = Over(c, StoneLo, 0.8f * Cover(d + 5f));        // a stone inlay inside the gold
            c.a *= Cover(d);
            return c;
        }, nameof(Clasp), h);

        private static float HexDist(float x, float y, int s)
        {
            float c = s / 2f, inner = c * 0.8660254f, dx = Mathf.Abs(x - c), dy = Mathf.Abs(y - c);
            return Mathf.Max(dx, dx * 0.5f + dy * 0.8660254f) - inner;
        }
        public static Sprite HexFill(float s) => Draw("hexfill", s, s, (x, y, pw, ph) =>
        {
            float v = 0.88f + 0.12f * y / ph;
            return new Color(v, v, v, Cover(HexDist(x, y, pw) + 1f));
        }, nameof(HexFill), s);
        public static Sprite HexRim(float s) => Draw("hexrim", s, s, (x, y, pw, ph) =>
            new Color(1f, 1f, 1f, Band(HexDist(x, y, pw) + 1f, 2.5f)), nameof(HexRim), s);

        public static Sprite RingRim(float s) => Draw("ringrim", s, s, (x, y, pw, ph) =>
        {
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(pw / 2f, ph / 2f)) - pw / 2f + 1f;
            return new Color(1f, 1f, 1f, Band(d, 2.5f) + 0.35f * Band(d + 5f, 1f));
        }, nameof(RingRim), s);

        // ---------------------------------------------------------------- bars, knob and tabs

        public static Sprite BarTrack(float w, float h) => Draw("bartrack", w, h, (x, y, pw, ph) =>
        {
            float d = Box(x, y, pw, ph, ph / 2f);
            return new Color(0.02f, 0.022f, 0.025f, 0.8f * Cover(d));
        }, nameof(BarTrack), w, h);

        public static Sprite BarFrame(float w, float h) => Draw("barframe", w, h, (x, y, pw, ph) =>
            With(Line, Band(Box(x, y, pw, ph, ph / 2f), 2f)), nameof(BarFrame), w, h);

        // The bar's fill in the look's gold, or in its own colour: lit toward the top, inside the frame.
        public static Sprite BarFill(float w, float h) => BarFill(w, h, Gold, nameof(BarFill));
        public static Sprite BarFill(float w, float h, Color color) => BarFill(w, h, color, null);
        private static Sprite BarFill(float w, float h, Color color, string note) =>
            Draw("barfill_" + ColorUtility.ToHtmlStringRGB(color), w, h, (x, y, pw, ph) =>
            {
                var c = Color.Lerp(color * 0.62f, color, y / ph); c.a = Cover(Box(x, y, pw, ph, ph / 2f - 2f, 2f));
                return c;
            }, note, w, h);

        public static Sprite Knob(float w, float h) => Draw("knob", w, h, (x, y, pw, ph) =>
        {
            float d = Box(x, y, pw, ph, ph / 2f);
            if (d > 0.5f) return Color.clear;
            var c = Color.Lerp(DeepGold, Gold, y / ph);
            c = Over(c, StoneLo, 0.6f * Band(d, 1.5f));
            c.a = Cover(d);
            return c;
        }, nameof(Knob), w, h);

        public static Sprite TabWhite(float w, float h) => Draw("tabwhite", w, h, (x, y, pw, ph) =>
            new Color(1f, 1f, 1f, Cover(TabDist(x, y, pw, ph, 2f))), nameof(TabWhite), w, h);
        public static Sprite TabTrack(float w, float h) => Draw("tabtrack", w, h, (x, y, pw, ph) =>
            new Color(0.02f, 0.022f, 0.025f, 0.8f * Cover(TabDist(x, y, pw, ph))), nameof(TabTrack), w, h);
        public static Sprite TabFrame(float w, float h) => Draw("tabframe", w, h, (x, y, pw, ph) =>
            With(Line, Band(TabDist(x, y, pw, ph), 2f)), nameof(TabFrame), w, h);
        public static Sprite TabFill(float w, float h, Color color) =>
            Draw("tabfill_" + ColorUtility.ToHtmlStringRGB(color), w, h, (x, y, pw, ph) =>
            {
                var c = Color.Lerp(color * 0.62f, color, y / ph); c.a = Cover(TabDist(x, y, pw, ph, 2f));
                return c;
            }, null);

        // ---------------------------------------------------------------- the socket button

        // The ring's width around a socket on a row of height h.
        public static float SocketRim(float h) => Mathf.Clamp(Mathf.Round(h / 12f), 2f, 4f);
        // How far the socket reaches above and below the row.
        public static float SocketPad(float h, float sock) => Mathf.Max(0f, (sock - h) / 2f);
        // A sprite's size in UI units.
        public static Vector2 UnitsOf(Sprite s) => s == null ? Vector2.zero : s.rect.size / Ppu;

        // A button plate of w by h with a round socket of diameter sock whose centre sits `out' past its
        // right edge; the sprite grows right and up and down to hold the socket.
        public static Sprite SocketButton(float w, float h, float sock, float @out)
        {
            float pad = SocketPad(h, sock), rim = SocketRim(h);
            float sw = w + @out + sock / 2f, sh = h + 2f * pad;
            return Draw("sockbtn_" + Mathf.RoundToInt(w * Ppu) + "_" + Mathf.RoundToInt(h * Ppu) + "_" + Mathf.RoundToInt(sock * Ppu) + "_" + Mathf.RoundToInt(@out * Ppu), sw, sh, (x, y, pw, ph) =>
            {
                float bx = x, by = y - pad * Ppu;
                int bw = Mathf.RoundToInt(w * Ppu), bh = Mathf.RoundToInt(h * Ppu);
                float plate = Box(bx, by, bw, bh, Mathf.Min(6f, bh / 4f));
                float sd = Vector2.Distance(new Vector2(x, y), new Vector2((w + @out) * Ppu, ph / 2f)) - sock * Ppu / 2f;
                var c = Color.clear;
                if (plate < 0.5f)
                {
                    c = Stone(bx, by, bh); c.a = 0.95f;
                    c = Over(c, Line, 0.7f * Band(plate + 1.5f, 1.5f));
                    c.a *= Cover(plate);
                }
                if (sd < 0.5f)
                {
                    var s = Color.Lerp(new Color(0.02f, 0.02f, 0.024f, 1f), StoneLo, Smooth(-sock * Ppu / 2f, 0f, sd));
                    s = Over(s, Line, Band(sd, rim * Ppu));
                    c = Over(c, s, Cover(sd));
                }
                return c;
            }, nameof(SocketButton), w, h, sock, @out);
        }

        // ---------------------------------------------------------------- composed pieces

        // The gold-framed bar behind a header strip, shown only in this look.
        public static void AddHeaderBar(RectTransform strip, float width, float barH)
        {
            if (strip == null) return;
            var bar = UiUtil.NewImage("rhui_headerbar", strip, Color.white);
            bar.raycastTarget = false;
            var rt = bar.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, barH);
            rt.SetAsFirstSibling();
            ThemeSwap.Add(bar.gameObject, pov =>
            {
                var s = pov ? HeaderBar(width, barH) : null;
                bar.sprite = s;
                bar.enabled = s != null;
            });
        }
        // A dark band whose 28-unit ends carry a diamond each, gold lines along top and bottom.
        private static Sprite HeaderBar(float w, float h) => Draw("headbar", w, h, (x, y, pw, ph) =>
        {
            float end = 28f * Ppu, u = Mathf.Min(x, pw - x);
            var c = new Color(0.03f, 0.034f, 0.038f, 0.85f * Smooth(0f, end * 0.5f, u));
            if (y < 2f || y >= ph - 2) c = Over(c, Line, 0.8f * Smooth(end * 0.4f, end, u));
            float dd = Mathf.Abs(u - end * 0.45f) + Mathf.Abs(y - ph / 2f) - ph * 0.22f;
            return Over(c, Gold, Cover(dd));
        }, null);

        // Gives a search box the tile and its edge in this look; its own art comes back otherwise.
        public static void SkinSearch(Image bg, Image edge, float w, float h)
        {
            if (bg == null) return;
            Sprite ownBg = bg.sprite, ownEdge = edge != null ? edge.sprite : null;
            Color ownBgColor = bg.color, ownEdgeColor = edge != null ? edge.color : Color.white;
            ThemeSwap.Add(bg.gameObject, pov =>
            {
                if (bg == null) return;
                var tile = pov ? TileFill(w, h) : null;
                bg.sprite = tile ?? ownBg;
                bg.color = tile != null ? HexColor(SlotFill) : ownBgColor;
                if (edge == null) return;
                var line = tile != null ? TileEdge(w, h) : null;
                edge.sprite = line ?? ownEdge;
                edge.color = line != null ? SlotFrame : ownEdgeColor;
            });
        }

        // ---------------------------------------------------------------- Path of Valheiman's own art

        // One of Path of Valheiman's pictures, nine-sliced to w by h; null when it has none by that key.
        public static Sprite Fit(string artKey, float w, float h)
        {
            var a = Art(artKey);
            if (a == null) return null;
            int sb = Mathf.Max(1, Mathf.Min(a.W, a.H) / 3);
            return Draw("fit_" + artKey + "_" + artReads, w, h, (x, y, pw, ph) =>
            {
                int b = Mathf.Min(sb, Mathf.Min(pw, ph) / 2);
                return a.At(Slice(x, pw, a.W, sb, b), Slice(y, ph, a.H, sb, b));
            }, nameof(Fit), artKey, w, h);
        }
        // Maps a target pixel to the source: the borders 1:1 (shrunk when the target is small), the middle stretched.
        private static float Slice(float t, int tn, int sn, int sb, int b)
        {
            if (t < b) return t * sb / Mathf.Max(1f, b);
            if (t >= tn - b) return sn - (tn - t) * sb / Mathf.Max(1f, b);
            return sb + (t - b) / Mathf.Max(1f, tn - 2 * b) * (sn - 2 * sb);
        }

        // The picture itself, for icons (IconSkin); null when it has none by that key.
        internal static Texture2D Picture(string key) => Art(key)?.Tex;

        private class Pic
        {
            public int W, H; public Color32[] Px; public Texture2D Tex;
            public Color At(float x, float y)
            {
                int ix = Mathf.Clamp((int)x, 0, W - 1), iy = Mathf.Clamp((int)y, 0, H - 1);
                return Px[iy * W + ix];
            }
        }
        private static readonly Dictionary<string, Pic> art = new Dictionary<string, Pic>();
        private static Dictionary<string, string> files;
        private static Assembly povAsm;
        private static MethodInfo loadImage;

        private static Pic Art(string key)
        {
            if (string.IsNullOrEmpty(key) || !PovBridge.Present) return null;
            if (art.TryGetValue(key, out var p)) return p;
            Texture2D tex = null;
            try
            {
                if (files == null) Index();
                if (files.TryGetValue(key, out var path)) tex = Jotunn.Utils.AssetUtils.LoadTexture(path, false);
                else if (povAsm != null)
                    foreach (var n in povAsm.GetManifestResourceNames())
                        if (n.EndsWith("." + key + ".png", StringComparison.OrdinalIgnoreCase) && loadImage != null)
                            using (var s = povAsm.GetManifestResourceStream(n))
                            using (var m = new MemoryStream())
                            {
                                s.CopyTo(m);
                                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                                if (!(bool)loadImage.Invoke(null, new object[] { tex, m.ToArray(), false })) tex = null;
                                break;
                            }
                if (tex != null) p = new Pic { W = tex.width, H = tex.height, Px = tex.GetPixels32(), Tex = tex };
            }
            catch (Exception e) { Plugin.Log.LogDebug("Path of Valheiman art " + key + ": " + e.Message); p = null; }
            art[key] = p;
            return p;
        }

        // Lists the pictures beside Path of Valheiman's plug-in, by file name without extension.
        private static void Index()
        {
            files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!Chainloader.PluginInfos.TryGetValue(PovBridge.PovGuid, out var info)) return;
            povAsm = info.Instance != null ? info.Instance.GetType().Assembly : null;
            loadImage = (Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?? typeof(Texture2D).Assembly.GetType("UnityEngine.ImageConversion"))
                ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            string dir = string.IsNullOrEmpty(info.Location) ? null : Path.GetDirectoryName(info.Location);
            if (dir != null && Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.png", SearchOption.AllDirectories))
                    files[Path.GetFileNameWithoutExtension(f)] = f;
            artReads++;
        }
    }
}
