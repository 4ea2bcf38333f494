/*
 * Builds a text input entirely in code: an image-backed well, a masked text area inset inside it,
 * and a non-wrapping text line and italic placeholder inside that area. These pieces are then
 * wired into a TMP_InputField, which reports each edit to the caller's callback. The caret and
 * selection colours come from the theme accent.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// A kit text input: carved well, masked text area, placeholder and accent caret
public static class KitInput
{
    public static TMP_InputField Create(RectTransform parent, string placeholder, Action<string> onChange)
    {
        var root = UiUtil.NewRect("Input", parent);
        var img = root.gameObject.AddComponent<Image>();
        UiUtil.Look(img, KitDraw.Look.Well, Theme.FieldSprite);
        img.raycastTarget = true;
        WorldSelectHud.CleanUnderline(root);

        // masked text viewport — clips text at the well's edge
        var viewport = UiUtil.NewRect("Text Area", root);
        UiUtil.Stretch(viewport, 0);
        // Insets the text area 12 units left and right and 4 top and bottom, so a field 40 high
        // leaves 32 for text.
        viewport.offsetMin = new Vector2(12, 4);
        viewport.offsetMax = new Vector2(-12, -4);
        viewport.gameObject.AddComponent<RectMask2D>();

        var text = UiUtil.NewText("Text", viewport, 17, Theme.Text, TextAnchor.MiddleLeft);
        UiUtil.Stretch(text.rectTransform, 0);
        // With no wrapping, a long entry runs sideways and the RectMask2D clips it, instead of
        // breaking onto new lines.
        text.textWrappingMode = TextWrappingModes.NoWrap;

        var ph = UiUtil.NewText("Placeholder", viewport, 17, Theme.Muted, TextAnchor.MiddleLeft);
        UiUtil.Stretch(ph.rectTransform, 0);
        ph.text = placeholder;
        ph.fontStyle = FontStyles.Italic;

        // The input field is added only after its child graphics exist, so the assignments below
        // can point at them.
        var f = root.gameObject.AddComponent<TMP_InputField>();
        f.textViewport = viewport;
        f.textComponent = text;
        f.placeholder = ph;
        f.targetGraphic = img;
        // The font asset is set only when Fonts.Ready; otherwise the text keeps whatever font
        // NewText gave it.
        if (Fonts.Ready) f.fontAsset = Fonts.Body;
        f.pointSize = 17;
        f.caretColor = Theme.Accent;
        // The selection uses the accent colour at 0.35 alpha, so selected text stays readable over
        // the highlight.
        f.selectionColor = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.35f);
        // The null-conditional call lets callers pass a null onChange.
        f.onValueChanged.AddListener(v => onChange?.Invoke(v));
        UiUtil.ShowCaret(f, f.caretColor);
        return f;
    }
}
