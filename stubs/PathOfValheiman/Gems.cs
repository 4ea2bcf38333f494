// Stand-in for Path of Valheiman: PassiveTree.Gems, the gem skill board (cells, gems, scheme, hand, gem items).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Gems
{
    public static class HexMath { public const float S = 0.8660254f; }
    public enum Role { Active, Support }
    public enum NodeState { Works, OverCapacity, Conflict, Suppressed, NoInput }
    public class Cell { public string Id; public int Q, R; }
    public class GemDef { public string Id, Name, Text; public Color Colour; public Role Role; public bool IsAura, Gifts; }
    public class GemInstance { public GemDef Def; public int Rank = 1; public string Raw; public bool On = true; public int Input; }
    public class Node
    {
        public Cell Cell; public GemDef Def; public Node Input; public bool Works; public NodeState State;
        public readonly List<Node> Supporting = new List<Node>();
        public readonly List<string> Why = new List<string>();
    }
    public class Scheme
    {
        public float Capacity, CapacityUsed, Reserved, AttackSurcharge, BlockSurcharge;
        public bool OverCapacity => CapacityUsed > Capacity;
        public readonly Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
    }
    public class BoardState
    {
        public int Revision;
        public readonly Dictionary<string, GemInstance> Cells = new Dictionary<string, GemInstance>();
        public readonly HashSet<string> Opened = new HashSet<string>();
        public bool IsOpen(string cell) => cell != null && Opened.Contains(cell);
        public GemInstance At(string cell) => cell != null && Cells.TryGetValue(cell, out var g) ? g : null;
    }

    public static class GemBoard
    {
        public static readonly List<Cell> Cells = new List<Cell>();
        static GemBoard()
        {
            for (int q = -2; q <= 2; q++)
                for (int r = Math.Max(-2, -q - 2); r <= Math.Min(2, -q + 2); r++) Cells.Add(new Cell { Id = q + "_" + r, Q = q, R = r });
        }
        public static Cell Of(string id) => Cells.Find(c => c.Id == id);
        public static IEnumerable<string> Around(string id)
        {
            var c = Of(id); if (c == null) yield break;
            int[,] d = { { 1, 0 }, { -1, 0 }, { 0, 1 }, { 0, -1 }, { 1, -1 }, { -1, 1 } };
            for (int i = 0; i < 6; i++) { var n = Cells.Find(x => x.Q == c.Q + d[i, 0] && x.R == c.R + d[i, 1]); if (n != null) yield return n.Id; }
        }
    }

    public static class GemCatalog
    {
        public static readonly Dictionary<string, GemDef> Defs = new Dictionary<string, GemDef>();
        static GemCatalog()
        {
            Add(new GemDef { Id = "ember", Name = "Ember Bolt", Text = "Hurls a bolt of fire.", Colour = new Color(0.9f, 0.4f, 0.2f) });
            Add(new GemDef { Id = "frost", Name = "Frost Nova", Text = "Chills all around you.", Colour = new Color(0.4f, 0.7f, 1f) });
            Add(new GemDef { Id = "haste", Name = "Haste", Text = "Aura: faster movement.", Colour = new Color(0.4f, 0.9f, 0.4f), IsAura = true });
            Add(new GemDef { Id = "added_fire", Name = "Added Fire", Text = "Support: adds fire damage.", Colour = new Color(1f, 0.6f, 0.3f), Role = Role.Support, Gifts = true });
        }
        public static void Add(GemDef d) => Defs[d.Id] = d;
        public static string Name(GemDef d) => d?.Name ?? "";
        public static Color Colour(GemDef d) => d != null ? d.Colour : Color.white;
    }

    public static class GemArt
    {
        static readonly Dictionary<GemDef, Sprite> cut = new Dictionary<GemDef, Sprite>();
        public static Sprite Cut(GemDef d)
        {
            if (d == null) return null;
            if (cut.TryGetValue(d, out var s)) return s;
            var tex = new Texture2D(8, 8);
            var px = new Color[64];
            for (int i = 0; i < 64; i++) px[i] = d.Colour;
            tex.SetPixels(px); tex.Apply();
            s = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            s.name = "gem_" + d.Id;
            return cut[d] = s;
        }
    }

    public static class GemItems
    {
        public const string Gem = "valheiman.gem", RankKey = "valheiman.gemrank";
        public static string Chisel = "AwakeningChisel";
        static string Name(ItemDrop.ItemData d) => d == null ? "" : d.m_dropPrefab != null ? d.m_dropPrefab.name : d.m_shared.m_name;
        public static bool IsChisel(ItemDrop.ItemData d) => d != null && Name(d) == Chisel;
        public static bool IsGem(ItemDrop.ItemData d) => d != null && d.m_customData.TryGetValue(Gem, out var id) && GemCatalog.Defs.ContainsKey(id);
        public static ItemDrop.ItemData Make(string id, int rank = 1)
        {
            var d = new ItemDrop.ItemData();
            d.m_shared = new ItemDrop.ItemData.SharedData { m_name = GemCatalog.Defs[id].Name, m_maxStackSize = 1 };
            d.m_stack = 1;
            d.m_customData[Gem] = id; d.m_customData[RankKey] = rank.ToString();
            return d;
        }
        public static ItemDrop.ItemData ItemOf(GemInstance g) => g == null ? null : Make(g.Def.Id, g.Rank);
    }

    public static class GemHand
    {
        public static string Lifted;
        public static void Lift(string cell) { if (GemPlayer.State.At(cell) != null) Lifted = cell; }
        public static void PlaceAt(string cell)
        {
            var from = Lifted; Lifted = null;
            if (from != null && cell != from) GemPlayer.Move(from, cell);
        }
    }

    public static class GemPlayer
    {
        public static int Changes;
        public static float BaseCapacity = 10f;
        public static readonly BoardState State = new BoardState();
        public static Scheme Scheme { get; private set; } = new Scheme();
        static readonly HashSet<string> unlocks = new HashSet<string>();
        static readonly List<ItemDrop.ItemData> queue = new List<ItemDrop.ItemData>();
        static GemPlayer() { foreach (var c in GemBoard.Cells) if (Math.Abs(c.Q) + Math.Abs(c.R) + Math.Abs(c.Q + c.R) <= 2) State.Opened.Add(c.Id); Recompute(); }
        static void Changed() { State.Revision++; Changes++; Recompute(); }
        public static int Chisels(Player p) => p == null ? 0 : p.GetInventory().GetAllItems().Where(GemItems.IsChisel).Sum(i => i.m_stack);
        public static int Queued(Player p)
        {
            var inv = p?.GetInventory();
            if (inv != null) foreach (var it in queue.ToList()) if (inv.CanAddItem(it)) { inv.AddItem(it); queue.Remove(it); }
            return queue.Count;
        }
        public static string Insert(ItemDrop.ItemData d, string cell)
        {
            if (!GemItems.IsGem(d)) return "notGem";
            if (!State.IsOpen(cell)) return "locked";
            if (State.At(cell) != null) return "occupied";
            int.TryParse(d.m_customData.TryGetValue(GemItems.RankKey, out var r) ? r : "1", out int rank);
            State.Cells[cell] = new GemInstance { Def = GemCatalog.Defs[d.m_customData[GemItems.Gem]], Rank = Math.Max(1, rank), Raw = d.m_customData[GemItems.Gem] + "#" + State.Revision };
            Player.m_localPlayer?.GetInventory().RemoveItem(d);
            Changed();
            return null;
        }
        public static void Remove(string cell)
        {
            var g = State.At(cell); if (g == null) return;
            State.Cells.Remove(cell);
            queue.Add(GemItems.ItemOf(g));
            Queued(Player.m_localPlayer);
            Changed();
        }
        public static void Move(string from, string to)
        {
            var g = State.At(from);
            if (g == null || !State.IsOpen(to) || State.At(to) != null) return;
            State.Cells.Remove(from); State.Cells[to] = g;
            Changed();
        }
        public static void Unlock(string cell, string id)
        {
            var p = Player.m_localPlayer;
            if (p == null || State.IsOpen(cell) || GemBoard.Of(cell) == null || !unlocks.Add(id)) return;
            var ch = p.GetInventory().GetAllItems().FirstOrDefault(GemItems.IsChisel);
            if (ch == null) return;
            if (ch.m_stack > 1) ch.m_stack--; else p.GetInventory().RemoveItem(ch);
            State.Opened.Add(cell);
            Changed();
        }
        public static void Toggle(string cell) { var g = State.At(cell); if (g != null && g.Def.IsAura) { g.On = !g.On; Changed(); } }
        static List<string> Inputs(string cell) => GemBoard.Around(cell).Where(c => State.At(c) != null && State.At(c).Def.Role != Role.Support).ToList();
        public static int InputOptions(string cell) => Inputs(cell).Count;
        public static void NextInput(string cell) { var g = State.At(cell); if (g != null) { g.Input++; Changed(); } }

        static void Recompute()
        {
            var s = new Scheme { Capacity = BaseCapacity + Valheiman.Api.Stats.Get("GemCapacity") };
            foreach (var kv in State.Cells) s.Nodes[kv.Key] = new Node { Cell = GemBoard.Of(kv.Key), Def = kv.Value.Def };
            foreach (var kv in State.Cells)
            {
                var n = s.Nodes[kv.Key]; var g = kv.Value;
                s.CapacityUsed += g.Rank;
                if (g.Def.IsAura && g.On) s.Reserved += 5f * g.Rank;
                if (g.Def.Role == Role.Support)
                {
                    var ins = Inputs(kv.Key);
                    if (ins.Count > 0) { n.Input = s.Nodes[ins[g.Input % ins.Count]]; n.Input.Supporting.Add(n); }
                }
            }
            s.AttackSurcharge = 0.02f * s.CapacityUsed;
            s.BlockSurcharge = 0.01f * s.CapacityUsed;
            foreach (var n in s.Nodes.Values)
            {
                var g = State.At(n.Cell.Id);
                if (s.OverCapacity) { n.State = NodeState.OverCapacity; n.Why.Add("Over capacity"); }
                else if (g.Def.Role == Role.Support && n.Input == null) { n.State = NodeState.NoInput; n.Why.Add("No gem to support"); }
                else if (g.Def.IsAura && !g.On) { n.State = NodeState.Suppressed; n.Why.Add("Switched off"); }
                else n.State = NodeState.Works;
                n.Works = n.State == NodeState.Works;
            }
            Scheme = s;
        }
    }
}
