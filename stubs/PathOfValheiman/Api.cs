// Stand-in for Path of Valheiman: Valheiman.Api (items' rarity/sockets/affixes, storage, equipment cells, looks, progression, stats).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Valheiman.Api
{
    public static class Pov { public const string Guid = "treextr.pathofvalheiman"; }
    public enum Rarity { Common, Magic, Rare, Legendary }
    public class Socket { public string Kind; public string Sigil; }
    public class ModLine { public string Text; }
    public class AffixRow { public string Name, Effect; public bool Warning; public Color Tint = Color.white; }

    public static class Items
    {
        const string K = "valheiman.";
        public static string HostOwner;
        static string Get(ItemDrop.ItemData it, string key) => it?.m_customData != null && it.m_customData.TryGetValue(K + key, out var v) ? v : null;
        static void Put(ItemDrop.ItemData it, string key, string v) { if (v == null) it.m_customData.Remove(K + key); else it.m_customData[K + key] = v; }
        static List<string> Lines(ItemDrop.ItemData it, string key) => (Get(it, key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        static void Add(ItemDrop.ItemData it, string key, string line) => Put(it, key, string.Join("\n", Lines(it, key).Append(line)));
        public static Rarity RarityOf(ItemDrop.ItemData it) => int.TryParse(Get(it, "rarity"), out int r) ? (Rarity)r : Rarity.Common;
        public static void SetRarity(ItemDrop.ItemData it, Rarity r) => Put(it, "rarity", ((int)r).ToString(CultureInfo.InvariantCulture));
        public static string RarityTitle(Rarity r) => r == Rarity.Common ? "Normal" : r.ToString();
        public static Color RarityFrameColor(Rarity r) => r switch
        {
            Rarity.Magic => new Color(0.35f, 0.5f, 1f), Rarity.Rare => new Color(1f, 0.85f, 0.3f),
            Rarity.Legendary => new Color(0.9f, 0.45f, 0.1f), _ => new Color(0.7f, 0.7f, 0.7f)
        };
        public static Color RarityNameColor(Rarity r) => Color.Lerp(RarityFrameColor(r), Color.white, 0.2f);
        public static List<Socket> Sockets(ItemDrop.ItemData it) => Lines(it, "sockets").Select(s => s.Split(':'))
            .Select(p => new Socket { Kind = p[0], Sigil = p.Length > 1 && p[1].Length > 0 ? p[1] : null }).ToList();
        public static void AddSocket(ItemDrop.ItemData it, string kind, string sigil = null) => Add(it, "sockets", kind + ":" + sigil);
        public static List<ModLine> Implicits(ItemDrop.ItemData it) => Lines(it, "implicits").Select(s => new ModLine { Text = s }).ToList();
        public static List<ModLine> Affixes(ItemDrop.ItemData it) => Lines(it, "affixes").Select(s => new ModLine { Text = s }).ToList();
        public static void AddImplicit(ItemDrop.ItemData it, string text) => Add(it, "implicits", text);
        public static void AddAffix(ItemDrop.ItemData it, string text) => Add(it, "affixes", text);
        public static bool IsCorrupted(ItemDrop.ItemData it) => Get(it, "corrupted") == "1";
        public static void SetCorrupted(ItemDrop.ItemData it, bool on) => Put(it, "corrupted", on ? "1" : null);
        public static List<string> Influences(ItemDrop.ItemData it) => Lines(it, "influences");
        public static void AddInfluence(ItemDrop.ItemData it, string name) => Add(it, "influences", name);
        public static string Kind(ItemDrop.ItemData it) => it != null && it.m_shared.m_maxStackSize <= 1 ? "gear" : "stack";
        public static bool IsIdentified(ItemDrop.ItemData it) => Get(it, "unidentified") != "1";
        public static void SetIdentified(ItemDrop.ItemData it, bool on) => Put(it, "unidentified", on ? null : "1");
        public static void HostRarityFrames(string owner) => HostOwner = owner;
    }

    public static class Tooltip
    {
        public static List<AffixRow> Implicits(ItemDrop.ItemData it) => Items.Implicits(it).Select(m => Row(m.Text, new Color(0.6f, 0.75f, 1f))).ToList();
        public static string Describe(ItemDrop.ItemData it, out List<AffixRow> affixes)
        {
            affixes = Items.Affixes(it).Select(m => Row(m.Text, new Color(0.55f, 0.6f, 1f))).ToList();
            if (Items.IsCorrupted(it)) affixes.Add(new AffixRow { Name = "Corrupted", Warning = true });
            return Items.RarityTitle(Items.RarityOf(it));
        }
        static AffixRow Row(string text, Color tint)
        {
            int i = text.IndexOf('|');
            return i < 0 ? new AffixRow { Effect = text, Tint = tint } : new AffixRow { Name = text.Substring(0, i), Effect = text.Substring(i + 1), Tint = tint };
        }
    }

    public interface IStorageProvider
    {
        ItemDrop.ItemData Find(Inventory inv, string cell);
        bool PutIn(Inventory inv, string cell, ItemDrop.ItemData item);
    }

    public static class Storage
    {
        public static readonly List<IStorageProvider> Providers = new List<IStorageProvider>();
        public static readonly List<string> ChangedCells = new List<string>();
        public static int Rows = 5;
        public static int ExtraRows => Providers.Count > 0 ? Rows : 0;
        public static IStorageProvider Current => Providers.Count > 0 ? Providers[0] : null;
        public static string Register(IStorageProvider p)
        {
            if (p == null) return "no provider";
            if (!Equipment.On) return "the equipment system is off";
            if (Providers.Contains(p)) return null;
            if (Providers.Count > 0) return "another mod already holds the equipment cells";
            Providers.Add(p);
            return null;
        }
        public static void Unregister(IStorageProvider p) => Providers.Remove(p);
        public static void Changed(string id) => ChangedCells.Add(id);
    }

    public static class Equipment
    {
        public static bool On = true;
        public static readonly HashSet<string> Closed = new HashSet<string>();
        public static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        { ["potion.0"] = "Z", ["potion.1"] = "X", ["potion.2"] = "C", ["arrow.0"] = "Alt+1", ["arrow.1"] = "Alt+2", ["arrow.2"] = "Alt+3" };
        static readonly Dictionary<Player, Dictionary<string, ItemDrop.ItemData>> worn = new Dictionary<Player, Dictionary<string, ItemDrop.ItemData>>();
        static Dictionary<string, ItemDrop.ItemData> Of(Player p)
        {
            if (!worn.TryGetValue(p, out var d)) worn[p] = d = new Dictionary<string, ItemDrop.ItemData>();
            return d;
        }
        static string Id(string id) => id == "trinket" ? "trinket.1" : id;
        static bool WornKind(string id) => id.StartsWith("trinket") || id == "belt.lantern";
        public static bool IsOpen(Player p, string id) => p != null && !Closed.Contains(Id(id));
        public static ItemDrop.ItemData ItemIn(Player p, string id)
        {
            if (p == null) return null;
            id = Id(id);
            if (Of(p).TryGetValue(id, out var it)) return it;
            return !WornKind(id) && Storage.Current != null ? Storage.Current.Find(p.GetInventory(), id) : null;
        }
        public static void Put(Player p, string id, ItemDrop.ItemData it) { if (p != null && it != null && Accepts(id, it)) Of(p)[Id(id)] = it; }
        public static void TakeOut(Player p, string id) { if (p != null) Of(p).Remove(Id(id)); }
        public static string KeyLabel(string id) => Keys.TryGetValue(id, out var k) ? k : "";
        public static bool Accepts(string id, ItemDrop.ItemData it)
        {
            if (it == null || id == null) return false;
            if (it.m_customData != null && it.m_customData.TryGetValue("valheiman.slot", out var slot)) return id.StartsWith(slot);
            string n = (it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name ?? "").ToLowerInvariant();
            var t = it.m_shared.m_itemType;
            string kind = id.Split('.')[0];
            switch (kind)
            {
                case "ring": return n.Contains("ring");
                case "trinket": return t == ItemDrop.ItemData.ItemType.Trinket || n.Contains("trinket") || n.Contains("amulet");
                case "utility": return t == ItemDrop.ItemData.ItemType.Utility;
                case "belt": return n.Contains("lantern");
                case "potion": return t == ItemDrop.ItemData.ItemType.Consumable && (n.Contains("mead") || n.Contains("potion"));
                case "food": return t == ItemDrop.ItemData.ItemType.Consumable;
                case "arrow": return t == ItemDrop.ItemData.ItemType.Ammo;
                case "tool": return t == ItemDrop.ItemData.ItemType.Tool || n.Contains("pickaxe") || n.Contains("axe") || n.Contains("hammer") || n.Contains("hoe") || n.Contains("cultivator");
                case "key": return n.Contains("key");
                case "purse": return n.Contains("coin");
                default: return false;
            }
        }
    }

    public static class QuickStack
    {
        public static string HostOwner;
        public static bool Available => Stats.Has("TidyPack");
        public static string StackKey = "L";
        public static void HostButtons(string owner) => HostOwner = owner;
    }

    public static class HudPieces
    {
        public class Piece { public string Id; public RectTransform Rect; public string Owner; }
        static readonly List<Piece> pieces = new List<Piece>();
        public static IEnumerable<Piece> Pieces() { pieces.RemoveAll(p => p.Rect == null); return pieces; }
        public static void Add(string id, RectTransform rect) { pieces.RemoveAll(p => p.Id == id); pieces.Add(new Piece { Id = id, Rect = rect }); }
        public static void Claim(string id, string owner) { foreach (var p in pieces) if (p.Id == id) p.Owner = owner; }
    }

    public static class Stats
    {
        public static readonly Dictionary<string, float> Values = new Dictionary<string, float>();
        public static float Get(string name) => Values.TryGetValue(name, out var v) ? v : 0f;
        public static bool Has(string name) => Get(name) != 0f;
        public static void Set(string name, float v) => Values[name] = v;
    }

    public static class Progression
    {
        public static int Level = 1, AreaLevel = 1;
        public static float Xp;
        public static int SpentPoints;
        public static bool TreeOpen;
        public static readonly List<string> Nodes = new List<string>();
        public static float XpToNextLevel => 100f * Level * Level;
        public static int FreePoints => Math.Max(0, Level - 1 - SpentPoints);
        public static void AddXp(float xp)
        {
            Xp += xp;
            while (Xp >= XpToNextLevel) { Xp -= XpToNextLevel; Level++; }
        }
        public static bool Take(string node)
        {
            if (FreePoints <= 0 || Nodes.Contains(node)) return false;
            Nodes.Add(node); SpentPoints++;
            return true;
        }
    }

    public static class Build
    {
        public static string PathTitle = "", AscendancyClass = "";
        public static readonly Dictionary<string, List<string>> Masteries = new Dictionary<string, List<string>>();
    }

    public static class Crafting
    {
        public static double TotalXp;
        public static readonly List<string> Professions = new List<string> { "smithing", "tailoring", "cooking", "alchemy" };
    }

    public static class Trinkets
    {
        public static List<ItemDrop.ItemData> Worn(Player p) =>
            new[] { "trinket.1", "trinket.2", "trinket.hand" }.Select(id => Equipment.ItemIn(p, id)).Where(i => i != null).ToList();
    }

    public static class Looks
    {
        public const string Key = "valheiman.equipment.v1.look";
        public static readonly ItemDrop.ItemData HiddenLook = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "Hidden" } };
        public static readonly HashSet<string> Unlocked = new HashSet<string>();
        public static Sprite RuneIcon;
        public static string RuneItem = "RuneOfGuise";
        static string NameOf(ItemDrop.ItemData it) => it == null ? null : it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
        static IEnumerable<ItemDrop.ItemData> All()
        {
            if (ObjectDB.instance == null) yield break;
            foreach (var go in ObjectDB.instance.m_items)
            {
                var d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d != null) { d.m_itemData.m_dropPrefab = go; yield return d.m_itemData; }
            }
        }
        public static bool CanChange(ItemDrop.ItemData it) => it != null && Items.Kind(it) == "gear";
        public static bool SameLook(ItemDrop.ItemData a, ItemDrop.ItemData b) => ReferenceEquals(a, b) || a != null && b != null && NameOf(a) == NameOf(b);
        public static ItemDrop.ItemData Current(Player p, ItemDrop.ItemData it)
        {
            if (it == null || !it.m_customData.TryGetValue(Key, out var name)) return it;
            return name == "" ? HiddenLook : All().FirstOrDefault(x => NameOf(x) == name) ?? it;
        }
        public static List<ItemDrop.ItemData> Choices(ItemDrop.ItemData it) =>
            it == null ? new List<ItemDrop.ItemData>() : All().Where(x => x.m_shared.m_itemType == it.m_shared.m_itemType && NameOf(x) != NameOf(it)).ToList();
        public static bool IsOpen(ItemDrop.ItemData look) => ReferenceEquals(look, HiddenLook) || look != null && (Unlocked.Contains(NameOf(look)) || Player.m_localPlayer != null && Player.m_localPlayer.m_knownMaterial.Contains(look.m_shared.m_name));
        public static int Runes(Player p) => p == null ? 0 : p.GetInventory().GetAllItems().Where(i => NameOf(i) == RuneItem).Sum(i => i.m_stack);
        public static string WhyNot(Player p, ItemDrop.ItemData item, ItemDrop.ItemData look, bool canHide)
        {
            if (ReferenceEquals(look, HiddenLook)) return canHide ? null : "lockedTip";
            if (!IsOpen(look)) return "lockedTip";
            return SameLook(Current(p, item), look) ? "already" : null;
        }
        public static string Apply(Player p, List<(ItemDrop.ItemData item, ItemDrop.ItemData look, bool hidden)> picks)
        {
            if (p == null || picks == null || picks.Count == 0) return "selectLook";
            foreach (var (item, look, hide) in picks) { var w = WhyNot(p, item, look, hide); if (w != null) return w; }
            if (Runes(p) < picks.Count) return "noRune";
            int pay = picks.Count;
            foreach (var r in p.GetInventory().GetAllItems().Where(i => NameOf(i) == RuneItem).ToList())
            {
                int n = Math.Min(pay, r.m_stack); pay -= n;
                if (n == r.m_stack) p.GetInventory().RemoveItem(r); else r.m_stack -= n;
                if (pay == 0) break;
            }
            foreach (var (item, look, _) in picks) item.m_customData[Key] = ReferenceEquals(look, HiddenLook) ? "" : NameOf(look);
            return null;
        }
        public static void Reset(Player p, ItemDrop.ItemData it) => it?.m_customData.Remove(Key);
    }
}
