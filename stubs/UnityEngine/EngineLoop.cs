// Stand-in for the game engine (UnityEngine): EngineLoop, the host's handle on the engine (frames, input, scenes, lifecycle).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public static class EngineLoop
    {
#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init() => AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            var n = new AssemblyName(e.Name).Name;
            return n.StartsWith("UnityEngine.") && n.EndsWith("Module") || n == "UnityEngine.UI" || n == "Unity.TextMeshPro" ? typeof(EngineLoop).Assembly : null;
        };
        static readonly List<GameObject> s_Roots = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_Destroy = new List<(Object, float)>();
        static readonly List<Object> s_Assets = new List<Object>();
        class Inv { public MonoBehaviour Owner; public string Name; public float At, Rate; }
        static readonly List<Inv> s_Invokes = new List<Inv>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();
        static bool s_EndOfFrame;
        static float s_FixedAcc;
        static readonly List<Action> s_Later = new List<Action>();
        internal static void Later(Action a) => s_Later.Add(a);
        internal static void Safe(Delegate d, params object[] args)
        {
            if (d == null) return;
            foreach (var h in d.GetInvocationList()) { try { h.DynamicInvoke(args); } catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); } catch (Exception ex) { Debug.LogException(ex); } }
        }
        internal static void RunLater() { var l = s_Later.ToArray(); s_Later.Clear(); foreach (var a in l) { try { a(); } catch (Exception ex) { Debug.LogException(ex); } } }
        public static string ActiveScene { get; private set; } = "start";
        public static event Action<string> SceneLoaded;
        public static readonly List<string> LogLines = new List<string>();
        public static bool EchoErrors = true;
        public static IEnumerable<GameObject> Roots() => s_Roots.Where(g => !g.m_Destroyed).ToArray();
        internal static void AddRoot(GameObject g) { if (!s_Roots.Contains(g)) s_Roots.Add(g); }
        internal static void RemoveRoot(GameObject g) => s_Roots.Remove(g);
        internal static int RootIndex(GameObject g) => s_Roots.IndexOf(g);
        internal static void SetRootIndex(GameObject g, int i) { s_Roots.Remove(g); s_Roots.Insert(Math.Clamp(i, 0, s_Roots.Count), g); }
        internal static Scene SceneOf(GameObject g) => g.transform.root.gameObject.m_DontDestroy ? new Scene("DontDestroyOnLoad", -1) : SceneManager.GetActiveScene();
        internal static void RegisterAsset(Object o) { if (s_Assets.Count >= 4096 && s_Assets.Count % 1024 == 0) s_Assets.RemoveAll(a => a.m_Destroyed); s_Assets.Add(o); }
        static IEnumerable<GameObject> AllObjects() { var st = new Stack<GameObject>(Roots().Reverse()); while (st.Count > 0) { var g = st.Pop(); if (g.m_Destroyed) continue; yield return g; var ch = g.transform.m_Children; for (int i = ch.Count - 1; i >= 0; i--) st.Push(ch[i].m_GameObject); } }
        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (var g in AllObjects().ToArray())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.m_Components.ToArray()) if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }
        internal static IEnumerable<Object> FindAll(Type type)
        {
            foreach (var o in FindObjects(type, true)) yield return o;
            foreach (var o in s_Assets.ToArray()) if (!o.m_Destroyed && type.IsInstanceOfType(o)) yield return o;
        }
        // ---- messages
        internal static MethodInfo FindMethod(Type t, string name, int argc)
        {
            var key = (t, name, argc);
            if (s_Methods.TryGetValue(key, out var m)) return m;
            for (var bt = t; bt != null && bt != typeof(MonoBehaviour) && m == null; bt = bt.BaseType)
                m = bt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc && !x.IsGenericMethodDefinition);
            return s_Methods[key] = m;
        }
        internal static object Call(Component c, MethodInfo m, object[] args = null)
        {
            try { var r = m.Invoke(c, args); if (r is IEnumerator e && c is MonoBehaviour mb && mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy) StartCoroutine(mb, e); return r; }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, c); return null; }
        }
        static void Message(Component c, string name) { if (c is MonoBehaviour && !c.m_Destroyed) { var m = FindMethod(c.GetType(), name, 0); if (m != null) Call(c, m); } }
        internal static void SendHierarchyMessage(Transform t) { foreach (var c in t.m_GameObject.m_Components.ToArray()) Message(c, "OnTransformParentChanged"); if (t.m_Parent != null) SendChildrenChanged(t.m_Parent); }
        internal static void SendChildrenChanged(Transform p) { foreach (var c in p.m_GameObject.m_Components.ToArray()) Message(c, "OnTransformChildrenChanged"); }
        internal static void SendDimensionsChanged(RectTransform t) { if (t.m_GameObject == null || !t.m_GameObject.activeInHierarchy) return; foreach (var c in t.m_GameObject.m_Components.ToArray()) Message(c, "OnRectTransformDimensionsChange"); }
        // ---- components and activation
        internal static Component AddComponent(GameObject g, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface) { Debug.LogError("AddComponent asking for invalid type " + type); return null; }
            if (g.m_Destroyed) return null;
            if (type == typeof(RectTransform)) return ToRect(g);
            if (type == typeof(Transform)) return g.transform;
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && g.GetComponent(type) != null) { Debug.LogWarning("Can't add component '" + type.Name + "' because it is already present"); return null; }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (rt != null && g.GetComponent(rt) == null && !rt.IsAbstract) AddComponent(g, rt);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = g; g.m_Components.Add(c);
            if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
            if (g.activeInHierarchy) { Awake(c); if (c is Behaviour b && b.m_Enabled && !c.m_Destroyed) EnableComponent(b); }
            return c;
        }
        static RectTransform ToRect(GameObject g)
        {
            if (g.transform is RectTransform r0) return r0;
            var old = g.transform; var r = new RectTransform { m_GameObject = g, m_LocalPosition = old.m_LocalPosition, m_LocalRotation = old.m_LocalRotation, m_LocalScale = old.m_LocalScale, m_Parent = old.m_Parent, m_Children = old.m_Children };
            r.m_AnchoredPosition = old.m_LocalPosition;
            if (old.m_Parent != null) { var s = old.m_Parent.m_Children; s[s.IndexOf(old)] = r; }
            foreach (var ch in r.m_Children) ch.m_Parent = r;
            g.m_Components[0] = r; old.m_Destroyed = true; old.m_Children = new List<Transform>();
            return r;
        }
        static void Awake(Component c) { if (c.m_Awoken) return; c.m_Awoken = true; Message(c, "Awake"); }
        internal static void EnableComponent(Behaviour b) { if (b.m_EnableCalled || b.m_Destroyed) return; Awake(b); b.m_EnableCalled = true; Message(b, "OnEnable"); }
        internal static void DisableComponent(Behaviour b) { if (!b.m_EnableCalled) return; b.m_EnableCalled = false; Message(b, "OnDisable"); }
        internal static void Activate(GameObject g)
        {
            if (g.m_Destroyed || !g.activeInHierarchy) return;
            foreach (var c in g.m_Components.ToArray()) { if (c.m_Destroyed || !g.activeInHierarchy) continue; Awake(c); if (c is Behaviour b && b.m_Enabled && g.activeInHierarchy) EnableComponent(b); }
            foreach (var ch in g.transform.m_Children.ToArray()) if (ch.m_GameObject.m_Active) Activate(ch.m_GameObject);
        }
        internal static void Deactivate(GameObject g, bool root)
        {
            if (g.m_Destroyed || (!root && !g.m_Active)) return;
            foreach (var c in g.m_Components.ToArray()) { if (c is Behaviour b) DisableComponent(b); if (c is MonoBehaviour mb) StopCoroutines(mb, x => true); }
            foreach (var ch in g.transform.m_Children.ToArray()) Deactivate(ch.m_GameObject, false);
        }
        // ---- cloning
        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component, Component)>();
            GameObject Make(GameObject s, Transform parent)
            {
                var g = new GameObject(s);
                map[s] = g;
                var st = s.transform; var t = (Transform)st.MemberwiseCloneInternal();
                t.m_GameObject = g; t.m_Parent = parent; t.m_Children = new List<Transform>(); t.m_Destroyed = false; t.NewId();
                g.m_Components.Add(t); map[st] = t; if (parent != null) parent.m_Children.Add(t);
                foreach (var c in s.m_Components.Skip(1).Where(x => !x.m_Destroyed).ToArray())
                {
                    var k = (Component)c.MemberwiseCloneInternal(); k.m_GameObject = g; k.m_Awoken = k.m_EnableCalled = k.m_Started = false; k.NewId();
                    g.m_Components.Add(k); map[c] = k; pairs.Add((c, k)); if (k is MonoBehaviour mb) s_Behaviours.Add(mb);
                }
                foreach (var ch in st.m_Children.ToArray()) if (!ch.m_Destroyed) Make(ch.m_GameObject, t);
                return g;
            }
            var root = Make(src, null);
            foreach (var (_, k) in pairs) Remap(k, map);
            return root;
        }
        static void Remap(object k, Dictionary<Object, Object> map)
        {
            for (var t = k.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity's Instantiate copies only serialized fields, but here every field has
                    // already been cloned. UnityEvent fields come back as new empty events and
                    // lose the persistent listeners Unity would copy. Delegates are cleared.
                    // Dictionary and HashSet fields become copies of the source's. Arrays and
                    // List<T> fields are copied, with references to cloned objects pointed at
                    // their clones. Any other field keeps the source's value.
                    if (f.IsInitOnly && !f.FieldType.IsClass) continue;
                    var v = f.GetValue(k);
                    if (v == null) continue;
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(k, n); }
                    else if (v is UnityEventBase) f.SetValue(k, Activator.CreateInstance(v.GetType(), true));
                    else if (v is Delegate) f.SetValue(k, null);
                    else if (v.GetType().IsGenericType && (v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>) || v.GetType().GetGenericTypeDefinition() == typeof(HashSet<>))) f.SetValue(k, Activator.CreateInstance(v.GetType(), v));
                    else if (v is Array a && !f.FieldType.GetElementType().IsValueType) { var na = (Array)a.Clone(); for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e && map.TryGetValue(e, out var n)) na.SetValue(n, i); f.SetValue(k, na); }
                    else if (v is Array a2) f.SetValue(k, a2.Clone());
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)) { var nl = (IList)Activator.CreateInstance(v.GetType()); foreach (var e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e); f.SetValue(k, nl); }
                }
        }
        // ---- destroy
        internal static void ScheduleDestroy(Object o, float t) { if (!s_Destroy.Any(d => ReferenceEquals(d.obj, o))) s_Destroy.Add((o, t > 0 ? Time.time + t : -1f)); }
        internal static void DestroyNow(Object o)
        {
            if (o.m_Destroyed) return;
            if (o is GameObject g)
            {
                if (g.activeInHierarchy) Deactivate(g, true);
                DestroyTree(g);
                if (g.transform.m_Parent != null) { var p = g.transform.m_Parent; p.m_Children.Remove(g.transform); SendChildrenChanged(p); } else s_Roots.Remove(g);
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (o is Component c)
            {
                if (c is Behaviour b) DisableComponent(b);
                if (c is MonoBehaviour mb) { StopCoroutines(mb, x => true); CancelInvoke(mb, null); }
                if (c.m_Awoken) Message(c, "OnDestroy");
                c.m_Destroyed = true; c.m_GameObject?.m_Components.Remove(c); if (c is MonoBehaviour m2) s_Behaviours.Remove(m2);
            }
            else o.m_Destroyed = true;
        }
        static void DestroyTree(GameObject g)
        {
            foreach (var c in g.m_Components.ToArray()) { if (c is MonoBehaviour mb) { StopCoroutines(mb, x => true); CancelInvoke(mb, null); } if (c.m_Awoken) Message(c, "OnDestroy"); }
            foreach (var ch in g.transform.m_Children.ToArray()) DestroyTree(ch.m_GameObject);
            foreach (var c in g.m_Components) { c.m_Destroyed = true; if (c is MonoBehaviour mb) s_Behaviours.Remove(mb); }
            g.m_Destroyed = true;
        }
        // ---- coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            var co = new Coroutine { Owner = owner };
            co.Stack.Push(e); s_Coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var c in s_Coroutines.ToArray()) if (c.Owner == owner && !c.Done && which(c)) { c.Done = true; s_Coroutines.Remove(c); }
        }
        static void Step(Coroutine co)
        {
            co.Wait = null;
            while (!co.Done)
            {
                if (co.Stack.Count == 0) { co.Done = true; break; }
                var top = co.Stack.Peek(); bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, co.Owner); co.Done = true; break; }
                if (co.Done) break;
                if (!moved) { co.Stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator ne && !(cur is CustomYieldInstruction)) { co.Stack.Push(ne); continue; }
                co.Wait = cur ?? Wait0; co.WaitFrame = Time.frameCount;
                if (cur is WaitForSeconds ws) co.WaitUntil = Time.time + ws.m_Seconds;
                break;
            }
            if (co.Done) s_Coroutines.Remove(co);
        }
        static readonly object Wait0 = new object();
        static bool Ready(Coroutine co, bool eof)
        {
            var w = co.Wait;
            if (w is WaitForEndOfFrame) return eof && (s_EndOfFrame);
            if (eof) return false;
            if (w is WaitForSeconds) return Time.time >= co.WaitUntil && Time.frameCount > co.WaitFrame;
            if (w is Coroutine c) return c.Done;
            if (w is CustomYieldInstruction cy) return Time.frameCount > co.WaitFrame && !cy.keepWaiting;
            if (w is AsyncOperation ao) return ao.isDone;
            return Time.frameCount > co.WaitFrame;
        }
        static void RunCoroutines(bool eof)
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.Done) continue;
                var o = co.Owner; if (o == null || o.m_Destroyed || !o.m_GameObject.activeInHierarchy) { co.Done = true; s_Coroutines.Remove(co); continue; }
                if (Ready(co, eof)) Step(co);
            }
        }
        // ---- invoke
        internal static void AddInvoke(MonoBehaviour mb, string name, float t, float rate) => s_Invokes.Add(new Inv { Owner = mb, Name = name, At = Time.time + t, Rate = rate });
        internal static void CancelInvoke(MonoBehaviour mb, string name) => s_Invokes.RemoveAll(i => i.Owner == mb && (name == null || i.Name == name));
        static void RunInvokes()
        {
            foreach (var i in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(i) || Time.time < i.At) continue;
                if (i.Owner == null || i.Owner.m_Destroyed) { s_Invokes.Remove(i); continue; }
                if (i.Rate > 0) i.At += i.Rate; else s_Invokes.Remove(i);
                if (!i.Owner.m_GameObject.activeInHierarchy) continue;
                var m = FindMethod(i.Owner.GetType(), i.Name, 0); if (m != null) Call(i.Owner, m); else Debug.LogError("Trying to Invoke method: " + i.Owner.GetType().Name + "." + i.Name + " couldn't be called.");
            }
        }
        // ---- the frame
        public static void Frame(float dt = 1f / 60f)
        {
            try
            {
                Time.Advance(dt);
                var beh = s_Behaviours.ToArray();
                foreach (var b in beh) if (!b.m_Destroyed && !b.m_Started && b.isActiveAndEnabled) { b.m_Started = true; Message(b, "Start"); }
                // Catch-up is capped at five FixedUpdate steps per frame, and the next line drops
                // any backlog left over; Unity limits catch-up through Time.maximumDeltaTime
                // instead.
                int steps = 0; for (s_FixedAcc += Time.deltaTime; s_FixedAcc >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0 && steps++ < 5; s_FixedAcc -= Time.fixedDeltaTime)
                    foreach (var b in beh) if (!b.m_Destroyed && b.m_Started && b.isActiveAndEnabled) Message(b, "FixedUpdate");
                if (s_FixedAcc >= Time.fixedDeltaTime) s_FixedAcc = 0;
                foreach (var b in beh) if (!b.m_Destroyed && b.m_Started && b.isActiveAndEnabled) Message(b, "Update");
                RunInvokes();
                RunCoroutines(false);
                foreach (var b in beh) if (!b.m_Destroyed && b.m_Started && b.isActiveAndEnabled) Message(b, "LateUpdate");
                RunLater();
                foreach (var g in AllObjects().ToArray()) if (g.transform is RectTransform rt && g.activeInHierarchy) rt.CheckDimensions();
                Canvas.RaiseWillRender();
                foreach (var cam in Camera.allCameras.OrderBy(c => c.depth)) { try { cam.Render(); } catch (Exception ex) { Debug.LogException(ex); } }
                s_EndOfFrame = true; RunCoroutines(true); s_EndOfFrame = false;
                // Pending Destroy calls are carried out only here, after the cameras have rendered
                // and the end-of-frame coroutines have run; Unity carries them out after the
                // Update loop and before rendering.
                FlushDestroys();
            }
            finally { Input.EndFrame(); }
        }
        static void FlushDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = s_Destroy.Where(d => d.at < 0 || Time.time >= d.at).ToList();
                if (due.Count == 0) break;
                foreach (var d in due) { s_Destroy.Remove(d); if (!d.obj.m_Destroyed) DestroyNow(d.obj); }
            }
        }
        // ---- input
        public static void KeyDown(KeyCode k) => Input.Press(k, true);
        public static void KeyUp(KeyCode k) => Input.Press(k, false);
        public static void Mouse(Vector3 pos) => Input.MoveMouse(pos);
        public static void MouseButton(int b, bool down) => Input.Press(KeyCode.Mouse0 + b, down);
        public static void Scroll(float y) => Input.s_Scroll = new Vector2(0, y);
        public static void AxisSet(string axis, float v) => Input.s_Axes[axis] = v;
        public static void TypeText(string s) => Input.s_InputString += s;
        // ---- scenes and reset
        public static void LoadScene(string name)
        {
            // The scene change is synchronous: old roots are destroyed and SceneLoaded is raised
            // before this returns. Unity's SceneManager.LoadScene finishes loading on the next
            // frame.
            foreach (var r in Roots().ToArray()) if (!r.m_DontDestroy) DestroyNow(r);
            ActiveScene = name; SceneManager.NextScene();
            Safe(SceneLoaded, name);
        }
        public static void Reset()
        {
            foreach (var r in Roots().ToArray()) if (!r.m_Destroyed) { try { DestroyNow(r); } catch (Exception ex) { Debug.LogException(ex); } }
            s_Later.Clear(); PlayerPrefs.ResetAll(); s_Roots.Clear(); s_Behaviours.Clear(); s_Coroutines.Clear(); s_Destroy.Clear(); s_Invokes.Clear();
            foreach (var o in s_Assets) o.m_Destroyed = true;
            s_Assets.Clear(); LogLines.Clear(); ActiveScene = "start"; SceneLoaded = null;
            s_FixedAcc = 0; Time.ResetAll(); Input.ResetAll(); Screen.ResetAll(); SceneManager.ResetAll(); Canvas.ResetAll(); Camera.ResetAll(); AudioListener.volume = 1f; Application.ResetAll(); Shader.ResetAll(); Cursor.ResetAll();
        }
    }
}
