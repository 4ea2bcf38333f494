using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// Entrance animations: timings and easing curves shared by the animated components.
/// Active while Pieces.AnimOn, the plugin and the animation level are all on.
/// </summary>
public static class UiAnim {
    // Frame generation interpolates between rendered frames; per-frame motion hops between
    // generated frames. Detected by reflection, never a hard dependency.
    static int fgFrame = -1;
    static PropertyInfo pFgRunning;
    static bool fgLooked;
    static bool fgCached;

    public static bool On {
        get { return Pieces.AnimOn != null && Pieces.AnimOn.Value && Plugin.Enabled.Value && Appearance.AnimLevel > 0f; }
    }
    // Entrances are skipped while frame generation runs
    public static bool Entrances { get { return On && !FrameGen; } }
    public static bool FrameGen {
        get {
            // The type lookup runs once. The property is read at most once per frame and then
            // cached.
            if (Time.frameCount != fgFrame) {
                fgFrame = Time.frameCount;
                if (!fgLooked) {
                    fgLooked = true;
                    var t = AccessTools.TypeByName("BravilorPerformance.Upscaler.Upscale") ?? AccessTools.TypeByName("BravilorRust.Upscaler.Upscale");
                    pFgRunning = t != null ? t.GetProperty("FrameGenRunning") : null;
                }
                // Any failure while reading counts as not running.
                try { fgCached = pFgRunning != null && (bool)pFgRunning.GetValue(null); } catch { fgCached = false; }
            }
            return fgCached;
        }
    }
    /// <summary>
    /// Fast mode makes every duration 1.8x shorter, e.g. In = 0.18 / 1.8 = 0.1 s at AnimSpeed 1.
    /// </summary>
    static float Speed { get { return (Pieces.AnimFast != null && Pieces.AnimFast.Value ? 1.8f : 1f) * Appearance.AnimSpeed; } }
    // The animation level setting: 0 = off
    public static float Amount { get { return Appearance.AnimLevel; } }
    // Fast but readable
    public static float In { get { return 0.18f / Speed; } }
    public static float Out { get { return 0.12f / Speed; } }
    public static float Quick { get { return 0.1f / Speed; } }

    /// <summary>
    /// Cubic ease-out: t = 0.5 gives 0.875.
    /// </summary>
    public static float EaseOut(float t) { t = Mathf.Clamp01(t); return 1f - (1f - t) * (1f - t) * (1f - t); }
    public static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
    // A touch of overshoot
    public static float Pop(float t) { t = Mathf.Clamp01(t); const float o = 1.7f; t -= 1f; return 1f + t * t * ((o + 1f) * t + o); }

    // Constant-rate approach toward a target; instant when animations are off
    // or the duration is not positive.
    public static float Toward(float v, float target, float seconds) {
        if (!On || seconds <= 0f) return target;
        // Moves 1/seconds per second, so going from 0 to 1 takes `seconds`. Unscaled time keeps it
        // running while the game is paused.
        return Mathf.MoveTowards(v, target, Time.unscaledDeltaTime / seconds);
    }
}
