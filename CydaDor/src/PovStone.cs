/*
 * Draws one hexagonal stone and animates it. Init builds the layered graphics once and stores the
 * click callback, and Appear sets when the pop-in starts. Each LateUpdate eases three values at
 * their own rates (hover light, gold chosen light and a dim level for unusable stones) and turns
 * them into scale, colours, glow and icon placement, using theme art when PovTheme is active. The
 * owner sets Selected and Usable, and a click never changes Selected itself.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// One hexagonal stone of the stats wheel. An inner hover light and a
    /// gold "chosen" light are tracked separately.
    /// </summary>
    public class PovStone : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        private Sprite ownFill;
        private Sprite ownRim;
        private Sprite ownIcon;
        /// <summary>
        /// Key passed to IconSkin.PovArt for the themed icon; when that gives nothing, the stone's
        /// own icon is used.
        /// </summary>
        private string povIcon;
        private static readonly Color RestFill  = new Color(0.06f, 0.06f, 0.07f, 0.97f);
        private static readonly Color LitFill   = new Color(0.10f, 0.09f, 0.08f, 0.97f);
        private static readonly Color ChosenFill = new Color(0.17f, 0.13f, 0.06f, 0.97f);
        private static readonly Color PovRest   = new Color(0.10f, 0.13f, 0.15f, 0.97f);
        private static readonly Color PovLit    = new Color(0.17f, 0.17f, 0.14f, 0.97f);
        private static readonly Color PovChosen = new Color(0.28f, 0.22f, 0.10f, 0.97f);
        /// <summary>
        /// Pixels the glow extends past the stone on every side, so a 64 px stone gets an 82 px
        /// glow.
        /// </summary>
        public const float GlowSpread = 9f;
        private const float IconY = 12f;

        private Image fill;
        private Image rim;
        private Image icon;
        private Image glow;
        private TMP_Text label;
        private CanvasGroup group;
        private Action click;
        private bool hover;
        private float lit;
        /// <summary>
        /// Opacity multiplier for the rim, glow, label and icon, easing to 1 when usable and to
        /// 0.35 otherwise.
        /// </summary>
        private float dim = 1f;
        private float chosen;
        private float showAt;
        public bool Selected;
        public bool Usable;

        /// <summary>Start fading in at <paramref name="at"/>.</summary>
        public void Appear(float at)
        {
            showAt = at;
        }

        /// <summary>
        /// Call once, after the RectTransform has its size and before the first LateUpdate, since
        /// every graphic reference and the glow size come from here.
        /// </summary>
        public void Init(Sprite fillArt, Sprite rimArt, Sprite glowArt, Sprite iconArt, string name,
            Action onClick, string povArt)
        {
            var rect = (RectTransform)transform;
            click = onClick;
            ownFill = fillArt;
            ownRim = rimArt;
            ownIcon = iconArt;
            povIcon = povArt;
            group = gameObject.AddComponent<CanvasGroup>();

            // This invisible Image is the only raycast target, so the whole stone answers hover
            // and click.
            var target = gameObject.AddComponent<Image>();
            target.sprite = fillArt;
            target.color = Color.clear;

            // Created first, so it draws behind the fill, rim, icon and label.
            glow = UiUtil.NewImage("Glow", rect, Color.clear);
            glow.sprite = glowArt;
            glow.raycastTarget = false;
            var glowRect = glow.rectTransform;
            glowRect.pivot = glowRect.anchorMax = glowRect.anchorMin = new Vector2(0.5f, 0.5f);
            glowRect.sizeDelta = rect.sizeDelta + Vector2.one * (GlowSpread * 2f);
            glowRect.anchoredPosition = Vector2.zero;

            fill = UiUtil.NewImage("Fill", rect, RestFill);
            fill.sprite = fillArt;
            UiUtil.Stretch(fill.rectTransform);
            fill.raycastTarget = false;

            rim = UiUtil.NewImage("Rim", rect, Color.white);
            rim.sprite = rimArt;
            UiUtil.Stretch(rim.rectTransform);
            rim.raycastTarget = false;

            icon = UiUtil.NewImage("Icon", rect, Color.white);
            icon.sprite = iconArt;
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            var iconRect = icon.rectTransform;
            iconRect.pivot = iconRect.anchorMax = iconRect.anchorMin = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(30f, 30f);
            iconRect.anchoredPosition = new Vector2(0f, IconY);

            label = UiUtil.NewText("Label", rect, 8, UiStyle.Rest, TextAnchor.MiddleCenter, Vector2.zero, true);
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.text = name;
            var labelRect = label.rectTransform;
            labelRect.pivot = labelRect.anchorMax = labelRect.anchorMin = new Vector2(0.5f, 0.5f);
            labelRect.sizeDelta = new Vector2(56f, IconY);
            labelRect.anchoredPosition = new Vector2(0f, -11f);
        }

        private void LateUpdate()
        {
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Hover lights only a usable stone; full transitions take 0.14 s, 0.18 s and 0.20 s.
            lit = Mathf.MoveTowards(lit, hover && Usable ? 1f : 0f, dt / 0.14f);
            chosen = Mathf.MoveTowards(chosen, Selected ? 1f : 0f, dt / 0.18f);
            dim = Mathf.MoveTowards(dim, Usable ? 1f : 0.35f, dt / 0.20f);

            float inner = PovEase.Smooth(lit);
            float gold = PovEase.Smooth(chosen);
            // Glow, rim and label follow the stronger light, so a selected stone stays lit after
            // the pointer leaves.
            float glowTarget = Mathf.Max(inner, gold);
            float popT = PovEase.Out((Time.unscaledTime - showAt) / 0.34f);
            group.alpha = popT;
            // Scale grows from 0.8 to 1 during the pop-in, and hover adds up to 0.05, giving 1.05
            // when fully shown and hovered.
            transform.localScale = Vector3.one * (Mathf.Lerp(0.8f, 1f, popT) + 0.05f * inner);

            bool pov = PovTheme.Active;
            float w = ((RectTransform)transform).sizeDelta.x;
            // Built-in rim grey runs from 0.72 to 1 as it lights, and the themed icon reuses it as
            // its tint.
            float outlineLift = Mathf.Lerp(0.72f, 1f, glowTarget);
            fill.sprite = pov ? PovTheme.HexFill(w) : ownFill;
            rim.sprite = pov ? PovTheme.HexRim(w) : ownRim;
            fill.color = pov
                ? PovTheme.HexColor(Color.Lerp(Color.Lerp(PovRest, PovLit, inner), PovChosen, gold))
                : Color.Lerp(Color.Lerp(RestFill, LitFill, inner), ChosenFill, gold);
            var c = Color.Lerp(PovTheme.SlotFrame, PovTheme.Gold, glowTarget);
            rim.color = pov
                ? new Color(c.r, c.g, c.b, dim)
                : new Color(outlineLift, outlineLift, outlineLift, dim);
            // Glow peaks at half opacity, scaled by dim: 0.5 for a selected usable stone, 0.175
            // for a selected unusable one.
            glow.color = new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 0.5f * glowTarget * dim);
            var text = Color.Lerp(UiStyle.Rest, UiStyle.Hover, glowTarget);
            text.a = dim;
            label.color = text;
            var povArt = pov ? IconSkin.PovArt(povIcon) : null;
            icon.sprite = povArt ?? ownIcon;
            icon.color = povArt != null
                ? new Color(outlineLift, outlineLift, outlineLift, dim)
                : text;
            icon.rectTransform.anchoredPosition = new Vector2(0f, IconY + inner);
        }

        public void OnPointerEnter(PointerEventData e)
        {
            hover = true;
        }

        public void OnPointerExit(PointerEventData e)
        {
            hover = false;
        }

        /// <summary>
        /// Resets the hover so a re-enabled stone starts unlit.
        /// </summary>
        private void OnDisable()
        {
            hover = false;
            lit = 0f;
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Non-left clicks and any click while Usable is false are ignored; the check uses the
            // flag, not the eased dim.
            if (e.button != PointerEventData.InputButton.Left || !Usable)
            {
                return;
            }
            click?.Invoke();
        }
    }
}
