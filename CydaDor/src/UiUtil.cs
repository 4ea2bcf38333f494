using System;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Small helpers for building UI pieces in code (no prefabs).
    public static class UiUtil
    {
        // A UI node with a RectTransform, parented under `parent`.
        public static RectTransform NewRect(string name, Transform parent)
        {
            // The RectTransform is passed to the constructor so the node is a UI rect from the
            // start; a plain Transform cannot be cast at the return.
            var go = new GameObject(name, typeof(RectTransform));
            // False keeps the new node's local position, rotation and scale at their defaults
            // instead of compensating for the parent's transform.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        // The default flat image (sprite comes later via the kit; for now a solid).
        public static Image NewImage(string name, Transform parent, Color color)
        {
            var img = NewRect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            // Plain images never catch the pointer, so they cannot block clicks meant for controls
            // beneath them.
            img.raycastTarget = false;
            return img;
        }

        // The typing cursor: recolour a text input's own caret. Recolouring has to toggle
        // the component so Unity repaints the caret.
        public static void ShowCaret(TMP_InputField f, Color color)
        {
            if (f == null) return;
            f.customCaretColor = true;
            f.caretColor = color;
            f.caretWidth = 2;
            f.caretBlinkRate = 0.85f;
            f.enabled = false;
            f.enabled = true;
        }

        // Stretch a rect to fill its parent (anchors 0..1, no offsets), with a margin.
        public static void Stretch(RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // A positive inset pulls every edge inward: inset 3 leaves a 3-unit gap on all four
            // sides.
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        // `min` and `max` of a rect's on-screen corners (bottom-left and top-right).
        public static bool ScreenCorners(RectTransform rt, out Vector2 min, out Vector2 max)
        {
            min = max = Vector2.zero;
            if (rt == null) return false;
            var c = new Vector3[4];
            // World corners come in the order bottom-left, top-left, top-right, bottom-right,
            // hence indices 0 and 2.
            rt.GetWorldCorners(c);
            min = WorldToScreen(rt, c[0]);
            max = WorldToScreen(rt, c[2]);
            return true;
        }

        // On-screen position of a world point under this canvas.
        public static Vector2 WorldToScreen(Transform under, Vector3 world)
        {
            var cvn = under.GetComponentInParent<Canvas>();
            var root = cvn != null ? cvn.rootCanvas : null;
            // Outside any canvas the world point is returned as it is, with z dropped.
            if (root == null) return world;
            if (root.renderMode != RenderMode.ScreenSpaceOverlay)
                return RectTransformUtility.WorldToScreenPoint(root.worldCamera, world);
            // On an overlay canvas the root-local point is measured from the screen centre. At
            // 1920x1080 with scaleFactor 1.5, local (100, 0) becomes (1110, 540).
            return (Vector2)root.transform.InverseTransformPoint(world) * root.scaleFactor
                   + new Vector2(Screen.width, Screen.height) * 0.5f;
        }

        /// <summary>
        /// The inverse of WorldToScreen, giving a point in `parent`'s local space. On overlay,
        /// (1110, 540) at 1920x1080 and scale 1.5 gives root-local (100, 0).
        /// </summary>
        public static Vector2 ScreenToLocal(RectTransform parent, Vector2 screen)
        {
            var cvn = parent.GetComponentInParent<Canvas>();
            var root = cvn != null ? cvn.rootCanvas : null;
            if (root == null || root.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen,
                    root != null ? root.worldCamera : null, out var q);
                return q;
            }
            var p = (screen - new Vector2(Screen.width, Screen.height) * 0.5f)
                    / Mathf.Max(0.0001f, root.scaleFactor);
            return parent.InverseTransformPoint(root.transform.TransformPoint(p));
        }

        /// <summary>
        /// Bottom-left corner `rt` would have in `parent`'s local space at this anchored position.
        /// sizeDelta is the full size only when anchorMin equals anchorMax, and x scale is applied
        /// to both axes. Example: parent xMin -200, width 400, anchor 0.5, anchored x 10, pivot
        /// 0.5, width 100 gives -40.
        /// </summary>
        public static Vector2 LayoutMin(RectTransform parent, RectTransform rt, Vector2 anchored)
        {
            var pr = parent.rect;
            Vector2 size = rt.sizeDelta * Mathf.Max(0.0001f, rt.localScale.x);
            return new Vector2(
                pr.xMin + pr.width * rt.anchorMin.x + anchored.x - rt.pivot.x * size.x,
                pr.yMin + pr.height * rt.anchorMin.y + anchored.y - rt.pivot.y * size.y);
        }

        // A raw image (texture assigned at runtime).
        public static RawImage NewRawImage(string name, Transform parent)
        {
            var ri = NewRect(name, parent).gameObject.AddComponent<RawImage>();
            // Unlike NewImage, raw images take the pointer.
            ri.raycastTarget = true;
            return ri;
        }

        // Text: the heading or body font when loaded, else the game's font, and an explicit colour.
        public static TMP_Text NewText(string name, Transform parent, int size,
                                       Color color, TextAnchor align = TextAnchor.UpperLeft,
                                       Vector2 sizeDelta = default, bool bold = true)
        {
            var rt = NewRect(name, parent);
            rt.sizeDelta = sizeDelta;
            // Body text uses only the body font. Headings prefer the heading font, then the body
            // font. Neither is used before Fonts.Ready, and anything unresolved falls back to the
            // game's font.
            TMP_FontAsset font = !bold ? (Fonts.Ready ? Fonts.Body : null)
                       : !Fonts.Ready ? null : Fonts.Heading ?? Fonts.Body;
            if (font == null) font = AnyFont();
            bool wasActive = rt.gameObject.activeSelf;
            // On an inactive object the new component's Awake and OnEnable wait until it is
            // switched back on, so they run with the chosen font already assigned.
            rt.gameObject.SetActive(false);
            var tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            rt.gameObject.SetActive(wasActive);
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = Align(align);
            tmp.raycastTarget = false;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            // Text wraps at the rect width and spills past the bottom rather than being cut.
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.richText = true;
            // Every built text is a translation key; the localiser swaps in the word.
            rt.gameObject.AddComponent<RhLocText>();
            return tmp;
        }

        public static TMP_FontAsset GameFont()
        {
            return AnyFont();
        }

        // Cached: the game's fonts are set at scene load and not replaced, so one Resources scan suffices.
        private static TMP_FontAsset anyFont;
        private static TMP_FontAsset AnyFont()
        {
            // Only a name match is cached. The first-font fallback, or null, is worked out again
            // on the next call.
            if (anyFont != null) return anyFont;
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            foreach (var f in fonts)
                if (f.name.Contains("AveriaSerifLibre") && !f.name.Contains("Bold")) { anyFont = f; return f; }
            foreach (var f in fonts)
                if (f.name.Contains("AveriaSerifLibre")) { anyFont = f; return f; }
            return fonts.Length > 0 ? fonts[0] : null;
        }

        public static TextAlignmentOptions Align(TextAnchor a)
        {
            switch (a)
            {
                case TextAnchor.UpperLeft:    return TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperCenter:  return TextAlignmentOptions.Top;
                case TextAnchor.UpperRight:   return TextAlignmentOptions.TopRight;
                case TextAnchor.MiddleLeft:   return TextAlignmentOptions.Left;
                case TextAnchor.MiddleRight:  return TextAlignmentOptions.Right;
                case TextAnchor.LowerLeft:    return TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter:  return TextAlignmentOptions.Bottom;
                case TextAnchor.LowerRight:   return TextAlignmentOptions.BottomRight;
                // MiddleCenter and any unlisted anchor map to Center.
                default:                      return TextAlignmentOptions.Center;
            }
        }

        public static Image Slot(Transform parent, string name, float size, out Image icon)
        {
            var frame = NewImage(name, parent, Color.white);
            frame.rectTransform.sizeDelta = new Vector2(size, size);
            frame.type = Image.Type.Sliced;
            // Slots under 52 units draw their sliced borders thinner in proportion: size 26 gives
            // a multiplier of 2. At 52 and above the multiplier stays 1.
            frame.pixelsPerUnitMultiplier = Mathf.Max(1f, 52f / size);
            icon = NewImage("Icon", frame.transform, Color.white);
            // The icon sits 14% in from each edge: about 7.3 units on a 52 slot.
            Stretch(icon.rectTransform, size * 0.14f);
            icon.preserveAspect = true;
            return frame;
        }

        // Give an image a kit look: the kit's art when it is loaded, else the fallback
        // sprite, sliced.
        public static void Look(Image img, KitDraw.Look look, Sprite fallback = null)
        {
            if (img == null) return;
            // Clean mode: no art at all.
            if (UiStyle.Clean)
            {
                // The kit component is switched off so it cannot put art back on the image.
                var kit = img.GetComponent<KitImage>();
                if (kit != null) kit.enabled = false;
                img.sprite = null;
                // The image stays in place and is only drawn transparent.
                img.color = Color.clear;
                return;
            }
            // With the kit loaded the kit component owns the sprite; the fallback is not applied.
            if (Kit.Loaded) { KitImage.On(img, look).enabled = true; return; }
            img.sprite = fallback;
            img.type = Image.Type.Sliced;
        }

        // Is the pointer over a window right now (in its own screen space)?
        public static bool Hovered(RectTransform rt)
        {
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            // A locked cursor points at nothing.
            if (Cursor.lockState == CursorLockMode.Locked) return false;
            var host = rt.GetComponentInParent<UiElement>();
            // Inside a host that is not drawing, nothing counts as hovered even while active.
            if (host != null && !host.Drawing) return false;
            if (Pad.Using)
            {
                // With the controller in use, the highlight decides.
                var sel = Pad.Selected;
                // The selection counts when it is the window, sits inside it, or contains it.
                return sel != null && (sel.transform == rt || sel.transform.IsChildOf(rt) || rt.IsChildOf(sel.transform));
            }
            Vector2 local = ScreenToLocal(rt, Input.mousePosition);
            // The test is made in the window's own local space, so scaled or nested canvases
            // compare correctly.
            return rt.rect.Contains(local);
        }
    }
}
