// Stand-in for Runeheim Souls: the plug-in, runes and flasks, talismans, keepsakes, spirits, weapon slots, build status, report.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RuneheimSouls
{
    [BepInPlugin("welnelix.runeheimsouls", "Runeheim Souls", "1.0.0")]
    public class SoulsPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> CombatOnlyMode, ErMode, ErLayout;
        public static ConfigEntry<KeyboardShortcut> HealthFlaskKey, EitrFlaskKey, LevelKey;
        private void Awake()
        {
            HealthFlaskKey = Config.Bind("Flask", "Health flask key", new KeyboardShortcut(KeyCode.R), "Drinks the health flask.");
            EitrFlaskKey = Config.Bind("Flask", "Eitr flask key", new KeyboardShortcut(KeyCode.T), "Drinks the eitr flask.");
            Config.Bind("Combat", "Lock-on hotkey", new KeyboardShortcut(KeyCode.Mouse2), "Locks on to the nearest enemy.");
            Config.Bind("Combat", "Combat style", "RuneheimSouls", new ConfigDescription("EldenRing, RuneheimSouls or GoosCombatOverhaul."));
            Config.Bind("Eldenheim movesets", "Two-hand toggle key", new KeyboardShortcut(KeyCode.None), "Two-hands the weapon.");
            ErLayout = Config.Bind("Controller", "Elden Ring controller layout", true, "Elden Ring's pad layout.");
            CombatOnlyMode = Config.Bind("Systems", "Souls Combat Only", false, "Only the combat, no runes or screens.");
            ErMode = Config.Bind("Systems", "Elden Ring mode", false, "Elden Ring rules.");
            Config.Bind("Death", "Hardcore death", false, "Runes are lost for good.");
            Config.Bind("Death", "Permadeath", false, "The character is deleted on death.");
            Config.Bind("Dungeons", "Respawning dungeons", true, "Dungeons fill again.");
            LevelKey = Config.Bind("Interface", "Level screen key", new KeyboardShortcut(KeyCode.J), "Opens the level screen.");
            var fork = EldenheimCompat.Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath ?? "", "welnelix.runeheimsouls.eldenheim.cfg"), false);
            EldenheimCompat.Fork = true;
            foreach (var (k, v) in new[] { ("LightAttack", "<Mouse>/leftButton"), ("Guard", "Valheim:Block"), ("Dodge", "<Keyboard>/leftAlt"), ("Jump", "Valheim:Jump") })
                fork.Bind("3 - Keyboard & Mouse", k, v, k + " (Elden Ring combat).");
        }
        private void OnDestroy() => EldenheimCompat.Fork = false;
        private void Update()
        {
            ErBuild.Tick();
            if (Player.m_localPlayer == null) return;
            Screens.Ensure();
            if (HealthFlaskKey.Value.IsDown()) Flask.Drink(false);
            if (EitrFlaskKey.Value.IsDown()) Flask.Drink(true);
            if (LevelKey.Value.IsDown()) LevelScreen.Toggle();
            var p = Player.m_localPlayer;
            if (p.IsDead() && SoulsData.Runes > 0) { GraveGlow.Create(p.transform.position, (int)SoulsData.Runes); SoulsData.Runes = 0; }
        }
    }

    public static class SoulsData
    {
        public static long Runes { get; set; }
        public static long CraftRunes { get; set; }
    }
    public static class CombatOnly { public static bool Active => SoulsPlugin.CombatOnlyMode != null && SoulsPlugin.CombatOnlyMode.Value; }

    public static class Flask
    {
        public static bool Enabled { get; set; } = true;
        public static int MaxCharges { get; set; } = 4;
        public static int MaxEitrCharges { get; set; } = 2;
        public static int Left { get; set; } = 4;
        public static int EitrLeft { get; set; } = 2;
        public static void Drink(bool eitr)
        {
            var p = Player.m_localPlayer;
            if (!Enabled || p == null) return;
            if (eitr) { if (EitrLeft > 0) EitrLeft--; }
            else if (Left > 0) { Left--; p.Heal(p.GetMaxHealth() * 0.4f); }
        }
        public static void Refill() { Left = MaxCharges; EitrLeft = MaxEitrCharges; }
    }

    public class Entry
    {
        public string Id, Name, ColoredName, Works, Effect, Tier, Pool, Detail, Blurb;
        public int Level;
        public bool Er;
        public float Eitr, Life, Cooldown;
    }

    public abstract class Book
    {
        internal readonly Entry[] all;
        internal readonly HashSet<string> owned = new HashSet<string>();
        internal readonly string[] slots;
        protected Book(Entry[] all, int slots) { this.all = all; this.slots = Enumerable.Repeat("", slots).ToArray(); }
        internal Entry Find(string id) => all.FirstOrDefault(e => e.Id == id);
        internal string InSlot(int i) => i >= 0 && i < slots.Length ? slots[i] : "";
        internal void Equip(Player p, int slot, string id)
        {
            if (p == null || slot < 0 || slot >= slots.Length) return;
            if (id != "" && (!owned.Contains(id) || Find(id) == null)) return;
            for (int i = 0; i < slots.Length; i++) if (id != "" && slots[i] == id) slots[i] = "";
            slots[slot] = id;
        }
        internal Sprite Icon(string id) => Art.Icon(Find(id)?.Id, Find(id)?.Tier);
    }

    public static class Talismans
    {
        public static bool InventorySlot = true;
        internal static readonly Book Book = new TalismanBook();
        class TalismanBook : Book
        {
            public TalismanBook() : base(new[] {
                new Entry { Id = "boar_tusk", Name = "Boar Tusk Talisman", ColoredName = "<color=#9fd18b>Boar Tusk Talisman</color>", Works = "level 1", Effect = "+10% melee damage", Tier = "Common", Pool = "Meadows", Level = 1, Detail = "Clubs and axes" },
                new Entry { Id = "troll_hide", Name = "Troll Hide Talisman", ColoredName = "<color=#6fa8dc>Troll Hide Talisman</color>", Works = "level 5", Effect = "+15 armor", Tier = "Rare", Pool = "BlackForest", Level = 5, Er = true },
                new Entry { Id = "serpent_scale", Name = "Serpent Scale Talisman", ColoredName = "<color=#e6b422>Serpent Scale Talisman</color>", Works = "level 10", Effect = "Swim faster", Tier = "Legendary", Pool = "Ocean", Level = 10 } }, 3) { }
        }
        public static readonly Entry[] All = Book.all;
        public static int Slots { get; set; } = 3;
        public static string InSlot(int i) => i < Slots ? Book.InSlot(i) : "";
        public static Entry Find(string id) => Book.Find(id);
        public static Sprite Icon(string id) => Book.Icon(id);
        public static bool Owns(string id) => Book.owned.Contains(id);
        public static void Give(string id) { if (Find(id) != null && Book.owned.Add(id)) TalismanScrolls.found.Add(id); }
        public static void Equip(Player p, int slot, string id) { if (slot < Slots) Book.Equip(p, slot, id); }
        public static string[] AffectedWeapons(string id) => id == "boar_tusk" ? new[] { "Clubs", "Axes" } : new string[0];
    }

    public static class TalismanScrolls
    {
        internal static readonly List<string> found = new List<string>();
        public static List<string> Found() => found.ToList();
    }

    public static class Keepsakes
    {
        internal static readonly Book Book = new KeepsakeBook();
        class KeepsakeBook : Book
        {
            public KeepsakeBook() : base(new[] {
                new Entry { Id = "smith_hammer", Name = "Smith's Hammer Keepsake", Works = "Crafting 10", Effect = "Repairs cost less", Tier = "Uncommon", Pool = "Crafting", Level = 1 },
                new Entry { Id = "hunter_horn", Name = "Hunter's Horn Keepsake", Works = "Hunting 20", Effect = "Tracks show longer", Tier = "Epic", Pool = "Hunting", Level = 2 } }, 2) { }
        }
        public static readonly Entry[] All = Book.all;
        public static int Slots { get; set; } = 2;
        public static string InSlot(int i) => i < Slots ? Book.InSlot(i) : "";
        public static Entry Find(string id) => Book.Find(id);
        public static Sprite Icon(string id) => Book.Icon(id);
        public static bool Owns(string id) => Book.owned.Contains(id);
        public static void Give(string id) { if (Find(id) != null) Book.owned.Add(id); }
        public static void Equip(Player p, int slot, string id) { if (slot < Slots) Book.Equip(p, slot, id); }
    }

    public static class Spirits
    {
        public static readonly Entry[] All = {
            new Entry { Id = "wolf", Name = "Wolf Spirit", Blurb = "Three wolves fight at your side.", Eitr = 30f, Life = 120f, Cooldown = 90f },
            new Entry { Id = "raven", Name = "Raven Spirit", Blurb = "A raven scouts ahead.", Eitr = 15f, Life = 40f, Cooldown = 45f } };
        static readonly HashSet<string> owned = new HashSet<string>();
        public static string Worn { get; private set; } = "";
        public static bool On { get; set; } = true;
        public static Entry Find(string id) => All.FirstOrDefault(e => e.Id == id);
        public static bool Owns(string id) => owned.Contains(id);
        public static List<string> Owned() => owned.ToList();
        public static void Give(string id) { if (Find(id) != null) owned.Add(id); }
        public static void Wear(string id) { if (id == "" || Owns(id)) Worn = id; }
        public static Sprite Icon(string id) => Find(id) != null ? Art.Icon(id, "Rare") : null;
    }

    public static class WeaponSlots
    {
        const string Key = "rh_secondary";
        static readonly Dictionary<Player, ItemDrop.ItemData> secondary = new Dictionary<Player, ItemDrop.ItemData>();
        public static ItemDrop.ItemData Primary(Player p) => p?.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && IsWeapon(i));
        public static ItemDrop.ItemData Secondary(Player p) => p != null && secondary.TryGetValue(p, out var i) && p.GetInventory().ContainsItem(i) ? i : null;
        static bool IsWeapon(ItemDrop.ItemData i) { var t = i.m_shared.m_itemType; return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow; }
        public static bool CanBeSecondary(ItemDrop.ItemData item) => item != null && IsWeapon(item);
        public static void SetSecondary(Player p, ItemDrop.ItemData item)
        {
            if (p == null) return;
            if (secondary.TryGetValue(p, out var old) && old != null) old.m_customData.Remove(Key);
            if (item == null || !CanBeSecondary(item)) { secondary.Remove(p); return; }
            if (item.m_equipped) p.UnequipItem(item);
            item.m_customData[Key] = "1";
            secondary[p] = item;
        }
        public static void PlaceSecondary(Player p, ItemDrop.ItemData item) => SetSecondary(p, item);
        public static void SetPrimary(Player p, ItemDrop.ItemData item) { var cur = Primary(p); if (cur != null) p.UnequipItem(cur); if (item != null) p.EquipItem(item); }
        public static void EquipAsPrimary(Player p, ItemDrop.ItemData item)
        {
            if (p == null || item == null) return;
            if (Secondary(p) == item) { secondary.Remove(p); item.m_customData.Remove(Key); }
            SetPrimary(p, item);
        }
    }

    public static class WeaponAuras
    {
        public static readonly Dictionary<GameObject, int> Auras = new Dictionary<GameObject, int>();
        public static int PreviewSignature(GameObject visual) => visual != null && Auras.TryGetValue(visual, out var a) ? a : 0;
        public static void MirrorPreview(GameObject visual, GameObject clone)
        {
            if (visual == null || clone == null) return;
            Auras[clone] = PreviewSignature(visual);
        }
    }

    public static class ErBuild
    {
        public static bool NeedsBuild { get; private set; } = true;
        public static bool Busy { get; private set; }
        public static float Progress { get; private set; }
        public static bool CanBuild => NeedsBuild && !Busy && SoulsPlugin.ErMode != null && SoulsPlugin.ErMode.Value;
        public static void Rebuild() { if (CanBuild) { Busy = true; Progress = 0f; } }
        internal static void Tick()
        {
            if (!Busy) return;
            Progress = Mathf.Min(1f, Progress + Time.deltaTime * 0.5f);
            if (Progress >= 1f) { Busy = false; NeedsBuild = false; }
        }
        public static string MenuLine() => Busy ? "Building Elden Ring data " + Mathf.RoundToInt(Progress * 100f) + "%" : NeedsBuild ? "Elden Ring data needs a build" : "Elden Ring data ready";
        public static string StatusLine() => MenuLine() + (SoulsPlugin.ErMode != null && SoulsPlugin.ErMode.Value ? "" : " (Elden Ring mode off)");
    }

    public static class EldenheimCompat
    {
        public static bool Fork { get; set; }
        public static ConfigFile Config { get; set; }
    }

    public static class PlayerReport
    {
        public static List<string[]> Rows()
        {
            var p = Player.m_localPlayer;
            var rows = new List<string[]> { new[] { "Souls", "Runes", SoulsData.Runes.ToString(), "Held, lost on death" },
                new[] { "Souls", "Flasks", Flask.Left + " / " + Flask.MaxCharges, "Health flask charges", (Flask.MaxCharges > 0 ? (float)Flask.Left / Flask.MaxCharges : 0f).ToString(System.Globalization.CultureInfo.InvariantCulture) } };
            for (int i = 0; i < Talismans.Slots; i++)
                rows.Add(new[] { "Talismans", "Slot " + (i + 1), Talismans.Find(Talismans.InSlot(i))?.Name ?? "Empty", Talismans.Find(Talismans.InSlot(i))?.Effect ?? "" });
            if (Spirits.Worn != "") rows.Add(new[] { "Spirits", "Worn", Spirits.Find(Spirits.Worn).Name, Spirits.Find(Spirits.Worn).Blurb });
            if (p != null) rows.Add(new[] { "Vitals", "Health", Mathf.CeilToInt(p.GetHealth()) + " / " + Mathf.CeilToInt(p.GetMaxHealth()), "", (p.GetHealth() / Mathf.Max(1f, p.GetMaxHealth())).ToString(System.Globalization.CultureInfo.InvariantCulture) });
            return rows;
        }
    }

    internal static class Art
    {
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        internal static Sprite Icon(string id, string tier)
        {
            if (id == null) return null;
            if (cache.TryGetValue(id, out var s)) return s;
            var c = tier == "Legendary" ? new Color(1f, 0.75f, 0.2f) : tier == "Epic" ? new Color(0.7f, 0.4f, 1f) : tier == "Rare" ? new Color(0.4f, 0.6f, 1f) : new Color(0.7f, 0.8f, 0.6f);
            var tex = new Texture2D(8, 8);
            var px = new Color[64];
            for (int i = 0; i < 64; i++) px[i] = c;
            tex.SetPixels(px); tex.Apply();
            s = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            s.name = "rs_" + id;
            return cache[id] = s;
        }
    }
}
