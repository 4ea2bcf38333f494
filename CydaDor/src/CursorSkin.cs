using BepInEx.Configuration;
using RuneheimCore;
using System.Runtime.InteropServices;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// The mouse cursor drawn by CydaDor: a gold-edged pointer with a dark body and a soft
    /// drop shadow, so it reads against any background.
    ///
    /// The point on sharpness: Unity shows the cursor texture at the size of Windows' own cursor,
    /// so a small texture on a large OS cursor is shown blown up and blurred. So we ask Windows the
    /// size of its own cursor and hand Unity a texture AT that size — our pointer keeps its size but
    /// comes out crisp. The pointer itself is sized from the screen's height rather than fixed.
    /// </summary>
    public class CursorSkin : MonoBehaviour
    {
        public static ConfigEntry<bool> On;

        private Texture2D tex;
        private bool applied;
        private int madeFor = -1;

        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

        public static void Init(ConfigFile c) =>
            On = c.Bind("Skins", "Runeheim cursor", true,
                "Our own gold-edged mouse cursor (off = the game's cursor).");

        private void Update()
        {
            if (!(Plugin.Enabled.Value && On.Value))
            {
                // Hands the cursor back to the game once, on the frame the skin turns off, and not
                // on every later frame.
                if (applied) { Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto); applied = false; }
                return;
            }
            // Pointer size tracks screen height on a 48 px at 2160 scale, clamped to 24..64. For
            // example, 1080 gives 24, 1440 gives 32 and 4320 gives 96, clamped to 64.
            int wanted = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 2160f * 48f), 24, 64);
            // Rebuilds only when the wanted size changes or the cursor was switched back on;
            // otherwise a new texture would be made every frame.
            if (wanted == madeFor && applied) return; // already ours
            madeFor = wanted;
            // The old texture is destroyed here because the SetCursor call below replaces it.
            if (tex != null) Destroy(tex);
            // Our pointer keeps its size but is drawn into a picture at the OS cursor size, so Unity
            // has no need to stretch it.
            int n = Mathf.Max(wanted, OsCursorSize());
            // For example, a 24 px pointer on a 32 px Windows cursor gives n = 32 and art = 0.75,
            // so the arrow fills three quarters of the picture.
            float art = (float)wanted / n;
            tex = Draw(n, art);
            Plugin.Log.LogInfo($"Cursor: {wanted} px pointer in a {n} px picture (Windows cursor size {OsCursorSize()})");
            // The hotspot is the arrow's tip vertex (0.08, 0.06) scaled into pixels. With n = 32
            // and art = 0.75 that is (2, 1), measured from the top-left.
            Cursor.SetCursor(tex, new Vector2(Mathf.Round(n * 0.08f * art), Mathf.Round(n * 0.06f * art)), CursorMode.Auto);
            applied = true;
        }

        private void OnDestroy()
        {
            // Restores the game's cursor if this component goes away while ours is shown.
            if (applied) Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        // The Windows cursor size (SM_CXCURSOR); 0 off Windows.
        private static int OsCursorSize()
        {
            // The editor and other platforms report 0, so the picture is just the pointer size.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return 0;
            // Any failure of the native call falls back to 0, which is treated like a non-Windows
            // platform.
            try { return GetSystemMetrics(13); } catch { return 0; }
        }

        // An arrow pointer (tip top-left) with a dark body and a gold edge band that shades from light
        // gold at the tip to darker gold, over a soft drop shadow. The picture spans n px; scale sizes
        // the art inside it — at 1 it fills the picture, below 1 it leaves room around it.
        private static Texture2D Draw(int n, float scale = 1f)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "rhui_cursor" };
            // Normalised points (0..1, measured from the tip's corner) sized by `scale` so the same shape serves every picture size.
            var poly = new[] { new Vector2(0.08f, 0.06f) * scale, new Vector2(0.78f, 0.56f) * scale,
                new Vector2(0.46f, 0.60f) * scale, new Vector2(0.34f, 0.90f) * scale, new Vector2(0.20f, 0.86f) * scale };
            // The gold edge band is 3.2 px wide whatever n is.
            float px = 3.2f / n; // edge width in normalised units
            Color gold = Theme.Hex("#f3d79a"), goldDark = Theme.Hex("#9c7640");
            var cols = new Color32[n * n];
            Color dark = new Color(0.06f, 0.06f, 0.07f, 1f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Texture row 0 is the bottom, so v is flipped to measure from the top, where
                    // the polygon's tip sits.
                    float u = (x + 0.5f) / n, v = 1f - (y + 0.5f) / n;
                    var p = new Vector2(u, v);
                    float d = SignedDistance(p, poly);
                    // d·n is the distance in pixels, so coverage ramps from 0 to 1 across one
                    // pixel centred on the outline.
                    float inside = Mathf.Clamp01(0.5f - d * n); // 1 px AA
                    // The border is 1 on the outline and fades to 0 at px inside, giving the dark
                    // body within the gold band.
                    float border = d < 0f ? Mathf.Clamp01(1f - (-d / px)) : 1f; // 1 inside the edge band
                    // drop shadow: the shape shifted down-right, blurred
                    float sd = SignedDistance(p - new Vector2(0.035f, 0.04f) * scale, poly);
                    // The shadow ramps over about 3.3·scale px around its outline and is capped at
                    // half opacity.
                    float shadow = Mathf.Clamp01(0.5f - sd * n / scale * 0.30f) * 0.5f;
                    // The gold shades from light at the tip to dark by the bottom of the art,
                    // because v/scale reaches 1 there.
                    Color body = Color.Lerp(dark, Color.Lerp(gold, goldDark, Mathf.Clamp01(v / scale)), border);
                    // composite over the shadow
                    float aB = inside + shadow * (1 - inside);
                    // The shadow is black, so after compositing the colour is body·inside/aB at
                    // alpha aB. Pixels outside both the shape and the shadow stay fully
                    // transparent black.
                    float k = aB > 0 ? inside / aB : 0f;
                    cols[y * n + x] = new Color32((byte)(body.r * k * 255), (byte)(body.g * k * 255), (byte)(body.b * k * 255), (byte)(Mathf.Clamp01(aB) * 255));
                }
            t.SetPixels32(cols);
            t.Apply(false, false);
            return t;
        }

        /// <summary>
        /// Distance from p to the polygon outline, negative inside. Inside is found by an even-odd
        /// ray crossing count.
        /// </summary>
        private static float SignedDistance(Vector2 p, Vector2[] poly)
        {
            float best = float.MaxValue; bool inside = false;
            // j trails i, so every consecutive vertex pair is an edge, including the closing edge
            // from the last vertex to the first.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                var a = poly[j]; var b = poly[i];
                var ab = b - a;
                // h is p projected onto the edge and clamped, so the nearest point stays on the
                // segment.
                float h = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                best = Mathf.Min(best, (p - (a + ab * h)).magnitude);
                // The first test guarantees a.y != b.y, so the division never sees zero.
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside ? -best : best;
        }
    }
}
