// Stand-in for ImmersiveTrader: traders, reputation, the quest catalog and progress, the quest window, tracker HUD and its HypnoCode parts.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ImmersiveTrader.Quests;

namespace ImmersiveTrader
{
    [BepInPlugin("immersivetrader.standin", "ImmersiveTrader", "1.0.0")]
    public class TraderPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyboardShortcut> LogKey;
        private void Awake() => LogKey = Config.Bind("Quests", "Quest log key", new KeyboardShortcut(KeyCode.Y), "Opens the quest log.");
        private void Update()
        {
            if (Player.m_localPlayer == null) return;
            QuestHud.Ensure();
            QuestProgress.Tick();
            QuestHud.Redraw();
            if (LogKey.Value.IsDown()) QuestWindow.OpenLog();
            bool store = StoreGui.IsVisible();   // talking to a trader: the store comes up in our window, and goes with it
            if (store && !trading) QuestWindow.OpenTrader(StoreGui.instance);
            else if (!store && trading && QuestWindow.root != null) QuestWindow.root.SetActive(false);
            trading = store;
            bool deep = Player.m_localPlayer.InInterior();   // in a dungeon its clock runs
            if (deep && clock == null) clock = new GameObject("IT_Dungeon").AddComponent<HypnoCode.Dungeons.DungeonClock>();
            else if (!deep && clock != null) { Destroy(clock.canvas); Destroy(clock.gameObject); clock = null; }
        }
        static bool trading;
        static HypnoCode.Dungeons.DungeonClock clock;
        internal static RectTransform Rect(string name, Transform parent)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }
    }

    public class TraderInfo { public string Id, Name; public int BiomeTier; public bool IsLegendary; public Vector3 Position; }

    public static class TraderRegistry
    {
        public static List<TraderInfo> Traders = new List<TraderInfo>
        {
            new TraderInfo { Id = "haldor", Name = "Haldor", BiomeTier = 2, Position = new Vector3(100, 0, 50) },
            new TraderInfo { Id = "hildir", Name = "Hildir", BiomeTier = 3, Position = new Vector3(-200, 0, 80) },
            new TraderInfo { Id = "bogwitch", Name = "Bog Witch", BiomeTier = 4, IsLegendary = true, Position = new Vector3(300, 0, -120) },
        };
    }

    public static class TraderReputation
    {
        static readonly Dictionary<string, int> rep = new Dictionary<string, int>();
        static readonly int[] levels = { 0, 10, 30, 60, 100 };
        static readonly string[] names = { "Stranger", "Known", "Friend", "Trusted", "Kin" };
        public static int Get(Player p, string trader) => p != null && rep.TryGetValue(trader, out var r) ? r : 0;
        public static void Add(string trader, int n) => rep[trader] = (rep.TryGetValue(trader, out var r) ? r : 0) + n;
        public static int LevelOf(int raw) { int l = 1; for (int i = 1; i < levels.Length; i++) if (raw >= levels[i]) l = i + 1; return l; }
        public static string NameOf(int level) => names[Mathf.Clamp(level - 1, 0, names.Length - 1)];
        public static int NextLevelAt(int raw) => levels.FirstOrDefault(l => l > raw) is int n && n > 0 ? n : levels[levels.Length - 1];
    }
}

namespace ImmersiveTrader.Quests
{
    public class Objective { public string Text, Prefab; public int Amount; }
    public class Reward { public string Prefab; public int Amount; }
    public class Quest
    {
        public string Id, Trader, Title, Description;
        public int NeededRep;
        public List<Objective> Objectives = new List<Objective>();
        public List<Reward> Rewards = new List<Reward>();
    }

    public static class QuestCatalog
    {
        public static readonly List<Quest> All = new List<Quest>
        {
            new Quest { Id = "wood", Trader = "haldor", Title = "Timber for the camp", Description = "Haldor needs wood for his fire.",
                Objectives = { new Objective { Text = "Gather 10 wood", Prefab = "Wood", Amount = 10 } }, Rewards = { new Reward { Prefab = "Coins", Amount = 20 } } },
            new Quest { Id = "boar", Trader = "haldor", Title = "Boar hunt", Description = "Bring boar trophies and meat.",
                Objectives = { new Objective { Text = "Bring a boar trophy", Prefab = "TrophyBoar", Amount = 1 }, new Objective { Text = "Bring 4 raw meat", Prefab = "RawMeat", Amount = 4 } },
                Rewards = { new Reward { Prefab = "Coins", Amount = 50 } } },
            new Quest { Id = "copper", Trader = "hildir", Title = "Copper for Hildir", Description = "Hildir trades in copper.", NeededRep = 10,
                Objectives = { new Objective { Text = "Bring 5 copper", Prefab = "Copper", Amount = 5 } }, Rewards = { new Reward { Prefab = "Coins", Amount = 80 } } },
        };
        public static Quest Get(string id) => All.FirstOrDefault(q => q.Id == id);
        public static List<Quest> ForTrader(string trader) => All.Where(q => q.Trader == trader).ToList();
    }

    public static class QuestProgress
    {
        public enum State { Locked, Available, Active, Done }
        static readonly Dictionary<Quest, State> states = new Dictionary<Quest, State>();
        static readonly HashSet<Quest> tracked = new HashSet<Quest>();
        static int Have(string prefab) => Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        public static int NeededReputation(Quest q) => q?.NeededRep ?? 0;
        public static bool IsReputationLocked(Quest q) => q != null && TraderReputation.Get(Player.m_localPlayer, q.Trader) < q.NeededRep;
        public static int GetState(Quest q) => (int)(states.TryGetValue(q, out var s) ? s : IsReputationLocked(q) ? State.Locked : State.Available);
        public static int Step(Quest q) { int i = 0; while (i < q.Objectives.Count && Have(q.Objectives[i].Prefab) >= q.Objectives[i].Amount) i++; return i; }
        public static bool IsTracked(Quest q) => tracked.Contains(q);
        public static void Track(Quest q) { if (q != null) tracked.Add(q); }
        public static void Untrack(Quest q) => tracked.Remove(q);
        public static void Abort(Quest q) { if (q != null && GetState(q) == (int)State.Active) { states.Remove(q); tracked.Remove(q); } }
        public static bool Accept(Quest q, Vector3 at)
        {
            if (q == null || GetState(q) != (int)State.Available) return false;
            states[q] = State.Active; tracked.Add(q);
            return true;
        }
        internal static IEnumerable<Quest> Tracked => tracked;
        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            foreach (var q in states.Where(kv => kv.Value == State.Active).Select(kv => kv.Key).ToList())
            {
                if (Step(q) < q.Objectives.Count) continue;
                var inv = p.GetInventory();
                foreach (var o in q.Objectives) inv.RemoveItem(ObjectDB.instance?.GetItemPrefab(o.Prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? o.Prefab, o.Amount);
                foreach (var r in q.Rewards) { var pre = ObjectDB.instance?.GetItemPrefab(r.Prefab); if (pre != null) inv.AddItem(pre, r.Amount); }
                TraderReputation.Add(q.Trader, 10);
                states[q] = State.Done; tracked.Remove(q);
            }
        }
    }

    public static class ItBridge
    {
        public static readonly HashSet<string> Found = new HashSet<string> { "haldor" };
        public static int Asked;
        public static bool TryTraderPosition(string id, out Vector3 pos)
        {
            var t = TraderRegistry.Traders.FirstOrDefault(x => x.Id == id);
            pos = t != null ? t.Position : Vector3.zero;
            return t != null && Found.Contains(id);
        }
        public static void AskForCamps() { Asked++; foreach (var t in TraderRegistry.Traders) Found.Add(t.Id); }
    }

    public static class QuestHud
    {
        public static GameObject root;
        static Text text;
        static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);
        internal static void Ensure()
        {
            if (root != null || Hud.instance == null || Hud.instance.m_rootObject == null) return;
            root = TraderPlugin.Rect("IT_QuestHud", Hud.instance.m_rootObject.transform).gameObject;
            text = TraderPlugin.Rect("Text", root.transform).gameObject.AddComponent<Text>();
        }
        public static string Line(Quest q, int i, Vector3? from, bool rich)
        {
            if (q == null || i < 0 || i >= q.Objectives.Count) return null;
            int step = QuestProgress.Step(q);
            var c = i < step ? new Color(0.35f, 0.85f, 0.35f) : i == step ? new Color(1f, 0.82f, 0.25f) : new Color(0.6f, 0.6f, 0.6f);
            string s = q.Objectives[i].Text;
            if (from.HasValue && i == step && ItBridge.TryTraderPosition(q.Trader, out var at)) s += " (" + Mathf.RoundToInt(Vector3.Distance(from.Value, at)) + " m)";
            return rich ? "<size=15><color=#" + Hex(c) + ">" + s + "</color></size>" : s;
        }
        internal static void Redraw()
        {
            if (text == null) return;
            var pos = Player.m_localPlayer?.transform.position;
            text.text = string.Join("\n", QuestProgress.Tracked.Select(q => "<b><size=23>" + q.Title + "</size></b>\n"
                + string.Join("\n", Enumerable.Range(0, q.Objectives.Count).Select(i => Line(q, i, pos, true)))));
            root.SetActive(text.text.Length > 0);
        }
    }

    // A page pick of the trader window: shows its page, lit while open.
    public class BookTab : MonoBehaviour
    {
        public float Height = 40f;
        public GameObject Page;
        public void Open()
        {
            foreach (var t in transform.parent.GetComponentsInChildren<BookTab>(true))
            {
                t.Page.SetActive(t == this);
                var b = t.GetComponent<Button>(); var c = b.colors;
                c.normalColor = t == this ? new Color(1f, 0.63f, 0.2f) : new Color(0.3f, 0.3f, 0.3f);
                b.colors = c;
            }
        }
    }

    public static class QuestWindow
    {
        public static GameObject root;
        static Quest chosen;
        public static int StandingOf(string trader) => !TraderRegistry.Traders.Any(t => t.Id == trader) ? 2 : ItBridge.Found.Contains(trader) ? 0 : 1;
        static Transform Root()
        {
            var front = GUIManager.CustomGUIFront;
            if (root == null && front != null)
            {
                root = TraderPlugin.Rect("IT_QuestWindow", front.transform).gameObject;
                root.AddComponent<Image>().color = new Color(0.12f, 0.1f, 0.08f, 0.95f);
                ((RectTransform)root.transform).sizeDelta = new Vector2(900f, 620f);
                var log = TraderPlugin.Rect("IT_QuestLog", root.transform);
                log.gameObject.AddComponent<Text>();
                root.SetActive(false);
            }
            return root != null ? root.transform : null;
        }
        public static void OpenLog()
        {
            if (Root() == null) return;
            root.transform.Find("IT_QuestLog").GetComponent<Text>().text = string.Join("\n", QuestCatalog.All.Select(q => q.Title + " - " + (QuestProgress.State)QuestProgress.GetState(q)));
            root.transform.Find("IT_QuestLog").gameObject.SetActive(true);
            root.transform.Find("Trader")?.gameObject.SetActive(false);
            root.SetActive(!root.activeSelf);
        }

        // The trader window: the trader's name, its pages (the store, docked here, and the trader's quests with their rewards).
        public static void OpenTrader(StoreGui store)
        {
            var t = typeof(StoreGui).GetField("m_trader", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(store) as Trader;
            if (t == null || Root() == null) return;
            var w = root.transform.Find("Trader") ?? BuildTrader(store);
            var name = Localization.instance.Localize(t.m_name);
            w.Find("PageName").GetComponent<Text>().text = name;
            foreach (Transform row in store.m_listRoot)
                if (row.Find("bkg") == null)
                {
                    var bkg = TraderPlugin.Rect("bkg", row); bkg.SetAsFirstSibling(); bkg.anchorMin = Vector2.zero; bkg.anchorMax = Vector2.one; bkg.sizeDelta = Vector2.zero;
                    bkg.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);
                    var coin = TraderPlugin.Rect("coin_bkg", row); coin.sizeDelta = new Vector2(60f, 30f); coin.gameObject.AddComponent<Image>();
                }
            var trader = TraderRegistry.Traders.FirstOrDefault(x => x.Name == name);
            chosen = trader != null ? QuestCatalog.ForTrader(trader.Id).FirstOrDefault() : null;
            Quests(w.Find("QuestPage"), trader);
            root.transform.Find("IT_QuestLog").gameObject.SetActive(false);
            w.gameObject.SetActive(true);
            w.Find("PageBar/PageStore").GetComponent<BookTab>().Open();
            root.SetActive(true);
        }

        static Transform BuildTrader(StoreGui store)
        {
            var w = TraderPlugin.Rect("Trader", root.transform);
            w.anchorMin = Vector2.zero; w.anchorMax = Vector2.one; w.sizeDelta = Vector2.zero;
            var title = TraderPlugin.Rect("PageName", w); title.sizeDelta = new Vector2(400f, 40f); title.anchoredPosition = new Vector2(0f, 280f);
            var tt = title.gameObject.AddComponent<Text>(); tt.fontSize = 30; tt.color = new Color(1f, 0.63f, 0.2f);
            var bar = TraderPlugin.Rect("PageBar", w); bar.sizeDelta = new Vector2(860f, 40f); bar.anchoredPosition = new Vector2(0f, 235f);
            bar.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);
            foreach (var (page, label, x) in new[] { ("Store", "Store", -100f), ("Quest", "Quests", 100f) })
            {
                var p = TraderPlugin.Rect(page + "Page", w); p.sizeDelta = new Vector2(860f, 460f); p.anchoredPosition = new Vector2(0f, -40f);
                var tab = TraderPlugin.Rect("Page" + label, bar); tab.sizeDelta = new Vector2(180f, 40f); tab.anchoredPosition = new Vector2(x, 0f);
                var b = tab.gameObject.AddComponent<Button>(); b.targetGraphic = tab.gameObject.AddComponent<Image>();
                var bt = tab.gameObject.AddComponent<BookTab>(); bt.Page = p.gameObject;
                b.onClick.AddListener(bt.Open);
                var lt = TraderPlugin.Rect("Text", tab).gameObject.AddComponent<Text>(); lt.text = label; lt.fontSize = 20;
            }
            var panel = store.m_rootPanel.transform;
            panel.SetParent(w.Find("StorePage"), false);
            var badge = TraderPlugin.Rect("coins", panel); badge.sizeDelta = new Vector2(160f, 40f); badge.anchoredPosition = new Vector2(0f, -200f);
            TraderPlugin.Rect("coin icon", badge).gameObject.AddComponent<Image>();
            store.m_coinText.transform.SetParent(badge, false);
            return w;
        }

        // One row a quest of this trader, the chosen one lit, and the chosen quest's rewards in slots.
        static void Quests(Transform page, TraderInfo trader)
        {
            for (int i = page.childCount - 1; i >= 0; i--) { var c = page.GetChild(i); c.SetParent(null, false); UnityEngine.Object.Destroy(c.gameObject); }
            var quests = trader != null ? QuestCatalog.ForTrader(trader.Id) : new List<Quest>();
            for (int i = 0; i < quests.Count; i++)
            {
                var q = quests[i];
                var row = TraderPlugin.Rect("Row", page); row.sizeDelta = new Vector2(400f, 48f); row.anchoredPosition = new Vector2(-210f, 200f - i * 56f);
                var b = row.gameObject.AddComponent<Button>(); b.targetGraphic = row.gameObject.AddComponent<Image>();
                var c = b.colors; c.normalColor = q == chosen ? new Color(1f, 0.63f, 0.2f) : new Color(0.3f, 0.3f, 0.3f); b.colors = c;
                b.onClick.AddListener(() => { chosen = q; Quests(page, trader); });
                var t = TraderPlugin.Rect("Text", row).gameObject.AddComponent<Text>(); t.text = q.Title + " - " + (QuestProgress.State)QuestProgress.GetState(q); t.fontSize = 18;
            }
            for (int i = 0; chosen != null && i < chosen.Rewards.Count; i++)
            {
                var r = chosen.Rewards[i];
                var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(r.Prefab)?.GetComponent<ItemDrop>() : null;
                var slot = TraderPlugin.Rect("Slot", page); slot.sizeDelta = new Vector2(64f, 64f); slot.anchoredPosition = new Vector2(60f + i * 72f, 200f);
                slot.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
                var icon = TraderPlugin.Rect("res_icon", slot); icon.sizeDelta = new Vector2(56f, 56f);
                icon.gameObject.AddComponent<Image>().sprite = item != null ? item.m_itemData.GetIcon() : null;
                var n = TraderPlugin.Rect("res_name", slot).gameObject.AddComponent<TextMeshProUGUI>(); n.text = item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : r.Prefab; n.fontSize = 14f;
                var a = TraderPlugin.Rect("res_amount", slot).gameObject.AddComponent<TextMeshProUGUI>(); a.text = "x" + r.Amount; a.fontSize = 14f;
            }
        }
    }
}

namespace HypnoCode.Dummy
{
    // The window a training dummy opens (and closes): the skills the player trains, with their levels.
    public static class TrainingWindow
    {
        public static GameObject root;
        public static void Open()
        {
            var front = GUIManager.CustomGUIFront;
            var p = Player.m_localPlayer;
            if (front == null || p == null) return;
            if (root == null)
            {
                root = ImmersiveTrader.TraderPlugin.Rect("IT_TrainingWindow", front.transform).gameObject;
                ((RectTransform)root.transform).sizeDelta = new Vector2(520f, 600f);
                var panel = ImmersiveTrader.TraderPlugin.Rect("panel", root.transform); panel.anchorMin = Vector2.zero; panel.anchorMax = Vector2.one; panel.sizeDelta = Vector2.zero;
                panel.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.95f);
                var title = ImmersiveTrader.TraderPlugin.Rect("title", panel); title.sizeDelta = new Vector2(400f, 50f); title.anchoredPosition = new Vector2(0f, 250f);
                var tt = title.gameObject.AddComponent<TextMeshProUGUI>(); tt.text = "Training"; tt.fontSize = 40f; tt.color = new Color(1f, 0.63f, 0.2f);
                ImmersiveTrader.TraderPlugin.Rect("list", panel).sizeDelta = new Vector2(480f, 480f);
                root.SetActive(false);
            }
            var list = root.transform.Find("panel/list");
            for (int i = list.childCount - 1; i >= 0; i--) { var c = list.GetChild(i); c.SetParent(null, false); UnityEngine.Object.Destroy(c.gameObject); }
            var skills = p.GetSkills().GetSkillList();
            for (int i = 0; i < skills.Count; i++)
            {
                var row = ImmersiveTrader.TraderPlugin.Rect("item", list); row.sizeDelta = new Vector2(460f, 56f); row.anchoredPosition = new Vector2(0f, 200f - i * 62f);
                row.gameObject.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f, 0.9f);
                var slot = ImmersiveTrader.TraderPlugin.Rect("slot", row); slot.sizeDelta = new Vector2(48f, 48f); slot.anchoredPosition = new Vector2(-200f, 0f);
                slot.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
                ImmersiveTrader.TraderPlugin.Rect("icon", slot).gameObject.AddComponent<Image>().sprite = skills[i].m_info.m_icon;
                var name = ImmersiveTrader.TraderPlugin.Rect("name", row).gameObject.AddComponent<TextMeshProUGUI>(); name.text = skills[i].SkillType.ToString(); name.fontSize = 20f;
                var level = ImmersiveTrader.TraderPlugin.Rect("level", row).gameObject.AddComponent<TextMeshProUGUI>(); level.text = Mathf.FloorToInt(skills[i].m_level).ToString(); level.fontSize = 20f;
            }
            root.SetActive(!root.activeSelf);
        }
    }
}

namespace HypnoCode.Dungeons
{
    public class DungeonClock : MonoBehaviour
    {
        public GameObject canvas;
        public float Left = 600f;
        public bool Build()
        {
            if (canvas != null) return false;
            canvas = new GameObject("IT_DungeonClock", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            ImmersiveTrader.TraderPlugin.Rect("Time", canvas.transform).gameObject.AddComponent<Text>();
            return true;
        }
        private void Update()
        {
            if (canvas == null && !Build()) return;
            Left = Mathf.Max(0f, Left - Time.deltaTime);
            canvas.transform.Find("Time").GetComponent<Text>().text = Mathf.FloorToInt(Left / 60f) + ":" + Mathf.FloorToInt(Left % 60f).ToString("00");
        }
    }
}
