/*
 * Draws a themed frame behind a menu window while the Path of Valheiman theme is active, and hides
 * it when the theme is off. Ensure finds or builds one frame per host by name, stretches it past
 * the host's edges and refreshes the title on every call. It redraws the sprites and layout only
 * when the computed frame size changes. A FrameSize component on the frame remembers the last
 * drawn size between calls.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// A themed frame behind a menu window while the Path of Valheiman theme is active: a body, a decorated header across the top, a clasp
    /// and a gold title. Rebuilt only when the window's size changes.
    /// </summary>
    public static class PovMenuFrame
    {
        /// <summary>
        /// Head is the header strip's height; the pads are how far the frame reaches past the host
        /// on each side, so the frame adds 68 to the width and 98 to the height.
        /// </summary>
        public const float Head = 54;
        public const float PadX = 34;
        public const float PadTop = 18;
        public const float PadBottom = 26;

        public static void Ensure(RectTransform host, string title)
        {
            if (host == null) return;
            // The lookup by name keeps repeated calls to one frame per host.
            var frame = host.Find("rhui_menuframe") as RectTransform;
            if (!PovTheme.Active)
            {
                if (frame != null && frame.gameObject.activeSelf) frame.gameObject.SetActive(false);
                return;
            }

            if (frame == null)
            {
                frame = UiUtil.NewRect("rhui_menuframe", host);
                frame.anchorMin = Vector2.zero; frame.anchorMax = Vector2.one;
                frame.pivot = new Vector2(0.5f, 0.5f);
                var lay = frame.gameObject.AddComponent<LayoutElement>();
                lay.ignoreLayout = true; // the host's layout does not measure the frame
                var panel = UiUtil.NewImage("Body", frame, Color.white);
                panel.raycastTarget = true; // catches clicks on the frame
                var decor = UiUtil.NewImage("Header", frame, Color.white);
                decor.raycastTarget = false;
                var clasp = UiUtil.NewImage("Clasp", frame, Color.white);
                clasp.raycastTarget = false;
                clasp.preserveAspect = true;
                var t = UiUtil.NewText("Title", frame, 22, PovTheme.Gold, TextAnchor.MiddleCenter, Vector2.zero, true);
                t.alignment = TextAlignmentOptions.CenterGeoAligned;
                t.textWrappingMode = TextWrappingModes.NoWrap;
            }
            if (!frame.gameObject.activeSelf) frame.gameObject.SetActive(true);
            // As the first child it is drawn behind the host's other children.
            frame.SetAsFirstSibling();
            // The offsets match the size below: a 400x300 host gets a frame 34 wider on each side,
            // 26 lower and 72 higher.
            frame.offsetMin = new Vector2(-PadX, -PadBottom);
            frame.offsetMax = new Vector2(PadX, PadTop + Head);

            // For a 400x300 host this is 468x398.
            var size = host.rect.size + new Vector2(PadX * 2, PadTop + PadBottom + Head);
            // For starts at zero and size is always at least 68x98, so the first call always
            // draws.
            var box = frame.GetComponent<FrameSize>() ?? frame.gameObject.AddComponent<FrameSize>();

            var labelText = frame.Find("Title").GetComponent<TMP_Text>();
            if (labelText.text != title) labelText.text = title;

            // A squared distance under 1 means the size moved by less than one unit in total.
            if ((box.For - size).sqrMagnitude < 1f) return; // same layout, already drawn
            box.For = size;

            // the body ends half the heading's height below the frame's top
            var h = size.y - Head / 2;

            // With size.y 398, h is 371; the header covers the top 54 (344 to 398), so the body's
            // top meets the header's middle.
            var body = frame.Find("Body").GetComponent<Image>();
            body.sprite = PovTheme.Window(size.x, h);
            var panelRect = body.rectTransform;
            panelRect.anchorMin = new Vector2(0, 0);
            panelRect.anchorMax = new Vector2(1, 0);
            panelRect.pivot = new Vector2(0.5f, 0);
            panelRect.sizeDelta = new Vector2(0, h);
            panelRect.anchoredPosition = Vector2.zero;

            var head = frame.Find("Header").GetComponent<Image>();
            head.sprite = PovTheme.TopBorder(size.x, Head); // across the whole top
            var headRect = head.rectTransform;
            headRect.anchorMin = new Vector2(0, 1);
            headRect.anchorMax = new Vector2(1, 1);
            headRect.pivot = new Vector2(0.5f, 1);
            headRect.sizeDelta = new Vector2(0, Head);
            headRect.anchoredPosition = Vector2.zero;

            var claspImg = frame.Find("Clasp").GetComponent<Image>();
            claspImg.sprite = PovTheme.Clasp(Head);
            // With no clasp sprite the image is turned off instead of showing a blank square.
            claspImg.enabled = claspImg.sprite != null;
            var claspRect = claspImg.rectTransform;
            claspRect.anchorMin = claspRect.anchorMax = new Vector2(0.5f, 1);
            claspRect.pivot = new Vector2(0.5f, 0.5f);
            claspRect.sizeDelta = new Vector2(23.22f, 23.76f); // the clasp's natural size
            // The centred pivot puts the clasp across the frame's top edge, raised by 2.
            claspRect.anchoredPosition = new Vector2(0, 2);

            // the title across the heading, inset on both sides
            var childRect = labelText.rectTransform;
            childRect.anchorMin = new Vector2(0, 1);
            childRect.anchorMax = new Vector2(1, 1);
            childRect.pivot = new Vector2(0.5f, 1);
            // A width of -129.6 on full-width anchors leaves 64.8 free on each side.
            childRect.sizeDelta = new Vector2(-129.6f, Head);
            childRect.anchoredPosition = new Vector2(0, -2);
            // The font is only set during a redraw, and only if the fonts are ready then.
            if (Fonts.Ready && Fonts.Heading != null) labelText.font = Fonts.Heading;
        }

        /// <summary>
        /// Holds the size the frame was last drawn for.
        /// </summary>
        class FrameSize : MonoBehaviour { public Vector2 For; }
    }
}
