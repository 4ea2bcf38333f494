// Stand-in for the game (assembly_valheim): a small shared helper that builds the GUI classes' named children.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
/// <summary>
/// Creates named RectTransform children and common UI controls in code for the GUI classes. Objects
/// asked for as inactive inside Build stay active until its delegate returns and are switched off
/// then. This matters because Unity runs Awake on a component added under an inactive object only
/// once that object is activated. A BuildUi added under a hidden parent therefore has its fields
/// set at once.
/// </summary>
public static class GuiKit
{
    private static readonly List<GameObject> s_pending = new List<GameObject>();
    private static int s_depth;
    public static void Build(Action build)
    {
        int mark = s_pending.Count;
        s_depth++;
        try { build(); }
        finally
        {
            s_depth--;
            for (int i = s_pending.Count - 1; i >= mark; i--) { if (s_pending[i] != null) s_pending[i].SetActive(false); s_pending.RemoveAt(i); }
        }
    }
    private static void Off(GameObject go) { if (s_depth > 0) s_pending.Add(go); else go.SetActive(false); }
    public static GameObject Go(Transform parent, string name, bool active = true)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        if (!active) Off(go);
        return go;
    }
    public static RectTransform Rt(Transform parent, string name, bool active = true) => (RectTransform)Go(parent, name, active).transform;
    public static T Add<T>(Transform parent, string name, bool active = true) where T : Component
    {
        var c = Go(parent, name).AddComponent<T>();
        if (!active) Off(c.gameObject);
        return c;
    }
    public static Image Img(Transform parent, string name, bool active = true) => Add<Image>(parent, name, active);
    public static TextMeshProUGUI Text(Transform parent, string name, string text = "", bool active = true)
    {
        var t = Add<TextMeshProUGUI>(parent, name, active);
        t.text = Localization.instance.Localize(text);
        return t;
    }
    public static Button Button(Transform parent, string name, UnityAction click, string label = null)
    {
        var img = Img(parent, name);
        var b = img.gameObject.AddComponent<Button>();
        b.targetGraphic = img;
        if (click != null) b.onClick.AddListener(click);
        if (label != null) Text(b.transform, "Text", label);
        return b;
    }
    public static Toggle Toggle(Transform parent, string name, bool on = false)
    {
        var img = Img(parent, name);
        var t = img.gameObject.AddComponent<Toggle>();
        t.targetGraphic = img;
        t.graphic = Img(t.transform, "Checkmark");
        t.isOn = on;
        return t;
    }
    public static Slider Slider(Transform parent, string name, float min = 0f, float max = 1f, float value = 0f)
    {
        var s = Add<Slider>(parent, name);
        s.minValue = min; s.maxValue = max; s.value = value;
        return s;
    }
    public static TMP_InputField Input(Transform parent, string name, string text = "")
    {
        var img = Img(parent, name);
        var f = img.gameObject.AddComponent<TMP_InputField>();
        f.textComponent = Text(f.transform, "Text");
        f.text = text;
        return f;
    }
    public static ScrollRect Scroll(Transform parent, string name, out RectTransform content)
    {
        var s = Add<ScrollRect>(parent, name);
        var view = Rt(s.transform, "Viewport");
        content = Rt(view, "Content");
        s.viewport = view; s.content = content;
        return s;
    }
    public static Transform Path(Transform root, string path)
    {
        Transform t = root;
        foreach (var part in path.Split('/'))
        {
            var c = t.Find(part);
            t = c != null ? c : Go(t, part).transform;
        }
        return t;
    }
    public static void Clear(Transform t)
    {
        for (int i = t.childCount - 1; i >= 0; i--) { var c = t.GetChild(i); c.SetParent(null, false); UnityEngine.Object.Destroy(c.gameObject); }
    }
    private static int s_escapeFrame = -1;
    internal static void Reset() => s_escapeFrame = -1;
    public static bool Escape()
    {
        if (s_escapeFrame == Time.frameCount || !ZInput.GetKeyDown(KeyCode.Escape)) return false;
        s_escapeFrame = Time.frameCount;
        return true;
    }
    public static T Size<T>(T c, float w, float h) where T : Component { ((RectTransform)c.transform).sizeDelta = new Vector2(w, h); return c; }
}
