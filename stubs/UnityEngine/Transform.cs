// Stand-in for the game engine (UnityEngine): Transform and RectTransform (hierarchy, local/world pose, anchored rects).
using System;
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    /// <summary>
    /// Keeps the parent/child tree and local pose in plain fields and recomputes world values on
    /// each read by walking up the parents, while RectTransform derives its rect from anchors,
    /// pivot and sizeDelta and reports size changes through EngineLoop.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform() { }
        public bool hasChanged { get; set; } = true;
        public virtual Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; hasChanged = true; } }
        public virtual Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position { get => m_Parent != null ? m_Parent.TransformPoint(localPosition) : localPosition; set => localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => m_Parent != null ? m_Parent.rotation * localRotation : localRotation; set => localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value; }
        /// <summary>
        /// Multiplies scales per axis and ignores parent rotation, unlike Unity, which derives
        /// lossyScale from the full world matrix. The two differ once a rotated child sits under a
        /// parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, localScale) : localScale;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 TransformPoint(Vector3 p) { var v = localRotation * Vector3.Scale(localScale, p) + localPosition; return m_Parent != null ? m_Parent.TransformPoint(v) : v; }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition); var s = localScale;
            return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        }
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 p) => LookAt(p, Vector3.up);
        public void LookAt(Vector3 p, Vector3 up) { var d = p - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, up); }
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) { if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds"); return m_Children[index]; }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent || m_Destroyed) return;
            for (var t = p; t != null; t = t.m_Parent) if (t == this) { Debug.LogError("Cannot parent a transform to itself or a child."); return; }
            bool was = m_GameObject.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                var ps = m_Parent != null ? m_Parent.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
            }
            bool now = m_GameObject.activeInHierarchy;
            if (!was && now) EngineLoop.Activate(m_GameObject); else if (was && !now) EngineLoop.Deactivate(m_GameObject, true);
            EngineLoop.SendHierarchyMessage(this);
        }
        internal void SetParentRaw(Transform p)
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this); else EngineLoop.RemoveRoot(m_GameObject);
            m_Parent = p;
            if (p != null) { p.m_Children.Add(this); m_GameObject.m_DontDestroy = false; } else EngineLoop.AddRoot(m_GameObject);
            hasChanged = true;
        }
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : EngineLoop.RootIndex(m_GameObject);
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) { EngineLoop.SetRootIndex(m_GameObject, index); return; }
            var s = m_Parent.m_Children; s.Remove(this); s.Insert(Math.Clamp(index, 0, s.Count), this);
            EngineLoop.SendChildrenChanged(m_Parent);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part == "") continue;
                if (part == "..") { t = t.m_Parent; if (t == null) return null; continue; }
                Transform f = null; foreach (var c in t.m_Children) if (c.m_GameObject.name == part && !c.m_Destroyed) { f = c; break; }
                if (f == null) return null; t = f;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (var c in m_Children.ToArray()) c.SetParent(null, true); }
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100, 100), m_AnchoredPosition;
        public RectTransform() { }
        internal Rect m_SentRect; internal bool m_SentValid;
        void Changed() { hasChanged = true; CheckDimensions(); }
        internal void CheckDimensions() { if (m_GameObject == null || !m_GameObject.activeInHierarchy) return; var r = rect; if (m_SentValid && r == m_SentRect) return; m_SentRect = r; m_SentValid = true; EngineLoop.SendDimensionsChanged(this); }
        public Vector2 anchorMin { get => m_AnchorMin; set { if (m_AnchorMin != value) { m_AnchorMin = value; Changed(); } } }
        public Vector2 anchorMax { get => m_AnchorMax; set { if (m_AnchorMax != value) { m_AnchorMax = value; Changed(); } } }
        public Vector2 pivot { get => m_Pivot; set { if (m_Pivot != value) { m_Pivot = value; Changed(); } } }
        public Vector2 sizeDelta { get => RootCanvas() != null ? rect.size : m_SizeDelta; set { if (m_SizeDelta != value) { m_SizeDelta = value; Changed(); } } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; hasChanged = true; } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var o = value - offsetMin; sizeDelta -= o; anchoredPosition += Vector2.Scale(o, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var o = value - offsetMax; sizeDelta += o; anchoredPosition += Vector2.Scale(o, pivot); }
        }
        Canvas RootCanvas()
        {
            if (m_Parent is RectTransform || m_GameObject == null) return null;
            var c = m_GameObject.GetComponent<Canvas>();
            return c != null && c.renderMode != RenderMode.WorldSpace ? c : null;
        }
        Rect ParentRect => m_Parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                var cv = RootCanvas();
                Vector2 size;
                if (cv != null) { float s = cv.scaleFactor <= 0 ? 1 : cv.scaleFactor; size = new Vector2(Screen.width / s, Screen.height / s); }
                else { var pr = ParentRect; size = Vector2.Scale(pr.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta; }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }
        Vector2 AnchorReference { get { var pr = ParentRect; var a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot); return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y); } }
        public override Vector3 localPosition
        {
            get
            {
                var cv = RootCanvas();
                if (cv != null) { var r = rect; float s = cv.scaleFactor <= 0 ? 1 : cv.scaleFactor; return new Vector3(-r.x * s, -r.y * s, 0); }
                var p = AnchorReference + m_AnchoredPosition; return new Vector3(p.x, p.y, m_LocalPosition.z);
            }
            set { m_AnchoredPosition = (Vector2)value - AnchorReference; m_LocalPosition.z = value.z; hasChanged = true; }
        }
        public override Vector3 localScale
        {
            get { var cv = RootCanvas(); if (cv != null) { float s = cv.scaleFactor <= 0 ? 1 : cv.scaleFactor; return new Vector3(s, s, s); } return m_LocalScale; }
            set { m_LocalScale = value; hasChanged = true; }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis; var sd = m_SizeDelta; sd[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]); sizeDelta = sd;
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect; float z = 0;
            corners[0] = new Vector3(r.xMin, r.yMin, z); corners[1] = new Vector3(r.xMin, r.yMax, z); corners[2] = new Vector3(r.xMax, r.yMax, z); corners[3] = new Vector3(r.xMax, r.yMin, z);
        }
        public void GetWorldCorners(Vector3[] corners) { GetLocalCorners(corners); for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]); }
    }
}
