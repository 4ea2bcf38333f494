// Stand-in for Runeheim Souls: its screens under Jotunn's front GUI (level screen, class screen, HUDs, talisman popup) and grave markers.
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneheimSouls
{
    internal static class Screens
    {
        internal static RectTransform Rect(string name, Transform parent)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }
        internal static Image Img(string name, Transform parent) => Rect(name, parent).gameObject.AddComponent<Image>();
        internal static TMP_Text Text(string name, Transform parent, string text)
        {
            var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }
        internal static Button Button(string name, Transform parent, System.Action click)
        {
            var b = Img(name, parent).gameObject.AddComponent<Button>();
            Text("Text", b.transform, name);
            b.onClick.AddListener(() => click());
            return b;
        }
        static Image runesFill;
        static TMP_Text runes, flasks;
        internal static void Ensure()
        {
            var front = GUIManager.CustomGUIFront;
            if (front == null) return;
            if (front.transform.Find("RuneheimSouls_Hud") == null)
            {
                var hud = Rect("RuneheimSouls_Hud", front.transform);
                runesFill = Img("Fill", Img("Bar", hud).transform);
                runes = Text("Runes", hud, "");
                flasks = Text("Flasks", Rect("RuneheimSouls_StatusHud", front.transform), "");
                EquipHud.Root = Rect("RuneheimSouls_EquipHud", front.transform).gameObject;
                var es = Img("Slot 1", EquipHud.Root.transform).transform; Img("Back", es); Img("Edge", es);
                var pop = Rect("RuneheimSouls_TalismanPopup", front.transform);
                Img("backing", pop); Text("Title", pop, "");
                pop.gameObject.SetActive(false);
                TalismanPopup.Root = pop.gameObject;
                ClassScreen.Build(front.transform);
                LevelScreen.Build(front.transform);
            }
            if (runes == null) return;
            runes.text = SoulsData.Runes.ToString();
            runesFill.fillAmount = Mathf.Clamp01(SoulsData.Runes / 1000f);
            flasks.text = Flask.Enabled ? Flask.Left + " / " + Flask.MaxCharges : "";
        }
    }

    public static class TalismanPopup
    {
        internal static GameObject Root;
        public static void Show(string id)
        {
            if (Root == null) return;
            Root.transform.Find("Title").GetComponent<TMP_Text>().text = Talismans.Find(id)?.Name ?? id;
            Root.SetActive(true);
        }
    }

    public static class EquipHud
    {
        public static float RollTime = 0.25f;
        internal static GameObject Root;
    }

    public class LevelScreen : MonoBehaviour
    {
        static LevelScreen instance;
        public static string OpenPage { get; private set; } = "";
        public static string ShownSpirit { get; private set; } = "";
        static readonly Dictionary<int, string> shownTal = new Dictionary<int, string>(), shownKs = new Dictionary<int, string>();
        Transform panel, page;
        Text title;
        internal static Text Legacy(string name, Transform parent, string text, int size)
        {
            var t = Screens.Rect(name, parent).gameObject.AddComponent<Text>();
            t.text = text; t.fontSize = size;
            return t;
        }
        internal static void Build(Transform front)
        {
            var root = Screens.Rect("RuneheimSouls_LevelScreen", front);
            instance = root.gameObject.AddComponent<LevelScreen>();
            var panel = instance.panel = Screens.Img("Panel", root).transform;
            ((RectTransform)panel).sizeDelta = new Vector2(820f, 720f);
            instance.page = Screens.Rect("Page", panel);
            instance.title = Legacy("Title", instance.page, "", 22);
            for (int i = 1; i <= 3; i++) Legacy("Slot " + i, instance.page, "", 16);
            string[] names = { "Talismans", "Keepsakes", "Spirits", "Confirm", "Close" };
            System.Action[] acts = { () => Open("Talisman"), () => Open("Keepsake"), () => Open("Spirit"), Confirm, () => panel.gameObject.SetActive(false) };
            for (int i = 0; i < names.Length; i++)
            {
                var b = Screens.Img(names[i], panel).gameObject.AddComponent<Button>();
                Legacy("Text", b.transform, names[i], 16);
                var act = acts[i]; b.onClick.AddListener(() => act());
                ((RectTransform)b.transform).anchoredPosition = new Vector2(i * 100f - 200f, i < 3 ? 280f : -320f);
            }
            panel.gameObject.SetActive(false);
        }
        public static void Toggle()
        {
            if (instance == null) return;
            var go = instance.panel.gameObject;
            go.SetActive(!go.activeSelf);
            if (go.activeSelf) Open(""); else OpenPage = "";
        }
        static void Open(string page) { OpenPage = page; if (instance != null) { instance.panel.gameObject.SetActive(true); instance.Refresh(); } }
        void Refresh()
        {
            title.text = OpenPage == "" ? "Level up" : OpenPage;
            for (int i = 0; i < 3; i++)
            {
                var slot = page.Find("Slot " + (i + 1)).GetComponent<Text>();
                string id = OpenPage == "Keepsake" ? ShownInKeepsakeSlot(i) : OpenPage == "Talisman" ? ShownInSlot(i) : "";
                bool on = OpenPage == "Spirit" ? i == 0 : (OpenPage == "Keepsake" ? i < Keepsakes.Slots : OpenPage == "Talisman" && i < Talismans.Slots);
                slot.text = !on ? "" : OpenPage == "Spirit" ? "Spirit: " + (Spirits.Find(ShownSpirit == "" ? Spirits.Worn : ShownSpirit)?.Name ?? "none")
                    : "Slot " + (i + 1) + ": " + ((OpenPage == "Keepsake" ? Keepsakes.Find(id)?.Name : Talismans.Find(id)?.Name) ?? "empty");
                slot.gameObject.SetActive(on);
            }
        }
        static bool Shown => instance != null && instance.panel.gameObject.activeInHierarchy;
        public static string ShownInSlot(int i) => Shown && shownTal.TryGetValue(i, out var id) ? id : Talismans.InSlot(i);
        public static string ShownInKeepsakeSlot(int i) => Shown && shownKs.TryGetValue(i, out var id) ? id : Keepsakes.InSlot(i);
        public static void Choose(Player p, int slot, string id) { if (Shown) shownTal[slot] = id; else Talismans.Equip(p, slot, id); instance?.Refresh(); }
        public static void ChooseKeepsake(Player p, int slot, string id) { if (Shown) shownKs[slot] = id; else Keepsakes.Equip(p, slot, id); instance?.Refresh(); }
        public static void ChooseSpirit(string id) { ShownSpirit = id; if (!Shown) Spirits.Wear(id); instance?.Refresh(); }
        static void Confirm()
        {
            var p = Player.m_localPlayer;
            foreach (var kv in shownTal) Talismans.Equip(p, kv.Key, kv.Value);
            foreach (var kv in shownKs) Keepsakes.Equip(p, kv.Key, kv.Value);
            if (ShownSpirit != "") Spirits.Wear(ShownSpirit);
            shownTal.Clear(); shownKs.Clear();
            instance?.Refresh();
        }
    }

    // The class screen: a button per class (the chosen one's label in Souls' orange), the chosen class's line, Confirm.
    public class ClassScreen : MonoBehaviour
    {
        static ClassScreen instance;
        static readonly string[] names = { "Warrior", "Hunter", "Mystic" }, lines = { "Strength 14  ·  Vigor 12", "Dexterity 14  ·  Endurance 12", "Intelligence 14  ·  Mind 12" };
        static string chosen = "", picked = "";
        Transform panel;
        Text line;
        readonly List<Text> labels = new List<Text>();
        internal static void Build(Transform front)
        {
            var root = Screens.Rect("RuneheimSouls_ClassScreen", front);
            instance = root.gameObject.AddComponent<ClassScreen>();
            var panel = instance.panel = Screens.Img("Panel", root).transform;
            ((RectTransform)panel).sizeDelta = new Vector2(640f, 480f);
            LevelScreen.Legacy("Title", panel, "Choose your class", 22);
            instance.line = LevelScreen.Legacy("Line", panel, "", 15);
            for (int i = 0; i <= names.Length; i++)
            {
                var id = i < names.Length ? names[i] : "Confirm";
                var b = Screens.Img(id, panel).gameObject.AddComponent<Button>();
                var label = LevelScreen.Legacy("Text", b.transform, id, 16);
                b.onClick.AddListener(() => { if (id == "Confirm") Confirm(); else Choose(id); });
                ((RectTransform)b.transform).anchoredPosition = new Vector2(0f, 120f - i * 60f);
                if (i < names.Length) instance.labels.Add(label);
            }
            panel.gameObject.SetActive(false);
        }
        public static void Toggle()
        {
            if (instance == null) return;
            var go = instance.panel.gameObject;
            go.SetActive(!go.activeSelf);
            if (go.activeSelf) Choose(picked != "" ? picked : names[0]);
        }
        static void Choose(string id)
        {
            chosen = id;
            for (int i = 0; i < names.Length; i++) instance.labels[i].color = names[i] == id ? new Color(1f, 0.6f, 0.2f) : Color.white;
            instance.line.text = lines[System.Array.IndexOf(names, id)];
        }
        static void Confirm() { picked = chosen; instance.panel.gameObject.SetActive(false); }
    }

    public class GraveGlow : MonoBehaviour
    {
        public int Runes;
        public static GraveGlow Create(Vector3 at, int runes)
        {
            var go = new GameObject("RuneheimSouls_Grave");
            go.transform.position = at;
            var g = go.AddComponent<GraveGlow>();
            g.Runes = runes;
            var t = (RectTransform)new GameObject("RuneheimSouls_GraveNumber", typeof(RectTransform)).transform;
            t.SetParent(go.transform, false);
            t.gameObject.AddComponent<TextMeshPro>().text = runes.ToString();
            return g;
        }
    }
}
