// Stand-in for the game engine (UnityEngine.UI): ScrollRect, layout groups, LayoutElement, ContentSizeFitter, LayoutRebuilder, GraphicRaycaster and CanvasUpdateRegistry.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// Elastic is clamped exactly like Clamped here: content never overshoots and nothing
        /// springs it back, unlike Unity, where Elastic overshoots while dragging and eases back in
        /// LateUpdate.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// velocity is only stored and no inertia ever moves the content, unlike Unity, which
        /// decays it each frame after a drag.
        /// </summary>
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        RectTransform View => viewport != null ? viewport : transform as RectTransform;
        float Hidden(int axis) { if (content == null || View == null) return 0f; return axis == 0 ? content.rect.width - View.rect.width : content.rect.height - View.rect.height; }
        float GetNormalized(int axis)
        {
            float hidden = Hidden(axis); if (content == null) return 0f;
            float off = axis == 0 ? -content.anchoredPosition.x : content.anchoredPosition.y;
            if (hidden <= 0f) return off > 0f ? 1f : 0f;
            return axis == 0 ? off / hidden : 1f - off / hidden;
        }
        void SetNormalized(float v, int axis)
        {
            if (content == null) return;
            float hidden = Mathf.Max(0f, Hidden(axis)); var p = content.anchoredPosition;
            if (axis == 0) p.x = -v * hidden; else p.y = (1f - v) * hidden;
            Move(p);
        }
        public Vector2 normalizedPosition { get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); } }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        void Move(Vector2 p)
        {
            if (content == null) return;
            if (movementType != MovementType.Unrestricted)
            {
                // The clamp range assumes content anchored at the view's top-left, while Unity
                // bounds content by its actual rect inside the viewport.
                p.x = Mathf.Clamp(p.x, -Mathf.Max(0f, Hidden(0)), 0f);
                p.y = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, Hidden(1)));
            }
            if (p == content.anchoredPosition) return;
            content.anchoredPosition = p;
            // onValueChanged fires at once on each move here; Unity raises it from LateUpdate,
            // once per frame, when position or bounds changed.
            onValueChanged.Invoke(normalizedPosition);
        }
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 d = data.scrollDelta; d.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x; d.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(d.y) > Mathf.Abs(d.x)) d.x = d.y; d.y = 0f; }
            Move(content.anchoredPosition + d * scrollSensitivity);
        }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData)
        {
            // The raw screen delta is added with no conversion to local space, unlike Unity, which
            // tracks the pointer in viewport coordinates from OnBeginDrag.
            if (!IsActive() || content == null || eventData.button != PointerEventData.InputButton.Left) return;
            Vector2 d = eventData.delta; if (!horizontal) d.x = 0f; if (!vertical) d.y = 0f;
            Move(content.anchoredPosition + d);
        }
    }
    public interface ILayoutElement { float preferredWidth { get; } float preferredHeight { get; } }
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        protected override void OnEnable() => LayoutRebuilder.MarkLayoutForRebuild(transform.parent as RectTransform);
        protected override void OnDisable() => LayoutRebuilder.MarkLayoutForRebuild(transform.parent as RectTransform);
    }
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        /// <summary>
        /// Setting childAlignment, or spacing and the expand and control flags below, marks no
        /// rebuild, unlike Unity's setters.
        /// </summary>
        public TextAnchor childAlignment { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        protected override void OnEnable() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        protected override void OnDisable() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        protected override void OnRectTransformDimensionsChange() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        protected virtual void OnTransformChildrenChanged() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        internal virtual Vector2 Arrange(bool apply) => rectTransform != null ? rectTransform.rect.size : Vector2.zero;
        internal List<RectTransform> Children()
        {
            var l = new List<RectTransform>();
            foreach (Transform t in transform) if (t is RectTransform r && t.gameObject.activeInHierarchy && !(t.GetComponent<LayoutElement>() is LayoutElement e && e.ignoreLayout && e.enabled)) l.Add(r);
            return l;
        }
        internal float Align(int axis) { int a = (int)childAlignment; return axis == 0 ? a % 3 * 0.5f : a / 3 * 0.5f; }
        internal static void SetChild(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.sizeDelta = new Vector2(w, h);
            // Children are placed from the group's top-left edge with no padding, unlike Unity,
            // which offsets by padding.
            r.anchoredPosition = new Vector2(x + w * r.pivot.x, -y - h * (1f - r.pivot.y));
        }
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract int Axis { get; }
        internal override Vector2 Arrange(bool apply)
        {
            var kids = Children();
            int ax = Axis, cross = 1 - ax;
            bool ctlA = ax == 0 ? childControlWidth : childControlHeight, ctlC = cross == 0 ? childControlWidth : childControlHeight;
            bool expA = ax == 0 ? childForceExpandWidth : childForceExpandHeight, expC = cross == 0 ? childForceExpandWidth : childForceExpandHeight;
            var inner = rectTransform.rect.size;
            var sizes = new List<Vector2>(); var flex = new List<float>(); float along = 0f, across = 0f, flexSum = 0f;
            foreach (var k in kids)
            {
                var s = LayoutRebuilder.Preferred(k);
                if (!ctlA) s[ax] = k.rect.size[ax];
                if (!ctlC) s[cross] = k.rect.size[cross];
                else if (expC) s[cross] = Mathf.Max(s[cross], inner[cross]);
                // The flexible share comes only from the force-expand flag; Unity also adds each
                // child's flexible size.
                float f = expA ? 1f : 0f;
                sizes.Add(s); flex.Add(f); flexSum += f; along += s[ax]; across = Mathf.Max(across, s[cross]);
            }
            if (kids.Count > 1) along += spacing * (kids.Count - 1);
            if (apply)
            {
                float extra = inner[ax] - along, pos = 0f, slot = 0f;
                if (extra > 0f && flexSum > 0f && ctlA) for (int i = 0; i < kids.Count; i++) { var s = sizes[i]; s[ax] += extra * flex[i] / flexSum; sizes[i] = s; }
                else if (extra > 0f && expA && kids.Count > 0) slot = extra / kids.Count;
                else if (extra > 0f) pos = extra * Align(ax);
                for (int i = 0; i < kids.Count; i++)
                {
                    var s = sizes[i]; var at = Vector2.zero;
                    at[ax] = pos + slot * Align(ax);
                    at[cross] = (inner[cross] - s[cross]) * Align(cross);
                    SetChild(kids[i], at.x, at.y, s.x, s.y); pos += s[ax] + spacing + slot;
                }
            }
            var total = Vector2.zero; total[ax] = along; total[cross] = across; return total;
        }
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Axis => 0; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Axis => 1; }
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        internal override Vector2 Arrange(bool apply)
        {
            var kids = Children(); int n = kids.Count;
            var inner = rectTransform.rect.size;
            int cols = constraint == Constraint.FixedColumnCount ? constraintCount : constraint == Constraint.FixedRowCount ? Mathf.CeilToInt(n / (float)Mathf.Max(1, constraintCount)) : Mathf.FloorToInt((inner.x + spacing.x + 0.001f) / (cellSize.x + spacing.x));
            cols = Mathf.Max(1, Mathf.Min(cols, Mathf.Max(1, n))); int rows = Mathf.Max(1, Mathf.CeilToInt(n / (float)cols));
            var used = new Vector2(cols * cellSize.x + (cols - 1) * spacing.x, rows * cellSize.y + (rows - 1) * spacing.y);
            if (apply) for (int i = 0; i < n; i++)
                {
                    int c = i % cols, r = i / cols;
                    SetChild(kids[i], (inner.x - used.x) * Align(0) + c * (cellSize.x + spacing.x), (inner.y - used.y) * Align(1) + r * (cellSize.y + spacing.y), cellSize.x, cellSize.y);
                }
            return used;
        }
    }
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        protected override void OnEnable() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        protected override void OnRectTransformDimensionsChange() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
    }
    public static class LayoutRebuilder
    {
        static readonly HashSet<RectTransform> s_Marked = new HashSet<RectTransform>();
        static bool s_Building;
        internal static Vector2 Preferred(RectTransform r)
        {
            var s = r.rect.size;
            var g = r.GetComponent<LayoutGroup>();
            if (g != null && g.enabled) s = g.Arrange(false);
            else foreach (var c in r.GetComponents<Component>())
                    if (c is ILayoutElement le && (!(c is Behaviour b) || b.enabled)) { s = new Vector2(le.preferredWidth, le.preferredHeight); break; }
            var e = r.GetComponent<LayoutElement>();
            if (e != null && e.enabled) { if (e.preferredWidth >= 0f) s.x = e.preferredWidth; if (e.preferredHeight >= 0f) s.y = e.preferredHeight; }
            return s;
        }
        static bool Active(Component c) => c is Behaviour b && b.isActiveAndEnabled;
        static void Fit(RectTransform r)
        {
            foreach (Transform t in r) if (t is RectTransform k && t.gameObject.activeInHierarchy) Fit(k);
            var f = r.GetComponent<ContentSizeFitter>();
            if (f == null || !f.enabled || (f.horizontalFit == ContentSizeFitter.FitMode.Unconstrained && f.verticalFit == ContentSizeFitter.FitMode.Unconstrained)) return;
            var p = Preferred(r);
            // MinSize is fitted to the preferred size here, whereas Unity uses the minimum size.
            if (f.horizontalFit != ContentSizeFitter.FitMode.Unconstrained) r.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, p.x);
            if (f.verticalFit != ContentSizeFitter.FitMode.Unconstrained) r.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, p.y);
        }
        static void ArrangeDown(RectTransform r)
        {
            var g = r.GetComponent<LayoutGroup>();
            if (g != null && g.enabled) g.Arrange(true);
            foreach (Transform t in r) if (t is RectTransform k && t.gameObject.activeInHierarchy) ArrangeDown(k);
        }
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            bool was = s_Building; s_Building = true;
            try { for (int pass = 0; pass < 2; pass++) { Fit(layoutRoot); ArrangeDown(layoutRoot); } }
            finally { s_Building = was; }
        }
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || s_Building || !rect.gameObject.activeInHierarchy) return;
            var root = rect; bool valid = Active(rect.GetComponent<LayoutGroup>()) || Active(rect.GetComponent<ContentSizeFitter>());
            for (var p = root.parent as RectTransform; p != null && Active(p.GetComponent<LayoutGroup>()); p = p.parent as RectTransform) { root = p; valid = true; }
            if (!valid) return;
            s_Marked.Add(root); CanvasUpdateRegistry.Touch();
        }
        internal static void RebuildMarked()
        {
            if (s_Marked.Count == 0) return;
            var l = new List<RectTransform>(s_Marked); s_Marked.Clear();
            foreach (var r in l) if (r != null && r.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate(r);
        }
    }
    /// <summary>
    /// With an empty body this raycaster finds no graphics for the EventSystem, unlike Unity's,
    /// which hit-tests the canvas.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
    public class CanvasUpdateRegistry
    {
        static CanvasUpdateRegistry s_Instance;
        public static CanvasUpdateRegistry instance => s_Instance ?? (s_Instance = new CanvasUpdateRegistry());
        protected CanvasUpdateRegistry() { }
        internal static void Touch() { Canvas.willRenderCanvases -= instance.PerformUpdate; Canvas.willRenderCanvases += instance.PerformUpdate; }
        private void PerformUpdate() => LayoutRebuilder.RebuildMarked();
    }
}
