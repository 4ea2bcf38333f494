/*
 * Replaces the icons on the game's menu strip with themed sprites and puts the originals back when
 * theming is switched off, and also draws rounded window backplates. MenuArt prefers theme art
 * from IconSkin and falls back to PNGs in the mod's art folder, loading each name once. For the
 * skills tab it can recolour the vanilla sprite along the gold gradient, redrawing only when the
 * source sprite or the gradient colours change. Swap records each icon's sprite, tint, size,
 * material, anchors, pose and button transition the first time it themes that icon, so the off
 * path can restore them and drop the record. Once an icon already shows themed art, repeated
 * SkinStrip calls only re-centre it and drive its hover tint and growth. RoundBackdrop adds a
 * stretched child behind a window, and that child rebuilds its contents through WindowB.Build
 * whenever its size moves by more than a unit.
 */
using System;
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>The four menu strip icons. Skills is only themed while "Show vanilla skills" is on.</summary>
    public static class MenuArt
    {
        /// <summary>
        /// Base icon edge in UI units, which IconSize scales: the Pov look gives 48 × 1.2 = 57.6,
        /// and Skills is multiplied by a further 0.88, giving about 50.7.
        /// </summary>
        private const float Size = 48f;
        /// <summary>
        /// Keyed by art name. A failed load is stored as null, so the disk is not probed again for
        /// that name and the warning appears only once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// For each icon Image, holds the state Swap overwrites so the off path can restore it
        /// exactly. An entry exists only while that icon is themed.
        /// </summary>
        private static readonly Dictionary<Image, (Sprite icon, Color tint, Vector2 size, Material mat, Selectable.Transition transition, Vector2 anchorMin, Vector2 anchorMax, (Vector2 pivot, Vector2 pos) Pose)> originals = new Dictionary<Image, (Sprite, Color, Vector2, Material, Selectable.Transition, Vector2, Vector2, (Vector2, Vector2))>();

        /// <summary>
        /// Theme art wins, and the mod's own PNG is the fallback.
        /// </summary>
        public static Sprite Get(string name) => IconSkin.ThemeArt(name) ?? Own(name);

        public static Sprite Own(string name)
        {
            if (cache.TryGetValue(name, out var cached)) return cached;
            // The file is read from ModDir/art/<name>.png.
            string path = System.IO.Path.Combine(Plugin.ModDir, "art", name + ".png");
            Texture2D tex = null;
            // Exceptions from loading are logged and then treated like a missing file.
            try { if (System.IO.File.Exists(path)) tex = AssetUtils.LoadTexture(path, false); }
            catch (Exception e) { Plugin.Log.LogWarning($"Menu icon {name}: {e.Message}"); }
            if (tex == null) Plugin.Log.LogWarning($"Missing menu icon {path}");
            else { tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear; }
            // Uses the whole texture with a centred pivot at 100 pixels per unit.
            var sprite = tex != null ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100f) : null;
            cache[name] = sprite;
            return sprite;
        }

        /// <summary>Puts a copy of the strip's tab background, in its own colour, centred behind the target.</summary>
        public static void AddGlow(RectTransform target, Transform strip)
        {
            // Calling this again is harmless, because a target that already has an rhui_glow child
            // is left alone.
            if (target == null || strip == null || target.Find("rhui_glow") != null) return;
            // The Trophies tab background is the source, and the Achievements one is the fallback.
            var src = strip.Find("Trophies/Background")?.GetComponent<Image>()
                ?? strip.Find("Achievements/Background")?.GetComponent<Image>();
            if (src == null || src.sprite == null) return;
            var glow = UiUtil.NewImage("rhui_glow", target, src.color);
            glow.raycastTarget = false;
            glow.sprite = src.sprite;
            glow.type = src.type;
            glow.material = src.material;
            var rt = glow.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Copies the source's rendered size rather than its anchors, so the glow keeps that
            // size whatever the target's own size is.
            rt.sizeDelta = src.rectTransform.rect.size;
            rt.anchoredPosition = Vector2.zero;
            // Made the first sibling so it draws beneath the target's other children.
            rt.SetAsFirstSibling();
        }

        public static float IconScale => UiLook.Current == UiLook.Pov ? 1.2f : 1f;
        private static float IconSize(string button) => Size * IconScale * (button == "Skills" ? 0.88f : 1f);
        /// <summary>Resting tint; bright rows go full white.</summary>
        private static readonly Color Rest = new Color(0.86f, 0.86f, 0.86f, 1f);
        /// <summary>
        /// A single flag drives both brightness and growth.
        /// </summary>
        public static void Hover(Graphic g, bool hover) => Hover(g, hover, hover);

        /// <summary>Brightness and growth are separate, so picked rows may glow without growing.</summary>
        public static void Hover(Graphic g, bool bright, bool grow)
        {
            var want = bright ? Color.white : Rest;
            // Eases toward the wanted tint at a rate of 14 per second of unscaled time, so the
            // fade keeps moving while the game is paused. At 60 fps each frame closes about 23% of
            // the gap. The factor is capped at 1, so one very long frame jumps straight to the
            // target.
            if (g.color != want) g.color = Color.Lerp(g.color, want, Mathf.Min(1f, Time.unscaledDeltaTime * 14f));
            UiStyle.Grow(g.transform, grow);
        }

        /// <summary>Swaps the strip's icons for themed art, or restores the originals when off.</summary>
        public static void SkinStrip(Transform strip, bool on)
        {
            if (strip == null) return;
            Swap(strip, "Texts", "menu_compendium", on);
            Swap(strip, "Trophies", "menu_trophies", on);
            Swap(strip, "Achievements", "menu_achievements", on);
            // When vanilla skills are hidden, this passes false, and Swap restores any themed
            // Skills icon.
            Swap(strip, "Skills", "menu_skills", on && Plugin.ShowVanillaSkills);
        }

        /// <summary>The theme's skills art if it has one; otherwise the vanilla shape recoloured by
        /// brightness along the gold gradient, keeping its own alpha.</summary>
        public static Sprite SkillsIcon(Sprite vanilla)
        {
            var theme = IconSkin.ThemeArt("menu_skills");
            if (theme != null) return theme;
            // With no vanilla texture there is nothing to recolour, so it returns null and Swap
            // leaves the icon as it is.
            if (vanilla == null || vanilla.texture == null) return null;
            var top = ShapeArt.GoldTop;
            var bottom = ShapeArt.GoldBottom;
            // On a cache hit (same source sprite and same gradient ends), the last result is
            // returned without redrawing.
            if (skillsArt != null && skillsFrom == vanilla && skillsTop == top && skillsBottom == bottom) return skillsArt;
            Texture2D tex = null;
            // Remembers the active render target so the finally block can restore it.
            var priorTarget = RenderTexture.active;
            // Blitting into a temporary render texture lets the pixels be read back even when the
            // sprite's texture is not CPU-readable.
            var source = RenderTexture.GetTemporary(vanilla.texture.width, vanilla.texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                Graphics.Blit(vanilla.texture, source);
                RenderTexture.active = source;
                var rect = vanilla.textureRect;
                // Only the sprite's own rect inside its texture is copied, clamped to at least
                // 1×1.
                int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "rhui_menu_skills" };
                // ReadPixels reads from RenderTexture.active, which is why that is set above.
                tex.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                var pixels = tex.GetPixels();
                // Finds the brightest grey among pixels with alpha above 0.05. The 0.001 floor
                // avoids dividing by zero on a dark or fully transparent sprite.
                float high = 0.001f;
                foreach (var p in pixels) if (p.a > 0.05f) high = Mathf.Max(high, p.grayscale);
                for (int i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    // Normalised brightness picks the point on the gradient: a pixel at half the
                    // brightest grey gets the colour midway between bottom and top.
                    var c = Color.Lerp(bottom, top, Mathf.Clamp01(p.grayscale / high));
                    pixels[i] = new Color(c.r, c.g, c.b, p.a);
                }
                tex.SetPixels(pixels);
                tex.Apply(false, false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Skills icon: {ex.Message}");
                // Any failure yields null and leaves the previously cached art in place.
                tex = null;
            }
            finally
            {
                RenderTexture.active = priorTarget;
                RenderTexture.ReleaseTemporary(source);
            }
            if (tex == null) return null;
            // The previous generated sprite and its texture were created here, so both are
            // destroyed before being replaced.
            if (skillsArt != null)
            {
                UnityEngine.Object.Destroy(skillsArt.texture);
                UnityEngine.Object.Destroy(skillsArt);
            }
            skillsArt = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100f);
            skillsFrom = vanilla;
            skillsTop = top;
            skillsBottom = bottom;
            return skillsArt;
        }

        /// <summary>
        /// The last generated skills sprite, plus the inputs it was built from, which are checked
        /// for cache hits.
        /// </summary>
        private static Sprite skillsArt;
        private static Sprite skillsFrom;
        private static Color skillsTop;
        private static Color skillsBottom;

        /// <summary>Every icon gets one square at its centre, wherever the source pivot was.</summary>
        private static void Centre(Transform button, RectTransform icon, float size)
        {
            // Anchors and pivot all sit at the middle, so anchoredPosition zero means the button's
            // centre.
            icon.pivot = icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
            icon.sizeDelta = new Vector2(size, size);
            icon.anchoredPosition = Vector2.zero;
            // The background keeps its own size, only re-centred.
            if (button.Find("Background") is RectTransform bg)
            {
                // Reads the rendered size before the anchors collapse, because afterwards
                // sizeDelta alone sets the whole size.
                var s = bg.rect.size;
                bg.pivot = bg.anchorMin = bg.anchorMax = new Vector2(0.5f, 0.5f);
                bg.sizeDelta = s;
                bg.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// Skills and any unknown name map to None, so those tabs never stay lit because a page is
        /// open.
        /// </summary>
        private static StripPage PageOf(string button) => button == "Texts" ? StripPage.Compendium
            : button == "Trophies" ? StripPage.Trophies
            : button == "Achievements" ? StripPage.Achievements
            : StripPage.None;

        private static void Swap(Transform strip, string button, string art, bool on)
        {
            var t = strip.Find(button);
            if (t == null) return;
            // The icon child may be named either Icon or Image.
            var icon = t.Find("Icon")?.GetComponent<Image>() ?? t.Find("Image")?.GetComponent<Image>();
            if (icon == null) return;
            if (on)
            {
                // For Skills, the recolour source is the saved original sprite when one exists,
                // because icon.sprite may already be the themed art.
                var sprite = button == "Skills" ? SkillsIcon(originals.TryGetValue(icon, out var o) ? o.icon : icon.sprite) : Get(art);
                // With no art available, the icon is left untouched.
                if (sprite == null) return;
                var button_ui = t.GetComponent<Button>();
                if (!icon.enabled) icon.enabled = true;
                // This branch is taken on every call after the first swap.
                if (icon.sprite == sprite)
                {
                    // Already ours: still pull it back to centre if something moved it.
                    if (Mathf.Abs(icon.rectTransform.sizeDelta.x - IconSize(button)) > .5f || icon.rectTransform.anchorMin != new Vector2(.5f, .5f))
                        Centre(t, icon.rectTransform, IconSize(button));
                    bool hovered = UiUtil.Hovered((RectTransform)t);
                    // A tab whose page is open stays bright without growing.
                    Hover(icon, hovered || PageOf(button) != StripPage.None && StripPages.Is(PageOf(button)), hovered);
                    if (button_ui != null && button_ui.targetGraphic == icon)
                        icon.canvasRenderer.SetColor(Color.white);
                    return;
                }
                // Remember the button's real art once; every later theme flip starts clean.
                if (!originals.ContainsKey(icon)) originals[icon] = (icon.sprite, icon.color, icon.rectTransform.sizeDelta, icon.material, button_ui != null ? button_ui.transition : Selectable.Transition.None, icon.rectTransform.anchorMin, icon.rectTransform.anchorMax, (icon.rectTransform.pivot, icon.rectTransform.anchoredPosition));
                var rt = icon.rectTransform;
                icon.sprite = sprite;
                // Keeps non-square art undistorted inside the square.
                icon.preserveAspect = true;
                // Start at the resting tint; the hover pass brightens it.
                icon.color = Rest;
                // Cleared so the original material does not affect the themed sprite; the off path
                // restores it.
                icon.material = null;
                // The button's own transition is switched off so it no longer tints the icon.
                if (button_ui != null && button_ui.targetGraphic == icon)
                {
                    button_ui.transition = Selectable.Transition.None;
                    icon.canvasRenderer.SetColor(Color.white);
                }
                Centre(t, rt, IconSize(button));
            }
            else if (originals.TryGetValue(icon, out var saved))
            {
                var rt = icon.rectTransform;
                rt.anchorMin = saved.anchorMin; rt.anchorMax = saved.anchorMax;
                rt.pivot = saved.Pose.pivot; rt.anchoredPosition = saved.Pose.pos;
                icon.sprite = saved.icon;
                icon.color = saved.tint;
                rt.sizeDelta = saved.size;
                icon.material = saved.mat;
                var button_ui = t.GetComponent<Button>();
                // The transition is restored only if the icon is still the button's target
                // graphic.
                if (button_ui != null && button_ui.targetGraphic == icon) button_ui.transition = saved.transition;
                originals.Remove(icon);
            }
        }
    }

    /// <summary>A rounded backplate behind a window: a dark fill between an outer graphite line and a
    /// thin inner rule. The corners are one generated piece reused for all four; the window's own
    /// backdrop is rebuilt only when its size changes by more than a pixel.</summary>
    public class RoundBackdrop : MonoBehaviour
    {
        /// <summary>
        /// Corner radius in UI units, which is also the corner piece's edge and the inset of the
        /// bands and the fill.
        /// </summary>
        public const float Radius = 14f;
        public const float OuterW = 1.5f;
        /// <summary>
        /// With these widths the inner rule runs from 4.5 to 5.5 units in from the edge.
        /// </summary>
        public const float Gap = 3f;
        public const float InnerW = 1f;
        /// <summary>Flat fill: cool graphite.</summary>
        public static readonly Color Grey = new Color(0.13f, 0.13f, 0.14f, 1f);
        private static readonly Color Line = new Color(0.02f, 0.02f, 0.02f, 1f);
        /// <summary>
        /// Drawn once and shared by every instance.
        /// </summary>
        private static Sprite corner;
        /// <summary>
        /// The size the contents were last built for, zero until the first build.
        /// </summary>
        private Vector2 built;

        public static void Add(RectTransform window, float pad = 0f)
        {
            // Skipped when the clean style is off or the window already has a backdrop.
            if (!UiStyle.Clean || window.Find("rhui_backdrop") != null) return;
            var bd = UiUtil.NewRect("rhui_backdrop", window);
            UiUtil.Stretch(bd, 0);
            // The offsets push the backdrop out by pad units on every side of the window.
            bd.offsetMin = new Vector2(-pad, -pad);
            bd.offsetMax = new Vector2(pad, pad);
            // Made the first sibling so it draws behind the window's content.
            bd.SetAsFirstSibling();
            bd.gameObject.AddComponent<RoundBackdrop>();
        }

        private void LateUpdate()
        {
            var rt = (RectTransform)transform;
            var size = rt.rect.size;
            // When either axis is under 20, the rebuild is skipped and so are the well and divider
            // calls below.
            if (size.x < 20 || size.y < 20) return;
            // Rebuilds only when the size moves by more than one unit: going from 400×300 to
            // 400.5×300 keeps the old build.
            if ((size - built).sqrMagnitude > 1f)
            {
                built = size;
                // Destroy takes effect at the end of the frame, so the loop over the children is
                // not disturbed.
                foreach (Transform old in rt) Destroy(old.gameObject);
                WindowB.Build(rt, size, false, 0f);
            }
            // Runs every frame on the parent window, not only after a rebuild.
            if (rt.parent is RectTransform outer)
            {
                PopupSkins.SinkWells(outer);
                WordDividers.Ensure(outer);
            }
        }

        private static void Build(RectTransform rt)
        {
            // With the constants, border is 4.5 and innerLine is 5.5.
            float r = Radius, border = OuterW + Gap, innerLine = border + InnerW;
            var faint = Grey;
            // The fill is Grey at quarter alpha.
            faint.a = 0.25f;
            if (corner == null) corner = DrawCorner();
            // Natural corner in the bottom-left, mirrored into the other three.
            Corner(rt, new Vector2(0, 0), new Vector3(1, 1, 1));
            // Negative scale mirrors the piece about its pivot at the anchored corner, so each
            // copy extends inward into the window.
            Corner(rt, new Vector2(1, 0), new Vector3(-1, 1, 1));
            Corner(rt, new Vector2(0, 1), new Vector3(1, -1, 1));
            Corner(rt, new Vector2(1, 1), new Vector3(-1, -1, 1));
            // Each side gets an outer line from 0 to 1.5, an inner rule from 4.5 to 5.5, and faint
            // fill from 5.5 out to the radius.
            for (int side = 0; side < 4; side++)
            {
                Band(rt, side, 0f, OuterW, Line);
                Band(rt, side, border, innerLine, Line);
                Band(rt, side, innerLine, r, faint);
            }
            var fill = Rect(rt, "Middle", faint);
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            // The middle fill is inset by the radius, so it meets the bands' inner ends.
            fill.offsetMin = new Vector2(r, r);
            fill.offsetMax = new Vector2(-r, -r);
        }

        private static void Corner(RectTransform parent, Vector2 anchor, Vector3 flip)
        {
            var img = UiUtil.NewImage("Corner", parent, Color.white);
            img.sprite = corner;
            img.raycastTarget = true;
            var c = img.rectTransform;
            c.anchorMin = c.anchorMax = anchor;
            // The pivot sits at the bottom-left on the anchor, and the flip decides which way the
            // square extends.
            c.pivot = Vector2.zero;
            c.sizeDelta = new Vector2(Radius, Radius);
            c.anchoredPosition = Vector2.zero;
            c.localScale = flip;
        }

        private static void Band(RectTransform parent, int side, float from, float to, Color col)
        {
            var band = Rect(parent, "Edge", col);
            // Bands stop Radius short of each end so they do not overlap the corners.
            float cx = Radius;
            switch (side)
            {
                // Side 0 is the bottom, 1 the top, 2 the left, and anything else the right; from
                // and to are distances measured inward from that edge.
                case 0: band.anchorMin = new Vector2(0, 0); band.anchorMax = new Vector2(1, 0);
                    band.offsetMin = new Vector2(cx, from); band.offsetMax = new Vector2(-cx, to); break;
                case 1: band.anchorMin = new Vector2(0, 1); band.anchorMax = new Vector2(1, 1);
                    band.offsetMin = new Vector2(cx, -to); band.offsetMax = new Vector2(-cx, -from); break;
                case 2: band.anchorMin = new Vector2(0, 0); band.anchorMax = new Vector2(0, 1);
                    band.offsetMin = new Vector2(from, cx); band.offsetMax = new Vector2(to, -cx); break;
                default: band.anchorMin = new Vector2(1, 0); band.anchorMax = new Vector2(1, 1);
                    band.offsetMin = new Vector2(-to, cx); band.offsetMax = new Vector2(-from, -cx); break;
            }
        }

        private static RectTransform Rect(RectTransform parent, string name, Color col)
        {
            var img = UiUtil.NewImage(name, parent, col);
            // With no sprite, the Image draws a plain coloured rectangle.
            img.sprite = null;
            img.raycastTarget = true;
            return img.rectTransform;
        }

        /// <summary>Distance field of the corner: the outer graphite line, a gap, an inner graphite rule,
        /// then the faint fill, each a hard band cut a half pixel either side.</summary>
        private static Sprite DrawCorner()
        {
            // The texture is 28 pixels square, shown in the 14-unit corner, which gives two texels
            // per unit.
            int px = Mathf.RoundToInt(64f * 0.4375f);
            float fx = px, outerTo = 3f, lineFrom = 9f, lineTo = lineFrom + 2f;
            var tex = new Texture2D(px, px, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "rhui_backdrop_corner"
            };
            var cols = new Color32[px * px];
            for (int y = 0; y < px; y++)
                for (int x = 0; x < px; x++)
                {
                    // Measures from the texel centre to the far corner (px, px), which is the
                    // arc's centre, so dist is how far inside the arc the texel lies (0 on the
                    // arc).
                    float dx = fx - (x + 0.5f), dy = fx - (y + 0.5f);
                    float dist = fx - Mathf.Sqrt(dx * dx + dy * dy);
                    // The line bands run 0 to 3 and 9 to 11 texels inside the arc, which is 0 to
                    // 1.5 and 4.5 to 5.5 units, matching OuterW, Gap and InnerW.
                    float a = Mathf.Max(BandA(dist, 0, outerTo), BandA(dist, lineFrom, lineTo));
                    // Beyond the inner rule, the fill fades in over one texel.
                    float shade = Mathf.Clamp01(dist - lineTo + .5f);
                    // Clamp01(dist + 0.5) removes everything outside the arc, with a one-texel
                    // soft edge.
                    float alpha = Mathf.Max(a, shade * 0.25f) * Mathf.Clamp01(dist + .5f);
                    // Texels with any line coverage use the near-black line colour; all others use
                    // graphite.
                    var ink = a > 0 ? Line : Grey;
                    cols[y * px + x] = new Color32((byte)(ink.r * 255), (byte)(ink.g * 255), (byte)(ink.b * 255), (byte)(alpha * 255));
                }
            tex.SetPixels32(cols);
            // Passing true discards the CPU copy once the texture is uploaded.
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, px, px), Vector2.zero, 200f);
        }

        /// <summary>
        /// Coverage is 1 inside [from, to] and falls linearly to 0 within half a texel beyond each
        /// end. For example, d = 3.25 with the band 0 to 3 gives 0.25.
        /// </summary>
        private static float BandA(float d, float from, float to) => Mathf.Clamp01(Mathf.Min(d - from + .5f, to - d + .5f));
    }
}
