// Stand-in for Beyond: the plug-in, its menu shortcut, its menu under Jotunn's front GUI and its Prophecy window.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin
{
    [BepInPlugin("brom8.beyond", "Beyond", "1.0.0")]
    public class BeyondPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyboardShortcut> MenuShortcut;
        public static readonly List<string> Prophecies = new List<string> { "The ash will fall", "A raven returns" };
        private void Awake() => MenuShortcut = Config.Bind("00 - Interface", "MenuShortcut", new KeyboardShortcut(KeyCode.F8), "Opens the Beyond menu.");
        private void Update()
        {
            if (MenuShortcut.Value.IsDown()) Runtime.BeyondMenu.Toggle();
        }
    }
}

namespace Beyond.Plugin.Runtime
{
    public static class BeyondMenu
    {
        static GameObject presentation, menu;
        public static bool IsOpen => menu != null && menu.activeSelf;
        internal static RectTransform Rect(string name, Transform parent, float w, float h)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false); rt.sizeDelta = new Vector2(w, h);
            return rt;
        }
        internal static Text Label(Transform parent, string text)
        {
            var t = Rect("Text", parent, 200, 30).gameObject.AddComponent<Text>();
            t.text = text;
            return t;
        }
        public static void Toggle()
        {
            var front = GUIManager.CustomGUIFront;
            if (front == null) return;
            if (menu == null)
            {
                presentation = Rect("Beyond presentation", front.transform, 1920, 1080).gameObject;
                menu = Rect("Beyond menu", presentation.transform, 600, 500).gameObject;
                menu.AddComponent<Image>();
                Label(Rect("Title", menu.transform, 560, 40), "Beyond");
                var b = Rect("Prophecy", menu.transform, 200, 40);
                b.gameObject.AddComponent<Image>();
                b.gameObject.AddComponent<Button>().onClick.AddListener(() => new ProphecyView().Build());
                Label(b, "Prophecy");
                menu.SetActive(false);
            }
            menu.SetActive(!menu.activeSelf);
        }
    }

    public class ProphecyView
    {
        static GameObject _panel;
        public static GameObject Panel => _panel;
        public void Build()
        {
            if (_panel != null) Object.Destroy(_panel);
            var parent = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform.Find("Beyond presentation") : null;
            if (parent == null) return;
            _panel = BeyondMenu.Rect("Prophecy window", parent, 700, 500).gameObject;
            _panel.AddComponent<Image>();
            foreach (var p in BeyondPlugin.Prophecies) BeyondMenu.Label(BeyondMenu.Rect("Prophecy", _panel.transform, 660, 40), p);
        }
    }
}
