/*
 * Links this mod to Path of Valheiman's API and the passive tree. Register hands a storage
 * provider to Path of Valheiman so its equipment cells live at fixed positions in this mod's
 * inventory grid, and a static table maps each cell id to its position and back. Tick runs that
 * table every frame through KeepCell, which pulls worn items into their cells, sends out items
 * that don't fit or whose cell stayed closed, and wears newly placed items. The other members read
 * rarity, sockets, forge, ward, shield, snack and tooltip state for the UI, and cache marks and
 * tooltip lines so per-frame calls stay cheap. The table is filled on the first Register call;
 * until then every lookup finds nothing.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Valheiman.Api;
using Jotunn.GUI;
using Object = UnityEngine.Object;
using PassiveTree;
using PassiveTree.Encounters.Halls;
using PassiveTree.UI;
using System.Collections;

namespace CydaDor {
    // Calls into Path of Valheiman and the passive tree, each kept out of line so that
    // callers load without them.
    static class PovLink {
        /// <summary>
        /// The two charm cell ids have no table entry; Find and PutIn let both share the two charm
        /// positions from InventorySlots.
        /// </summary>
        const string Wisp = "utility.wisp", Wishbone = "utility.wishbone";
        /// <summary>
        /// Created once by reflection and kept across Release, so later Register and Unregister
        /// calls use the same instance.
        /// </summary>
        static object provider;
        /// <summary>
        /// Looked up on the first Snacks call; if the lookup returns null, it is tried again on the
        /// next call.
        /// </summary>
        static System.Reflection.FieldInfo fSnacks;

        // The tip asks about the hovered item once a frame; the extra lines are rebuilt only
        // when the item or the held key changes, or after a short while.
        static ItemDrop.ItemData tipItem;
        /// <summary>
        /// Unscaled-time deadline after which Dress rebuilds the cached lines even for the same
        /// item.
        /// </summary>
        static float tipUntil;
        /// <summary>
        /// The CompareTip.Held state that the cached lines were built with.
        /// </summary>
        static bool tipAlt;
        /// <summary>
        /// Cached extra tooltip lines; an empty string means nothing is appended.
        /// </summary>
        static string tipExtra = "";
        /// <summary>
        /// The resolved quick stack method; it stays null if the search found none.
        /// </summary>
        static System.Reflection.MethodInfo stackRun;
        /// <summary>
        /// Set before the search so it runs only once, whether or not it finds a method.
        /// </summary>
        static bool stackLooked;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasStat(string stat) => Stats.Has(stat);

        /// <summary>
        /// Returns false when the equipment system is off, the provider type can't be resolved, or
        /// Storage.Register reports a failure. Hosting of rarity frames and quick stack buttons is
        /// only claimed after registration succeeds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Register() {
            // Path of Valheiman's equipment cells are held by this mod's storage provider;
            // if registering fails, Path of Valheiman keeps its own.
            if(!Equipment.On) { Plugin.Log.LogInfo("Path of Valheiman's equipment system is off: nothing to hold"); return false; }
            // The table is static and outlives Release, so it is built only on the first call.
            if(at.Count == 0) BuildTable();
            string failed;
            if(provider == null) {
                // The provider type is resolved by name; if it is missing, registration ends
                // without a log line.
                var type = PovCompanion.Type("CydaDor.PovStorageProvider");
                if(type == null) return false;
                provider = Activator.CreateInstance(type);
            }
            // A null result means success; any other string is the reason for the failure.
            failed = Storage.Register((Valheiman.Api.IStorageProvider)provider);
            if(failed != null) { Plugin.Log.LogWarning("Path of Valheiman storage: " + failed); return false; }
            Items.HostRarityFrames("welnelix.cydador"); QuickStack.HostButtons("welnelix.cydador");
            Plugin.Log.LogInfo("Holding Path of Valheiman's equipment cells");
            return true;
        }
        /// <summary>
        /// Gives hosting back by passing null, and unregisters the provider only if one was ever
        /// created. The instance is kept for a later Register.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Release() {
            if(provider != null) Storage.Unregister((Valheiman.Api.IStorageProvider)provider);
            Items.HostRarityFrames(null); QuickStack.HostButtons(null);
            Plugin.Log.LogInfo("Path of Valheiman keeps its own equipment cells");
        }

        /// <summary>
        /// Any rarity other than the four listed yields null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RarityKitName(ItemDrop.ItemData it) =>
            Items.RarityOf(it) switch {
                Rarity.Common      => "common",
                Rarity.Magic       => "magic",
                Rarity.Rare        => "rare",
                Rarity.Legendary   => "legendary",
                _                  => null
            };

        // The marks drawn over an item's icon: rarity frame, sockets, corrupted, influenced,
        // unidentified and transmogrified. Cached per item for a second.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PovMarks MarksOf(ItemDrop.ItemData it) {
            // Unscaled time keeps the one-second expiry independent of the game's time scale.
            float now = Time.unscaledTime;
            // Within the second, a hit returns the same PovMarks instance that was built earlier.
            if(markCache.TryGetValue(it, out var cached) && now < cached.Item1) return cached.Item2;
            // Past 256 entries the whole cache is dropped instead of evicting single items, which
            // bounds its size.
            if(markCache.Count > 256) markCache.Clear();
            var m = new PovMarks();
            var r = Items.RarityOf(it);
            // Common items get no frame.
            if(r != Rarity.Common) { m.Frame = true; m.FrameColor = Items.RarityFrameColor(r); }
            // A socket with no sigil gets the faint empty colour. Otherwise Kind "corrupted" or
            // "divine" picks its own colour, and any other kind is runic. For example, a filled
            // socket of Kind "divine" adds SocketDivine.
            foreach(var s in Items.Sockets(it)) m.Sockets.Add(s.Sigil == null ? SocketEmpty
                : s.Kind == "corrupted" ? SocketCorrupted : s.Kind == "divine" ? SocketDivine : SocketRunic);
            m.Corrupted = Items.IsCorrupted(it);
            m.Influenced = Items.Influences(it).Count > 0;
            // Only items of kind "gear" can show as unidentified.
            m.Unidentified = Items.Kind(it) == "gear" && !Items.IsIdentified(it);
            // Transmogrification is detected by the key being present, whatever its value.
            m.Transmogged = it.m_customData.ContainsKey("valheiman.equipment.v1.look");
            markCache[it] = (now + 1f, m);
            return m;
        }
        /// <summary>
        /// The low alpha of 0.28 keeps empty sockets faint beside the opaque filled colours.
        /// </summary>
        static readonly Color SocketEmpty = new Color(1f, 1f, 1f, 0.28f);
        static readonly Color SocketRunic = new Color(0.94f, 0.77f, 0.42f);
        static readonly Color SocketCorrupted = new Color(0.85f, 0.34f, 0.29f);
        static readonly Color SocketDivine = new Color(1f, 0.96f, 0.82f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Hearty(Player p, string food) =>
            PassiveTree.FoodDouble.IsDoubled(p, food);
        /// <summary>
        /// The invariant culture always gives '.' as the separator, and "0.##" allows at most two
        /// decimals: a strength of 1.5 gives "×1.5", 2 gives "×2", and 1.333 gives "×1.33".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string HeartyBadge() =>
            "×" + PassiveTree.FoodDouble.Strength.ToString("0.##", CultureInfo.InvariantCulture);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InFlight(ItemDrop.ItemData it) => ThrownSlots.Locked(it);
        // the forge's state as a mark worn over the icon; false when the item holds no forge
        // or the stat is absent. While armed, reviving carries the fraction for the colour edge.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ForgeMark(ItemDrop.ItemData it, out Color color, out float reviving) {
            // The out values are set first so they hold defined values on every false return.
            color = Color.clear; reviving = 0f;
            // The stat is checked before ForgeHost is touched.
            if(!Stats.Has("ForgeHost")) return false;
            var s = ForgeHost.SlotOf(it);
            if(s == null || s.Now == ForgeHost.State.Absent) return false;
            switch(s.Now) {
                case ForgeHost.State.Held:
                    color = new Color(1f, 0.55f, 0.18f, 0.9f); break;
                case ForgeHost.State.Striking:
                    color = new Color(0.62f, 0.8f, 1f, 0.95f); break;
                case ForgeHost.State.Forged:
                    color = new Color(1f, 0.92f, 0.7f, 1f); break;
                case ForgeHost.State.Armed:
                    // The sign of the sine flips the alpha between 0.95 and 0.45, so the mark
                    // blinks with a full cycle of about 2π/6 ≈ 1.05 seconds.
                    color = new Color(0.95f, 0.15f, 0.1f, Mathf.Sin(Time.time * 6f) > 0f ? 0.95f : 0.45f); break;
                case ForgeHost.State.Recycling:
                    color = new Color(1f, 0.55f, 0.18f, 0.25f); break;
                default:
                    // Any other state gets a half-transparent orange.
                    color = new Color(1f, 0.55f, 0.18f, 0.45f); break;
            }
            // The time left until ReviveAt is divided by the cooldown, which is floored at one
            // second, and the result is clamped to 0..1. With a 10 s cooldown and ReviveAt 4 s
            // away, the fraction is 0.4; once ReviveAt has passed, it is 0.
            if(s.Now == ForgeHost.State.Armed)
                reviving = Mathf.Clamp01((s.ReviveAt - Time.time) / Mathf.Max(1f,
                    PassiveTree.Cooldowns.Of(Tunables.Of("forge.revive-seconds"), Subject.Sigil)));
            return true;
        }

        // snacks still running, with the time left and how full the bar should show
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Snacks(List<PovSnack> into) {
            if(fSnacks == null) fSnacks = AccessTools.Field(typeof(CraftSnack), "snacks");
            // The field is static, hence the null instance; anything that is not an IList adds
            // nothing.
            var list = fSnacks?.GetValue(null) as System.Collections.IList;
            if(list == null) return;
            foreach(var s in list) {
                var t = s.GetType();
                // Each entry is read through public fields named Until, Item, Health, Stamina,
                // Eitr and Length, and every field except Item is cast to float.
                float F(string n) => (float)t.GetField(n).GetValue(s);
                float left = F("Until") - Time.time;
                // Expired snacks are skipped.
                if(left <= 0f) continue;
                // Fraction is the time left over Length, with Length floored at 0.01 to avoid
                // dividing by zero. A 30 s snack with 12 s left gives 0.4.
                into.Add(new PovSnack { Item = (ItemDrop.ItemData)t.GetField("Item").GetValue(s),
                    Health = F("Health"), Stamina = F("Stamina"), Eitr = F("Eitr"), Left = left,
                    Fraction = Mathf.Clamp01(left / Mathf.Max(0.01f, F("Length"))) });
            }
        }

        /// <summary>
        /// Returns false with no player, for a cell that doesn't glow, or for an empty cell.
        /// Otherwise it returns true, even when a full bag kept the item in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TakeOff(Vector2i pos) { 
            var p = Player.m_localPlayer; var inv = p != null ? p.GetInventory() : null;
            if(inv == null || !Glows(pos) || !idAt.TryGetValue(pos, out var id)) return false;
            var it = inv.GetItemAt(pos.x, pos.y); if(it == null) return false;
            // For worn-type cells, the Equipment side is emptied first and the remembered worn
            // item is forgotten, before the vanilla equip state is cleared.
            if(worn.Contains(id)) { Equipment.TakeOut(p, id); wasWorn.Remove(id); }
            if(p.IsItemEquiped(it)) p.UnequipItem(it);
            // With no free main cell, the item stays and a centre message is shown.
            if(!MoveOut(inv, it)) p.Message(MessageHud.MessageType.Center, "$inventory_full");
            return true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Dress(ItemDrop.ItemData it, ref string name, ref string type, ref string body) {
            var r = Items.RarityOf(it);
            if(r != Rarity.Common) {
                name = "<color=#" + ColorUtility.ToHtmlStringRGB(Items.RarityNameColor(r)) + ">" + name + "</color>";
                type = Items.RarityTitle(r) + " " + type;
            }
            bool alt = CompareTip.Held;
            // Rebuilds when the item changes, the cache is older than 0.4 s, or the compare key
            // flips. Between rebuilds, the redundancy check reflects the body as it was at the
            // last rebuild.
            if(it != tipItem || Time.unscaledTime >= tipUntil || alt != tipAlt) {
                tipItem = it; tipUntil = Time.unscaledTime + 0.4f; tipAlt = alt;
                var sb = new StringBuilder();
                // lines already in the body, markup aside, are not repeated
                string plain = Tags.Replace(body, "");
                foreach(var row in Tooltip.Implicits(it)) Line(sb, row, plain);
                // Implicit rows come before affix rows in the cached text.
                Tooltip.Describe(it, out var affixes);
                foreach(var row in affixes) Line(sb, row, plain);
                tipExtra = sb.ToString();
            }
            // The extra lines follow one blank line, and trailing whitespace is trimmed from both
            // parts.
            if(tipExtra.Length > 0) body = body.TrimEnd() + "\n\n" + tipExtra.TrimEnd();
        }
        /// <summary>
        /// Matches any run between angle brackets, which strips rich-text tags.
        /// </summary>
        static readonly Regex Tags = new Regex("<[^>]+>");

        /// <summary>
        /// The row's effect is preferred over its name; rows with neither are skipped.
        /// </summary>
        static void Line(StringBuilder sb, AffixRow row, string plain) {
            string s = string.IsNullOrEmpty(row.Effect) ? row.Name : row.Effect;
            if(string.IsNullOrEmpty(s)) return;
            // markup is stripped before the redundancy check, so the effect's own colour tags
            // do not hide a line the body already holds
            string flat = Tags.Replace(s, "").Trim();
            // This is a substring test, so a row is dropped whenever its text appears anywhere in
            // the body: "+5 Armor" is dropped if the body holds "+5 Armor rating".
            if(flat.Length == 0 || plain.Contains(flat)) return;
            // warnings take the warning tint, everything else the row's own
            Color c = row.Warning ? new Color(0.85f, 0.34f, 0.29f) : row.Tint;
            // The flattened text gets a single colour tag of its own, so any inner tags of the row
            // are lost. Each row ends in a newline.
            sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>').Append(flat).Append("</color>\n");
        }

        // the character's rune ward as a fraction, else a minion's own shown pool
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float WardOf(Character c, ZNetView view) {
            // A ward with Max above 0.01 wins: 30 of 120 gives 0.25. Otherwise the construct's
            // shown pool from the ZDO is used, else 0.
            var w = RuneWard.Of(c);
            if(w != null && w.Max > 0.01f) return Mathf.Clamp01(w.Current / w.Max);
            if(view != null && view.IsValid() && Constructs.Shown(view.GetZDO(), out var hp, out var max) && max > 0f)
                return Mathf.Clamp01(hp / max);
            return 0f;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ReservedEitr() => MinionReserve.Total;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float HeldHealth() => MinionReserve.HealthHeld;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ShieldNow() => Shield.Current;
        /// <summary>
        /// A disabled shield reports no capacity at all.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ShieldMax() => !Shield.Enabled ? 0f : Shield.Max;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float EnduranceAt() {
            // Without current progress or stats, no threshold is shown.
            var s = Progress.Current?.Stats; if(s == null) return 0f;
            // with the barrier stat and a shield up, no endurance threshold is shown
            return s.Has(Stat.Barrier) && Shield.Max > 0f ? 0f : Endurance.Threshold(s);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LootFilterOpen() => LootFilterWindow.IsOpen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ScreenOpen() => Progression.TreeOpen || BuildsWindow.IsOpen || HallsClassWindow.IsOpen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanQuickStack() => QuickStack.Available;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string QuickStackKey() => QuickStack.StackKey;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoQuickStack() {
            // One-time scan of Path of Valheiman's assembly for a type named QuickStack outside
            // the API namespace that has a static Run(Player), public or not. The first match ends
            // the loop.
            if(!stackLooked) {
                stackLooked = true;
                foreach(var t in typeof(Valheiman.Api.Pov).Assembly.GetTypes())
                    if(t.Name == "QuickStack" && t.Namespace != "Valheiman.Api"
                        && (stackRun = t.GetMethod("Run", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(Player) }, null)) != null) break;
                // Logged only once, since the scan itself runs once.
                if(stackRun == null) Plugin.Log.LogWarning("Path of Valheiman quick stack: not found in this version");
            }
            // Invoke wraps exceptions from Run, so the inner message is logged when there is one.
            // With no method found, nothing happens.
            try { stackRun?.Invoke(null, new object[] { Player.m_localPlayer }); }
            catch(Exception e) { Plugin.Log.LogWarning("Quick stack: " + (e.InnerException?.Message ?? e.Message)); }
        }

        // Cell ids and their grid positions. Food, the first key and the purse sit where
        // InventorySlots puts them; the rest fill the rows from 10 on, eight to a row.
        static readonly Dictionary<string, Vector2i> at = new Dictionary<string, Vector2i>();
        /// <summary>
        /// Reverse map that holds only the extra cells from BuildTable's loop. Food, key.0 and the
        /// purse are absent, so IsCell, Glows and the upkeep in Tick skip them.
        /// </summary>
        static readonly Dictionary<Vector2i, string> idAt = new Dictionary<Vector2i, string>();
        /// <summary>
        /// Cells whose content is also worn through Equipment; KeepCell keeps only these in step
        /// with what is worn.
        /// </summary>
        static readonly HashSet<string> worn = new HashSet<string>{ "trinket.1", "trinket.2", "trinket.hand", "belt.lantern" };
        static readonly Dictionary<ItemDrop.ItemData, (float, PovMarks)> markCache = new Dictionary<ItemDrop.ItemData, (float, PovMarks)>();
        /// <summary>
        /// The item last seen worn in each cell. KeepCell uses it to tell an item that was taken
        /// off elsewhere (sent out) from a newly placed one (worn).
        /// </summary>
        static readonly Dictionary<string, ItemDrop.ItemData> wasWorn = new Dictionary<string, ItemDrop.ItemData>();
        /// <summary>
        /// When each cell was first seen closed while still holding an item.
        /// </summary>
        static readonly Dictionary<string, float> closedSince = new Dictionary<string, float>();
        /// <summary>
        /// Labels for tool.0 to tool.7, in index order.
        /// </summary>
        static readonly string[] toolNames = { "Axe", "Pick", "Chisel", "Sow", "Hoe", "Hammer", "Rod", "Scythe" };

        static void BuildTable() {
            for(int i = 0; i < 3; i++) at["food." + i] = InventorySlots.CellOf(InventorySlots.Kind.Food, i);
            at["key.0"] = InventorySlots.CellOf(InventorySlots.Kind.Key, 0);
            at["purse.0"] = InventorySlots.CellOf(InventorySlots.Kind.Wallet, 0);
            var order = new List<string>();
            for(int i = 0; i < 10; i++) order.Add("ring." + i);
            order.AddRange(new[] { "trinket.1", "trinket.2", "trinket.hand", "utility",
                "utility.tome", "utility.earring", "belt.lantern" });
            for(int i = 0; i < 3; i++) order.Add("potion." + i);
            for(int i = 0; i < 3; i++) order.Add("arrow." + i);
            for(int i = 0; i < 8; i++) order.Add("tool." + i);
            for(int i = 1; i < 8; i++) order.Add("key." + i);
            // Index i goes to column i % 8, row 10 + i / 8. The 38 ids fill rows 10 to 14; for
            // example, trinket.1 at index 10 lands on (2, 11) and key.7 at index 37 on (5, 14).
            for(int i = 0; i < order.Count; i++) { var pos = new Vector2i(i % 8, 10 + i / 8); at[order[i]] = pos; idAt[pos] = order[i]; }
        }
        // the two charm cells take either charm
        internal static ItemDrop.ItemData Find(Inventory inv, string cell) {
            // Both charm cells are scanned, and the first item that the requested id accepts is
            // returned.
            if(cell == Wisp || cell == Wishbone) {
                for(int i = 0; i < 2; i++) { var c = InventorySlots.CellOf(InventorySlots.Kind.Charm, i); var x = inv.GetItemAt(c.x, c.y);
                    if(x != null && Equipment.Accepts(cell, x)) return x; }
                return null;
            }
            // Unknown ids give null.
            return at.TryGetValue(cell, out var v) ? inv.GetItemAt(v.x, v.y) : null;
        }
        internal static bool PutIn(Inventory inv, string cell, ItemDrop.ItemData item) {
            // The item must already be in this inventory; PutIn only rearranges.
            if(item == null || !inv.ContainsItem(item)) return false;
            if(cell == Wisp || cell == Wishbone) {
                var c0 = InventorySlots.CellOf(InventorySlots.Kind.Charm, 0); var c1 = InventorySlots.CellOf(InventorySlots.Kind.Charm, 1);
                var cur = Find(inv, cell);
                // the cell the same charm already holds, else the first free one, else the first
                var pos = cur != null ? cur.m_gridPos : inv.GetItemAt(c0.x, c0.y) == null ? c0 : inv.GetItemAt(c1.x, c1.y) == null ? c1 : c0;
                return Place(inv, item, pos);
            }
            if(!at.TryGetValue(cell, out var to)) return false;
            // Same-type coins merge their whole stack into the purse without a max-stack check,
            // then the moved item is removed and InventorySlots is told of the change.
            if(cell == "purse.0") { // coins of the same kind stack onto the purse
                var held = inv.GetItemAt(to.x, to.y);
                if(held != null && held != item && held.IsSameType(item)) { held.m_stack += item.m_stack; inv.RemoveItem(item); InventorySlots.Changed(inv); return true; }
            }
            return Place(inv, item, to);
        }
        // into a free cell, onto a stack with room, swapped when the item comes from the main
        // grid, else with the occupant sent to a free main cell first
        static bool Place(Inventory inv, ItemDrop.ItemData item, Vector2i to) {
            var held = inv.GetItemAt(to.x, to.y);
            // The item is already in place.
            if(held == item) return true;
            if(held == null) return InventorySlots.MoveWithin(inv, item, to);
            // Stacking is tried only for stackable items whose held stack isn't full.
            if(held.IsSameType(item) && held.m_shared.m_maxStackSize > 1 && held.m_stack < held.m_shared.m_maxStackSize) return inv.MoveItemToThis(inv, item, item.m_stack, to.x, to.y);
            if(InventorySlots.IsMain(item.m_gridPos.x, item.m_gridPos.y)) return InventorySlots.MoveWithin(inv, item, to);
            var f = InventorySlots.FreeMainCell(inv, false);
            // With no free main cell, nothing moves and false is returned.
            if(f.x < 0) return false;
            // The occupant's position is set directly, so the target cell is free before the move.
            held.m_gridPos = f;     // the occupant goes to the free main cell
            return InventorySlots.MoveWithin(inv, item, to);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ExtraRows() => Storage.ExtraRows;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCell(int x, int y) => idAt.ContainsKey(new Vector2i(x, y));
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AcceptsCell(string id, ItemDrop.ItemData it) => Equipment.Accepts(id, it);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Accepts(int x, int y, ItemDrop.ItemData it) {
            var p = Player.m_localPlayer;
            // False without a local player, outside the extra cells, or when the cell rejects the
            // item or is closed.
            return idAt.TryGetValue(new Vector2i(x, y), out var id) && Equipment.Accepts(id, it) && p != null && Equipment.IsOpen(p, id);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Glows(Vector2i pos) =>
            idAt.TryGetValue(pos, out var id) && (id.StartsWith("ring.") || id.StartsWith("trinket")
            || id.StartsWith("utility") || id == "belt.lantern");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsFirstTrinket(Player p, ItemDrop.ItemData it) => Equipment.ItemIn(p, "trinket") == it;

        // Every frame: each extra cell is kept in line with what is worn, and a change is
        // reported whenever any cell's content changed. The dragged item is left alone.
        static int lastSignature;
        /// <summary>
        /// Seconds an item may stay in a closed cell before it is moved out.
        /// </summary>
        const float ClosedGrace = 3f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick(Player p, Inventory inv) {
            var drag = InvBridge.DragItem;
            // Rolling hash that starts at 17 and takes signature * 31 + the item's hash over every
            // table cell, including food, key.0 and the purse; an empty cell adds 0.
            int signature = 17;
            foreach(var kv in at) {
                var pos = kv.Value;
                var it = inv.GetItemAt(pos.x, pos.y);
                signature = signature * 31 + (it?.GetHashCode() ?? 0);
                // Cells outside idAt only feed the signature.
                if(!idAt.ContainsKey(pos)) continue;
                // The cell that holds the dragged item is skipped; empty cells are always kept.
                if(it != drag || it == null) KeepCell(p, inv, kv.Key, pos, it, drag);
            }
            // Any change is reported once per frame through the "food.0" id.
            if(signature != lastSignature) { lastSignature = signature; Storage.Changed("food.0"); }
        }
        static void KeepCell(Player p, Inventory inv, string id, Vector2i pos, ItemDrop.ItemData it, ItemDrop.ItemData drag) {
            // Steps run in this order: pull in the worn item, handle an empty cell, reject what
            // doesn't fit, count down a closed cell, then sync what is worn.
            bool cellWorn = worn.Contains(id);
            // the item worn in this cell sits elsewhere in the bag: it moves into the cell and
            // the occupant steps out
            if(cellWorn) {
                var other = Equipment.ItemIn(p, id);
                if(other != null && other != it && other != drag && inv.ContainsItem(other)) {
                    // If the occupant can't leave, nothing changes this frame.
                    if(it != null && !MoveOut(inv, it)) return;
                    // The pulled-in item is recorded as worn so it isn't put on again.
                    InventorySlots.MoveWithin(inv, other, pos); wasWorn[id] = other; return;
                }
            }
            if(it == null) { closedSince.Remove(id); wasWorn.Remove(id); return; }
            if(!Equipment.Accepts(id, it)) { MoveOut(inv, it); wasWorn.Remove(id); return; }
            if(!Equipment.IsOpen(p, id)) {
                // The first closed frame only records the time.
                if(!closedSince.TryGetValue(id, out var t0)) { closedSince[id] = Time.time; return; }
                // A cell closed at t = 100 is emptied on the first tick after t = 103. The timer
                // is cleared whether or not the move worked, so a full bag restarts the wait.
                if(Time.time - t0 > ClosedGrace) { MoveOut(inv, it); closedSince.Remove(id); wasWorn.Remove(id); }
                return;
            }
            closedSince.Remove(id);
            // Cells that aren't worn need nothing more.
            if(!cellWorn) return;
            var cur = Equipment.ItemIn(p, id);
            if(cur == it) { wasWorn[id] = it; return; }
            // The item was worn here and no longer is, so it was taken off elsewhere and leaves
            // the cell.
            if(wasWorn.TryGetValue(id, out var prev) && prev == it) { MoveOut(inv, it); wasWorn.Remove(id); return; }
            // Any other item is new to the cell and gets worn.
            Equipment.Put(p, id, it);
        }

        /// <summary>
        /// False when the bag has no free main cell.
        /// </summary>
        static bool MoveOut(Inventory inv, ItemDrop.ItemData it) {
            var to = InventorySlots.FreeMainCell(inv, false);
            return to.x >= 0 && InventorySlots.MoveWithin(inv, it, to);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<PovBridge.Shown> OpenCells(Player p) {
            var list = new List<PovBridge.Shown>();
            if(p == null) return list;
            var inv = p.GetInventory();
            // same order as the table, only the cells that are open
            for(int i = 0; i < 10; i++) AddIfOpen("ring." + i, "Ring");
            AddIfOpen("trinket.1", "Trinket"); AddIfOpen("trinket.2", "Trinket"); AddIfOpen("trinket.hand", "Hand");
            AddIfOpen("utility", "Utility"); AddIfOpen("utility.tome", "Tome"); AddIfOpen("utility.earring", "Earring");
            AddIfOpen("belt.lantern", "Lantern");
            for(int i = 0; i < 3; i++) AddIfOpen("potion." + i, "Potion", keyLabel: true);
            for(int i = 0; i < 3; i++) AddIfOpen("arrow." + i, "Arrows", keyLabel: true);
            for(int i = 0; i < 8; i++) AddIfOpen("tool." + i, toolNames[i], keyLabel: true);
            for(int i = 1; i < 8; i++) {
                if(Find(inv, "key." + (i - 1)) == null && Find(inv, "key." + i) == null) break;
                AddIfOpen("key." + i, "Key");
            }
            return list;

            void AddIfOpen(string id, string name, bool keyLabel = false) {
                if(!Equipment.IsOpen(p, id)) return;
                // This worn flag includes arrows, unlike Glows and the worn set.
                bool isWorn = id.StartsWith("ring.") || id.StartsWith("trinket") || id.StartsWith("utility")
                    || id == "belt.lantern" || id.StartsWith("arrow.");
                // Only potions, arrows and tools carry a key label, and an empty label becomes
                // null.
                list.Add(new PovBridge.Shown { Id = id, Name = name,
                    Key = keyLabel ? NullIfEmpty(Equipment.KeyLabel(id)) : null,
                    Pos = at[id], Worn = isWorn });
            }
        }

        static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;
    }
}
