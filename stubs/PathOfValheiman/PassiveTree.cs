// Stand-in for Path of Valheiman: PassiveTree (food, forge, wards, shield, progress, loot filter, salvage, quick stack).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valheiman.Api;

namespace PassiveTree
{
    public static class FoodDouble
    {
        public static readonly HashSet<string> Doubled = new HashSet<string>();
        public static float Strength = 1.5f;
        public static bool IsDoubled(Player p, string food) => p != null && food != null && Doubled.Contains(food);
    }

    public static class ThrownSlots
    {
        public static readonly HashSet<ItemDrop.ItemData> InFlight = new HashSet<ItemDrop.ItemData>();
        public static bool Locked(ItemDrop.ItemData it) => it != null && InFlight.Contains(it);
    }

    public static class ForgeHost
    {
        public enum State { Absent, Held, Striking, Forged, Armed, Recycling }
        public class Slot { public State Now; public float ReviveAt; }
        public static readonly Dictionary<ItemDrop.ItemData, Slot> Slots = new Dictionary<ItemDrop.ItemData, Slot>();
        public static Slot SlotOf(ItemDrop.ItemData it) => it != null && Slots.TryGetValue(it, out var s) ? s : null;
    }

    public enum Subject { Sigil, Skill }
    public static class Tunables
    {
        public static readonly Dictionary<string, float> Values = new Dictionary<string, float> { ["forge.revive-seconds"] = 20f };
        public static float Of(string key) => Values.TryGetValue(key, out var v) ? v : 0f;
    }
    public static class Cooldowns
    {
        public static float Of(float seconds, Subject s) => seconds * Mathf.Clamp01(1f - Stats.Get(s == Subject.Sigil ? "SigilRecovery" : "CooldownRecovery"));
    }

    public static class CraftSnack
    {
        public class Snack { public ItemDrop.ItemData Item; public float Until, Health, Stamina, Eitr, Length; }
        static readonly List<Snack> snacks = new List<Snack>();
        public static void Eat(ItemDrop.ItemData item, float health, float stamina, float eitr, float seconds)
        {
            snacks.RemoveAll(s => s.Until <= Time.time);
            snacks.Add(new Snack { Item = item, Health = health, Stamina = stamina, Eitr = eitr, Length = seconds, Until = Time.time + seconds });
        }
    }

    public static class RuneWard
    {
        public class Ward { public float Current, Max; }
        public static readonly Dictionary<Character, Ward> Wards = new Dictionary<Character, Ward>();
        public static Ward Of(Character c) => c != null && Wards.TryGetValue(c, out var w) ? w : null;
    }

    public static class Constructs
    {
        public static readonly Dictionary<ZDO, (float hp, float max)> Pools = new Dictionary<ZDO, (float, float)>();
        public static bool Shown(ZDO zdo, out float hp, out float max)
        {
            hp = max = 0f;
            if (zdo == null || !Pools.TryGetValue(zdo, out var p)) return false;
            hp = p.hp; max = p.max;
            return true;
        }
    }

    public static class MinionReserve { public static float Total, HealthHeld; }

    public static class Shield
    {
        public static float Current, Max;
        public static bool Enabled = true;
        public static void Hit(float damage) => Current = Mathf.Max(0f, Current - damage);
    }

    public enum Stat { Barrier, MaxValue, Endurance }
    public enum AffixSource { ResourceValue, ResourceMax, ResourceValue2, ResourceMax2, ResourceValue3, ResourceMax3 }
    public class StatBlock
    {
        public readonly Dictionary<Stat, float> Values = new Dictionary<Stat, float>();
        public readonly Dictionary<AffixSource, float> Resources = new Dictionary<AffixSource, float>();
        public bool Has(Stat s) => Values.TryGetValue(s, out var v) && v != 0f;
    }
    public class CraftProgress
    {
        public readonly Dictionary<string, int> Levels = new Dictionary<string, int>();
        public int ProfessionLevel(string id) => Levels.TryGetValue(id, out var l) ? l : 0;
    }
    public class Progress
    {
        public static Progress Current = new Progress();
        public StatBlock Stats = new StatBlock();
        public CraftProgress Craft = new CraftProgress();
    }
    public static class Endurance
    {
        public static float Threshold(StatBlock s) => s != null && s.Values.TryGetValue(Stat.Endurance, out var v) ? Mathf.Clamp01(v) : 0f;
    }
    public static class AffixSources
    {
        public static float Read(AffixSource src, Stat stat, StatBlock s)
        {
            if (s == null || !s.Resources.TryGetValue(src, out var v)) return 0f;
            return v;
        }
    }

    public static class LootFilter
    {
        public enum Group { Hide, Take, Mark, Trash, Unique, Legendary }
        static readonly Dictionary<string, Group> groups = new Dictionary<string, Group>();
        static readonly Dictionary<Group, float> volumes = new Dictionary<Group, float>();
        static readonly Dictionary<Group, Sprite> icons = new Dictionary<Group, Sprite>();
        public static float Master = 1f;
        public static bool On = true, NoDrop;
        public static Group OfPrefab(string prefab) => prefab != null && groups.TryGetValue(prefab, out var g) ? g : Group.Take;
        public static bool Editable(Group g) => g != Group.Unique && g != Group.Legendary;
        public static void Set(string prefab, Group g)
        {
            if (prefab == null || !Editable(g)) return;
            if (g == Group.Take) groups.Remove(prefab); else groups[prefab] = g;
        }
        public static List<string> In(Group g) => groups.Where(kv => kv.Value == g).Select(kv => kv.Key).OrderBy(k => k).ToList();
        public static string SoundOf(Group g) => g == Group.Hide || g == Group.Take ? null : "pt_loot_" + g.ToString().ToLowerInvariant();
        public static float VolumeOf(Group g) => volumes.TryGetValue(g, out var v) ? v : 1f;
        public static void SetVolume(Group g, float v) => volumes[g] = Mathf.Clamp01(v);
        public static Sprite MapIcon(Group g)
        {
            if (g == Group.Hide || g == Group.Take) return null;
            if (icons.TryGetValue(g, out var s)) return s;
            var c = g == Group.Mark ? Color.white : g == Group.Trash ? new Color(0.35f, 0.5f, 1f) : g == Group.Unique ? new Color(0.9f, 0.45f, 0.1f) : new Color(1f, 0.85f, 0.3f);
            var tex = new Texture2D(16, 16);
            var px = new Color[256];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            tex.SetPixels(px); tex.Apply();
            s = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
            s.name = "pt_mark_" + g.ToString().ToLowerInvariant();
            return icons[g] = s;
        }
    }

    public static class LootMarks
    {
        public static readonly List<(string sound, float volume)> Played = new List<(string, float)>();
        public static void Preview(LootFilter.Group g)
        {
            var s = LootFilter.SoundOf(g);
            if (s != null) Played.Add((s, LootFilter.Master * LootFilter.VolumeOf(g)));
        }
    }

    public static class CraftSalvage
    {
        public static bool salvaging, runecarving;
        public static List<(ItemDrop, int)> ReturnsForTest(ItemDrop.ItemData d)
        {
            var list = new List<(ItemDrop, int)>();
            var db = ObjectDB.instance;
            if (d == null || db == null) return list;
            foreach (var r in db.m_recipes)
                if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == d.m_shared.m_name)
                {
                    foreach (var q in r.m_resources)
                        if (q.m_resItem != null) list.Add((q.m_resItem, Math.Max(1, (q.m_amount + q.m_amountPerLevel * (d.m_quality - 1)) / 2)));
                    break;
                }
            return list;
        }
        public static bool Runecarver(Player p) => p != null && runecarving;
    }
}

namespace PassiveTree.Gear
{
    public static class QuickStack
    {
        public static float Range = 10f;
        public static int Run(Player p)
        {
            if (p == null) return 0;
            var inv = p.GetInventory();
            int moved = 0;
            foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (Vector3.Distance(c.transform.position, p.transform.position) > Range) continue;
                var into = c.GetInventory();
                foreach (var it in inv.GetAllItems().ToList())
                {
                    if (it.m_equipped || it.m_gridPos.y == 0) continue;
                    if (!into.GetAllItems().Any(x => x.m_shared.m_name == it.m_shared.m_name) || !into.CanAddItem(it)) continue;
                    into.AddItem(it); inv.RemoveItem(it); moved++;
                }
            }
            return moved;
        }
    }
}

namespace PassiveTree.Encounters.Halls
{
    public static class HallsClassWindow { public static bool IsOpen; }
}
