using System;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    ///   A stamina/health fill. Dark rail with three quarter notches; the filled portion is a
    ///   gradient pill; a diamond gem rides the leading edge and eases toward each new value.
    ///   Under a pack theme the rail and fill take the theme's art, and the notches and gem
    ///   are hidden.
    /// </summary>
    public class RuneBar : MonoBehaviour
    {
        const float ChannelH = 4f;
        const float TickH = 8f;
        const float GemSize = 9f;
        const float ThemeH = 10f;

        Image fill;
        RectTransform gem;
        float width;
        float target;
        /// <summary>
        /// Negative means nothing has been drawn yet. Set uses this to draw the first value at once
        /// instead of easing up from zero.
        /// </summary>
        float shown = -1f;

        /// <summary>Build a bar inside <paramref name="parent"/>, <paramref name="width"/> x
        /// <paramref name="height"/>. Set(0..1) drives it.</summary>
        public static RuneBar Create(RectTransform parent, float width, float height)
        {
            RectTransform rt = UiUtil.NewRect("Rune bar", parent);
            // The anchor and pivot sit at the top left, so the caller positions the bar by its
            // top-left corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(width, height);

            RuneBar bar = rt.gameObject.AddComponent<RuneBar>();
            bar.width = width;

            // Recessed channel.
            Image track = UiUtil.NewImage("Channel", rt, new Color(0f, 0f, 0f, 0.65f));
            track.raycastTarget = false;
            track.sprite = ShapeArt.Pill(width, ChannelH);
            Centre(track.rectTransform, 0f, width, ChannelH);

            // Filled rail: a horizontal fill growing from the left edge.
            bar.fill = UiUtil.NewImage("Fill", rt, Color.white);
            bar.fill.raycastTarget = false;
            bar.fill.sprite = ShapeArt.GradientPill(width, ChannelH, ShapeArt.GoldBottom,
                                                     UiStyle.Selected, UiStyle.Hover);
            Centre(bar.fill.rectTransform, 0f, width, ChannelH);
            // The Filled type crops the gradient at fillAmount rather than squeezing it, so each
            // colour keeps its place along the rail.
            bar.fill.type = Image.Type.Filled;
            bar.fill.fillMethod = Image.FillMethod.Horizontal;
            bar.fill.fillOrigin = (int)Image.OriginHorizontal.Left;

            // Quarter notches.
            for (int i = 1; i < 4; i++)
            {
                Image tick = UiUtil.NewImage("Quarter", rt,
                                             new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g,
                                                       ShapeArt.GoldBottom.b, 0.55f));
                tick.raycastTarget = false;
                // A 1 px tick counts as gem-sized in Centre, so it is centred on its quarter. A
                // width of 200 puts the ticks at 50, 100 and 150.
                Centre(tick.rectTransform, width * i / 4f, 1f, TickH);
            }

            // Gem: a black back-plate tilted 45 degrees with an inset coloured mark.
            Image back = UiUtil.NewImage("Gem back", rt, Color.black);
            back.raycastTarget = false;
            bar.gem = back.rectTransform;
            Centre(bar.gem, 0f, GemSize, GemSize); // pivot-centred so it rides the edge
            bar.gem.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Image gemMark = UiUtil.NewImage("Gem", bar.gem, UiStyle.Hover);
            gemMark.raycastTarget = false;
            UiUtil.Stretch(gemMark.rectTransform, 1.4f);

            // -- Theme look (UiLook) -------------------------------------------------------------
            // Under a pack theme the channel and fill take the theme's sprites (the Path of Valheiman look adds
            // a frame), and the quarter notches and gem are hidden.
            Image frame = UiUtil.NewImage("Theme frame", rt, Color.white);
            frame.raycastTarget = false;
            // Only the Path of Valheiman look enables the frame.
            frame.enabled = false;
            Centre(frame.rectTransform, 0f, width, ThemeH);

            // Restore values captured from the geometry above.
            Sprite ownTrack = track.sprite;
            Sprite ownFill = bar.fill.sprite;
            Color ownColor = track.color;
            // The list is collected once here and holds only the Images created so far. The loop
            // below picks out the notches by name.
            Image[] ticks = rt.GetComponentsInChildren<Image>();
            ThemeSwap.AddLook(rt.gameObject, look =>
            {
                bool pov = look == UiLook.Pov;
                bool elden = look == UiLook.Elden;
                Sprite themedFill = pov ? PovTheme.BarFill(width, ThemeH)
                                  : elden ? EldenTheme.BarFill(width, ChannelH, Color.white) : null;
                bool themed = themedFill != null;
                // The Path of Valheiman look draws the rail at 10 px high; every other look keeps the 4 px
                // channel.
                float h = pov ? ThemeH : ChannelH;
                track.sprite = pov ? PovTheme.BarTrack(width, ThemeH)
                               : elden ? EldenTheme.BarTrack(width, ChannelH) : ownTrack;
                // Theme art is drawn untinted, and the default look gets back its translucent
                // black.
                track.color = themed ? Color.white : ownColor;
                bar.fill.sprite = themed ? themedFill : ownFill;
                Centre(track.rectTransform, 0f, width, h);
                Centre(bar.fill.rectTransform, 0f, width, h);
                frame.sprite = pov ? PovTheme.BarFrame(width, ThemeH) : null;
                frame.enabled = pov;
                foreach (Image t in ticks)
                {
                    if (t.name == "Quarter") t.enabled = !themed;
                }
                // Deactivating the back-plate also hides the coloured mark parented to it.
                back.gameObject.SetActive(!themed);
            });

            return bar;
        }

        /// <summary>Anchored at the left-middle of the bar at local x; small (gem-sized) rects
        /// are pivot-centred, wider ones grow from their left edge.</summary>
        static void Centre(RectTransform r, float x, float w, float h)
        {
            r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
            // Rects up to GemSize wide (the gem and the 1 px notches) centre on x; wider rects
            // start at x.
            r.pivot = new Vector2(w <= GemSize ? 0.5f : 0f, 0.5f); // gem centres on the edge; rails grow from pivot
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x, 0f);
        }

        /// <summary>Set a 0..1 amount. The first call draws it at once; later calls ease
        /// toward it in LateUpdate.</summary>
        public void Set(float amount)
        {
            target = Mathf.Clamp01(amount);
            if (shown < 0f) Draw(target);
        }

        void Draw(float v)
        {
            shown = v;
            fill.fillAmount = v;                        // horizontal fill grows Left->Right to the fixed `width` edge
            // The 6.75 px inset keeps the tilted 9 px gem, about 6.4 px from centre to tip, inside
            // the bar at 0 and 1. A width of 200 limits x to 6.75..193.25.
            gem.anchoredPosition = new Vector2(Mathf.Clamp(width * v, GemSize * 0.75f, width - GemSize * 0.75f), 0f);
        }

        void LateUpdate()
        {
            // Easing stops within 0.0005 of the target, so the shown value can rest that close to
            // it rather than exactly on it.
            if (Mathf.Abs(shown - target) <= 0.0005f) return;
            // This ease does not depend on frame rate: at 60 fps each frame closes about 14% of
            // the gap. The step is capped at 0.05 s, so one long frame closes at most about 36%.
            // Unscaled time keeps it moving while the game is paused.
            Draw(Mathf.Lerp(shown, target, 1f - Mathf.Exp(-Mathf.Min(Time.unscaledDeltaTime, 0.05f) * 9f)));
        }
    }
}
