// Stand-in for Path of Valheiman: PassiveTree.UI and PassiveTree.Gear (its windows, the equipment sheet, the portrait doll, trash mode).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace PassiveTree.UI
{
    public static class Make
    {
        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            if (parent != null) rt.SetParent(parent, false);
            return rt;
        }
        public static RectTransform Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
            return rt;
        }
        public static TMP_Text Text(string name, Transform parent, string text)
        {
            var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }
        public static Button Button(string name, Transform parent, string label, Action click)
        {
            var rt = Rect(name, parent);
            rt.gameObject.AddComponent<Image>();
            var b = rt.gameObject.AddComponent<Button>();
            if (label != null) Text("Text", rt, label);
            if (click != null) b.onClick.AddListener(() => click());
            return b;
        }
    }

    public class RuneReveal : MonoBehaviour { }
    public class CorruptedLabel : MonoBehaviour { }
    public static class BuildsWindow { public static bool IsOpen; }
    public static class ItemTooltip { public static bool Pinned { get; set; } }

    public static class LootFilterWindow
    {
        public static GameObject Root;
        public static bool IsOpen => Root != null && Root.activeSelf;
        public static void Toggle()
        {
            if (Root == null)
            {
                var parent = InventoryGui.instance != null ? InventoryGui.instance.m_inventoryRoot : null;
                if (parent == null) return;
                Root = Make.Place(Make.Rect("PT_LootFilterWindow", parent), 0, 0, 600, 500).gameObject;
                Make.Text("Title", Root.transform, "Loot filter");
                Root.SetActive(false);
            }
            Root.SetActive(!Root.activeSelf);
        }
        public static void Hide() { if (Root != null) Root.SetActive(false); }
    }

    public static class TrashMode
    {
        public static readonly List<ItemDrop.ItemData> Marked = new List<ItemDrop.ItemData>();
        public static bool Active { get; private set; }
        public static bool PopupOpen { get; private set; }
        public static void Enter() { Active = true; Marked.Clear(); }
        public static void Toggle(ItemDrop.ItemData it) { if (!Active || it == null) return; if (!Marked.Remove(it)) Marked.Add(it); }
        public static void Press()
        {
            var inv = Player.m_localPlayer?.GetInventory();
            if (inv != null) foreach (var it in Marked) inv.RemoveItem(it);
            Marked.Clear(); Active = false; PopupOpen = false;
        }
    }

    public class TreeWindow
    {
        public static TreeWindow Instance;
        public bool built, craftBuilding, shown;
        public float settledAt;
        public GameObject root;
        public bool Building { get; private set; }
        public static void Ensure() { if (Instance == null || Instance.built && Instance.root == null) Instance = new TreeWindow(); }
        public void BeginBuild()
        {
            if (built || Time.unscaledTime - settledAt < 1f) return;
            Building = true; BuildCanvas(); built = true; Building = false;
            root.SetActive(shown);
        }
        public void BuildCanvas()
        {
            if (root != null) return;
            root = new GameObject("PassiveTreeCanvas", typeof(RectTransform));
            root.AddComponent<Canvas>();
            UnityEngine.Object.DontDestroyOnLoad(root);
            var nodes = Make.Rect("Nodes", root.transform);
            foreach (var n in Progression.Nodes) Make.Button("Node " + n, nodes, null, null);
            Make.Text("PointsInfo", root.transform, Progression.FreePoints + " points");
        }
        public void Toggle()
        {
            if (!built) { settledAt = -10f; BeginBuild(); }
            shown = !shown; root.SetActive(shown); Progression.TreeOpen = shown;
        }
    }

    public class CharacterSheet
    {
        public class HoverText { public Func<string> Text; }
        public class Tile
        {
            public bool Live = true;
            public TMP_Text value, label, sub;
            public HoverText Hover { get; set; }
        }
        public class Entry { public string Label, Value, Meaning; public bool Header; public object Sources, Row; }
        public TMP_Text levelText;
        public List<Tile> vitals = new List<Tile>(), defences = new List<Tile>(), resists = new List<Tile>();
        public Dictionary<string, List<Entry>> lists = new Dictionary<string, List<Entry>>();
        readonly RectTransform root;
        readonly TMP_FontAsset font;
        public CharacterSheet(InventoryGui gui, RectTransform holder, TMP_FontAsset font)
        {
            this.font = font;
            root = Make.Rect("PT_CharacterSheet", holder);
            levelText = Make.Text("Level", root, "");
        }
        public void Fit(Vector2 at, Vector2 size) { root.anchoredPosition = at; root.sizeDelta = size; }
        public void Show(bool on) => root.gameObject.SetActive(on);
        Tile TileOf(List<Tile> list, string name)
        {
            var t = list.Find(x => x.label.text == name);
            if (t != null) return t;
            var rt = Make.Rect("Tile " + name, root);
            t = new Tile { label = Make.Text("label", rt, name), value = Make.Text("value", rt, ""), sub = Make.Text("sub", rt, "") };
            if (font != null) t.label.font = t.value.font = t.sub.font = font;
            list.Add(t);
            return t;
        }
        void Set(List<Tile> list, string name, string value, string sub, Func<string> tip = null)
        {
            var t = TileOf(list, name); t.value.text = value; t.sub.text = sub ?? ""; t.Hover = tip != null ? new HoverText { Text = tip } : null;
        }
        public void Tick(Player p)
        {
            if (p == null) return;
            levelText.text = "Level " + Progression.Level + (string.IsNullOrEmpty(Build.PathTitle) ? "" : " · " + Build.PathTitle);
            Set(vitals, "Health", Mathf.CeilToInt(p.GetHealth()) + " / " + Mathf.CeilToInt(p.GetMaxHealth()), "", () => "Your life.");
            Set(vitals, "Ward", Mathf.CeilToInt(Shield.Current).ToString(), "/ " + Mathf.CeilToInt(Shield.Max));
            Set(defences, "Armor", Mathf.RoundToInt(Stats.Get("Armor")).ToString(), "");
            Set(defences, "Evasion", Mathf.RoundToInt(Stats.Get("Evasion")).ToString(), "");
            foreach (var r in new[] { "Fire", "Frost", "Lightning", "Poison" })
                Set(resists, r, Mathf.RoundToInt(Stats.Get("Resist" + r)) + "%", "/ 75%");
            lists.Clear();
            foreach (var kv in Stats.Values.OrderBy(k => k.Key))
            {
                string key = kv.Key.StartsWith("Damage") ? "Damage" : kv.Key.StartsWith("Minion") ? "Minions" : kv.Key.StartsWith("Resist") || kv.Key == "Armor" ? "Defence" : "Utility";
                if (!lists.TryGetValue(key, out var l)) lists[key] = l = new List<Entry> { new Entry { Label = key, Header = true } };
                l.Add(new Entry { Label = kv.Key, Value = kv.Value.ToString("0.##"), Meaning = "", Sources = kv.Key, Row = kv.Value });
            }
        }
        public string Compose(string prefix, object sources, object row) => prefix + sources + ": " + row;
    }
}

namespace PassiveTree.Gear
{
    using PassiveTree.UI;

    public class Doll
    {
        public RawImage image;
        public Vector2 camPos = new Vector2(0f, 1f);
        public float camSize = 1.2f, yaw = 180f;
        public bool ShowBackground = true, waitingBlack;
    }

    public static class Module { public static Sheet CurrentSheet { get; set; } }

    public class Sheet
    {
        public class Cell { public Image Root; public TMP_Text Label; public bool RowHidden; }
        public RectTransform window, extra;
        public TMP_Text arrowsKey;
        public Dictionary<string, Cell> cells = new Dictionary<string, Cell>();
        public Doll Doll { get; private set; }
        readonly InventoryGui gui;

        public static Sheet Ensure(InventoryGui gui)
        {
            if (gui == null || gui.m_inventoryRoot == null) return null;
            if (Module.CurrentSheet != null && Module.CurrentSheet.gui == gui && Module.CurrentSheet.window != null) return Module.CurrentSheet;
            return Module.CurrentSheet = new Sheet(gui);
        }
        Sheet(InventoryGui gui)
        {
            this.gui = gui;
            window = Make.Place(Make.Rect("Valheiman equipment", gui.m_inventoryRoot), 0, 0, 960, 620);
            Make.Rect("Equipment and crafting frame", window);
            Make.Button("Character", window, "Character", () => gui.m_crafting.gameObject.SetActive(false));
            Make.Button("Crafting", window, "Crafting", () => gui.m_crafting.gameObject.SetActive(true));
            var portrait = Make.Place(Make.Rect("Portrait", window), 20, 60, 260, 400);
            Doll = new Doll { image = portrait.gameObject.AddComponent<RawImage>() };
            extra = Make.Place(Make.Rect("Extra rows", window), 300, 60, 640, 400);
            foreach (var id in Ids())
            {
                var rt = Make.Rect(id.StartsWith("arrow.") && id.EndsWith(".0") ? "Quiver" : id, extra);
                var c = new Cell { Root = rt.gameObject.AddComponent<Image>(), Label = Make.Text("Label", extra, id) };
                rt.gameObject.AddComponent<Button>().onClick.AddListener(() => Equip(id));
                cells[id] = c;
            }
            arrowsKey = Make.Text("ArrowsKey", extra, Equipment.KeyLabel("arrow.0"));
            LayoutRows();
            PlaceRepair();
        }
        static IEnumerable<string> Ids()
        {
            for (int i = 0; i < 10; i++) yield return "ring." + i;
            foreach (var s in new[] { "trinket.1", "trinket.2", "trinket.hand", "utility", "utility.tome", "utility.earring", "belt.lantern" }) yield return s;
            for (int i = 0; i < 3; i++) yield return "potion." + i;
            for (int i = 0; i < 3; i++) yield return "arrow." + i;
            for (int i = 0; i < 8; i++) yield return "tool." + i;
            for (int i = 0; i < 8; i++) yield return "key." + i;
        }
        // A click on an open cell equips the first item in the bag that fits it and sits in no cell yet; a storage provider
        // that holds the cells is handed the item.
        void Equip(string id)
        {
            var p = Player.m_localPlayer;
            if (p == null || !Equipment.IsOpen(p, id)) return;
            var it = p.GetInventory().GetAllItems().FirstOrDefault(i => Equipment.Accepts(id, i) && !cells.Keys.Any(k => Equipment.ItemIn(p, k) == i));
            if (it == null) return;
            if (Storage.Current != null) Storage.Current.PutIn(p.GetInventory(), id, it);
            else Equipment.Put(p, id, it);
        }
        public void LayoutRows()
        {
            var p = Player.m_localPlayer;
            int row = 0, col = 0; string kind = null;
            foreach (var kv in cells)
            {
                string k = kv.Key.Split('.')[0];
                if (kind != null && k != kind && col > 0) { row++; col = 0; }
                kind = k;
                bool open = Equipment.IsOpen(p, kv.Key);
                kv.Value.RowHidden = !open;
                var rt = (RectTransform)kv.Value.Root.transform;
                rt.gameObject.SetActive(open);
                Make.Place(rt, col * 70f, row * 74f, 64f, 64f);
                Make.Place((RectTransform)kv.Value.Label.transform, col * 70f, row * 74f + 64f, 64f, 10f);
                if (open && ++col == 8) { row++; col = 0; }
            }
        }
        public void PlaceRepair()
        {
            if (gui.m_repairButton == null) return;
            var rt = (RectTransform)gui.m_repairButton.transform;
            rt.anchoredPosition = new Vector2(window.sizeDelta.x - 40f, -20f);
        }
    }
}
