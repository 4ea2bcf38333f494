using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>House-style slide switch used where checkboxes appeared before: a clear-centered pill track, a dim knob at rest, brightening to a bright pill when on.</summary>
public class SlideToggle : MonoBehaviour
{
    /// <summary>
    /// Knob travel is (44 - 16) / 2 - 3 = 11, so the knob centre moves from -11 to +11.
    /// </summary>
    public const float W = 44f, H = 22f, Knob = 16f;
    public Toggle Source;
    static readonly Color PovOffTrack = new Color(0.05f, 0.06f, 0.08f, 1f);
    static readonly Color PovOnTrack = new Color(0.80f, 0.58f, 0.20f, 1f);
    static readonly Color PovOffKnob = new Color(0.55f, 0.55f, 0.56f, 1f);
    static readonly Color PovOffKnobHover = new Color(0.82f, 0.80f, 0.74f, 1f);
    static readonly Color PovOnKnob = new Color(1f, 0.97f, 0.88f, 1f);
    Image track, knob, frame;
    bool pov;

    public static SlideToggle Create(Transform parent, bool raycast)
    {
        var go = UiUtil.NewRect("rhui_switch", parent);
        go.sizeDelta = new Vector2(W, H);
        var sw = go.gameObject.AddComponent<SlideToggle>();
        sw.track = go.gameObject.AddComponent<Image>();
        sw.track.sprite = Pill(W, H);
        sw.track.type = Image.Type.Simple;
        // Only the track can catch the pointer, and only when the caller asks for it.
        sw.track.raycastTarget = raycast;
        sw.frame = UiUtil.NewImage("On", go, Color.clear);
        sw.frame.raycastTarget = false;
        sw.frame.enabled = false;
        UiUtil.Stretch(sw.frame.rectTransform);
        sw.knob = UiUtil.NewImage("Knob", go, Color.white);
        sw.knob.sprite = Pill(Knob, Knob);
        sw.knob.raycastTarget = false;
        sw.knob.rectTransform.pivot = sw.knob.rectTransform.anchorMin = sw.knob.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        sw.knob.rectTransform.sizeDelta = new Vector2(Knob, Knob);
        // Starts invisible; the first Update sets the real colors.
        sw.track.color = sw.knob.color = Color.clear;
        return sw;
    }

    public void Set(bool isOn, bool isHover, bool interactable) { on = isOn; hover = isHover; can = interactable; }

    bool can = true;
    bool on, hover, started;
    float t;

    void Update()
    {
        // A bound Toggle overrides Set every frame. Hover counts only while it is interactable.
        if (Source != null) Set(Source.isOn, Source.interactable && UiUtil.Hovered((RectTransform)Source.transform), Source.interactable);

        float target = on ? 1f : 0f;
        // The first frame snaps to the current state instead of sliding from off. After that it
        // moves at 6 per second on unscaled time, so a full slide takes about 0.17 s and still
        // runs while the game is paused.
        if (!started) { t = target; started = true; }
        else t = Mathf.MoveTowards(t, target, Time.unscaledDeltaTime * 6f);

        // Ease the slide itself, so the knob settles in instead of stopping flat.
        float tt = t * t * (3f - 2f * t);

        // The skin is settled before coloring, so the frame art is present for this frame's
        // colors.
        Skin();
        float travel = (W - Knob) * 0.5f - 3f;
        knob.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-travel, travel, tt), 0f);

        // Vanilla pill: a soft warm well at rest, a filled pill in the house gold that brightens under the cursor.
        if (pov)
        {
            // Her world: a dark well with a thin mystic frame at rest, a filled ember pill when on, a gold rim when touched,
            // so the switch reads as a control even before it changes anything.
            float a = can ? 1f : 0.4f;
            Color trackC = Color.Lerp(PovOffTrack, PovOnTrack, tt);
            trackC.a = a;
            track.color = trackC;
            // Hover lifts the frame at least 60% of the way toward gold, even when off.
            Color frameC = Color.Lerp(PovTheme.SlotFrame, PovTheme.Gold, Mathf.Max(tt, hover ? 0.6f : 0f));
            frameC.a = a;
            frame.color = frameC;
            Color knobC = Color.Lerp(hover ? PovOffKnobHover : PovOffKnob, PovOnKnob, tt);
            knobC.a = a;
            knob.color = knobC;
            return;
        }

        var rest = UiStyle.Rest;
        var offTrack = new Color(rest.r, rest.g, rest.b, 0.18f);
        var onTrack = new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, 0.85f);
        var offKnob = new Color(rest.r, rest.g, rest.b, 0.75f);
        var onKnob = new Color(0.98f, 0.95f, 0.88f, 1f);
        var trackCol = Color.Lerp(offTrack, onTrack, tt);
        var knobCol = Color.Lerp(offKnob, onKnob, tt);
        if (hover)
        {
            // Hover tints the knob 80% when off and 35% when on.
            knobCol = Color.Lerp(knobCol, UiStyle.Hover, on ? 0.35f : 0.8f);
            trackCol.a = Mathf.Min(1f, trackCol.a + 0.10f);
        }
        if (!can)
        {
            // A disabled switch keeps its state colors at 40% opacity.
            trackCol.a *= 0.4f;
            knobCol.a *= 0.4f;
        }
        track.color = trackCol;
        knob.color = knobCol;
    }

    /// <summary>In Path of Viking mode the frame is a mystic outline, otherwise no separate frame.</summary>
    void Skin()
    {
        bool want = PovTheme.Active;
        // Sprites change only when the mode flips, not every frame.
        if (want == pov) return;
        pov = want;
        frame.sprite = pov ? ShapeArt.RoundRectLine(W, H, 11f, 1.5f) : null;
        frame.enabled = pov;
    }

    static readonly Dictionary<long, Sprite> pills = new Dictionary<long, Sprite>();

    /// <summary>Filled pill shape whose edges fade within a pixel instead of being a hard cut.</summary>
    public static Sprite Pill(float wUnits, float hUnits)
    {
        // Textures use 2 pixels per unit, so a 44 x 22 pill is 88 x 44 pixels.
        int w = Mathf.RoundToInt(wUnits * 2f), h = Mathf.RoundToInt(hUnits * 2f);
        // Width goes in the high 32 bits and height in the low. The uint cast stops the height's
        // sign from spilling over the width.
        long key = ((long)w << 32) | (uint)h;
        // A destroyed sprite compares equal to null in Unity, so it is rebuilt.
        if (pills.TryGetValue(key, out var shared) && shared != null) return shared;

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.name = "rhui_pill";

        var px = new Color32[w * h];
        float radius = h / 2f;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            // Clamping x to the straight middle measures distance to a segment, giving round ends
            // and a flat middle.
            float cx = Mathf.Clamp(x + 0.5f, radius, w - radius);
            float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, radius));
            // Alpha is 1 inside and fades over one pixel at the edge. At d equal to the radius,
            // alpha is 0.5.
            float a = Mathf.Clamp01(radius - d + 0.5f);
            px[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255f));
        }
        tex.SetPixels32(px);
        // No mipmaps, and the CPU copy of the pixels is released after upload.
        tex.Apply(false, true);
        var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 200f);
        pills[key] = s;
        return s;
    }
}
