using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CydaDor;

// Per-surface record of what a restyle changed, so it can be undone. Keep(c)
// snapshots a component once (Image, TMP_Text, Text, Graphic, Selectable,
// RectTransform, or a Behaviour's enabled flag); Restore runs the recorded
// reversals in reverse order, then destroys the inserted rhui_ nodes under Root.
public class ThemeUndo {
    public RectTransform Root;

    // Extra reversal without snapshot: callers that record what they
    // delete queue a block instead. It runs in the same reverse order
    // as the snapshots
    public void Then(Action a) {
        if (a != null) back.Add(a);
    }

    public void Keep(Component c) {
        // Only the first Keep per component is recorded, so the snapshot is the state before any
        // restyle; a later Keep after edits would otherwise save the restyled values.
        if (c == null || !kept.Add(c)) return;
        var a = Snap(c);
        if (a != null) back.Add(a);
    }

    private static Action Snap(Component c) {
        Image im;
        TMP_Text tm;
        Text tx;
        Graphic gr;
        Selectable sb;
        RectTransform rt;
        Behaviour be;

        // Order matters: Image and both text types are Graphics and Selectable is a Behaviour, so
        // the specific types are tested before Graphic and Behaviour.
        if ((im = c as Image) != null) {
            var sp = im.sprite; var ty = im.type; var co = im.color; var en = im.enabled; var pa = im.preserveAspect;
            // Unity's overloaded null check skips components destroyed since the snapshot.
            return () => { if (im != null) { im.sprite = sp; im.type = ty; im.color = co; im.enabled = en; im.preserveAspect = pa; } };
        }
        if ((tm = c as TMP_Text) != null) {
            var f = tm.font; var m = tm.fontSharedMaterial; var co = tm.color;
            var va = tm.verticalAlignment; var mg = tm.margin;
            return () => { if (tm != null) { tm.font = f; tm.fontSharedMaterial = m; tm.color = co; tm.verticalAlignment = va; tm.margin = mg; } };
        }
        if ((tx = c as Text) != null) {
            var f = tx.font; var co = tx.color;
            return () => { if (tx != null) { tx.font = f; tx.color = co; } };
        }
        if ((gr = c as Graphic) != null) {
            var co = gr.color;
            return () => { if (gr != null) { gr.color = co; } };
        }
        if ((sb = c as Selectable) != null) {
            var tr = sb.transition; var ss = sb.spriteState; var cb = sb.colors;
            return () => { if (sb != null) { sb.transition = tr; sb.spriteState = ss; sb.colors = cb; } };
        }
        if ((rt = c as RectTransform) != null) {
            var a0 = rt.anchorMin; var a1 = rt.anchorMax; var pv = rt.pivot;
            var o0 = rt.offsetMin; var o1 = rt.offsetMax;
            return () => { if (rt != null) { rt.anchorMin = a0; rt.anchorMax = a1; rt.pivot = pv; rt.offsetMin = o0; rt.offsetMax = o1; } };
        }
        if ((be = c as Behaviour) != null) {
            var en = be.enabled;
            return () => { if (be != null) be.enabled = en; };
        }
        return null;
    }

    public void Restore() {
        // Reverse order, so Then blocks and snapshots unwind last-recorded first.
        for (var i = back.Count - 1; i >= 0; i--) {
            // A failing reversal is swallowed so the remaining ones still run.
            try { back[i](); }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
        // Cleared so a second Restore replays nothing and the record can be reused.
        back.Clear(); kept.Clear();
        if (Root == null) return;
        var inserted = new List<GameObject>();
        // Inactive nodes are included.
        foreach (var t in Root.GetComponentsInChildren<Transform>(true)) {
            // Root itself is never destroyed, even if its name starts with rhui_.
            if (t != Root && t.name.StartsWith("rhui_")) inserted.Add(t.gameObject);
        }
        foreach (var g in inserted) if (g != null) UnityEngine.Object.Destroy(g);
    }

    HashSet<Component> kept = new HashSet<Component>();
    List<Action> back = new List<Action>();
}
