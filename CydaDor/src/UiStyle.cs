using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// Shared presentation state: which menus and HUD parts are restyled, panel opacity,
/// and the muted/rest/hover/selected text colours and slot border colour, taken from
/// the active theme and the appearance settings.
/// </summary>
public static class UiStyle {
    /// <summary>
    /// While positive, Clean also applies outside the start menu.
    /// </summary>
    public static int Force;

    public static bool Clean { get { return Plugin.CleanMenus != null && Plugin.CleanMenus.Value && (FejdStartup.instance != null || UiStyle.Force > 0); } }
    // In game, outside the start menu, with the pause menu or the settings open
    public static bool InGameMenu {
        get {
            return Plugin.CleanMenus != null && Plugin.CleanMenus.Value && FejdStartup.instance == null && (
                (Menu.instance != null && Menu.instance.m_root != null && Menu.instance.m_root.gameObject.activeInHierarchy) ||
                Settings.instance != null);
        }
    }
    // The large map is open
    public static bool MapCovers { get { return Plugin.Enabled.Value && CleanHud && Minimap.instance != null && Minimap.instance.m_largeRoot != null && Minimap.instance.m_largeRoot.activeInHierarchy; } }
    // Panel opacity from the Transparency setting on a squared curve: the low end
    // stays subtle. The start menu stays opaque.
    public static float PanelAlpha {
        get {
            if (FejdStartup.instance != null || Plugin.Transparency == null) return 1f;
            var t = Mathf.Clamp01(Plugin.Transparency.Value);
            // Squared curve: Transparency 0.5 gives alpha 0.75, and 1 gives 0.
            return 1f - t * t;
        }
    }

    // Hover grow: eases a control's scale toward 1.08 while hot, back to 1 otherwise
    public static void Grow(Transform t, bool hot) {
        var want = hot ? 1.08f : 1f;
        var cur = t.localScale.x;
        // The tolerance avoids writing scale once settled. Only x is read and a uniform scale is
        // written. At 1.2 per second, 1 to 1.08 takes about 0.067 s.
        if (Mathf.Abs(cur - want) > 0.001f)
            t.localScale = Vector3.one * Mathf.MoveTowards(cur, want, Time.unscaledDeltaTime * 1.2f);
    }

    // In-game settings, a full-screen screen, or the own inventory with
    // hide-HUD enabled hand the stage back until it closes
    public static bool HudAway {
        get { return InGameSettings || SoulsSkin.ScreenOpen || PovBridge.ScreenOpen || (CleanHud && Plugin.CustomInventory != null && Plugin.OwnInventory && Plugin.HideHudInInventory.Value && InventoryGui.IsVisible()); }
    }
    // The pause menu's settings or the settings window is open in game
    public static bool InGameSettings {
        get { return FejdStartup.instance == null && ((Settings.instance != null && Settings.instance.gameObject.activeInHierarchy) || SettingsWindow.IsOpen); }
    }
    // A vanilla InventoryGui dialog is open and no PoV screen or loot filter is
    public static bool VanillaPopup {
        get {
            var g = InventoryGui.instance;
            if (g == null) return false;
            // Any error while reading the dialogs counts as no vanilla popup.
            try {
                return !PovBridge.LootFilterOpen && !PovBridge.ScreenOpen &&
                    ((g.m_textsDialog != null && g.m_textsDialog.gameObject.activeInHierarchy) ||
                      (g.m_trophiesPanel != null && g.m_trophiesPanel.activeInHierarchy) ||
                      (g.m_achievementsPanel != null && g.m_achievementsPanel.gameObject.activeInHierarchy) ||
                      (g.m_skillsDialog != null && g.m_skillsDialog.gameObject.activeInHierarchy) ||
                      (g.m_variantDialog != null && g.m_variantDialog.gameObject.activeInHierarchy));
            } catch { return false; }
        }
    }

    public static bool CleanHud { get { return Plugin.CleanHud != null && Plugin.CleanHud.Value; } }

    // Built-in colours, used when neither theme is active; the PoV theme wins
    // over the Elden theme
    static readonly Color OwnMuted = new Color(0.86f, 0.84f, 0.80f, 0.55f);
    static readonly Color OwnRest  = new Color(0.86f, 0.84f, 0.80f, 0.85f);
    /// <summary>
    /// The built-in fallback colours apply when neither theme is active.
    /// </summary>
    static readonly Color OwnHover = Theme.Hex("#f0c46a");
    static readonly Color OwnSelected = Theme.Hex("#d9a24e");
    static Color MutedBase {
        // The PoV theme is checked first, so it wins when both themes are active.
        get { return PovTheme.Active ? PovTheme.Dim : (EldenTheme.Active ? EldenTheme.Dim : OwnMuted); }
    }
    static Color RestBase {
        get { return PovTheme.Active ? PovTheme.Ink : (EldenTheme.Active ? EldenTheme.Ink : OwnRest); }
    }
    static Color HoverBase {
        get { return PovTheme.Active ? PovTheme.Gold : (EldenTheme.Active ? EldenTheme.Gold : OwnHover); }
    }
    static Color SelectedBase {
        get { return PovTheme.Active ? PovTheme.DeepGold : (EldenTheme.Active ? EldenTheme.Pale : OwnSelected); }
    }

    // The slot border at a per-call alpha, scaled by the frame opacity setting:
    // a picked frame colour (alpha boosted 2.6x, clamped), else the rest colour.
    public static Color SlotEdge(float alpha) {
        var f = Appearance.Frame;
        alpha *= Appearance.Opacity("OpFrame");
        // A picked frame colour multiplies alpha by 2.6: 0.3 becomes 0.78, and 0.385 or more
        // clamps to 1.
        return f != null ? new Color(f.Value.r, f.Value.g, f.Value.b, Mathf.Clamp01(alpha * 2.6f))
                         : new Color(RestBase.r, RestBase.g, RestBase.b, alpha);
    }

    /// <summary>
    /// Muted and Rest fade with the text opacity setting. Hover and Selected do not.
    /// </summary>
    public static Color Muted    { get { return Appearance.Fade(Appearance.Tint(MutedBase, Appearance.Text), "OpText"); } }
    public static Color Rest     { get { return Appearance.Fade(Appearance.Tint(RestBase, Appearance.Text), "OpText"); } }
    public static Color Hover    { get { return Appearance.Tint(HoverBase, Appearance.Accent); } }
    public static Color Selected { get {
        // Tinted by the accent colour, one step darker so Hover still reads
        // as the brighter state.
        var ac = Appearance.Accent;
        // Keeps the base alpha. An accent of (1, 0.8, 0.5) gives (0.88, 0.704, 0.44).
        return ac.HasValue ? new Color(ac.Value.r * 0.88f, ac.Value.g * 0.88f, ac.Value.b * 0.88f, SelectedBase.a) : SelectedBase;
    } }
}
