// Stand-in for RuneheimCore: the plug-in, RhPad, RhKeys, RhLoc/RhLocText, RhServer, RhTheme, RhCompendium, RhLoading, Tweak.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace RuneheimCore
{
    [BepInPlugin("welnelix.runeheimcore", "Runeheim Core", "1.3.5")]
    public class RuneheimCorePlugin : BaseUnityPlugin
    {
        private void Awake() { RhPad.Reset(); RhServer.Watched.Clear(); RhServer.IsAdmin = true; }
        private void Update() => RhPad.Tick();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TweakAttribute : Attribute
    {
        public string Id;
        public TweakAttribute(string id) { Id = id; }
    }

    public static class RhKeys
    {
        public static bool Fired(ConfigEntry<KeyboardShortcut> e)
        {
            if (e == null) return false;
            var k = e.Value;
            return k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey) && k.Modifiers.All(Input.GetKey);
        }
    }

    public static class RhServer
    {
        public static readonly List<ConfigFile> Watched = new List<ConfigFile>();
        public static bool IsAdmin { get; set; } = true;
        public static void Watch(ConfigFile c) { if (c != null && !Watched.Contains(c)) Watched.Add(c); }
    }

    public static class RhLoc
    {
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        public static readonly List<string> Folders = new List<string>();
        static string chosen, last;
        static int version;
        public static int Version { get { var l = Language; if (l != last) { last = l; version++; } return version; } }
        public static string Language { get => chosen ?? Localization.instance.GetSelectedLanguage() ?? "English"; set { chosen = value; version++; } }
        public static bool Active => Language != "English" && tables.TryGetValue(Language, out var t) && t.Count > 0;
        public static void AddFolder(string dir)
        {
            if (string.IsNullOrEmpty(dir) || Folders.Contains(dir)) return;
            Folders.Add(dir);
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir, "*.json"))
            {
                var lang = Path.GetFileNameWithoutExtension(f);
                if (!tables.TryGetValue(lang, out var t)) tables[lang] = t = new Dictionary<string, string>();
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f))) t[kv.Key] = kv.Value;
            }
            version++;
        }
        public static string T(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            return tables.TryGetValue(Language, out var t) && t.TryGetValue(key, out var s) ? s : key;
        }
        public static void Fit(TMP_Text t, float size)
        {
            if (t == null) return;
            t.enableAutoSizing = true;
            t.fontSizeMax = size;
            t.fontSizeMin = Mathf.Min(size, Mathf.Max(8f, size * 0.6f));
        }
    }

    public class RhLocText : MonoBehaviour
    {
        public string Key;
        TMP_Text text;
        string shown;
        int version = -1;
        private void LateUpdate()
        {
            if (text == null && (text = GetComponent<TMP_Text>()) == null) return;
            if (text.text != shown) { Key = text.text; version = -1; }
            if (version == RhLoc.Version) return;
            version = RhLoc.Version;
            shown = RhLoc.T(Key);
            if (text.text != shown) text.text = shown;
        }
    }

    public static class RhTheme
    {
        public enum Look { Standard, Spirit, Vaulted }
        public static readonly HashSet<Transform> Never = new HashSet<Transform>();
        public static readonly HashSet<Transform> Tagged = new HashSet<Transform>();
        public static readonly List<GameObject> Wanted = new List<GameObject>();
        public static Look Current;
        public static Color Hover, Rest, Muted, Panel;
        public static Color? Frame, Stone;
        public static TMP_FontAsset Heading, Body;
        public static int Version { get; private set; }
        public static bool IsNever(Transform t)
        {
            for (; t != null; t = t.parent) if (Never.Contains(t)) return true;
            return false;
        }
        public static bool IsTagged(Transform t) => t != null && Tagged.Contains(t);
        public static void Publish(Look look, Color hover, Color rest, Color muted, Color panel, TMP_FontAsset heading, TMP_FontAsset body)
        {
            Current = look; Hover = hover; Rest = rest; Muted = muted; Panel = panel; Heading = heading; Body = body; Version++;
        }
        public static void PublishColors(Color? frame, Color? stone) { Frame = frame; Stone = stone; Version++; }
    }

    public static class RhCompendium
    {
        public class Page
        {
            public string Title;
            public int Order;
            public Func<bool> Available;
            public Action<RectTransform> Build;
            public Action Refresh, Hide;
        }
        static readonly List<Page> pages = new List<Page>();
        public static IReadOnlyList<Page> Pages => pages;
        public static void Register(Page p)
        {
            if (p == null) return;
            pages.RemoveAll(x => x.Title == p.Title);
            int i = pages.FindIndex(x => x.Order > p.Order);
            pages.Insert(i < 0 ? pages.Count : i, p);
        }
    }

    public static class RhLoading
    {
        public class Step
        {
            public string Title, Detail;
            public float Weight, Progress;
            public bool Done;
            public void Set(float progress, string detail) { Progress = Mathf.Clamp01(progress); if (detail != null) Detail = detail; }
            public void End() { Progress = 1f; Done = true; Steps.Remove(this); }
        }
        public static readonly List<Step> Steps = new List<Step>();
        public static Step Begin(string title, float weight)
        {
            var s = new Step { Title = title, Weight = weight };
            Steps.Add(s);
            return s;
        }
    }
}
