// Stand-in for RuneheimCore: RhPad, the controller layer (groups, acts, hints, focus, buttons the host presses).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace RuneheimCore
{
    public static class RhPad
    {
        public enum Button { A, B, X, Y, LB, RB, View, Start }
        public enum Kind { Xbox, PlayStation }
        public class PadAct { public Button Button; public string Label; public Action Run; public Func<bool> When; }
        public class Group
        {
            public RectTransform Root;
            public Func<bool> Open;
            public Action Back;
            public Action<int> Tab, SubStep;
            public Func<GameObject> First;
            public Func<IEnumerable<RectTransform>> More;
            public Func<RectTransform> Box;
            public bool Above, WasOpen;
            public int OpenedAt;
            public string SubName, TabName, Extra, Hint;
            public readonly List<PadAct> Acts = new List<PadAct>();
            public bool IsOpen => Root != null && Root.gameObject.activeInHierarchy && (Open == null || Open());
        }
        public static readonly List<Group> Groups = new List<Group>();
        public static readonly HashSet<string> OwnHighlights = new HashSet<string>();
        public static Kind CurrentKind { get; set; }
        static bool used;
        public static bool Using
        {
            get { if (!used) foreach (Button b in Enum.GetValues(typeof(Button))) if (Down(b)) used = true; return used; }
            set => used = value;
        }
        public static GameObject Selected { get; private set; }
        public static Func<RectTransform, GameObject, bool> FocusArt;
        public static Action ToolPicker;
        static readonly Dictionary<Button, int> pressed = new Dictionary<Button, int>();
        static RectTransform frame;
        static Group shownGroup;

        static readonly string[] xbox = { "A", "B", "X", "Y", "LB", "RB", "View", "Start" };
        static readonly string[] game = { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper", "JoyBack", "JoyStart" };
        static readonly string[] ps = { "Cross", "Circle", "Square", "Triangle", "L1", "R1", "Share", "Options" };

        internal static void Reset() { Groups.Clear(); pressed.Clear(); used = false; Selected = null; shownGroup = null; }
        public static void Press(Button b) => pressed[b] = Time.frameCount;
        public static bool Down(Button b) => Input.GetKeyDown(KeyCode.JoystickButton0 + (int)b) || pressed.TryGetValue(b, out int f) && Time.frameCount == f + 1;

        public static Group Of(RectTransform root)
        {
            var g = Groups.Find(x => x.Root == root);
            if (g == null && root != null) Groups.Add(g = new Group { Root = root });
            return g;
        }
        public static void Add(RectTransform root, Func<bool> open, Action back, Action<int> tab, Func<GameObject> first)
        {
            var g = Of(root); if (g == null) return;
            g.Open = open; g.Back = back; g.Tab = tab; g.First = first;
        }
        public static void AddGroup(RectTransform root, Func<IEnumerable<RectTransform>> more, Func<bool> open, Action back, Action<int> tab, Func<GameObject> first)
        {
            Add(root, open, back, tab, first);
            if (root != null) Of(root).More = more;
        }
        public static void SubTabs(RectTransform root, Action<int> step, string name) { var g = Of(root); if (g != null) { g.SubStep = step; g.SubName = name; } }
        public static void Act(RectTransform root, Button b, string label, Action run, Func<bool> when)
        {
            var g = Of(root); if (g == null) return;
            g.Acts.RemoveAll(a => a.Button == b);
            g.Acts.Add(new PadAct { Button = b, Label = label, Run = run, When = when });
            Hint(g);
        }
        public static void Hints(RectTransform root, string tabName, string extra) { var g = Of(root); if (g != null) { g.TabName = tabName; g.Extra = extra; Hint(g); } }
        public static void HintsBox(RectTransform root, Func<RectTransform> box) { var g = Of(root); if (g != null) g.Box = box; }
        public static void HintsAbove(RectTransform root) { var g = Of(root); if (g != null) g.Above = true; }
        public static void OwnHighlight(string typeName) { if (typeName != null) OwnHighlights.Add(typeName); }
        public static void RefreshHints() { foreach (var g in Groups) Hint(g); }
        static void Hint(Group g)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(g.TabName)) parts.Add(g.TabName);
            foreach (var a in g.Acts) if (a.When == null || a.When()) parts.Add("{" + a.Button + "} " + a.Label);
            if (g.Back != null) parts.Add("{B} Back");
            if (!string.IsNullOrEmpty(g.Extra)) parts.Add(g.Extra);
            g.Hint = Say(string.Join("   ", parts));
        }

        public static string Say(string text) => Tokens(text, false);
        public static string SayIcons(string text) => Tokens(text, true);
        static string Tokens(string text, bool icons)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var names = CurrentKind == Kind.PlayStation ? ps : xbox;
            for (int i = 0; i < xbox.Length; i++)
                text = text.Replace("{" + xbox[i] + "}", icons ? "<sprite name=\"" + names[i] + "\">" : names[i]);
            return text;
        }
        static TMP_SpriteAsset sprites;
        public static TMP_SpriteAsset IconSprites()
        {
            if (sprites == null) { sprites = ScriptableObject.CreateInstance<TMP_SpriteAsset>(); sprites.name = "RhPad " + CurrentKind; }
            return sprites;
        }

        public static void Focus(GameObject go) { Selected = go; RedrawFocus(); }
        public static void RedrawFocus()
        {
            if (FocusArt == null || Selected == null || !(Selected.transform is RectTransform target)) return;
            if (frame == null)
            {
                var go = new GameObject("rhpad_focus", typeof(RectTransform));
                frame = (RectTransform)go.transform;
            }
            frame.SetParent(target, false);
            frame.anchorMin = Vector2.zero; frame.anchorMax = Vector2.one;
            frame.offsetMin = frame.offsetMax = Vector2.zero;
            FocusArt(frame, Selected);
        }

        static void Click() => UnityEngine.EventSystems.ExecuteEvents.Execute(Selected, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left }, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
        internal static void Tick()
        {
            _ = Using;
            Group top = null;
            for (int i = Groups.Count - 1; i >= 0; i--)
            {
                var g = Groups[i];
                if (g.Root == null) { Groups.RemoveAt(i); continue; }
                bool open; try { open = g.IsOpen; } catch { open = false; }
                if (open && !g.WasOpen) g.OpenedAt = Time.frameCount;
                g.WasOpen = open;
                if (open && (top == null || g.OpenedAt > top.OpenedAt)) top = g;
            }
            if (top != shownGroup) { shownGroup = top; if (top != null && Using && top.First != null) Focus(top.First()); }
            if (Down(Button.View) && Player.m_localPlayer != null && !InventoryGui.IsVisible() && !Menu.IsVisible()) { ToolPicker?.Invoke(); return; }
            if (top == null) return;
            foreach (Button b in Enum.GetValues(typeof(Button)))
            {
                if (!Down(b)) continue;
                var act = top.Acts.Find(a => a.Button == b && (a.When == null || a.When()));
                Action run = act != null ? act.Run : b == Button.B ? top.Back : b == Button.LB && (top.Tab ?? top.SubStep) is Action<int> l ? () => l(-1) : b == Button.RB && (top.Tab ?? top.SubStep) is Action<int> r ? () => r(1)
                    : b == Button.A && Selected != null && Selected.GetComponent<UnityEngine.EventSystems.IPointerClickHandler>() != null ? Click : null;
                if (run == null) continue;
                ZInput.ResetButtonStatus(game[(int)b]);
                run();
            }
            if (top.SubStep != null && ZInput.GetButtonDown("JoyLTrigger")) top.SubStep(-1);
            if (top.SubStep != null && ZInput.GetButtonDown("JoyRTrigger")) top.SubStep(1);
        }
    }
}
