using System;
using System.Runtime.CompilerServices;
using RuneheimCore;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Default focus highlight: a soft white halo framing the focused control that ebbs and
    /// breathes. Registers itself with Core's RhPad.FocusArt hook and asks for a redraw
    /// whenever the look or appearance changes.
    /// </summary>
    internal static class FocusArt
    {
        enum Shape { Rounded, Hex, Underline }
        private static int look = -1, appearance = -1;
        private static bool hooked, missing;

        /// <summary>
        /// Called every frame. Once anything here throws, missing stays true and the hook is never
        /// retried.
        /// </summary>
        public static void Tick()
        {
            if (missing) return;
            try
            {
                // hooked is set only after Hook returns, so a failed hook is not recorded as done.
                if (!hooked) { Hook(); hooked = true; }
                int now = UiLook.Current, ap = Appearance.Version;
                // look and appearance start at -1, so the first successful tick always redraws.
                if (now != look || ap != appearance) { look = now; appearance = ap; Redraw(); }
            }
            catch { missing = true; }
        }

        /// <summary>
        /// NoInlining keeps the RhPad reference in its own method. A load failure then throws at
        /// this call, inside Tick's try, and not when Tick itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Hook() => RhPad.FocusArt = Draw;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Redraw() => RhPad.RedrawFocus();

        private static bool Draw(RectTransform frame, GameObject chosen)
        {
            // Returning false declines to draw, both when disabled and for frames under 6 units on
            // either side.
            if (!Plugin.Enabled.Value) return false;
            Rect r = frame.rect;
            if (r.width < 6f || r.height < 6f) return false;

            // The highlight child is reused across focus changes. FocusPop is added only when the
            // child is created, and Play below relies on it.
            Image img = frame.Find("rhui_focus")?.GetComponent<Image>();
            if (img == null)
            {
                img = UiUtil.NewImage("rhui_focus", frame, Color.white);
                // The highlight must not take pointer events from the control it frames.
                img.raycastTarget = false;
                img.gameObject.AddComponent<FocusPop>();
            }
            UiUtil.Stretch(img.rectTransform, 0f);

            int look = UiLook.Current;
            RectTransform target = chosen != null ? chosen.transform as RectTransform : null;
            // The SHAPE is the item's formal geometry — a hex rune is a hexagon in every look;
            // only the softness (blur/strength) and a narrow text menu's underline are style.
            Shape shape = ShapeOf(chosen, target, look, out float rad);
            // The anchors and offsets are reset on every draw because the Underline case narrows
            // the offsets. Without this reset, a reused image would keep a previous underline's
            // width.
            img.rectTransform.anchorMin = Vector2.zero;
            img.rectTransform.anchorMax = Vector2.one;
            img.rectTransform.offsetMin = img.rectTransform.offsetMax = Vector2.zero;
            float strength = look == UiLook.Elden ? 0.42f : 0.55f; // the hard look glows a little less

            switch (shape)
            {
                case Shape.Hex:
                    // Sprite keys carry the look, and the glow key also carries the radius, since
                    // both change the art.
                    img.sprite = HexGlow("focus_hex" + look, r.width, r.height, strength);
                    break;
                case Shape.Underline:
                    // chosen is non-null here because ShapeOf returns Underline only after its
                    // null check.
                    var txt = chosen.GetComponentInChildren<TMPro.TMP_Text>();
                    float lineW = r.width, lineH = r.height;
                    if (txt != null && txt.textBounds.size.x > 1f)
                        lineW = Mathf.Min(r.width, txt.textBounds.size.x * txt.rectTransform.lossyScale.x / Mathf.Max(1e-5f, img.rectTransform.lossyScale.x) + 70f);
                    // Symmetric offsets centre the line. For the 170 example, each side is inset
                    // 65.
                    img.rectTransform.offsetMin = new Vector2((r.width - lineW) / 2f, 0f);
                    img.rectTransform.offsetMax = new Vector2(-(r.width - lineW) / 2f, 0f);
                    img.sprite = Underline("focus_line" + look, lineW, lineH);
                    break;
                default:
                    img.sprite = Glow("focus_glow" + look + "_" + rad, r.width, r.height, rad, strength);
                    break;
            }
            img.type = Image.Type.Simple;
            img.preserveAspect = false;
            // Alpha is forced to 1. The sprite's alpha carries the glow shape, and FocusPop
            // breathes the colour alpha from there.
            Color c = UiStyle.Hover; c.a = 1f;
            img.color = c;
            img.GetComponent<FocusPop>().Play();
            return true;
        }

        /// <summary>The focused item's formal shape and corner radius — geometry, not look.
        /// Radius 0 when the look is 'hard'.</summary>
        private static Shape ShapeOf(GameObject go, RectTransform rt, int look, out float rad)
        {
            // Matching by type name detects components without referencing their types. Null
            // entries are skipped. Has is only called after go's null check.
            bool Has(string type)
            {
                foreach (var c in go.GetComponents<Component>())
                    if (c != null && c.GetType().Name == type) return true;
                return false;
            }
            // Without a RectTransform, a 30 by 30 size is assumed.
            float h = rt != null ? rt.rect.height : 30f;
            float w = rt != null ? rt.rect.width : 30f;
            bool hard = look == UiLook.Elden, pov = look == UiLook.Pov;
            // Default radii: look 2 (hard) gives 0, look 1 (pov) gives 2, any other gives 7.
            // The first matching rule below wins, so their order matters.
            rad = hard ? 0f : pov ? 2f : 7f;
            if (go == null) return Shape.Rounded;
            if (Has("PovHexSlot")) return Shape.Hex;
            var rb = go.GetComponent<RuneButton>();
            // Text-only or clean RuneButtons must be tested before the general RuneButton rule at
            // the end.
            if (rb != null && (rb.TextOnly || rb.ForceClean || UiStyle.Clean))
                return Shape.Underline; // text menu rows
            if (Has("FilterChip") || Has("BuildTagChip") || Has("SlideToggle") || Has("KitToggle")
                || go.GetComponent<Toggle>() != null)
            {
                // Pill shape: half the shorter side. A 120 by 32 chip gets radius 16.
                rad = hard ? 0f : Mathf.Min(h, w) / 2f; return Shape.Rounded;
            }
            if (Has("RuneSlot") || Has("SlotView") || Has("WeaponSlotView") || Has("ToolCell")
                || go.name.StartsWith("InventoryElement") || Has("PovLootCell"))
            { rad = hard ? 0f : pov ? 4f : 6f; return Shape.Rounded; }
            if (go.transform.Find("rhui_edge") != null) // framed panels & list rows
            {
                bool wide = w > 180f && h > 36f; // wide rows/cards (soft corners)
                // Narrow rows get a pill-like radius capped at 14. Height 24 gives 12. Height 40
                // with width 150 gives 14.
                rad = hard ? 0f : wide ? 7f : Mathf.Min(h / 2f, 14f);
                return Shape.Rounded;
            }
            // Plate buttons and remaining rune buttons — gentle plate radius.
            if (Has("PlateButton") || rb != null)
            { rad = hard ? 0f : pov ? 3f : 8f; return Shape.Rounded; }
            return Shape.Rounded;
        }

        /// <summary>The selected hex rune: a halo around a hexagon inset 11px from the frame,
        /// fading outward (so it never reads as a square).</summary>
        private static Sprite HexGlow(string key, float w, float h, float strength)
        {
            return ShapeArt.Custom(key, w, h, (x, y, pw, ph) =>
            {
                // k converts unit pixels to sprite pixels. w 100 drawn at pw 200 gives k 2, so the
                // 11-unit inset becomes 22 px.
                float k = pw / Mathf.Max(1f, w); // art-px per unit pixel
                // ap is half the shorter side less the 11-unit inset.
                float ap = Mathf.Min(pw, ph) / 2f - 11f * k;
                // The +0.5 samples pixel centres.
                float dx = Mathf.Abs(x + 0.5f - pw / 2f), dy = Mathf.Abs(y + 0.5f - ph / 2f);
                // This is the distance to a hexagon with flat left and right sides and points at
                // top and bottom. 0.8660254 is cos 30°. It is negative inside.
                float hexDist = Mathf.Max(dx, dx * 0.5f + dy * 0.8660254f) - ap;
                // Inside the hexagon only a faint fill that feathers out over the last few px.
                float a = hexDist > 0f ? strength * Mathf.Exp(-hexDist / (3.6f * k))
                                       : 0.16f * Mathf.Clamp01(1f + hexDist / (2.2f * k));
                // The sprite stays white; its tint comes from img.color.
                return new Color(1f, 1f, 1f, Mathf.Clamp01(a));
            }, true);
        }

        /// <summary>A narrow text menu's focus: a soft white line under the label.</summary>
        private static Sprite Underline(string key, float w, float h)
        {
            return ShapeArt.Custom(key, w, h, (x, y, pw, ph) =>
            {
                float k = pw / Mathf.Max(1f, w);
                // The line sits 13 units above the bottom edge.
                float ly = 13f * k; // line y in bottom-origin
                float dy = Mathf.Abs(y + 0.5f - ly);
                // fade is 0 at the ends and reaches full 22% of the width in. It is squared below
                // for a softer taper.
                float fade = Mathf.Clamp01(Mathf.Min(x, pw - 1 - x) / (pw * 0.22f)); // centre-heavy
                // This gives a solid core about 1.2 units thick with a half-pixel antialiased
                // edge.
                float core = Mathf.Clamp01(1.2f * k - dy + 0.5f) * 0.9f;
                float halo = 0.32f * Mathf.Exp(-dy / (5f * k));
                return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(core, halo) * fade * fade));
            }, true);
        }

        /// <summary>One white sprite framing the SHAPE so it shows on every element: a soft glow
        /// just outside the edge that ebbs into the shape. radUnits = the target's corner radius
        /// (0 = square corners).</summary>
        private static Sprite Glow(string key, float w, float h, float radUnits, float strength)
        {
            return ShapeArt.Custom(key, w, h, (x, y, pw, ph) =>
            {
                float k = pw / Mathf.Max(1f, w);            // art-px per unit pixel
                // The same 11-unit inset as the hex, with the corner radius scaled into sprite
                // pixels.
                float d = Sd(x, y, pw, ph, 11f * k, radUnits * k);
                // Glow outside the edge, a faint feathered fill inside — no hard inner ring.
                float a = d > 0f ? strength * Mathf.Exp(-d / (3.6f * k))
                                 : 0.16f * Mathf.Clamp01(1f + d / (2.2f * k));
                return new Color(1f, 1f, 1f, Mathf.Clamp01(a));
            }, true);
        }

        /// <summary>Signed distance to a rounded rect inset i from the frame, corner radius rad.</summary>
        private static float Sd(float x, float y, int pw, int ph, float inset, float rad)
        {
            // Rounded-box signed distance: negative inside, 0 on the edge, positive outside.
            float ax = pw / 2f - inset, ay = ph / 2f - inset;
            float qx = Mathf.Abs(x + 0.5f - pw / 2f) - (ax - rad);
            float qy = Mathf.Abs(y + 0.5f - ph / 2f) - (ay - rad);
            float ox = Mathf.Max(qx, 0f), oy = Mathf.Max(qy, 0f);
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - rad;
        }

        /// <summary>Four corner brackets reaching ~18px along each edge (for the skin borders).</summary>
        private static Sprite Brackets(string key, float w, float h, float radUnits)
        {
            return ShapeArt.Custom(key, w, h, (x, y, pw, ph) =>
            {
                float k = pw / Mathf.Max(1f, w);
                float inset = 4f * k, thick = 2.5f * k, rad = radUnits * k;
                float reach = Mathf.Min(18f * k, 0.3f * Mathf.Min(pw, ph));
                float d = Sd(x, y, pw, ph, inset, rad);
                float dl = Mathf.Min(x, pw - 1 - x) - inset, db = Mathf.Min(y, ph - 1 - y) - inset;
                bool corner = dl < reach && db < reach;
                float ring = Mathf.Clamp01(thick / 2f - Mathf.Abs(d + thick / 2f) + 0.5f) * (corner ? 1f : 0f);
                float halo = d > 0f & corner ? 0.45f * Mathf.Exp(-d / (2.2f * k)) : 0f;
                float outer = d > -thick ? 0.10f * Mathf.Exp(-Mathf.Max(d, 0f) / (3f * k)) : 0f;
                float a = Mathf.Max(ring, Mathf.Max(halo, outer));
                return new Color(1f, 1f, 1f, Mathf.Clamp01(a));
            }, true);
        }

        /// <summary>Elden-style: a thin 1px line inset a few px from the frame, a soft fill
        /// inside and a soft white glow outside so it shows over any skin.</summary>
        private static Sprite Elden(float w, float h)
        {
            return ShapeArt.Custom("focus_er", w, h, (x, y, pw, ph) =>
            {
                float k = pw / Mathf.Max(1f, w);
                float inset = 4f * k; // hug the frame's own edge
                float t = 1.2f * k;   // thin line
                float d = Sd(x, y, pw, ph, inset, 0f);
                float ring = Mathf.Clamp01(t / 2f - Mathf.Abs(d + t / 2f) + 0.5f) * 0.95f;
                float inner = d < 0f ? 0.22f * Mathf.Exp(d / (7f * k)) : 0f;          // soft inside
                float outer = d > 0f ? 0.30f * Mathf.Exp(-d / (2f * k)) : 0f;         // halo outside
                return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(ring, Mathf.Max(inner, outer))));
            }, true);
        }
    }

    /// <summary>Focus pop: a brief snap to a hair larger on focus, then the highlight
    /// breathes gently.</summary>
    internal class FocusPop : MonoBehaviour
    {
        private float t = 1f, phase;
        private Image img;

        public void Play()
        {
            // With motion reduced, t is 1, so Apply sets scale 1 at once.
            t = UiAnim.On ? 0f : 1f; // reduce motion: appear immediately
            Apply();
        }

        void Update()
        {
            if (t < 1f)
            {
                // The pop lasts UiAnim.Quick × 1.2 seconds, at least 0.01. Unscaled time keeps it
                // running when game time is slowed or paused.
                t = Mathf.Min(1f, t + Time.unscaledDeltaTime / Mathf.Max(0.01f, UiAnim.Quick * 1.2f));
                Apply();
            }
            // With motion off, alpha stays at the 1 set by Draw.
            if (!UiAnim.On) return;
            phase += Time.unscaledDeltaTime;
            if (img == null) img = GetComponent<Image>();
            if (img != null)
            {
                Color c = img.color;
                // Alpha swings between 0.44 and 1.0 once every 1.8 s.
                c.a = 0.72f + 0.28f * Mathf.Sin(phase * Mathf.PI * 2f / 1.8f); // calm 1.8s glow breath
                img.color = c;
            }
        }
        private void Apply()
        {
            // Ease-out from 1.06 to 1. At t 0.5 the eased value is 0.75, giving a scale of 1.015.
            float u = Mathf.Lerp(1.06f, 1f, 1f - (1f - t) * (1f - t));
            transform.localScale = new Vector3(u, u, 1f);
        }
    }
}
