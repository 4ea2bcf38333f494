/*
 * Builds a round token from four stacked, centered image layers: a shadow disc, a shaded face, a
 * gold glow and a thin rim, with an Icon image on top. Layers are added in drawing order, because
 * later siblings draw over earlier ones in Unity UI. Create returns the component so the caller
 * can set Icon's sprite.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>Round rune token: gold ring, warm disc with a radial fall, soft glow.</summary>
public class RuneToken : MonoBehaviour
{
    public Image Icon;

    public static RuneToken Create(RectTransform parent, float size)
    {
        var rt = UiUtil.NewRect("Token", parent);
        rt.sizeDelta = new Vector2(size, size);
        var tok = rt.gameObject.AddComponent<RuneToken>();

        // The shadow is 4 units wider, so a 40 token gets a 44 disc that shows 2 units past each
        // edge.
        Layer(rt, "Outer", ShapeArt.Disc(size + 4f), new Color(0f, 0f, 0f, 0.6f), size + 4f);
        Layer(rt, "Face", ShapeArt.RadialDisc(size, Theme.Hex("#3a352d"), Theme.Hex("#16140f")), Color.white, size);
        Layer(rt, "Glow", ShapeArt.RoundRectGlow(size, size, size / 2f, 4f), new Color(ShapeArt.GoldTop.r, ShapeArt.GoldTop.g, ShapeArt.GoldTop.b, 0.25f), size);
        Layer(rt, "Rim", ShapeArt.Ring(size, 1f), Theme.Hex("#8a6a3e"), size);

        tok.Icon = UiUtil.NewImage("Icon", rt, Color.white);
        tok.Icon.preserveAspect = true;
        tok.Icon.raycastTarget = false;
        tok.Icon.rectTransform.pivot = tok.Icon.rectTransform.anchorMin = tok.Icon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        // The icon takes 62% of the token, so a 40 token gets a 24.8-unit icon.
        tok.Icon.rectTransform.sizeDelta = new Vector2(size * 0.62f, size * 0.62f);
        return tok;
    }

    static void Layer(RectTransform parent, string name, Sprite sprite, Color color, float size)
    {
        var img = UiUtil.NewImage(name, parent, color);
        img.sprite = sprite;
        // No layer takes raycasts.
        img.raycastTarget = false;
        img.rectTransform.pivot = img.rectTransform.anchorMin = img.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        img.rectTransform.sizeDelta = new Vector2(size, size);
    }
}
