using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// Short ease-out scale entrance on any element that appears in place. Pool rows are
/// deactivated, not destroyed, so disabling snaps the row to its end state and a
/// re-shown row can replay the entrance. UiAnim.Entrances is the only gate.
/// </summary>
public class PopIn : MonoBehaviour {
    float t = 1f;
    Vector3 baseScale = Vector3.one;

    public static void Play(Transform target) {
        (target.GetComponent<PopIn>() ?? target.gameObject.AddComponent<PopIn>()).Restart();
    }

    /// <summary>Allocation-free replay for already-added components — row pools
    /// are reused far more often than rows are created.</summary>
    public void Restart() {
        if (!UiAnim.Entrances) return;
        // Base scale is captured only when idle. A restart mid-play keeps the real base instead of
        // the shrunken current scale.
        if (t >= 1f) baseScale = transform.localScale;
        t = 0f;
        Apply();
    }

    /// <summary>Snaps a playing entrance to its end state — used when the event
    /// that started it (a pool adoption, a section collapsing) is already done.</summary>
    public static void Stop(Transform target) {
        var p = target != null ? target.GetComponent<PopIn>() : null;
        if (p != null) {
            // Scale is reset only if an entrance was playing. A settled row keeps whatever scale
            // it has.
            if (p.t < 1f) p.transform.localScale = p.baseScale;
            p.t = 1f;
        }
    }

    void LateUpdate() {
        if (t >= 1f) return;
        // Lasts UiAnim.In seconds of unscaled time.
        t = Mathf.Min(1f, t + Time.unscaledDeltaTime / UiAnim.In);
        Apply();
    }

    // Grows from 95% of the base scale to the full base scale
    void Apply() => transform.localScale = baseScale * Mathf.Lerp(0.95f, 1f, UiAnim.EaseOut(t));
    // Pool rows are deactivated, never destroyed: snap to the end state and
    // mark done on disable
    void OnDisable() {
        // Restores the captured base scale, not Vector3.one.
        if (t < 1f) transform.localScale = baseScale;
        t = 1f;
    }
}
