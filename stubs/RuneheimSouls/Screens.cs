// Stand-in for Runeheim Souls: its screens under Jotunn's front GUI (level screen, HUDs, talisman popup) and grave markers.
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
                Img("Slot 1", EquipHud.Root.transform);
                var pop = Rect("RuneheimSouls_TalismanPopup", front.transform);
                Img("backing", pop); Text("Title", pop, "");
                pop.gameObject.SetActive(false);
                TalismanPopup.Root = pop.gameObject;
                var cls = Rect("RuneheimSouls_ClassScreen", front.transform);
                Img("Page", cls); cls.gameObject.SetActive(false);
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
        Transform page;
        TMP_Text title;
        internal static void Build(Transform front)
        {
            var root = Screens.Rect("RuneheimSouls_LevelScreen", front);
            instance = root.gameObject.AddComponent<LevelScreen>();
            instance.page = Screens.Img("Page", root).transform;
            instance.title = Screens.Text("Title", instance.page, "");
            for (int i = 1; i <= 3; i++) { var s = Screens.Img("Slot " + i, instance.page).transform; Screens.Img("Back", s); Screens.Img("Edge", s); }
            Screens.Button("Talismans", root, () => Open("Talisman"));
            Screens.Button("Spirits", root, () => Open("Spirit"));
            Screens.Button("Confirm", root, Confirm);
            Screens.Button("Close", root, () => root.gameObject.SetActive(false));
            root.gameObject.SetActive(false);
        }
        public static void Toggle()
        {
            if (instance == null) return;
            var go = instance.gameObject;
            go.SetActive(!go.activeSelf);
            if (go.activeSelf) Open(""); else OpenPage = "";
        }
        static void Open(string page) { OpenPage = page; if (instance != null) { instance.gameObject.SetActive(true); instance.Refresh(); } }
        void Refresh()
        {
            title.text = OpenPage == "" ? "Level up" : OpenPage;
            for (int i = 0; i < 3; i++)
            {
                var slot = page.Find("Slot " + (i + 1));
                string id = OpenPage == "Keepsake" ? ShownInKeepsakeSlot(i) : OpenPage == "Talisman" ? ShownInSlot(i) : "";
                slot.GetComponent<Image>().sprite = OpenPage == "Keepsake" ? Keepsakes.Icon(id) : Talismans.Icon(id);
                slot.gameObject.SetActive(OpenPage != "Spirit" && (OpenPage == "Keepsake" ? i < Keepsakes.Slots : i < Talismans.Slots));
            }
        }
        static bool Shown => instance != null && instance.gameObject.activeInHierarchy;
        public static string ShownInSlot(int i) => Shown && shownTal.TryGetValue(i, out var id) ? id : Talismans.InSlot(i);
        public static string ShownInKeepsakeSlot(int i) => Shown && shownKs.TryGetValue(i, out var id) ? id : Keepsakes.InSlot(i);
        public static void Choose(Player p, int slot, string id) { if (Shown) shownTal[slot] = id; else Talismans.Equip(p, slot, id); instance?.Refresh(); }
        public static void ChooseKeepsake(Player p, int slot, string id) { if (Shown) shownKs[slot] = id; else Keepsakes.Equip(p, slot, id); instance?.Refresh(); }
        public static void ChooseSpirit(string id) { ShownSpirit = id; if (!Shown) Spirits.Wear(id); }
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
