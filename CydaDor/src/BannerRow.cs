using BepInEx;
using HarmonyLib;
using System;
using System.Linq;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// One banner row of the HUD. Two rows share the parts through the Kind
    /// argument: Status (the stats line) and Food (the meal slot): one shared layout
    /// keeps them aligned.
    public class BannerRow : MonoBehaviour
    {
        public enum Kind { Status, Food }

        public Image Icon, Run, RunTrack, Edge;
        public TMP_Text Name, Value;

        private RectTransform runArea;
        private Kind kind;
        private const float LineH = 3f;
        private const float PovInset = 14f; // The icon's inset from the left edge in the Pov look
        private Sprite ownBand;      // Band's own art, for switching back
        private Image band;
        private float w, h;

        // The food row's round snack socket, on the right
        private const float Sock = 38f;     // Socket diameter
        private const float SockOut = 4f;   // How far it sits past the right edge
        private RectTransform sockRoot;
        private Image sockArc, sockIcon;
        private TMP_Text sockTime;
        private bool snackOn, runeLook;

        // The Pov look's time line: it takes over from the run bar.
        private RectTransform povLine;
        private Image povFill;
        private bool pov;

        private static readonly Color SnackGreen = new Color(0.59f, 0.77f, 0.42f, 1f);
        private static readonly Color Healthy = new Color(0.86f, 0.74f, 0.5f, 1f);
        private static readonly Color Worn = new Color(0.9f, 0.58f, 0.25f, 1f);
        private static readonly Color Low = new Color(0.86f, 0.27f, 0.22f, 1f);

        public static BannerRow Create(RectTransform parent, float w, float h, Kind kind)
        {
            // The root's name depends on the kind: "Banner" or "Plate".
            var root = UiUtil.NewRect(kind == Kind.Status ? "Banner" : "Plate", parent);
            root.sizeDelta = new Vector2(w, h);
            var row = root.gameObject.AddComponent<BannerRow>();
            row.kind = kind;

            // Band: the plate's dark field with faded ends. Food is the dimmer field;
            // Status is the denser floor.
            var band = UiUtil.NewImage("Band", root, Color.white);
            band.raycastTarget = false;
            band.sprite = ShapeArt.HFadeRound(w, h, 6f,
                new Color(0.05f, 0.05f, 0.06f, kind == Kind.Status ? 0.78f : 0.75f),
                kind == Kind.Status ? 0.35f : 0.2f, kind == Kind.Status ? 0f : 0.12f);
            UiUtil.Stretch(band.rectTransform, 0f);

            // This is the icon's left inset, and later the basis for the text start: 6 on Status,
            // 10 on Food.
            float textX = 8f;
            if (kind == Kind.Status)
            {
                // Status keeps its gold hair line across the top
                var hair = UiUtil.NewImage("Rule", root, Color.white);
                hair.raycastTarget = false;
                hair.sprite = ShapeArt.HFade(w, 1f,
                    new Color(ShapeArt.GoldTop.r, ShapeArt.GoldTop.g, ShapeArt.GoldTop.b, 0.5f), 0.3f, 0f);
                var rr = hair.rectTransform;
                rr.anchorMin = new Vector2(0f, 1f);
                rr.anchorMax = new Vector2(1f, 1f);
                rr.pivot = new Vector2(0.5f, 1f);
                rr.sizeDelta = new Vector2(0f, 1f);
                rr.anchoredPosition = Vector2.zero;

                // Run timer along the bottom edge: a 2px gold gradient line,
                // clipped so it shrinks from the right as the time runs out.
                row.runArea = UiUtil.NewRect("Run", root);
                row.runArea.anchorMin = new Vector2(0f, 0f);
                row.runArea.anchorMax = new Vector2(1f, 0f);
                row.runArea.pivot = new Vector2(0f, 0f);
                row.runArea.sizeDelta = new Vector2(0f, 2f);
                row.runArea.anchoredPosition = Vector2.zero;
                // The mask clips the line, which keeps its full width w while SetRun narrows the
                // mask area. The gradient is therefore cut from the right rather than squeezed.
                row.runArea.gameObject.AddComponent<RectMask2D>();
                row.Run = UiUtil.NewImage("Line", row.runArea, Color.white);
                row.Run.raycastTarget = false;
                row.Run.sprite = ShapeArt.HGradient(w, 2f, ShapeArt.GoldBottom, ShapeArt.GoldTop);
                var rt = row.Run.rectTransform;
                rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 0f);
                rt.sizeDelta = new Vector2(w, 2f);
                rt.anchoredPosition = Vector2.zero;
                textX = 6f;
            }
            else
            {
                // A gold stroke on the plate's left edge
                row.Edge = UiUtil.NewImage("Edge", root, ShapeArt.GoldBottom);
                row.Edge.raycastTarget = false;
                var er = row.Edge.rectTransform;
                er.anchorMin = new Vector2(0f, 0f);
                er.anchorMax = new Vector2(0f, 1f);
                er.pivot = new Vector2(0f, 0.5f);
                er.sizeDelta = new Vector2(2f, 0f);
                er.anchoredPosition = Vector2.zero;
                textX = 10f;
            }

            // Icon on the left, vertically centered
            float d = h - 10f;
            float iconX = textX;
            row.Icon = UiUtil.NewImage("Icon", root, Color.white);
            row.Icon.preserveAspect = true;
            row.Icon.raycastTarget = false;
            var ir = row.Icon.rectTransform;
            ir.pivot = ir.anchorMax = ir.anchorMin = new Vector2(0f, 0.5f);
            ir.sizeDelta = new Vector2(d, d);
            ir.anchoredPosition = new Vector2(textX, kind == Kind.Status ? 1f : 0f);

            // Text after the icon; the value right-aligned at the plate's right edge
            float textStart = textX + d + 9f;
            row.Value = UiUtil.NewText("Value", root, 14,
                new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.75f), TextAnchor.MiddleRight,
                Vector2.zero);
            var vr = row.Value.rectTransform;
            vr.anchorMin = new Vector2(1f, 0f);
            vr.anchorMax = new Vector2(1f, 1f);
            vr.pivot = new Vector2(1f, 0.5f);
            vr.sizeDelta = new Vector2(60f, 0f);
            vr.anchoredPosition = new Vector2(-8f, 1f);
            row.Value.alignment = TextAlignmentOptions.MidlineRight;
            row.Value.textWrappingMode = TextWrappingModes.NoWrap;

            row.Name = UiUtil.NewText("Name", root, 13, UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero);
            var nr = row.Name.rectTransform;
            nr.anchorMin = Vector2.zero;
            nr.anchorMax = Vector2.one;
            nr.offsetMin = new Vector2(textStart, kind == Kind.Food ? 4f : 1f);
            // -70 clears the 60px value field set 8px in from the right, with 2px to spare.
            nr.offsetMax = new Vector2(-70f, 0f);
            row.Name.alignment = TextAlignmentOptions.MidlineLeft;
            row.Name.textWrappingMode = TextWrappingModes.NoWrap;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;  // Item names: "..." past the field

            // Food row's timer line, under the meal name. On the Status row the run bar
            // over the plate's bottom edge does this job.
            if (kind == Kind.Food)
            {
                var track = UiUtil.NewRect("Track", root);
                track.anchorMin = new Vector2(0f, 0.5f);
                track.anchorMax = new Vector2(1f, 0.5f);
                track.pivot = new Vector2(0f, 0.5f);
                track.offsetMin = new Vector2(textStart, -7f);
                track.offsetMax = new Vector2(-62f, -5f);  // Room on the right for the value
                row.RunTrack = track.gameObject.AddComponent<Image>();
                row.RunTrack.color = new Color(1f, 1f, 1f, 0.12f);
                row.RunTrack.raycastTarget = false;
                row.runArea = UiUtil.NewRect("Fill", track);
                UiUtil.Stretch(row.runArea, 0f);
                row.runArea.pivot = new Vector2(0f, 0.5f);
                row.Run = row.runArea.gameObject.AddComponent<Image>();
                row.Run.color = UiStyle.Rest;
                row.Run.raycastTarget = false;
            }

            // The Pov look's time line: a rounded track with a horizontal fill whose
            // color goes from healthy over worn to low as the time runs out.
            // Hidden until the Pov look shows it.
            float povTx = PovInset + d + 8f; // Bar track start (past the icon)
            // Never narrower than 20. Example on Food with w = 300 and d = 30: 300 - 52 - 66 =
            // 182.
            float povTw = Mathf.Max(20f, kind == Kind.Food ? w - povTx - 66f : w - povTx - 60f); // From the icon to the value (food also clears the snack socket)
            row.povLine = UiUtil.NewRect("PovTime", root);
            var prr = row.povLine;
            prr.anchorMin = prr.anchorMax = new Vector2(0f, 0.5f);
            prr.pivot = new Vector2(0f, 0.5f);
            prr.sizeDelta = new Vector2(povTw, LineH);
            prr.anchoredPosition = new Vector2(povTx, kind == Kind.Food ? 0f : -8f);
            var ptrack = UiUtil.NewImage("Track", row.povLine, Color.white);
            ptrack.raycastTarget = false;
            UiUtil.Stretch(ptrack.rectTransform, 0f);
            ptrack.sprite = ShapeArt.RoundRect(povTw, LineH, 1.5f, new Color(0f, 0f, 0f, 0.7f), new Color(0.03f, 0.05f, 0.06f, 0.7f));
            row.povFill = UiUtil.NewImage("Fill", row.povLine, Healthy);
            row.povFill.raycastTarget = false;
            UiUtil.Stretch(row.povFill.rectTransform, 0f);
            row.povFill.sprite = ShapeArt.RoundRect(povTw, LineH, 1.5f, Color.white, new Color(0.82f, 0.82f, 0.82f, 1f));
            row.povFill.type = Image.Type.Filled;
            row.povFill.fillMethod = Image.FillMethod.Horizontal;
            row.povFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            // It stays hidden until SetRun runs in the Pov look with a non-negative value.
            row.povLine.gameObject.SetActive(false);

            // Both rows' art follows the theme (it can change while the HUD is open)
            var ownBand = band.sprite;
            // Only the Status row has a "Rule", so this is null on Food.
            Transform rule = root.Find("Rule");
            // Kept so the name returns to its original inset when the Pov look is left.
            Vector2 nameHome = nr.offsetMin;
            RectTransform rune = null;
            if (kind == Kind.Food)
            {
                // Rune plate frame under the text, with a socket behind the meal icon:
                // a dark disc with a gold ring over it
                rune = UiUtil.NewRect("RunePlate", root);
                UiUtil.Stretch(rune, 0f);
                // Band is the first child, so index 1 places the frame directly above it.
                rune.SetSiblingIndex(1);  // Above the plate art, below the text
                RuneHudParts.Plate(rune, w, h, 8f);

                // The socket sits 3px left of the icon and is 6px wider, so the icon is centered
                // in it.
                float sd = d + 6f;  // The icon plus the ring's room
                var sock = UiUtil.NewImage("Socket", rune, Color.white);
                sock.raycastTarget = false;
                sock.sprite = ShapeArt.RadialDisc(sd, new Color(0.1f, 0.09f, 0.075f, 0.95f),
                    new Color(0.02f, 0.02f, 0.022f, 0.95f));
                var sor = sock.rectTransform;
                sor.pivot = sor.anchorMax = sor.anchorMin = new Vector2(0f, 0.5f);
                sor.sizeDelta = new Vector2(sd, sd);
                sor.anchoredPosition = new Vector2(iconX - 3f, 0f);
                var gold = ShapeArt.GoldBottom;
                var ring = UiUtil.NewImage("SocketRing", rune, new Color(gold.r, gold.g, gold.b, 0.85f));
                ring.raycastTarget = false;
                ring.sprite = ShapeArt.Ring(sd, 1.5f, false, false);
                var rr2 = ring.rectTransform;
                rr2.pivot = rr2.anchorMax = rr2.anchorMin = new Vector2(0f, 0.5f);
                rr2.sizeDelta = new Vector2(sd, sd);
                rr2.anchoredPosition = new Vector2(iconX - 3f, 0f);
            }

            // This runs on each look change. Look 0 is the rune look and look 1 the Pov look.
            // Everything the later calls need is copied into fields here.
            ThemeSwap.AddLook(root.gameObject, new Action<int>(look =>
            {
                bool ornate = look == UiLook.Pov;  // The Pov look
                // Food in the rune look: the plate above the art, unless the Pov theme is active
                bool plate = rune != null && look == UiLook.Runeheim && !PovTheme.Active;
                row.runeLook = plate;
                if (rune != null && rune.gameObject.activeSelf != plate) rune.gameObject.SetActive(plate);
                if (row.Run != null && kind == Kind.Food)
                    row.Run.color = plate ? UiStyle.Selected : UiStyle.Rest;
                if (row.RunTrack != null && kind == Kind.Food)
                    row.RunTrack.color = new Color(1f, 1f, 1f, plate ? 0.08f : 0.12f);
                row.ownBand = ownBand; row.band = band; row.w = w; row.h = h;
                // Pov layout needs Pov button art; without it, look 1 falls back to the plain
                // layout.
                row.pov = ornate && PovTheme.Button(w, h, "normal") != null;
                row.ApplyArt();
                // This is set after ApplyArt, which has just chosen the band sprite.
                band.enabled = !plate;  // The plate's own field rides under the icon and socket
                if (rule != null) rule.gameObject.SetActive(!row.pov);  // Its gold clashes with the dark field
                if (row.Edge != null) row.Edge.enabled = !row.pov && !plate;
                ir.anchoredPosition = new Vector2(row.pov ? PovInset : iconX,
                    (kind == Kind.Status && !row.pov) ? 1f : 0f);
                nr.offsetMin = row.pov
                    ? new Vector2(povTx, 5f) // The box's space over the name
                    : nameHome;
                nr.offsetMax = new Vector2(row.pov ? -52f : -70f, 0f);
                // In the Pov look the food row hides its name and shows only the time line.
                row.Name.enabled = !row.pov || kind != Kind.Food;
                row.PlaceValue();
                // This repaints with the stored value so both time lines switch to the new look.
                // Before any real value, -1 keeps them hidden.
                row.SetRun(row.lastRun);
            }));
            return row;
        }

        /// <summary> Puts the band art for the current look and snack state. </summary>
        private void ApplyArt()
        {
            if (band == null) return;
            var brt = band.rectTransform;
            Sprite d = null;
            Vector2 omin = Vector2.zero, omax = Vector2.zero;
            // The socket art is used only while a snack shows in the Pov look on Food. If it is
            // missing, the plain Pov button below is used.
            if (pov && kind == Kind.Food && snackOn)
            {
                d = PovTheme.SocketButton(w, h, Sock, SockOut);
                if (d != null)
                {
                    float pad = PovTheme.SocketPad(h, Sock);
                    float ew = PovTheme.UnitsOf(d).x;
                    omin = new Vector2(0f, -pad);
                    // The band grows right by the art's extra width so it covers the socket past
                    // the edge, and by pad above and below.
                    omax = new Vector2(ew - w, pad);
                }
            }
            if (d == null && pov) d = PovTheme.Button(w, h, "normal");
            brt.offsetMin = omin;
            brt.offsetMax = omax;
            // Outside the Pov look the band's own art comes back.
            band.sprite = d != null ? d : ownBand;
            // sockRoot exists only after the first shown snack.
            if (sockRoot != null) sockRoot.gameObject.SetActive(pov && snackOn);
        }

        /// <summary> Value's spot for the row's layout; the snack asks for more room on the food row. </summary>
        private void PlaceValue()
        {
            if (Value == null) return;
            Value.rectTransform.anchoredPosition = new Vector2(
                !pov ? -8f : (kind == Kind.Food && snackOn ? -26f : -16f), 1f);
        }

        /// <summary> Whether the row has the socket for the snack timer (only the food row does). </summary>
        public bool TakesSnack { get { return pov && kind == Kind.Food; } }

        /// <summary> The socket's rect while it is showing, to anchor the tooltip on. </summary>
        public RectTransform SnackArea { get { return snackOn ? sockRoot : null; } }

        /// <summary> Paints (or hides) the snack socket. </summary>
        /// <param name="icon">The food's icon; null hides the socket.</param>
        /// <param name="left">Fraction of the timer left, for the arc.</param>
        /// <param name="time">Text shown by it, like 2m30s.</param>
        public void SetSnack(Sprite icon, float left, string time)
        {
            // Outside the Pov look or on Status, the socket is treated as hidden whatever icon is
            // passed.
            bool show = icon != null && TakesSnack;
            // The socket is built on first show, so rows that never show a snack carry none.
            if (show && sockRoot == null) BuildSocket();
            // Band size and value spot depend on snackOn, so they are redone only when it flips.
            if (show != snackOn) { snackOn = show; ApplyArt(); PlaceValue(); }
            // This returns before touching the socket parts, which stay null until the first show.
            if (!show) return;
            if (sockIcon.sprite != icon) sockIcon.sprite = icon;
            sockArc.fillAmount = Mathf.Clamp01(left);
            if (sockTime.text != time) sockTime.text = time;
        }

        /// <summary>
        /// The snack socket past the band's right edge: a ring arc filling from 12 o'clock
        /// around the food icon, and the time beside it.
        /// </summary>
        private void BuildSocket()
        {
            sockRoot = UiUtil.NewRect("Snack", (RectTransform)transform);
            var sr = sockRoot;
            sr.anchorMin = sr.anchorMax = new Vector2(0f, 0.5f);
            sr.pivot = new Vector2(0.5f, 0.5f);
            sr.sizeDelta = new Vector2(Sock, Sock);
            // The root is anchored at the row's left middle with a centered pivot, so the socket's
            // center sits 4px past the right edge. Example: w = 300 puts it at x = 304.
            sr.anchoredPosition = new Vector2(w + SockOut, 0f);
            // The arc sits inside the theme's rim with a 2.5px stroke. Example: rim 3 gives 38 - 2
            // * 5.5 = 27.
            float inner = Sock - 2f * (PovTheme.SocketRim(h) + 2.5f);
            sockArc = UiUtil.NewImage("Time", sockRoot, SnackGreen);
            sockArc.raycastTarget = false;
            sockArc.sprite = ShapeArt.Ring(inner, 2.5f, false, false);
            var ar = sockArc.rectTransform;
            ar.pivot = ar.anchorMax = ar.anchorMin = new Vector2(0.5f, 0.5f);
            ar.sizeDelta = new Vector2(inner, inner);
            sockArc.type = Image.Type.Filled;
            sockArc.fillMethod = Image.FillMethod.Radial360;
            sockArc.fillOrigin = (int)Image.Origin360.Top;
            sockArc.fillClockwise = true;
            sockIcon = UiUtil.NewImage("Icon", sockRoot, Color.white);
            sockIcon.raycastTarget = false;
            sockIcon.preserveAspect = true;
            var ir = sockIcon.rectTransform;
            ir.pivot = ir.anchorMax = ir.anchorMin = new Vector2(0.5f, 0.5f);
            ir.sizeDelta = new Vector2(17f, 17f);
            // Takes the value's color as it is at build time; later changes to Value.color do not
            // reach it.
            sockTime = UiUtil.NewText("SnackTime", sockRoot, 13, Value.color, TextAnchor.MiddleLeft,
                new Vector2(44f, Sock));
            var tr = sockTime.rectTransform;
            // The time text starts 6px right of the socket's right edge.
            tr.anchorMin = tr.anchorMax = new Vector2(1f, 0.5f);
            tr.pivot = new Vector2(0f, 0.5f);
            tr.anchoredPosition = new Vector2(6f, 1f);
            sockTime.alignment = TextAlignmentOptions.MidlineLeft;
            sockTime.textWrappingMode = TextWrappingModes.NoWrap;
            sockTime.raycastTarget = false;
        }

        /// <summary>
        /// The Food row's run line's at-rest color, following the look switch.
        /// </summary>
        public Color RunRest { get { return runeLook ? UiStyle.Selected : UiStyle.Rest; } }

        /// <summary> Shows the remaining run fraction (0..1); a negative value hides the line. </summary>
        public void SetRun(float f)
        {
            lastRun = f;
            // In the Pov look the time line takes over from the run bar, filled by the remaining time
            bool povLive = pov && f >= 0f && povLine != null;
            if (povLine != null && povLine.gameObject.activeSelf != povLive) povLine.gameObject.SetActive(povLive);
            // This repaints only on a change. shownRun starts at -2, so the first live value
            // always paints.
            if (povLive && !Mathf.Approximately(f, shownRun))
            {
                shownRun = f;
                float fr = Mathf.Clamp01(f);
                povFill.fillAmount = fr;
                // Above 0.5 the line is Healthy. From 0.2 to 0.5 it blends Low to Worn, so 0.35 is
                // halfway. At 0.2 or below it is Low. The step from Worn to Healthy at 0.5 is
                // abrupt.
                povFill.color = fr > 0.5f ? Healthy : fr > 0.2f
                    ? Color.Lerp(Low, Worn, (fr - 0.2f) / 0.3f) : Low;
            }

            // The plain run bar shows only outside the Pov look.
            bool show = f >= 0f && !pov;
            if (runArea == null) return;
            if (runArea.gameObject.activeSelf != show) runArea.gameObject.SetActive(show);
            if (RunTrack != null && RunTrack.gameObject.activeSelf != show) RunTrack.gameObject.SetActive(show);
            if (!show) return;
            // Status keeps a y anchor of 0 for its 2px bottom strip, while Food's fill stretches
            // the track's height. Example: f = 0.4 on w = 300 shows 120px.
            runArea.anchorMax = new Vector2(Mathf.Clamp01(f), kind != Kind.Status ? 1f : 0f);
        }

        /// <summary>
        /// -1 keeps both lines hidden until the first SetRun.
        /// </summary>
        private float lastRun = -1f;
        private float shownRun = -2f;  // Different from -1: the first call always paints
    }
}
