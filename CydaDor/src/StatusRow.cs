using System;
using System.Collections.Generic;
using UnityEngine;

namespace CydaDor {

/// <summary>
///  The buff strip. When it follows its partner it hangs under the small map's bottom-right corner.
///  It drops further when the compass, the PoV line or the ship dial are showing below the map.
///  When the small map is not showing it stays where it last was, or where you dragged it.
/// </summary>
public class StatusRow : StatusIcons {
    public override bool HasPartner         => true;
    public override string Title            => "Status effects";
    protected override float IconSize       => 40f;
    protected override int PerRow           => 6;
    protected override bool RightToLeft     => true;

    /// <summary>
    ///  Works out the position first, so a place under the map is known. It stays hidden while it
    ///  follows the map and has no place yet, while the large map is open, and while the inventory
    ///  is open with the PoV look.
    /// </summary>
    protected override bool ShouldShow => CurrentPosition is var _ && base.ShouldShow
        && (hasLast || !FollowsPartner || Minimap.instance == null)
        && !LargeMap && !UnderPovWindows;

    static bool UnderPovWindows => PovLook.On && InventoryGui.IsVisible();

    static bool LargeMap => Minimap.instance != null && Minimap.instance.m_largeRoot != null && Minimap.instance.m_largeRoot.activeInHierarchy;

    /// <summary>
    /// Computing the position also records the last place under the map as a side effect, which is
    /// why ShouldShow reads this first.
    /// </summary>
    protected override Vector2 CurrentPosition {
        get {
            if (!FollowsPartner) return Position.Value;
            // The map counts as missing when either the minimap or its small root is gone.
            var map = Minimap.instance != null && Minimap.instance.m_smallRoot != null ? Minimap.instance.m_smallRoot.transform as RectTransform : null;
            var parent = Rect.parent as RectTransform;
            if (map == null || parent == null || !map.gameObject.activeInHierarchy) {
                // Small map off: the strip stays where it last hung under the map, or where you
                // dropped it, rather than waiting to be dragged again.
                return hasLast ? lastUnderMap : Position.Value;
            }

            // If the map's screen corners can't be measured, this falls back the same way as when
            // the map is off.
            if (!UiUtil.ScreenCorners(map, out Vector2 minSc, out Vector2 maxSc))
                return hasLast ? lastUnderMap : Position.Value;

            // The box hangs from the map's bottom-right corner.
            Vector2 grip = UiUtil.ScreenToLocal(parent, new Vector2(maxSc.x, minSc.y));
            // The gap below the map's corner is 44 units with the clean HUD and 12 otherwise.
            float under = UiStyle.CleanHud ? 44 : 12;
            // This is an offset from the parent's top-right corner. For example, a grip at (300,
            // 200), a parent max of (400, 300) and a gap of 12 give (-100, -112).
            lastUnderMap = grip - parent.rect.max + new Vector2(0, -under);
            // Once set, this never goes back to false, so later fallbacks always return the last
            // place under the map.
            hasLast = true;
            // Keep clear of the compass under the map.
            var wind = MinimapFrame.WindRect;
            if (wind != null && wind.gameObject.activeInHierarchy && UiUtil.ScreenCorners(wind, out Vector2 wMin, out Vector2 wMax)) {
                // The top is 8 units below the compass's bottom edge. The strip only ever moves
                // down here, never up.
                float wb = UiUtil.ScreenToLocal(parent, wMin).y - parent.rect.max.y - 8f;
                if (wb < lastUnderMap.y) lastUnderMap.y = wb;
                // In the Bravilor look with the clean HUD, the strip's right edge lines up with the
                // compass's right edge.
                if (UiElement.RuneheimLook && UiStyle.CleanHud) {
                    lastUnderMap.x = UiUtil.ScreenToLocal(parent, wMax).x - parent.rect.max.x;
                }
            }
            // Keep clear of the PoV line under the map.
            var pline = MinimapFrame.PovLineRect;
            if (pline != null && pline.gameObject.activeInHierarchy && UiUtil.ScreenCorners(pline, out Vector2 plMin, out _)) {
                // The PoV line gets a 6-unit gap. As with the compass, only the lower of the two
                // values wins.
                float lb = UiUtil.ScreenToLocal(parent, plMin).y - parent.rect.max.y - 6f;
                if (lb < lastUnderMap.y) lastUnderMap.y = lb;
            }
            // Hang under the ship dial when it reports where its bottom is.
            if (ShipDial.Measure(out _, out float tBottom)) {
                // Only the screen y matters here, so x is 0 just to convert it.
                float tb = UiUtil.ScreenToLocal(parent, new Vector2(0, tBottom)).y - parent.rect.max.y - 8f;
                if (tb < lastUnderMap.y) lastUnderMap.y = tb;
            }
            return lastUnderMap;
        }
    }

    /// <summary>
    /// These are kept across frames so the strip holds its place while the map is hidden.
    /// </summary>
    Vector2 lastUnderMap;
    bool hasLast;

    protected override bool Compact => Plugin.CompactStatus != null && Plugin.CompactStatus.Value;

    /// <summary>
    /// The order matters: the season chip, then the rest and weather strip, then the timed filter.
    /// </summary>
    protected override bool Accept (StatusEffect se) {
        // Seasons go to the season chip when it takes them.
        if (SeasonChip.TakesSeasons && SeasonChip.IsSeason(se)) return false;
        // Rest and weather effects go to their own strip while it is active.
        if (EnvStrip.Active && EnvNames.Contains(PrefabName(se))) return false;
        // "Timed effects only": untimed effects drop out, except Resting.
        return !Plugin.TimedStatusOnly.Value || Timed(se) || PrefabName(se) == "Resting";
    }

    /// <summary>
    ///  Whether an effect carries a time worth watching. Effects named in the no-timer setting
    ///  (by prefab name or localized name) and Seasonality's effects never do. Otherwise it needs
    ///  a time to live, or an icon text that looks like a time.
    /// </summary>
    public static bool Timed (StatusEffect se) {
        if (se == null) return false;
        // A missing setting is treated as an empty list.
        string noText = Plugin.NoTimerEffects != null ? Plugin.NoTimerEffects.Value : "";
        // The list is parsed again only when the setting text changes. Entries are trimmed, blanks
        // are dropped, and matching ignores case.
        if (noText != noTimerText) {
            noTimerText = noText;
            noTimer.Clear();
            foreach (var n in (noText ?? "").Split(',')) if (n.Trim().Length > 0) noTimer.Add(n.Trim());
        }
        // prefab name first (language independent), localized label second
        if (noTimer.Count > 0
         && (noTimer.Contains(PrefabName(se)) || noTimer.Contains(Localization.instance.Localize(se.m_name ?? "").Trim())))
            return false;
        if (FromSeasonality(se)) return false;
        // A positive time to live is enough. Only effects without one fall through to the
        // icon-text check.
        if (se.m_ttl > 0f) return true;
        string text;
        // An icon text that throws counts as untimed.
        try { text = se.GetIconText(); } catch { return false; }
        return LooksLikeTime(text);
    }

    /// <summary>
    ///  Whether an effect comes from Seasonality. This is judged by the assembly that defines its
    ///  type and cached per type.
    /// </summary>
    public static bool FromSeasonality (StatusEffect se) {
        if (se == null) return false;
        var key = se.GetType();
        if (!seasonal.TryGetValue(key, out bool s))
            seasonal[key] = s = key.Assembly.GetName().Name.IndexOf("Seasonality", StringComparison.OrdinalIgnoreCase) >= 0;
        return s;
    }

    /// <summary>
    ///  What an effect's timer shows. This is the icon text as it is, unless the HUD formats are on.
    ///  Then timed effects get the formatted remaining time. With "ring only", a text that looks like
    ///  a time is dropped.
    /// </summary>
    public static string TimeText (StatusEffect se) {
        // A null icon text becomes "".
        string text = se.GetIconText() ?? "";
        // With the Always style, or the formats off, the raw icon text is shown.
        if (!HudFormats.On || HudFormats.Timers == null || HudFormats.Timers.Value == HudFormats.TimerFmt.AsBefore) return text;
        // The remaining time is m_ttl minus GetDuration(). For example, 600 - 150 gives 450.
        if (se.m_ttl > 0f) return HudFormats.Timer(se.m_ttl - se.GetDuration(), text);
        return HudFormats.RingOnly && LooksLikeTime(text) ? "" : text;
    }

    /// <summary>
    ///  Whether this effect's reading is its own: true for Seasonality's effects.
    /// </summary>
    public static bool NoTimer (StatusEffect se) => FromSeasonality(se);

    /// <summary>
    ///  Whether a reading looks like a time: "2:34", "02:34", "1:02:34", "7s", "12m", "3h".
    ///  This is judged by shape, so a name that happens to end in "m" can never pass.
    /// </summary>
    static bool LooksLikeTime (string t) {
        if (string.IsNullOrEmpty(t)) return false;
        t = t.Trim();
        // Suffix form: every character before the final m, s or h must be a digit. A lone "s"
        // fails on length, and "7.5s" fails on the dot.
        if (t.Length >= 2 && (t[t.Length - 1] == 'm' || t[t.Length - 1] == 's' || t[t.Length - 1] == 'h')) {
            for (int i = 0; i < t.Length - 1; i++)
                if (!char.IsDigit(t[i])) return false;
            return true;
        }
        int colons = 0;
        // Colon form: only digits and colons, with one or two colons and none at either end.
        foreach (char ch in t) { if (ch == ':') colons++; else if (!char.IsDigit(ch)) return false; }
        return colons >= 1 && colons <= 2 && t[0] != ':' && t[t.Length - 1] != ':';
    }

    protected override void HideVanilla (bool on) {
        // The vanilla list is hidden while this strip stands in for it. Otherwise it is restored.
        var hud = Hud.instance;
        // The list is hidden when asked to, or when both the plugin and this strip are enabled.
        // Without a Hud it is always restored.
        if ((on || (Plugin.Enabled.Value && Enabled.Value)) && hud != null)
            VanillaHider.Hide("Hud status effects", () => (RectTransform)hud.m_statusEffectListRoot);
        else VanillaHider.Restore("Hud status effects");
    }

    static string noTimerText;
    /// <summary>
    /// Names match without regard to case.
    /// </summary>
    static readonly HashSet<string> noTimer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The cache keys on the concrete effect type, not the instance.
    /// </summary>
    static readonly Dictionary<Type, bool> seasonal = new Dictionary<Type, bool>();
}
}
