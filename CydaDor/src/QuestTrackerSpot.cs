/*
 * Repositions a quest tracker HUD found by name, and separately the game's save icon, relative to
 * the hotbar. While enabled, QuestTrackerSpot runs Place from Canvas.willRenderCanvases, so its
 * layout is written just before each canvas render. Place finds the tracker lazily and captures
 * its anchors, pivot and text alignment. It then picks a screen point under the hotbar or above
 * the souls counter and turns it into an anchored position. Outside the POV theme, Dress covers
 * the tracker's legacy Text with a TMP copy whose markup is rewritten to this UI's sizes and
 * colours, and GiveBack undoes both. SaveIconSpot moves the save icon under the HotbarHud row and
 * returns it to its recorded position.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// Moves the quest tracker under the hotbar, or above the souls counter when no hotbar is found,
    /// and renders its text through a TMP copy with our colours.
    public class QuestTrackerSpot : MonoBehaviour
    {
        const float Gap = 14f;

        RectTransform tracker;
        Text text;
        TextMeshProUGUI twin;
        /// <summary>
        /// The source text last rendered into the twin, so Dress can skip rebuilding when it has
        /// not changed.
        /// </summary>
        string twinFrom;
        /// <summary>
        /// True only while Dress has switched the original Text off, so re-enabling never touches a
        /// Text this class did not disable.
        /// </summary>
        bool theirsOff;
        RectTransform hotbar;
        Vector2[] was;      // anchorMin, anchorMax, pivot at capture
        TextAnchor wasAlign;
        /// <summary>
        /// Set once Place has positioned the tracker. GiveBack only restores the captured layout
        /// when it is true.
        /// </summary>
        bool moved;

        void OnEnable() { Canvas.willRenderCanvases += Place; }

        void OnDisable()
        {
            Canvas.willRenderCanvases -= Place;
            // Place is unhooked first so nothing moves the tracker again. Exceptions are swallowed
            // so the disable always completes.
            try { Dress(false); } catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>
        /// A shared corner buffer filled by GetWorldCorners in the order bottom-left, top-left,
        /// top-right, bottom-right.
        /// </summary>
        readonly Vector3[] c = new Vector3[4];

        /// Top-left corner of `counter` in screen space, `Gap` counter pixels above it.
        Vector2 AboveCounter(RectTransform counter)
        {
            counter.GetWorldCorners(c);
            // Overlay canvases use a null camera.
            var rootCanvas = counter.GetComponentInParent<Canvas>();
            var cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? rootCanvas.worldCamera : null;
            var topLeft = RectTransformUtility.WorldToScreenPoint(cam, c[1]);
            var bottomLeft = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            // Gap is measured in counter-local units and converted to screen pixels by the
            // counter's on-screen height over its rect height. A rect 40 units tall drawn 80
            // pixels tall gives 14 * 80 / 40 = 28 pixels. The Max(1) guards against a zero-height
            // rect.
            topLeft.y += Gap * Mathf.Abs(topLeft.y - bottomLeft.y) / Mathf.Max(1f, counter.rect.height);
            return topLeft;
        }

        /// Shows or hides the TMP copy of the tracker text, with the tracker's colours swapped to ours.
        void Dress(bool on)
        {
            if (text == null) return;
            if (!on)
            {
                if (twin != null && twin.gameObject.activeSelf) twin.gameObject.SetActive(false);
                // The original Text is re-enabled only if this class turned it off.
                if (theirsOff) { text.enabled = true; theirsOff = false; }
                return;
            }
            if (twin == null)
            {
                twin = (TextMeshProUGUI)UiUtil.NewText("rhui_quest_text", text.rectTransform, 16, UiStyle.Rest,
                    TextAnchor.UpperLeft, Vector2.zero, false);
                UiUtil.Stretch(twin.rectTransform, 0f);
                twin.raycastTarget = false;
                twin.richText = true;
                twin.textWrappingMode = TMPro.TextWrappingModes.Normal;
                twin.overflowMode = TMPro.TextOverflowModes.Overflow;
                // Resetting the cache forces the first pass after creation to write the text.
                twinFrom = null;
            }
            if (!twin.gameObject.activeSelf) twin.gameObject.SetActive(true);
            if (!theirsOff) { text.enabled = false; theirsOff = true; }
            // Only LowerLeft maps to bottom alignment; any other legacy alignment becomes
            // top-left.
            twin.alignment = text.alignment == TextAnchor.LowerLeft
                ? TMPro.TextAlignmentOptions.BottomLeft
                : TMPro.TextAlignmentOptions.TopLeft;

            var from = text.text ?? "";
            // The string rewriting runs only when the source text changes, not every frame.
            if (from == twinFrom) return;
            twinFrom = from;
            var selectedHex = "#" + ColorUtility.ToHtmlStringRGB(UiStyle.Selected);
            var mutedHex = "#" + ColorUtility.ToHtmlStringRGB(UiStyle.Muted);
            // Bold tags are dropped, the two heading sizes shrink, and the three tracker colours
            // defined at the end of the class are swapped for UI colours. Any other markup passes
            // through untouched.
            var shaped = from.Replace("<b>", "").Replace("</b>", "")
                .Replace("<size=23>", "<size=19>").Replace("<size=15>", "<size=14>")
                .Replace("#" + ItGold, selectedHex).Replace("#" + ItGreen, "#82ad63")
                .Replace("#" + ItGrey, mutedHex);
            twin.color = UiStyle.Rest;
            if (Fonts.Ready && Fonts.Body != null && twin.font != Fonts.Body) twin.font = Fonts.Body;
            twin.text = shaped;
        }

        /// Puts the captured anchors, pivot and alignment back.
        void GiveBack()
        {
            Dress(false);
            // Dress(false) always runs. The layout is only restored if Place moved the tracker and
            // captured its state.
            if (!moved || tracker == null || was == null) return;
            moved = false;
            tracker.anchorMin = was[0];
            tracker.anchorMax = was[1];
            tracker.pivot = was[2];
            if (text != null) text.alignment = wasAlign;
        }

        /// Screen point under the hotbar row: from our own hotbar element if shown, else from the
        /// slots of the game's HotKeyBar, else from the HotKeyBar rect itself.
        bool UnderHotbar(out Vector2 screen)
        {
            screen = default;
            float left = float.MaxValue, bottom = float.MaxValue, cellH = 0f;
            foreach (var el in UiRoot.Elements)
            {
                // Only the first HotbarHud that is shown and active is measured.
                if (!(el is HotbarHud hb) || !hb.IsShown || hb.Rect == null || !hb.Rect.gameObject.activeInHierarchy) continue;
                hb.Rect.GetWorldCorners(c);
                var rc = hb.Rect.GetComponentInParent<Canvas>();
                var cam = rc != null && rc.renderMode != RenderMode.ScreenSpaceOverlay ? rc.worldCamera : null;
                var c0 = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
                var c1 = RectTransformUtility.WorldToScreenPoint(cam, c[1]);
                // A row at most one pixel tall is ignored, and leaving left at MaxValue sends the
                // search on to the game's HotKeyBar.
                if (c1.y - c0.y <= 1f) break;
                left = c0.x; bottom = c0.y; cellH = c1.y - c0.y;
                break;
            }
            if (left != float.MaxValue) return Below(left, bottom, cellH, out screen);
            if (hotbar == null)
            {
                var root = Hud.instance != null && Hud.instance.m_rootObject != null
                    ? Hud.instance.m_rootObject.transform : null;
                // HotKeyBar is looked up once under the HUD root and then cached.
                hotbar = root != null ? root.Find("HotKeyBar") as RectTransform : null;
                if (hotbar == null) return false;
            }
            if (!hotbar.gameObject.activeInHierarchy) return false;
            var hotCanvas = hotbar.GetComponentInParent<Canvas>();
            var hotCam = hotCanvas != null && hotCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? hotCanvas.worldCamera : null;
            for (int i = 0; i < hotbar.childCount; i++)
            {
                // Across the active slots, left becomes the leftmost edge, bottom the lowest edge
                // and cellH the tallest slot, whatever the slots' order.
                if (!(hotbar.GetChild(i) is RectTransform slot) || !slot.gameObject.activeSelf) continue;
                slot.GetWorldCorners(c);
                var s0 = RectTransformUtility.WorldToScreenPoint(hotCam, c[0]);
                var s1 = RectTransformUtility.WorldToScreenPoint(hotCam, c[1]);
                left = Mathf.Min(left, s0.x);
                bottom = Mathf.Min(bottom, s0.y);
                cellH = Mathf.Max(cellH, s1.y - s0.y);
            }
            // No active slots: use the HotKeyBar rect itself.
            if (left == float.MaxValue)
            {
                hotbar.GetWorldCorners(c);
                var s0 = RectTransformUtility.WorldToScreenPoint(hotCam, c[0]);
                var s1 = RectTransformUtility.WorldToScreenPoint(hotCam, c[1]);
                left = s0.x; bottom = s0.y; cellH = s1.y - s0.y;
                // A HotKeyBar with no height gives no usable row.
                if (cellH <= 1f) return false;
            }
            return Below(left, bottom, cellH, out screen);
        }

        /// Drops the point below any message text or icon that sits at or under the row near its
        /// left edge, then leaves a fifth of a row of space.
        bool Below(float left, float bottom, float cellH, out Vector2 screen)
        {
            var mh = MessageHud.instance;
            if (mh != null)
            foreach (var g in new Graphic[] { mh.m_messageText, mh.m_messageIcon })
            {
                if (g == null) continue;
                var cm = g.canvas;
                var camm = cm != null && cm.renderMode != RenderMode.ScreenSpaceOverlay ? cm.worldCamera : null;
                g.rectTransform.GetWorldCorners(c);
                var lb = RectTransformUtility.WorldToScreenPoint(camm, c[0]);
                var rt = RectTransformUtility.WorldToScreenPoint(camm, c[2]);
                // A message graphic counts when its top is no higher than one row above the row's
                // bottom and its left edge lies within eight row heights of the row's left. The
                // point then drops to that graphic's bottom.
                if (rt.y <= bottom + cellH && lb.x < left + cellH * 8f) bottom = Mathf.Min(bottom, lb.y);
            }
            // The gap is a fifth of the row height: with cellH = 50, the point sits 10 pixels
            // below the lowest bottom.
            screen = new Vector2(left, bottom - cellH * 0.2f);
            return true;
        }

        void Place()
        {
            try
            {
                if (!Plugin.Enabled.Value) { Dress(false); return; }
                if (tracker == null)
                {
                    // The lookup waits until the other mod is loaded, then finds its host object
                    // by name.
                    if (!ItMod.Loaded) return;
                    var host = UiFind.Get("IT_QuestHud");
                    if (host == null) return;
                    tracker = host.transform as RectTransform;
                    text = host.GetComponentInChildren<Text>(true);
                    if (tracker != null)
                    {
                        // The original layout is captured once, on the first find, and GiveBack
                        // restores from it.
                        was = new[] { tracker.anchorMin, tracker.anchorMax, tracker.pivot };
                        wasAlign = text != null ? text.alignment : 0;
                    }
                }
                if (tracker == null || !tracker.gameObject.activeInHierarchy) return;

                var parent = tracker.parent as RectTransform;
                if (parent == null) return;

                RectTransform counter = null;
                foreach (var el in UiRoot.Elements)
                    if (el is SoulsCounter sc && sc.IsShown && sc.Rect != null) { counter = sc.Rect; break; }

                bool below = false;
                Vector2 screen;
                // Under the POV theme, the tracker only moves under the hotbar, and only when that
                // option is on. There is no fallback to the souls counter.
                if (PovTheme.Active)
                {
                    if (PovLook.TrackerUnderHotbar == null || !PovLook.TrackerUnderHotbar.Value || !UnderHotbar(out screen))
                    { GiveBack(); return; }
                    below = true;
                }
                else if (UnderHotbar(out screen)) { below = true; }
                else if (counter != null) { screen = AboveCounter(counter); }
                else { GiveBack(); return; }

                moved = true;

                var rootCanvas = parent.GetComponentInParent<Canvas>();
                var rootCam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? rootCanvas.worldCamera : null;
                // If the point cannot be mapped onto the parent's plane, this frame is skipped and
                // the last layout stays.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, rootCam, out var local)) return;

                if (tracker.anchorMin != Vector2.zero) tracker.anchorMin = Vector2.zero;
                if (tracker.anchorMax != Vector2.zero) tracker.anchorMax = Vector2.zero;
                // A top-left pivot makes the tracker hang down from the point below the hotbar. A
                // bottom-left pivot makes it stand up from the point above the counter.
                var pivot = below ? new Vector2(0f, 1f) : Vector2.zero;
                if (tracker.pivot != pivot) tracker.pivot = pivot;
                // Anchored at the parent's bottom-left corner.
                var want = local - parent.rect.min;
                // The local point is measured from the parent's pivot, and subtracting rect.min
                // measures it from the bottom-left corner instead. For a 1920x1080 parent with a
                // centred pivot, local (-900, -400) becomes (60, 140). The 0.01 squared threshold
                // skips writes under 0.1 unit.
                if ((tracker.anchoredPosition - want).sqrMagnitude > 0.01f) tracker.anchoredPosition = want;
                // The text is aligned to the same edge as the pivot, so it grows away from the
                // hotbar or counter.
                var side = below ? TextAnchor.UpperLeft : TextAnchor.LowerLeft;
                if (text != null && text.alignment != side) text.alignment = side;
                // Under the POV theme, the copy is hidden and the original Text is shown again.
                Dress(!PovTheme.Active);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>
        /// Hex forms of the tracker's own markup colours, matched by Dress when recolouring.
        /// </summary>
        static readonly string ItGold = ColorUtility.ToHtmlStringRGB(new Color(1f, 0.82f, 0.25f, 1f));
        static readonly string ItGreen = ColorUtility.ToHtmlStringRGB(new Color(0.35f, 0.85f, 0.35f, 1f));
        static readonly string ItGrey = ColorUtility.ToHtmlStringRGB(new Color(0.6f, 0.6f, 0.6f, 1f));
    }

    /// Moves the save icon to sit centred under our hotbar on the clean HUD.
    public class SaveIconSpot : MonoBehaviour
    {
        readonly Vector3[] c = new Vector3[4];
        /// <summary>
        /// The first HotbarHud found in UiRoot.Elements, cached for later frames.
        /// </summary>
        HotbarHud bar;
        RectTransform moved;
        /// <summary>
        /// The icon's world position when it was taken over, restored by PutBack.
        /// </summary>
        Vector3 oldPos;

        // LateUpdate, so the position is written after the game's own update each frame.
        void LateUpdate()
        {
            var hud = Hud.instance;
            var icon = hud != null && hud.m_saveIcon != null ? hud.m_saveIcon.transform as RectTransform : null;
            if (bar == null)
                foreach (var el in UiRoot.Elements) if (el is HotbarHud hb) { bar = hb; break; }
            var row = bar != null ? bar.Rect : null;
            if (icon == null || !icon.gameObject.activeInHierarchy || row == null || !row.gameObject.activeInHierarchy
                || !Plugin.Enabled.Value || !Pieces.SaveIcon.Value || !UiStyle.CleanHud)
            {
                PutBack(); return;
            }
            // If the icon object changes, the previous one is restored before the new one's
            // position is recorded.
            if (moved != icon) { PutBack(); moved = icon; oldPos = icon.position; }

            // Centred under the row, 10 row pixels below its bottom edge.
            row.GetWorldCorners(c);
            // The icon is set half its scaled height lower, so with a centred pivot its top edge
            // sits on the line below the row.
            float half = icon.rect.height * 0.5f * icon.lossyScale.y;
            icon.position = new Vector3((c[0].x + c[3].x) * 0.5f, c[0].y - 10f * row.lossyScale.y - half, icon.position.z);
        }

        void PutBack()
        {
            // Clearing moved makes repeated calls harmless and lets the next take-over record a
            // new position.
            if (moved != null) moved.position = oldPos;
            moved = null;
        }

        void OnDestroy() { PutBack(); }
    }
}
