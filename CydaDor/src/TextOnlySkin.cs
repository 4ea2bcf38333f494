using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Text = TMPro.TMP_Text;

namespace CydaDor {
  /// Menu-text font swapper. Keeps a remembered original for every label we
  /// touch, walks the HUD roots ~4x/s, swaps each label to the themed face
  /// chosen by Fonts.ForText and tints gold to the hover colour. The
  /// remembered original makes "off" total: Restore puts every label back to
  /// the engine's own. The walk re-finds labels on every pass, so rebuilt
  /// roots are picked up again.
  public class TextOnlySkin : MonoBehaviour {
    // Keyed by instance id. Entries for destroyed labels are swept when the
    // map outgrows its limit.
    readonly Dictionary<int, Orig> seen = new Dictionary<int, Orig>();
    readonly List<Text> buf = new List<Text>();
    bool applied;
    float nextWalk;

    class Orig {
      public Text T;
      public TMPro.TMP_FontAsset Font;
      public Color Color;
      public bool Ours;
    }

    // Every walk root comes from an instance we already hold.
    // MessageHud is the toast/message UI, Hud holds the build hover,
    // EnemyHud the enemy names and bars.
    static IEnumerable<Transform> Roots() {
      if (MessageHud.instance != null) yield return MessageHud.instance.transform;
      if (Hud.instance != null && Hud.instance.m_buildHud != null)
        yield return Hud.instance.m_buildHud.transform;
      if (EnemyHud.instance != null) yield return EnemyHud.instance.transform;
    }

    void LateUpdate() { using (Perf.Scope _ = Perf.Time("textonly")) LateUpdateTimed(); }

    void LateUpdateTimed() {
      bool want = Plugin.Enabled.Value && Pieces.MenuText.Value && UiStyle.CleanHud && Fonts.Ready;
      if (!want) { if (applied) Restore(); return; }
      // Unscaled time keeps the walk running while the game is paused.
      if (Time.unscaledTime < nextWalk) return;
      nextWalk = Time.unscaledTime + 0.25f;
      applied = true;
      try {
        foreach (Transform r in Roots()) {
          buf.Clear();
          // Includes inactive labels so hidden ones are styled before they appear.
          r.GetComponentsInChildren<Text>(true, buf);
          foreach (Text t in buf) {
            int id = t.GetInstanceID();
            if (!seen.TryGetValue(id, out Orig o)) {
              // Captured once, on first sight, so later passes never record our own font or tint
              // as the original.
              o = new Orig { T = t, Font = t.font, Color = t.color, Ours = t.name.StartsWith("rhui_") };
              seen[id] = o;
            }
            if (o.Ours) continue;
            TMPro.TMP_FontAsset f = Fonts.ForText(t, o.Font);
            if (f != null && t.font != f) t.font = f;
            // Tests the remembered original, not the current colour, so a label already retinted
            // still counts as gold. Example: (1, 0.75, 0.2) matches; pure yellow (1, 1, 0) fails g
            // < 0.9.
            Color c = o.Color;
            // gold retint to the hover colour; the current alpha stays
            if (c.r > 0.85f && c.g > 0.4f && c.g < 0.9f && c.b < 0.5f) {
              Color hover = UiStyle.Hover; hover.a = t.color.a;
              t.color = hover;
            }
          }
        }
        if (seen.Count > 2000) {
          // Iterate a copy of the keys, since removing during dictionary enumeration throws.
          foreach (int k in new List<int>(seen.Keys))
            if (seen[k].T == null) seen.Remove(k);
        }
      } catch (System.Exception e) { Plugin.Log.LogWarning("Text skin: " + e.Message); }
    }

    void Restore() {
      applied = false;
      foreach (Orig o in seen.Values)
        if (o.T != null && !o.Ours) { o.T.font = o.Font; o.T.color = o.Color; }
      // Cleared so a later enable re-captures originals from the restored state.
      seen.Clear();
    }
  }
}
