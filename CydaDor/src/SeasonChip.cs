/*
 * Shows the local player's current season as a pill above the small minimap, with the season's
 * icon and localized name. ShouldShow runs the checks and stores the found effect in season, which
 * Tick reads afterwards. It also writes the static TakesSeasons flag from the plugin, element and
 * clean-HUD switches. CurrentPosition works out the height h from the room above the map, and Tick
 * derives the icon, font and padding sizes from h. Tick then widens the pill to fit the name and
 * redraws its background only when the size or the POV theme changes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
    /// <summary>
    /// The current season as a pill over the minimap.
    ///
    /// Held until there is a season to show. Any StatusEffect from the Seasonality assembly counts, whatever its
    /// name.
    /// </summary>
    public class SeasonChip : UiElement {
        public override string Title { get { return "Season"; } }

        /// <summary>
        /// Heights are in unscaled units and clamp the pill to 18 to 26. The pill is never narrower
        /// than MinW, and Gap separates the icon from the name.
        /// </summary>
        private const float MaxH = 26f, MinH = 18f, Pad = 12f, Gap = 6f, MinW = 100f;

        private UnityEngine.UI.Image plate, rim, icon;
        private TMP_Text label;
        /// <summary>
        /// CurrentPosition writes this and Tick reads it, so the latest height takes effect on the
        /// next Tick.
        /// </summary>
        private float h = 26f;
        /// <summary>
        /// These hold the size and theme the background was last drawn for. Setting drawnFor to
        /// zero forces a redraw, because the width is never below MinW.
        /// </summary>
        private Vector2 drawnFor;
        private bool drawnPov;
        private StatusEffect season;

        /// <summary>
        /// ShouldShow rewrites this on each call, and HideVanilla can clear it.
        /// </summary>
        public static bool TakesSeasons;

        /// <summary>
        /// Whether a status effect is Seasonality-owned, decided by which assembly it comes from.
        /// </summary>
        public static bool IsSeason(StatusEffect se) {
            if (se == null) return false;
            Type t = se.GetType();
            bool v;
            // The result is cached per type, so each assembly name is checked only once. The match
            // is a case-insensitive substring test.
            if (!fromSeasonality.TryGetValue(t, out v)) {
                fromSeasonality[t] = v = t.Assembly.GetName().Name.IndexOf("Seasonality", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return v;
        }
        private static readonly Dictionary<Type, bool> fromSeasonality = new Dictionary<Type, bool>();
        private static readonly List<StatusEffect> buf = new List<StatusEffect>();

        /// <summary>
        /// Returns the first HUD effect that is a season and has an icon. It returns null when
        /// there is no local player or no such effect.
        /// </summary>
        private static StatusEffect FindSeason() {
            Player p = Player.m_localPlayer;
            if (p == null)
                return null;
            // The static buffer is reused, so it must be cleared before each fill.
            buf.Clear();
            p.GetSEMan().GetHUDStatusEffects(buf);
            foreach (StatusEffect se in buf)
                if (IsSeason(se) && se.m_icon != null)
                    return se;
            return null;
        }

        /// <summary>The large map is open.</summary>
        private static bool LargeMap {
            get { return Minimap.instance != null && Minimap.instance.m_largeRoot != null && Minimap.instance.m_largeRoot.activeInHierarchy; }
        }

        protected override bool ShouldShow {
            get {
                // The flag is set before any early return, so it reflects the switches even while
                // the chip is hidden.
                TakesSeasons = Plugin.Enabled.Value && Enabled.Value && UiStyle.CleanHud;
                if (!TakesSeasons)
                    return false;
                // The season is stored before the map checks, so it can be non-null while the chip
                // stays hidden.
                season = FindSeason();
                return base.ShouldShow && season != null && !LargeMap && Minimap.instance != null && Minimap.instance.m_smallRoot != null && Minimap.instance.m_smallRoot.activeInHierarchy;
            }
        }

        protected override void Build() {
            Rect.sizeDelta = new Vector2(MinW, h);

            plate = UiUtil.NewImage("Plate", Rect, Color.white);
            plate.raycastTarget = true;
            UiUtil.Stretch(plate.rectTransform);

            rim = UiUtil.NewImage("Rim", Rect, Color.white);
            rim.raycastTarget = false;
            UiUtil.Stretch(rim.rectTransform);

            icon = UiUtil.NewImage("Icon", Rect, Color.white);
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            icon.rectTransform.pivot = icon.rectTransform.anchorMax = icon.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            icon.rectTransform.anchoredPosition = new Vector2(Pad, 0f);

            label = UiUtil.NewText("Name", Rect, 13, UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero, true);
            label.rectTransform.pivot = label.rectTransform.anchorMax = label.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;

            drawnFor = Vector2.zero;
        }

        protected override void ApplyTheme() {
            drawnFor = Vector2.zero;
        }

        /// <summary>
        /// Over the small map: clear of its top edge and of the compass mark, and under the top of the parent.
        ///
        /// The height is the room left between those two, 18 to 26, and the font rides with it.
        /// </summary>
        protected override Vector2 CurrentPosition {
            get {
                RectTransform map = Minimap.instance != null && Minimap.instance.m_smallRoot != null ? Minimap.instance.m_smallRoot.transform as RectTransform : null;
                RectTransform parent = Rect.parent as RectTransform;
                // Without the map, the parent or the map's screen corners, the configured position
                // is used.
                if (map == null || parent == null || !UiUtil.ScreenCorners(map, out Vector2 lo, out Vector2 hi))
                    return Position.Value;

                // The floor on the scale keeps the division by zero away.
                float sc = Mathf.Max(0.0001f, Rect.localScale.y);
                Vector2 m = UiUtil.ScreenToLocal(parent, new Vector2((lo.x + hi.x) * 0.5f, hi.y));
                float top = m.y + 4f;
                RectTransform cm = MinimapFrame.NorthMark;
                if (cm != null && cm.gameObject.activeInHierarchy && UiUtil.ScreenCorners(cm, out _, out Vector2 cHi))
                    top = Mathf.Max(top, UiUtil.ScreenToLocal(parent, cHi).y + 3f);
                float bottom = parent.rect.yMax - 3f;

                // For example, 22 local units of room at scale 1 gives h = 22. Room of 40 gives
                // the cap of 26, and room of 10 gives the minimum of 18.
                h = Mathf.Clamp(Mathf.Floor((bottom - top) / sc), MinH, MaxH);
                float fit = h * sc;
                // This uses the width Tick set earlier, so a change of name shifts the centring
                // one update later.
                float w = Rect.sizeDelta.x * sc;
                // When the room is smaller than the pill, it drops below top so it stays under the
                // parent's top edge.
                float y = Mathf.Min(top, bottom - fit);
                // m.x is the map's centre.
                return new Vector2(m.x - w * 0.5f, y) - parent.rect.min;
            }
        }

        protected override void Tick() {
            if (season == null || label == null)
                return;

            string name = Localization.instance.Localize(season.m_name);
            if (label.text != name)
                label.text = name;
            if (icon.sprite != season.m_icon)
                icon.sprite = season.m_icon;

            // At h = 26 the icon is 20, the padding 12 and the font 13. At h = 18 they are 14, 8
            // and 9.
            float iconPx = Mathf.Round(h * 0.77f);
            float pad = Mathf.Round(h * 0.46f);
            float fontPx = Mathf.Round(h * 0.5f);
            if (!Mathf.Approximately(label.fontSize, fontPx))
                label.fontSize = fontPx;
            icon.rectTransform.sizeDelta = new Vector2(iconPx, iconPx);
            icon.rectTransform.anchoredPosition = new Vector2(pad, 0f);
            // Rounded up: a fractional width clips the last strokes of the name.
            float textW = Mathf.Ceil(label.GetPreferredValues(name, 0f, 0f).x);
            // For example, 12 + 20 + 6 + 40 + 12 = 90 is raised to the minimum of 100. A 70-pixel
            // name gives 120.
            Vector2 want = new Vector2(Mathf.Max(MinW, pad + iconPx + Gap + textW + pad), h);
            // A little past the measured width, and nudged up a pixel.
            label.rectTransform.sizeDelta = new Vector2(textW + 4f, h);
            label.rectTransform.anchoredPosition = new Vector2(pad + iconPx + Gap, 1f);
            if (Rect.sizeDelta != want)
                Rect.sizeDelta = want;

            bool povOn = PovTheme.Active;
            // Background sprites are built for one exact size, so they are rebuilt only when the
            // size or the POV state changes.
            if (want != drawnFor || povOn != drawnPov) {
                drawnFor = want;
                drawnPov = povOn;
                // If the POV theme yields no sprite, the rounded pill is used instead. Its radius
                // of half the height makes the ends fully round.
                Sprite pov = povOn ? PovTheme.Button(want.x, want.y, "normal") : null;
                if (pov != null) {
                    plate.sprite = pov;
                    plate.color = Color.white;
                    rim.enabled = false;
                } else {
                    plate.sprite = ShapeArt.RoundRect(want.x, want.y, want.y / 2f, Color.white, Color.white);
                    plate.color = Appearance.FillColor(RuneHudParts.ChipFill, "OpButton");
                    Color gold = ShapeArt.GoldBottom;
                    rim.enabled = true;
                    rim.sprite = ShapeArt.RoundRectLine(want.x, want.y, want.y / 2f, 1f);
                    rim.color = new Color(gold.r, gold.g, gold.b, 0.6f);
                }
            }
            if (label.color != UiStyle.Rest)
                label.color = UiStyle.Rest;
            if (UiUtil.Hovered(Rect)) {
                string tip = "";
                // A failing tooltip string is logged and swallowed, and the tooltip still shows
                // the name with an empty body.
                try { tip = Localization.instance.Localize(season.GetTooltipString()); } catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Hud\\SeasonChip.cs", 130, "Tick"); }
                UiTooltip.Show(name, tip);
            }
        }

        /// <summary>
        /// This clears TakesSeasons only when hiding while the plugin or this element is switched
        /// off.
        /// </summary>
        protected override void HideVanilla(bool on) {
            // Nothing vanilla is hidden for the season.
            if (!on && !(Plugin.Enabled.Value && Enabled.Value)) TakesSeasons = false;
        }
    }
}
