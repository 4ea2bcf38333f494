/*
 * Replaces the game's runestone text viewer with an animated panel. The title fades in as its
 * letter spacing tightens, an underline grows, and the body reveals itself character by character.
 * Build makes these parts once. Tick copies topic and text from TextViewer.instance each frame and
 * restarts the animation on new content or after a gap, then drives every part from the
 * accumulated time. HideVanilla hides or restores the game's viewer under one name.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>Runestone readouts in the house style: the topic clears in first, then the body types itself in.</summary>
public class RuneText : UiElement
{
    const float W = 760f, H = 360f;
    const float RevealPerSecond = 70f;
    TMP_Text title, body;
    Image line;

    public override string Title => "Runestone text";
    /// <summary>
    /// The panel shows only while PopupSkins.TextUp() returns true.
    /// </summary>
    protected override bool ShouldShow => PopupSkins.TextUp();

    protected override void Build()
    {
        Rect.sizeDelta = new Vector2(W, H);
        title = UiUtil.NewText("Topic", Rect, 30, UiStyle.Hover, TextAnchor.UpperCenter, new Vector2(W, 44f), bold: true);
        Place(title.rectTransform, 0f);
        Glow(title, new Color(0.95f, 0.70f, 0.30f, 0.55f), 0.6f);

        line = UiUtil.NewImage("Line", Rect, new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 0.8f));
        line.raycastTarget = false;
        line.rectTransform.pivot = line.rectTransform.anchorMin = line.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        line.rectTransform.anchoredPosition = new Vector2(0f, -56f);
        // Width starts at zero; Tick widens it.
        line.rectTransform.sizeDelta = new Vector2(0f, 1.5f);

        body = UiUtil.NewText("Text", Rect, 19, new Color(0.94f, 0.91f, 0.85f), TextAnchor.UpperCenter, new Vector2(680f, 284f), bold: true);
        Place(body.rectTransform, -72f);
        body.textWrappingMode = TextWrappingModes.Normal;
        body.lineSpacing = 8f;
        Glow(body, new Color(0f, 0f, 0f, 0.85f), 0.8f);
    }

    static void Place(RectTransform rt, float y)
    {
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, y);
    }

    static void Glow(TMP_Text t, Color c, float softness)
    {
        // fontMaterial gives this text its own material instance, so the underlay does not spread
        // to other texts sharing the font.
        var m = t.fontMaterial;
        m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
        m.SetColor(ShaderUtilities.ID_UnderlayColor, c);
        m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, softness);
        m.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.4f);
        // Recomputes mesh padding so the underlay is not clipped.
        t.UpdateMeshPadding();
    }

    protected override void ApplyTheme() { /* palette is fixed by design */ }

    string shownTopic, shownText;
    float time;
    /// <summary>
    /// Starting at -10 makes the first Tick count as a gap and reset.
    /// </summary>
    int lastTick = -10;

    protected override void Tick()
    {
        var tv = TextViewer.instance;
        if (tv == null) return;
        string topic = tv.m_topic != null ? tv.m_topic.text : "";
        string text = tv.m_text != null ? tv.m_text.text : "";
        // A gap of more than two frames since the last Tick, or new content, restarts the
        // animation, so reopening the same stone replays it.
        if (Time.frameCount - lastTick > 2 || topic != shownTopic || text != shownText)
        {
            time = 0f; shownTopic = topic; shownText = text;
            title.text = topic; body.text = text;
            body.maxVisibleCharacters = 0;
        }
        lastTick = Time.frameCount;
        time += Time.deltaTime;

        float tIn = Mathf.Clamp01(time / 0.8f);
        // Ease-out over 0.8 s: at 0.4 s, tIn is 0.5 and ease is 0.75, so spacing is 13.
        float ease = 1f - (1f - tIn) * (1f - tIn);
        title.alpha = ease;
        title.characterSpacing = Mathf.Lerp(28f, 8f, ease);
        // The line starts at 0.3 s and reaches 320 wide at 1.0 s.
        line.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(0f, 320f, Mathf.Clamp01((time - 0.3f) / 0.7f)), 1.5f);

        // The reveal starts at 0.6 s at 70 characters per second, so 1.6 s shows 70 characters;
        // alpha fades in from 0.5 s to 0.9 s.
        float revealFrom = Mathf.Max(0f, time - 0.6f) * RevealPerSecond;
        body.maxVisibleCharacters = Mathf.FloorToInt(revealFrom);
        body.alpha = Mathf.Clamp01((time - 0.5f) / 0.4f);
    }

    protected override void HideVanilla(bool on)
    {
        // The getter returns null when no viewer or root exists.
        if (on)
            VanillaHider.Hide("Vanilla runestone text", () =>
                TextViewer.instance != null && TextViewer.instance.m_root != null
                    ? TextViewer.instance.m_root.transform as RectTransform : null);
        else
            VanillaHider.Restore("Vanilla runestone text");
    }
}
