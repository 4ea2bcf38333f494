using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static CydaDor.UiStyle;

namespace CydaDor
{
    /// <summary>
    /// A horizon strip replacing the vanilla radial compass:
    /// heading cardinals along a degree rule with a diamond
    /// center mark, and sighted map pins projected left-to-right by bearing. North is 0;
    /// the 360-degree wrap is handled in both spaces so a cardinal crossing the rim slides
    /// on gracefully. The pin scan is throttled to a few times a second — this is cosmetic.
    /// </summary>
    public class CompassBar : UiElement
    {
        /// <summary>
        /// W is exactly twice HalfFov × perDeg (2 × 100 × 2.8 = 560), so a mark at ±100 degrees
        /// lands on the strip edge.
        /// </summary>
        const float W = 560f, H = 64f;
        const float HalfFov = 100f;        // degrees off heading where a mark reaches the rim
        const float IconSize = 20f;
        const float BandCorner = 9f;

        /// <summary>
        /// Private Minimap fields are read by name; both refs are fetched fresh on every scan.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = RhSafe.FieldRef<Minimap, List<Minimap.PinData>>("m_pins", file: @"CydaDor\Hud\CompassBar.cs");
        static readonly AccessTools.FieldRef<Minimap, bool[]> Visible = RhSafe.FieldRef<Minimap, bool[]>("m_visibleIconTypes", file: @"CydaDor\Hud\CompassBar.cs");

        readonly List<Mark> marks = new List<Mark>();
        readonly List<Marker> markers = new List<Marker>();
        readonly List<(Minimap.PinData pin, float dist)> near = new List<(Minimap.PinData, float)>();
        // Reused every frame rather than rebuilt with LINQ.
        float nextScan;
        RectTransform markerRoot;

        public override string Title => "Compass bar";

        /// <summary>
        /// Hidden while a menu tab is open, even if the element is otherwise shown.
        /// </summary>
        protected override bool ShouldShow => base.ShouldShow && !MenuTabs.MenuOpen;

        protected override void ApplyTheme() { }
        protected override void HideVanilla(bool on) { }

        protected override void Build()
        {
            Rect.sizeDelta = new Vector2(W, H);

            // Dark top strip, then the rule below it. Both anchor to the top edge.
            var band = UiUtil.NewImage("Band", Rect, Color.white);
            band.raycastTarget = false;
            var dark = new Color(0f, 0f, 0f, 0.42f);
            // The band is 22 px tall and centred at HeadY -10, so it spans -21 to +1 and its lower
            // edge is exactly RuleY.
            band.sprite = ShapeArt.RoundRect((int)W, 22, BandCorner, dark, dark);
            At(band.rectTransform, 0, HeadY, W, 22);
            EldenSkin.Dress(band,
                () => EldenTheme.Band((int)W, 22),
                new Color(0f, 0f, 0f, 0.60f));

            // The rule is inset 9 px on each side, which matches BandCorner, so it stops where the
            // rounding begins.
            float rw = W - 18f;
            var rule = UiUtil.NewImage("Rule", Rect, Color.white);
            rule.raycastTarget = false;
            rule.sprite = ShapeArt.HRule((int)rw);
            At(rule.rectTransform, 0, RuleY, rw, 1);

            // One mark per 15 degrees: every cardinal/inter-cardinal gets a letter, the
            // rest a tick. Children of the strip so they clip against its bounds.
            string[] card = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // 24 marks: the eight multiples of 45 get letters, and the other 16 get ticks.
            for (int deg = 0; deg < 360; deg += 15)
            {
                var m = new Mark { Deg = deg };
                if (deg % 45 == 0)
                {
                    // N, E, S and W are larger and use Hover; the diagonals use Rest.
                    bool major = deg % 90 == 0;
                    m.Color = major ? Hover : Rest;
                    m.Text = UiUtil.NewText("Heading", Rect, major ? 14 : 11, m.Color,
                        TextAnchor.MiddleCenter, Vector2.zero, bold: true);
                    m.Text.alignment = TextAlignmentOptions.Center;
                    m.Text.raycastTarget = false;
                    m.Text.text = card[deg / 45];
                    // Pivoted above the rule, free of glyph metrics: labels sit on the rim.
                    At(m.Text.rectTransform, 0, HeadY, 34, 18);
                }
                else
                {
                    var c = new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.80f);
                    m.Color = c;
                    m.Tick = UiUtil.NewImage("Tick", Rect, c);
                    m.Tick.raycastTarget = false;
                    // This y of -13 must stay equal to the one written each frame in Tick.
                    At(m.Tick.rectTransform, 0, -13, 1, 7);
                }
                marks.Add(m);
            }

            // Pins below the rule; a small fixed pool reused as bearings call for it.
            markerRoot = UiUtil.NewRect("Markers", Rect);
            UiUtil.Stretch(markerRoot, 0);

            // Center mark: a diamond under the rule where the ticks cross.
            var center = UiUtil.NewImage("Pointer", Rect, Hover);
            center.raycastTarget = false;
            At(center.rectTransform, 0, RuleY, 6, 6);
            // A 6 px square turned 45 degrees reads as a diamond about 8.5 px across.
            center.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
        }

        static void At(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMax = r.anchorMin = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x, y);
        }

        // Fade toward the strip edges so marks dissolve instead of popping off the rim.
        static float EdgeFade(float delta) =>
            Mathf.Clamp01((HalfFov - Mathf.Abs(delta)) / 18f);

        const float HeadY = -10f, RuleY = -21f, IconY = -35f, DistY = -54f;
        const float Refresh = 0.25f, DistWithin = 14f;
        const int MaxMarkers = 32;

        protected override void Tick()
        {
            var cam = GameCamera.instance;
            var local = Player.m_localPlayer;
            if (cam == null || local == null) return;

            Vector3 f = cam.transform.forward;
            // Atan2(x, z) gives a compass bearing: +z is 0 and +x is 90, increasing clockwise.
            float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            float perDeg = 2.8f;        // strip pixels per degree of bearing

            foreach (var m in marks)
            {
                // DeltaAngle folds into -180..180 across the wrap. With yaw 350 and N at 0, delta
                // is 10, so N draws 28 px right of centre.
                float delta = Mathf.DeltaAngle(yaw, m.Deg);
                bool onStrip = Mathf.Abs(delta) < HalfFov;
                Color c = m.Color;
                // Alpha is full up to 82 degrees, 0.5 at 91 and zero at the 100-degree rim.
                c.a *= EdgeFade(delta);
                if (m.Text != null)
                {
                    // Enabled is written only when it flips, and position and colour only while
                    // the mark is on the strip.
                    if (m.Text.enabled != onStrip) m.Text.enabled = onStrip;
                    if (onStrip)
                    {
                        m.Text.rectTransform.anchoredPosition = new Vector2(delta * perDeg, HeadY);
                        m.Text.color = c;
                    }
                }
                else
                {
                    if (m.Tick.enabled != onStrip) m.Tick.enabled = onStrip;
                    if (onStrip)
                    {
                        m.Tick.rectTransform.anchoredPosition = new Vector2(delta * perDeg, -13f);
                        m.Tick.color = c;
                    }
                }
            }

            // Unscaled time keeps the four-per-second scan running when time scale is zero.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + Refresh;
                Scan(local);
            }
            ShowMarkers(local, yaw, perDeg);
        }

        void Scan(Player p)
        {
            near.Clear();
            var map = Minimap.instance;
            if (map == null || !Pieces.CompassMarkers.Value) return;
            // A null filter array shows every pin. A type index outside it is treated as hidden.
            bool[] show = Visible(map);         // the map's own pin filters
            float range = Pieces.CompassRange.Value;
            float range2 = range * range;
            Vector3 here = p.transform.position;
            foreach (var pin in Pins(map))
            {
                if (pin == null || pin.m_icon == null) continue;
                int t = (int)pin.m_type;
                if (show != null && (t < 0 || t >= show.Length || !show[t])) continue;
                float dx = pin.m_pos.x - here.x, dz = pin.m_pos.z - here.z;
                float d2 = dx * dx + dz * dz;
                // Squared distances avoid a square root for pins that are rejected.
                if (d2 > range2) continue;
                near.Add((pin, Mathf.Sqrt(d2)));
            }
            // Nearest wins a shared bearing slot, so draw far-to-near.
            near.Sort((a, b) => b.dist.CompareTo(a.dist));
            // The list is sorted farthest first, so this drops the farthest. With 40 pins, 8 are
            // removed and the nearest 32 kept.
            if (near.Count > MaxMarkers) near.RemoveRange(0, near.Count - MaxMarkers);
        }

        void ShowMarkers(Player p, float yaw, float perDeg)
        {
            float range = Pieces.CompassRange.Value;
            Vector3 here = p.transform.position;
            int used = 0;
            foreach (var e in near)
            {
                var pin = e.pin;
                if (pin == null) continue;
                // Distance and bearing are recomputed every frame because the scan can be up to
                // 0.25 s stale as the player moves.
                float dx = pin.m_pos.x - here.x, dz = pin.m_pos.z - here.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                float delta = Mathf.DeltaAngle(yaw, Mathf.Atan2(dx, dz) * Mathf.Rad2Deg);
                // Rechecked against the live range, since a pin may have left it since the last
                // scan.
                if (Mathf.Abs(delta) >= HalfFov || dist > range) continue;

                // used never exceeds near.Count, which is at most MaxMarkers, so the pool stays at
                // 32 or fewer.
                var mk = MarkerAt(used++);
                // Pins fade over the last 15% of range. With range 200, alpha is 1 up to 170 and
                // 0.5 at 185.
                float a = EdgeFade(delta) * Mathf.Clamp01((range - dist) / (range * 0.15f));
                mk.Root.anchoredPosition = new Vector2(delta * perDeg, 0);
                mk.Icon.sprite = pin.m_icon;
                // Checked pins draw at 45% of the faded alpha.
                mk.Icon.color = new Color(1, 1, 1, a * (pin.m_checked ? 0.45f : 1f));
                // Distance labels appear only within 14 degrees of centre, which is ±39.2 px.
                bool showDist = Mathf.Abs(delta) <= DistWithin;
                if (mk.Dist.enabled != showDist) mk.Dist.enabled = showDist;
                if (showDist)
                {
                    mk.Dist.text = $"{Mathf.RoundToInt(dist)}m";
                    mk.Dist.color = new Color(Rest.r, Rest.g, Rest.b, a);
                }
            }
            // Hide the unused tail of the pool.
            for (int i = used; i < markers.Count; i++)
                if (markers[i].Root.gameObject.activeSelf) markers[i].Root.gameObject.SetActive(false);
        }

        Marker MarkerAt(int i)
        {
            while (markers.Count <= i)
            {
                var root = UiUtil.NewRect("Marker", markerRoot);
                root.anchorMax = root.anchorMin = new Vector2(0.5f, 1f);
                // A zero-size root pivoted at the top lets the icon and label offsets measure down
                // from the strip's top edge.
                root.pivot = new Vector2(0.5f, 1f);
                root.sizeDelta = Vector2.zero;
                var icon = UiUtil.NewImage("Icon", root, Color.white);
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                At(icon.rectTransform, 0, IconY, IconSize, IconSize);
                var dist = UiUtil.NewText("Distance", root, 11, Rest, TextAnchor.MiddleCenter,
                    Vector2.zero);
                dist.alignment = TextAlignmentOptions.Center;
                dist.raycastTarget = false;
                // Width before glyphs show "10000m"; metrics attempts skipped on it.
                dist.textWrappingMode = TextWrappingModes.NoWrap;
                At(dist.rectTransform, 0, DistY, 60, DistWithin);
                markers.Add(new Marker { Root = root, Icon = icon, Dist = dist });
            }
            var mk = markers[i];
            if (!mk.Root.gameObject.activeSelf) mk.Root.gameObject.SetActive(true);
            return mk;
        }

        class Mark
        {
            public float Deg;
            public Image Tick;
            public TMP_Text Text;
            public Color Color;
        }

        class Marker
        {
            public RectTransform Root;
            public Image Icon;
            public TMP_Text Dist;
        }
    }
}
