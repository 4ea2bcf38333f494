using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
    /// <summary>
    /// Keeps the ship's wind dial clear of the bars above it, and places the helm beside it.
    ///
    /// The dial's vanilla home is remembered when it is first moved, so it can be put back when the clean
    /// layout is off. It is only ever moved down, never above its home.
    /// </summary>
    public static class ShipDial {
        /// <summary>The root the clean layout moved, so the vanilla home can be remembered and put back.</summary>
        private static RectTransform moved;
        /// <summary>
        /// Valid only while hasHome is set; Restore clears both.
        /// </summary>
        private static Vector2 home;
        private static bool hasHome;

        /// <summary>The helm, with the home it had when the layout moved it, as a localPosition.</summary>
        private static RectTransform rudder;
        private static Vector3 rudderHome;
        private static bool rudderMoved;

        public static bool Showing {
            get { return Hud.instance != null && Hud.instance.m_shipWindIndicatorRoot != null && Hud.instance.m_shipWindIndicatorRoot.gameObject.activeInHierarchy; }
        }

        /// <summary>A world point to screen, through UiUtil.</summary>
        private static Vector2 Screen(Transform under, Vector3 world) {
            return UiUtil.WorldToScreen(under, world);
        }

        /// <summary>Top and bottom of the root plus its icon, however the needle is rotated.</summary>
        public static bool Measure(out float top, out float bottom) {
            top = bottom = 0f;
            if (!Showing)
                return false;
            Hud hud = Hud.instance;
            RectTransform root = hud.m_shipWindIndicatorRoot;
            Vector3[] c = new Vector3[4];

            root.GetWorldCorners(c);
            // Corners 0, 1 and 2 are bottom-left, top-left and top-right; 0 and 2 are diagonal, so
            // their midpoint is the centre.
            Vector2 bottomLeft = Screen(root, c[0]), topLeft = Screen(root, c[1]), topRight = Screen(root, c[2]);
            Vector2 centre = (bottomLeft + topRight) * 0.5f;
            // Half the longer side on screen, taken above and below the centre, so the span
            // doesn't depend on which side is upright.
            float half = Mathf.Max((topLeft - bottomLeft).magnitude, (topRight - topLeft).magnitude) * 0.5f;
            top = centre.y + half;
            bottom = centre.y - half;

            RectTransform icon = hud.m_shipWindIcon != null ? hud.m_shipWindIcon.rectTransform : null;
            if (icon != null && icon.gameObject.activeInHierarchy) {
                icon.GetWorldCorners(c);
                // A shown icon can only widen the span, never narrow it.
                for (int i = 0; i < 4; i++) {
                    float y = Screen(icon, c[i]).y;
                    top = Mathf.Max(top, y);
                    bottom = Mathf.Min(bottom, y);
                }
            }
            return true;
        }

        private static RectTransform Root() {
            Hud hud = Hud.instance;
            if (hud == null)
                return null;
            Transform dial = hud.m_shipWindIndicatorRoot;
            Transform icon = hud.m_shipWindIconRoot;
            if (dial == null)
                return null;
            if (icon == null)
                return dial as RectTransform;
            // The nearest ancestor of the dial, or the dial itself, that also holds the icon root,
            // so both move together.
            for (Transform t = dial; t != null; t = t.parent)
                if (icon == t || icon.IsChildOf(t))
                    return t as RectTransform;
            return dial as RectTransform;
        }

        public static void Place(RectTransform above, bool on) {
            try {
                RectTransform root = Root();
                if (root == null)
                    return;
                // A new root puts the old one back first; Restore clears moved and hasHome, so
                // they are set only after it.
                if (moved != root) {
                    Restore();
                    moved = root;
                    home = root.anchoredPosition;
                    hasHome = true;
                }
                if (!on) {
                    Restore();
                    return;
                }
                // While hidden the dial stays wherever it was last put.
                if (!Showing)
                    return;

                if (above == null || !above.gameObject.activeInHierarchy) {
                    // Nothing to sit under: the vanilla spot.
                    if (root.anchoredPosition != home)
                        root.anchoredPosition = home;
                    return;
                }

                if (!Measure(out float dialTop, out float dialBottom))
                    return;
                Vector3[] c = new Vector3[4];
                above.GetWorldCorners(c);
                // Six pixels below the bar's bottom edge; a positive clearance means the dial's
                // top reaches into that band.
                float floor = Screen(above, c[0]).y - 6f;
                float clearance = dialTop - floor;

                RectTransform p = root.parent as RectTransform;
                // Screen pixels per parent unit, floored above zero because the clearance is
                // divided by it.
                float ppu = p != null ? Mathf.Max(0.0001f, PixelsPerUnit(p)) : 1f;
                Vector2 at = root.anchoredPosition;
                // Never above home: at y -40, clearance 30 px and 1.5 px per unit give -60; a
                // negative clearance moves it up only as far as home.
                float y = Mathf.Min(home.y, at.y - clearance / ppu);
                // Shifts of half a unit or less are ignored so the dial doesn't jitter.
                if (Mathf.Abs(y - at.y) > 0.5f)
                    root.anchoredPosition = new Vector2(at.x, y);
            } catch (System.Exception e) { RhSafe.Swallowed(e, "CydaDor\\Hud\\ShipDial.cs", 78, "Place"); }
        }

        /// <summary>The helm's own spot, beside the dial.</summary>
        [HarmonyPatch(typeof(Hud), "UpdateShipHud")]
        private static class RudderBeside {
            private static void Postfix(Hud __instance) {
                try {
                    if (__instance == null || __instance.m_rudder == null)
                        return;
                    RectTransform t = __instance.m_rudder.transform as RectTransform;
                    if (t == null)
                        return;
                    bool on = Plugin.Enabled.Value && UiStyle.CleanHud;

                    // A different helm takes its own home.
                    if (t != rudder) {
                        RestoreRudder();
                        rudder = t;
                        // The home is the local position when first seen, before any move.
                        rudderHome = t.localPosition;
                    }

                    if (!on || !ShipDial.Showing) {
                        RestoreRudder();
                        return;
                    }

                    // The dial's centre and half its widest side; a shown icon can reach further out.
                    RectTransform root = __instance.m_shipWindIndicatorRoot;
                    Vector3[] c = new Vector3[4];
                    root.GetWorldCorners(c);
                    Vector3 centre = (c[0] + c[2]) * 0.5f;
                    float half = Mathf.Max((c[1] - c[0]).magnitude, (c[2] - c[1]).magnitude) * 0.5f;

                    RectTransform icon = __instance.m_shipWindIcon != null ? __instance.m_shipWindIcon.rectTransform : null;
                    if (icon != null && icon.gameObject.activeInHierarchy) {
                        icon.GetWorldCorners(c);
                        for (int i = 0; i < 4; i++)
                            half = Mathf.Max(half, Mathf.Abs(c[i].x - centre.x));
                    }

                    // Left of the dial by a small gap, level with its centre.
                    t.GetWorldCorners(c);
                    float reach = Mathf.Abs(c[2].x - c[0].x) * 0.5f;
                    // Eight units at the helm's scale.
                    float grid = 8f * t.lossyScale.x;

                    // The helm's right edge sits that gap left of the dial's furthest reach; its
                    // own depth is kept.
                    Vector3 w = new Vector3(centre.x - half - grid - reach, centre.y, t.position.z);
                    // The offset from the rect's centre to its pivot, so the centre, not the
                    // pivot, lands on the target.
                    Vector3 off = t.position - (c[0] + c[2]) * 0.5f;
                    t.position = w + new Vector3(off.x, off.y, 0f);
                    rudderMoved = true;
                } catch (System.Exception e) { RhSafe.Swallowed(e, "CydaDor\\Hud\\ShipDial.cs", 117, "Postfix"); }
            }
        }

        private static void RestoreRudder() {
            // Only a helm this code moved is written back; the flag is cleared either way.
            if (rudder != null && rudderMoved)
                rudder.localPosition = rudderHome;
            rudderMoved = false;
        }

        public static void Restore() {
            RestoreRudder();
            if (moved != null && hasHome && moved.anchoredPosition != home)
                moved.anchoredPosition = home;
            // Cleared so the next Place records the root's home afresh.
            moved = null;
            hasHome = false;
        }

        private static float PixelsPerUnit(RectTransform t) {
            Vector2 a = Screen(t, t.TransformPoint(Vector3.zero));
            return (Screen(t, t.TransformPoint(Vector3.up * 100f)) - a).magnitude / 100f;
        }
    }
}
