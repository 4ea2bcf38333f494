using System.Collections.Generic;
using UnityEngine;

namespace CydaDor;

/// <summary>
/// Tree and grid build-in: every direct child fades (and optionally grows) in sequence when
/// the list opens. Same fade as everything else, just staggered in time.
/// </summary>
public class StaggerIn : MonoBehaviour {
    readonly List<CanvasGroup> groups = new List<CanvasGroup>();
    readonly List<Transform> pops = new List<Transform>();
    /// <summary>
    /// Values above 50 mean idle. 99 is the settled sentinel.
    /// </summary>
    float t = 99f;
    bool scale;
    // Per-row delay step and its cap
    const float Step = 0.025f;
    const float MaxDelay = 0.30f;
    bool soon;
    bool soonPop;
    CanvasGroup hold;

    public static StaggerIn On(Transform content) {
        return content.GetComponent<StaggerIn>() ?? content.gameObject.AddComponent<StaggerIn>();
    }
    // Play next frame, keeping the rows hidden until then (used when the parent
    // also just opened and the children should land together)
    public void PlaySoon(bool popScale = false) {
        soon = true; soonPop = popScale;
        // Hide the children now: callers may start a parent animation in the same
        // frame, and a first frame with every row fully visible reads as a flicker
        if (UiAnim.Entrances) {
            // Hides every child at once through the content's own CanvasGroup.
            hold = hold ?? GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
            hold.alpha = 0f;
        }
    }

    public void Play(bool popScale = false) {
        var items = new List<Transform>();
        foreach (Transform c in transform) if (c.gameObject.activeSelf) items.Add(c);
        Play(items, popScale);
    }

    public void Play(List<Transform> items, bool popScale = false) {
        // Settles any running stagger first, so rows stay visible when entrances are off.
        Finish();
        if (!UiAnim.Entrances) return;
        groups.Clear(); pops.Clear();
        scale = popScale;
        foreach (var c in items) {
            if (c == null) continue;
            var g = c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>();
            g.alpha = 0f;
            groups.Add(g);
            pops.Add(c);
            // Pop rows start at 85% and are grown back in Update.
            if (scale) c.localScale = Vector3.one * 0.85f;
        }
        t = 0f;
    }

    // Instant settle (disable, queueing a new animation)
    void Finish() {
        foreach (var g in groups) if (g != null) g.alpha = 1f;
        if (scale) foreach (var c in pops) if (c != null) c.localScale = Vector3.one;
        t = 99f;
    }

    void Update() {
        if (soon) {
            soon = false;
            Play(soonPop);
            // Released in the same frame Play set each row to zero alpha, so no fully visible
            // frame shows between the two.
            if (hold != null) hold.alpha = 1f;
            return;
        }
        if (t > 50f) return;
        t += Time.unscaledDeltaTime;
        var done = true;
        for (var i = 0; i < groups.Count; i++) {
            // Destroyed rows are skipped and do not hold up completion.
            if (groups[i] == null) continue;
            // Row i starts after i x 0.025 s, capped at 0.30 s: row 4 waits 0.1 s, and row 12
            // onward all wait 0.30 s.
            var local = Mathf.Clamp01((t - Mathf.Min(i * Step, MaxDelay)) / UiAnim.In);
            groups[i].alpha = UiAnim.EaseOut(local);
            if (scale && pops[i] != null) pops[i].localScale = Vector3.one * Mathf.LerpUnclamped(0.85f, 1f, UiAnim.Pop(local));
            if (local < 1f) done = false;
        }
        if (done) Finish();
    }

    /// <summary>
    /// Disabling mid-play leaves every row fully visible and scaled.
    /// </summary>
    void OnDisable() { if (t < 50f) Finish(); }
}
