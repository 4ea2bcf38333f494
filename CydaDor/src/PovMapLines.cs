using TMPro;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// Path of Valheiman shows two readouts on the minimap. While the minimap is hidden, they are copied into lines at the top right corner;
    /// a readout that is off or empty is left out and the next line moves up to its place.
    /// </summary>
    public class PovMapLines : MonoBehaviour
    {
        RectTransform root;
        TMP_Text xp, weather;
        TMP_Text xpSrc, weatherSrc;
        UITooltip xpTip;
        float lookAt;

        void LateUpdate()
        {
            // Any one of these hides the lines. They show only while the minimap is hidden by the
            // setting and the HUD is up.
            if (!PovBridge.Present || !Plugin.Enabled.Value || !Plugin.HideMinimap.Value || Player.m_localPlayer == null || Hud.instance == null || Hud.IsUserHidden()
                || UiStyle.HudAway || UiStyle.MapCovers || Minimap.instance == null || Minimap.instance.m_smallRoot == null)
            {
                if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
                return;
            }

            // the readouts may be built later than the minimap: looked up once a second until found
            if (xpSrc == null || weatherSrc == null)
            {
                // Unscaled time keeps the search going while the game's time scale is zero.
                if (Time.unscaledTime >= lookAt)
                {
                    lookAt = Time.unscaledTime + 1f;
                    var small = Minimap.instance.m_smallRoot.transform;
                    if (xpSrc == null)
                    {
                        var t = small.Find("PT_XpPenalty");
                        xpSrc = t != null ? t.GetComponent<TMP_Text>() : null;
                        // The readout's own tooltip is kept so that hovering the copy shows the
                        // same text.
                        xpTip = t != null ? t.GetComponent<UITooltip>() : null;
                    }
                    if (weatherSrc == null)
                    {
                        var t = small.Find("PT_WeatherSense");
                        weatherSrc = t != null ? t.GetComponent<TMP_Text>() : null;
                    }
                }
            }

            // The lines are built on the first frame they are due, not at startup.
            if (root == null) Build();
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);

            // The first shown line sits 24 units below the top and each next one 24 lower, so xp
            // is at -24 and weather at -48. With xp off, weather takes -24.
            var y = -24f;
            y = Line(xp, xpSrc, y);
            Line(weather, weatherSrc, y);
        }

        void Build()
        {
            root = UiUtil.NewRect("rhui_PovMapLines", transform);
            root.pivot = root.anchorMax = root.anchorMin = new Vector2(1, 1);
            root.sizeDelta = new Vector2(380, 60);
            root.anchoredPosition = Vector2.zero;
            xp = Make("XpPenalty");
            weather = Make("Weather");

            xp.raycastTarget = true; // shows the readout's own tooltip
            // The lambdas read xpTip at each hover, so a tooltip found later is picked up. They
            // give empty text until then.
            HoverTip.On(xp.gameObject, () => xpTip != null ? xpTip.m_topic : "", () => xpTip != null ? xpTip.m_text : "");
        }

        TMP_Text Make(string name)
        {
            var t = UiUtil.NewText(name, root, 15, Color.white, TextAnchor.UpperRight, new Vector2(360, 22), true);
            t.rectTransform.pivot = t.rectTransform.anchorMax = t.rectTransform.anchorMin = new Vector2(1, 1);
            t.alignment = TextAlignmentOptions.TopRight;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // Lines ignore the pointer by default; only the xp line is switched on afterwards.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>One copied line: hidden while its readout is, otherwise placed at y. Returns the y for the next line</summary>
        static float Line(TMP_Text copy, TMP_Text src, float y)
        {
            // A readout inactive anywhere up its hierarchy, or one with empty text, counts as off.
            var on = src != null && src.gameObject.activeInHierarchy && !string.IsNullOrEmpty(src.text);
            if (copy.gameObject.activeSelf != on) copy.gameObject.SetActive(on);
            if (!on) return y;
            // It compares before assigning, so the text is not rebuilt every frame.
            if (copy.text != src.text) copy.text = src.text;
            if (copy.color != src.color) copy.color = src.color;
            copy.rectTransform.anchoredPosition = new Vector2(-24f, y);
            return y - 24f;
        }
    }
}
