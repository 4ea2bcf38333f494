using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// Shared UI pieces: the bordered panel, the crest, the title and its divider, a single line of
/// text, and anchored placement.
/// </summary>
public static class UiParts
{
    /// <summary>Padding between a panel's border and everything inside it.</summary>
    public const float FramePad = 36f;

    /// <summary>How far the title sits below the panel's top, in panel pixels.</summary>
    public const float TitleTop = 32f;

    // -- Panel --------------------------------------------------------------------------------------

    /// <summary>Dress <paramref name="rt"/> as one of the bordered panels.</summary>
    public static Image Panel(RectTransform rt)
    {
        // Reuse an Image already on the object so dressing the same rect twice never stacks a
        // second one.
        Image img = rt.GetComponent<Image>() ?? rt.gameObject.AddComponent<Image>();
        img.raycastTarget = true;
        img.color = Color.white;            // the art carries its own tone; never a wash
        UiUtil.Look(img, KitDraw.Look.Window, Theme.PanelSprite);
        return img;
    }

    /// <summary>
    /// The crest, floating at the panel's top edge. Sizes itself from the sprite's own pixel size.
    ///
    /// Returns null when there is no crest to draw: in the Clean style or when the kit is not loaded.
    /// </summary>
    public static Image Crest(RectTransform parent)
    {
        // Callers get null here and must check before touching the crest.
        if (UiStyle.Clean || !Kit.Loaded || Kit.Crest == null) return null;

        Image img = UiUtil.NewImage("Crest", parent, Color.white);
        img.sprite = Kit.Crest;
        img.preserveAspect = true;

        RectTransform rt = img.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        // A 96×64 sprite is drawn at 48×32, so the kit art decides the crest's size.
        rt.sizeDelta = Kit.Crest.rect.size / 2f;   // drawn at half its pixel size
        // Half-in, half-out of the top edge.
        rt.anchoredPosition = new Vector2(0f, -4f);
        return img;
    }

    /// <summary>Gold title with a divider under it. Returns it so the caller can push text rows down under it.</summary>
    public static TMP_Text Title(RectTransform parent, string text,
                                 float top = TitleTop, float pad = FramePad)
    {
        TMP_Text title = UiUtil.NewText("Title", parent, 18, Theme.Accent,
                                        TextAnchor.UpperLeft, Vector2.zero, true);
        RectTransform rt = title.rectTransform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        // With the defaults (top 32), the title band runs from 32 to 56 px below the panel top and
        // is inset by pad on both sides.
        rt.offsetMin = new Vector2(pad, -top - 24f);
        rt.offsetMax = new Vector2(-pad, -top);
        title.text = text;

        // The divider is centred 30 px under the title's top, which is 6 px below its bottom edge.
        // With the defaults that is 62 px, a band from 58 to 66.
        Divider(parent, top + 30f, pad);
        return title;
    }

    /// <summary>
    /// The divider under a title: a line across the panel with a mark at its centre. Nothing is
    /// drawn in the Clean style.
    /// </summary>
    public static void Divider(RectTransform parent, float fromTop, float pad = FramePad)
    {
        if (UiStyle.Clean) return;

        Image line = UiUtil.NewImage("Divider", parent, Color.white);
        UiUtil.Look(line, KitDraw.Look.Divider, Theme.DividerSprite);
        RectTransform rt = line.rectTransform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(pad, -fromTop - 4f);
        rt.offsetMax = new Vector2(-pad, -fromTop + 4f);

        // The centre mark: the kit's small crest when it is loaded, the built-in sprite otherwise.
        Image mark = UiUtil.NewImage("Ygg", parent, Color.white);
        bool real = Kit.Loaded && Kit.CrestS != null;
        mark.sprite = real ? Kit.CrestS : Theme.YggdrasilSprite;
        mark.preserveAspect = true;
        RectTransform yg = mark.rectTransform;
        yg.anchorMin = yg.anchorMax = new Vector2(0.5f, 1f);
        // The kit mark follows the half-pixel-size rule of the crest. The built-in sprite always
        // gets a fixed 18×18.
        yg.sizeDelta = real ? Kit.CrestS.rect.size / 2f : new Vector2(18f, 18f);
        // Centred on the divider line itself, not offset from it.
        yg.anchoredPosition = new Vector2(0f, -fromTop);
    }

    // -- Text ---------------------------------------------------------------------------------------

    /// <summary>
    /// A single, non-wrapping line of text; what does not fit is cut off with an ellipsis.
    /// </summary>
    public static TMP_Text Label(RectTransform parent, string text, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft)
    {
        TMP_Text t = UiUtil.NewText("Label", parent, size, color, align, Vector2.zero, true);
        t.text = text;
        // Wrapping must be off for the ellipsis to cut a single line rather than break onto a
        // second.
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Ellipsis;
        return t;
    }

    /// <summary>One anchored element: top-left is (0,1), top-right (1,1), centre (0.5,0.5).</summary>
    public static void Place(Transform t, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var rt = (RectTransform)t;
        // Anchor and pivot share one point, so pos is measured from that corner. Anchor (1,1) with
        // pos (-10,-10) puts the top-right corner 10 px in from the parent's.
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
    }
}
