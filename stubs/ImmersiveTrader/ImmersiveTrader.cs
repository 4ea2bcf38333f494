// Stand-in for ImmersiveTrader: traders, reputation, the quest catalog and progress, the quest window, tracker HUD and its HypnoCode parts.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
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
        }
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

    public static class QuestWindow
    {
        public static GameObject root;
        public static int StandingOf(string trader) => !TraderRegistry.Traders.Any(t => t.Id == trader) ? 2 : ItBridge.Found.Contains(trader) ? 0 : 1;
        public static void OpenLog()
        {
            var front = GUIManager.CustomGUIFront;
            if (front == null) return;
            if (root == null)
            {
                root = TraderPlugin.Rect("IT_QuestWindow", front.transform).gameObject;
                root.AddComponent<Image>();
                var log = TraderPlugin.Rect("IT_QuestLog", root.transform);
                log.gameObject.AddComponent<Text>();
                root.SetActive(false);
            }
            root.transform.Find("IT_QuestLog").GetComponent<Text>().text = string.Join("\n", QuestCatalog.All.Select(q => q.Title + " - " + (QuestProgress.State)QuestProgress.GetState(q)));
            root.SetActive(!root.activeSelf);
        }
    }
}

namespace HypnoCode.Dummy
{
    public static class TrainingWindow { public static GameObject root; }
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
