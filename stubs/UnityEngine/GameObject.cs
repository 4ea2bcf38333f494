// Stand-in for the game engine (UnityEngine): GameObject, its components and activation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_Active = true, m_DontDestroy;
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => t == typeof(RectTransform));
            var tr = rect ? new RectTransform() : new Transform();
            tr.m_GameObject = this; m_Components.Add(tr);
            EngineLoop.AddRoot(this);
            if (components != null) foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        internal GameObject(GameObject s) { name = s.name; m_Active = s.m_Active; layer = s.layer; tag = s.tag; isStatic = s.isStatic; hideFlags = s.hideFlags; }
        public Transform transform => m_Components.Count > 0 ? (Transform)m_Components[0] : null;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and reports an error for other
        /// values.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag compares it as plain text; Unity
        /// reports an error for a tag that is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public Scene scene => EngineLoop.SceneOf(this);
        public bool activeSelf => m_Active;
        public bool activeInHierarchy { get { for (var t = transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_Active) return false; return !m_Destroyed; } }
        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (!was && activeInHierarchy) EngineLoop.Activate(this);
            else if (was && !value) EngineLoop.Deactivate(this, true);
        }
        public static GameObject CreatePrimitive(PrimitiveType type) { var g = new GameObject(type.ToString()); g.AddComponent<MeshFilter>(); g.AddComponent<MeshRenderer>(); if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>(); else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) g.AddComponent<CapsuleCollider>(); else if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>(); else g.AddComponent<MeshCollider>(); return g; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => EngineLoop.AddComponent(this, componentType);
        internal IEnumerable<Component> Live => m_Components.Where(c => !c.m_Destroyed);
        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_Components) if (!c.m_Destroyed) for (var t = c.GetType(); t != null; t = t.BaseType) if (t.Name == type || t.FullName == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Live.OfType<T>()); }
        IEnumerable<GameObject> Down(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var st = new Stack<GameObject>(); st.Push(this);
            while (st.Count > 0)
            {
                var g = st.Pop(); if (g.m_Destroyed) continue; if (!includeInactive && !g.m_Active) continue;
                yield return g;
                var ch = g.transform.m_Children; for (int i = ch.Count - 1; i >= 0; i--) st.Push(ch[i].m_GameObject);
            }
        }
        IEnumerable<GameObject> Up(bool includeInactive) { for (var t = transform; t != null; t = t.m_Parent) if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in Down(includeInactive)) if (g.TryGetComponent<T>(out var c)) return c; return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Down(includeInactive).SelectMany(g => g.Live.OfType<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var g in Up(includeInactive)) if (g.TryGetComponent<T>(out var c)) return c; return default; }
        public T[] GetComponentsInParent<T>(bool includeInactive) => Up(includeInactive).SelectMany(g => g.Live.OfType<T>()).ToArray();
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            foreach (var r in EngineLoop.Roots())
            {
                if (!r.activeInHierarchy) continue;
                if (path == r.name) return r;
                if (path.StartsWith(r.name + "/")) { var t = r.transform.Find(path.Substring(r.name.Length + 1)); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
            }
            if (name.StartsWith("/") || path.Contains('/')) return null;
            foreach (var r in EngineLoop.Roots()) foreach (var g in r.Down(false)) if (g.name == path) return g;
            return null;
        }
    }
}
