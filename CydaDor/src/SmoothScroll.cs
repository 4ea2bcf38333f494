using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// A ScrollRect whose wheel notches glide toward one eased target instead of
    /// each one jumping the whole way, with a thin strip and diamond handle
    /// beside the list.
    /// </summary>
    public class SmoothScroll : MonoBehaviour, IScrollHandler
    {
        /// <summary>
        /// Content units moved per wheel notch, before being turned into a 0..1 position.
        /// </summary>
        public const float PerNotch = 140f;

        ScrollRect sr;
        float sens;
        RectTransform bar, thumb;
        Image thumbImg, track;
        float trackH;
        RectTransform holder;

        // The strip sits 6 units out from the list's edge; the handle is 14 units across.
        const float Out = 6f, Dia = 14f;

        /// <summary>
        /// -1 means no glide is in progress, and LateUpdate leaves the position alone.
        /// </summary>
        float target = -1f;   // where a notch aims, 0..1; -1 once it has arrived

        /// <summary>
        /// Reapplied by UpdateBar every frame, so a change after On takes effect on the next frame.
        /// </summary>
        public float OutX = Out;

        public static void On(ScrollRect s)
        {
            // One component per scroll rect; a second call does nothing.
            if (s == null || s.GetComponent<SmoothScroll>() != null) return;
            var ss = s.gameObject.AddComponent<SmoothScroll>();
            ss.sr = s;
            // Saved so that OnDestroy can hand the rect back its own wheel speed.
            ss.sens = s.scrollSensitivity;
            ss.BuildBar();
            // The wheel is heard anywhere over the list, not only over a row.
            var host = (s.content != null ? s.content.parent as RectTransform : null)
                     ?? (s.viewport != null ? s.viewport : (RectTransform)s.transform);
            // A clear raycast target sits behind the rows (first sibling), and layout ignores it.
            // Wheel events over empty space then still bubble up to this object.
            var catcher = UiUtil.NewImage("rhui_scrollcatch", host, Color.clear);
            catcher.raycastTarget = true;
            UiUtil.Stretch(catcher.rectTransform, 0f);
            catcher.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            catcher.transform.SetAsFirstSibling();
            s.scrollSensitivity = 0f;   // our OnScroll does the moving now
        }

        void OnDestroy()
        {
            // The strip is not a child of this object, so it has to be removed here.
            if (sr != null) sr.scrollSensitivity = sens;
            if (holder != null) Destroy(holder.gameObject);
        }

        void OnDisable()
        {
            // A panel that closes keeps this component on its scroll rect, and
            // the strip is parented beside it, so hide the strip too.
            if (holder != null && holder.gameObject.activeSelf) holder.gameObject.SetActive(false);
        }

        public void OnScroll(PointerEventData e)
        {
            if (sr == null || sr.content == null
             || (sr.viewport == null && sr.transform == null)) return;
            float over = Overflow();
            // Nothing to scroll. This also keeps the division below away from zero and negatives.
            if (over <= 0f) return;
            // A notch stacks on a glide still in flight rather than on the current position, so
            // fast wheeling covers the full distance.
            float cur = target >= 0f ? target : sr.verticalNormalizedPosition;
            // With content 1000 and viewport 300, over is 700, and one notch up adds 140/700 = 0.2
            // (1 is the top).
            target = Mathf.Clamp01(cur + e.scrollDelta.y * PerNotch / over);
        }

        float Overflow()
        {
            RectTransform vp = sr.viewport != null ? sr.viewport : (RectTransform)sr.transform;
            return sr.content.rect.height - vp.rect.height;
        }

        // The strip and its dark diamond handle beside the list.
        void BuildBar()
        {
            var list = (RectTransform)transform;
            // Parented beside the list, not inside it, so the strip is not part of the scrolled
            // content.
            holder = UiUtil.NewRect("rhui_scrollbar", list.parent != null ? list.parent : list);
            holder.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            bar = UiUtil.NewRect("Strip", holder);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(0.5f, 0.5f);
            // The strip is 20 units wide and 20 units shorter than the list, 10 at each end.
            bar.sizeDelta = new Vector2(20f, -20f);
            bar.anchoredPosition = new Vector2(OutX, 0f);
            var hit = bar.gameObject.AddComponent<Image>();
            hit.color = Color.clear;       // raycast target for drags; nothing drawn
            hit.raycastTarget = true;
            bar.gameObject.AddComponent<ScrollBarDrag>().Owner = this;

            track = UiUtil.NewImage("Line", bar, Color.white);
            track.raycastTarget = false;
            var trt = track.rectTransform;
            trt.anchorMin = new Vector2(0.5f, 0f);
            trt.anchorMax = new Vector2(0.5f, 1f);
            trt.sizeDelta = new Vector2(2f, 0f);

            var border = UiUtil.NewImage("Diamond", bar, Color.black);
            border.raycastTarget = false;
            thumb = border.rectTransform;
            thumb.anchorMin = thumb.anchorMax = new Vector2(0.5f, 1f);
            thumb.pivot = new Vector2(0.5f, 0.5f);
            thumb.sizeDelta = new Vector2(Dia, Dia);
            thumb.localRotation = Quaternion.Euler(0f, 0f, 45f);   // a 45 degree square
            thumbImg = UiUtil.NewImage("Gem", thumb, UiStyle.Hover);
            thumbImg.raycastTarget = false;
            UiUtil.Stretch(thumbImg.rectTransform, 2f);
        }

        // Called by the handle.
        public void DragTo(Vector2 screen)
        {
            if (sr == null || bar == null) return;
            Vector2 p = UiUtil.ScreenToLocal(bar, screen);
            Rect r = bar.rect;
            float inner = Dia;
            // The handle's centre runs from half a handle below the top to half a handle above the
            // bottom; t is 0 at the top.
            float t = Mathf.InverseLerp(r.yMax - inner / 2f, r.yMin + inner / 2f, p.y);
            // A drag cancels any pending glide. The value is flipped because a normalized position
            // of 1 is the top.
            target = -1f;
            sr.verticalNormalizedPosition = 1f - Mathf.Clamp01(t);
        }

        // Keeps the strip over the list, and hides it when nothing scrolls.
        void UpdateBar()
        {
            if (bar == null) return;
            RectTransform list = (RectTransform)transform;
            // When the scroll rect's own rect has collapsed, the viewport is measured instead.
            if (list.rect.width < 8f || list.rect.height < 8f)
            {
                if (sr.viewport != null) list = sr.viewport;
            }
            Vector3[] c = new Vector3[4];
            list.GetWorldCorners(c);
            RectTransform parent = (RectTransform)holder.parent;
            Vector2 lo = parent.InverseTransformPoint(c[0]);
            Vector2 hi = parent.InverseTransformPoint(c[2]);
            holder.pivot = holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 0.5f);
            // The strip is sized from world corners in the parent's space. Any scale on it would
            // size it twice.
            holder.localScale = Vector3.one;   // never inherits the parent's zoom
            Vector2 size = hi - lo;
            Vector2 pos = (lo + hi) / 2f - parent.rect.center;
            // Writes only when off by more than 0.5 units, so layout is not dirtied every frame.
            if ((holder.sizeDelta - size).sqrMagnitude > 0.25f) holder.sizeDelta = size;
            if ((holder.anchoredPosition - pos).sqrMagnitude > 0.25f) holder.anchoredPosition = pos;

            // Hide the whole thing when everything fits.
            float vp = (sr.viewport != null ? sr.viewport : (RectTransform)sr.transform).rect.height;
            // The 1-unit margin keeps rounding from showing the strip on a list that fits.
            bool show = sr.content.rect.height > vp + 1f;
            if (holder.gameObject.activeSelf != show) holder.gameObject.SetActive(show);
            if (show) holder.SetAsLastSibling();
            if (!show) return;

            if (Mathf.Abs(bar.anchoredPosition.x - OutX) > 0.01f)
                bar.anchoredPosition = new Vector2(OutX, 0f);
            float trh = bar.rect.height;
            // The line sprite is rebuilt only when the height changes by more than 1 unit.
            if (Mathf.Abs(trh - trackH) > 1f && trh > 4f)
            {
                trackH = trh;
                track.sprite = ShapeArt.VRule(2f, trh, 0.45f);
            }
            // 7 is half the handle. At the top the handle sits at -7; at the bottom of a 300-unit
            // strip it sits at -(7 + 286) = -293.
            thumb.anchoredPosition = new Vector2(0f, -(7f + (trh - Dia) * (1f - Mathf.Clamp01(sr.verticalNormalizedPosition))));
            bool hov = UiUtil.Hovered(bar);
            track.color = new Color(1f, 1f, 1f, hov ? 1f : 0.8f);
            thumbImg.color = hov ? Color.Lerp(UiStyle.Hover, Color.white, 0.3f) : UiStyle.Hover;
            thumb.transform.SetAsLastSibling();   // draw it on top of the track
        }

        void LateUpdate()
        {
            if (sr != null && sr.content != null) UpdateBar();
            if (sr == null || target < 0f) return;
            // A held left button means a drag owns the position, so the glide gives way.
            if (Input.GetMouseButton(0)) { target = -1f; return; }   // a drag has taken over
            // The list's own momentum should not fight the glide.
            sr.velocity = Vector2.zero;
            float cur = sr.verticalNormalizedPosition;
            // Frame-rate independent easing on unscaled time, so it still runs while the game is
            // paused. At 60 fps each frame covers about 26% of the gap.
            float next = Mathf.Lerp(cur, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f));
            // Snaps within 0.0005 so the glide ends instead of creeping forever.
            if (Mathf.Abs(next - target) < 0.0005f) { next = target; target = -1f; }
            sr.verticalNormalizedPosition = next;
        }
    }

    /// <summary>
    /// Both press and drag jump the handle to the pointer.
    /// </summary>
    public class ScrollBarDrag : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        public SmoothScroll Owner;
        public void OnPointerDown(PointerEventData e) { Owner?.DragTo(e.position); }
        public void OnDrag(PointerEventData e) { Owner?.DragTo(e.position); }
    }
}
