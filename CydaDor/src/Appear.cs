using UnityEngine;

namespace CydaDor;

/// <summary>
/// Panel entrance: quick pop from a smaller scale (0.8 by default) with an optional
/// CanvasGroup fade. Used when a panel opens or after a page switch. Input is never
/// blocked: interaction stays available while it animates.
/// </summary>
public class Appear : MonoBehaviour {
    float t = 1f;
    CanvasGroup g;
    float from = 0.8f;

    public static void Play(Transform target, float fromScale = 0.8f, bool fade = true) {
        if (target == null || !UiAnim.Entrances) return;
        var a = target.GetComponent<Appear>() ?? target.gameObject.AddComponent<Appear>();
        // A replay starts again from t = 0 whatever the current state.
        a.from = fromScale;
        a.t = 0f;
        a.g = fade ? (target.GetComponent<CanvasGroup>() ?? target.gameObject.AddComponent<CanvasGroup>()) : null;
        a.Apply();
    }

    void LateUpdate() {
        if (t >= 1f) return;
        // Slightly slower than other entrances: 0.18 x 1.3 = 0.234 s at speed 1.
        t = Mathf.Min(1f, t + Time.unscaledDeltaTime / (UiAnim.In * 1.3f));
        Apply();
    }

    // Scale with a slight overshoot, alpha with an ease-out
    void Apply() {
        // LerpUnclamped lets the Pop overshoot pass full size: from 0.8, the peak is about 1.02.
        transform.localScale = Vector3.one * Mathf.LerpUnclamped(from, 1f, UiAnim.Pop(t));
        if (g != null) g.alpha = UiAnim.EaseOut(t);
    }

    void OnDisable() {
        if (t < 1f) {
            t = 1f;
            // Always lands at Vector3.one, so any earlier scale on the target is not kept.
            transform.localScale = Vector3.one;
            if (g != null) g.alpha = 1f;
        }
    }
}

/// <summary>Fade-in for popups/dialogs: opacity only. Never blocks input.</summary>
public class FadeIn : MonoBehaviour {
    float t = 1f;
    CanvasGroup g;

    public static void Play(Transform target) {
        if (target == null || !UiAnim.Entrances) return;
        var a = target.GetComponent<FadeIn>() ?? target.gameObject.AddComponent<FadeIn>();
        a.g = target.GetComponent<CanvasGroup>() ?? target.gameObject.AddComponent<CanvasGroup>();
        a.t = 0f;
        // Hidden immediately, so the first frame never shows the popup at full opacity.
        a.g.alpha = 0f;
    }

    void LateUpdate() {
        if (t >= 1f || g == null) return;
        t = Mathf.Min(1f, t + Time.unscaledDeltaTime / UiAnim.In);
        g.alpha = UiAnim.EaseOut(t);
    }

    /// <summary>
    /// Also forces full opacity when already settled.
    /// </summary>
    void OnDisable() { t = 1f; if (g != null) g.alpha = 1f; }
}
