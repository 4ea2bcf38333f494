/*
 * Marks places the local player has found as minimap pins and keeps them in a per-world,
 * per-player text file. Discoveries arrive by two paths: a once-a-second Update that checks which
 * location the player stands in, and Harmony postfixes on ore Damage methods that fire when the
 * local player hits a deposit. Both paths feed Discover, which drops near-duplicates, appends to
 * the static marks list and rewrites the file. The list and loadedFor are shared static state:
 * Load must run before marks are read or added so that they belong to the current world and
 * player. SyncPins then adds or removes pins to match the settings, and ForgetMinedOut deletes ore
 * marks whose deposit is gone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// Places the player has actually found mark themselves on the map.
    ///
    /// Each mark is something you have physically been near: ore you have hit with
    /// anything, a dungeon you have walked into, a camp you have stood inside. From
    /// then on it has a pin with its own icon, and only ever the one time.
    ///
    /// Dungeons count when the player is INSIDE. Just passing close to a crypt on
    /// the surface does not mark it; going in does.
    ///
    /// Per player, per world, into a file. Deposits you mine out are forgotten once
    /// their zone is loaded and they are no longer there.
    /// </summary>
    public class Discoveries : MonoBehaviour
    {
        /// <summary>
        /// Bound in Init, which must run before Active, Wanted or SyncPins read any of these
        /// entries.
        /// </summary>
        public static ConfigEntry<bool> On;
        public static ConfigEntry<bool> Dungeons;
        public static ConfigEntry<bool> Ore;
        public static ConfigEntry<bool> Camps;
        public static ConfigEntry<bool> Server;
        public static ConfigEntry<bool> ShowOnMap;

        /// <summary>
        /// Declaration order matters: IsOre treats every value from Copper to Flametal as ore, so a
        /// new ore kind must sit in that range and a non-ore kind outside it.
        /// </summary>
        private enum Kind
        {
            Crypt,
            Sunken,
            Cave,
            Mine,
            Copper,
            Tin,
            Silver,
            Obsidian,
            Iron,
            Marble,
            Flametal,
            Camp,
            Tar
        }

        private class Mark
        {
            public Kind K;
            public Vector3 Pos;
            public Minimap.PinData Pin;
            /// <summary>
            /// Marks read from the file keep the default true, so they can be checked for removal
            /// at once. A fresh discovery starts false, so its deposit is not forgotten until the
            /// player has first moved more than 50 units away.
            /// </summary>
            public bool WasAway = true;
            /// <summary>
            /// Time.time when the deposit was first seen missing; -1 means it has not been seen
            /// missing.
            /// </summary>
            public float ClearSince = -1f;
        }

        /// <summary>
        /// Static because the Harmony patches and the component both use it; only pins held in
        /// Mark.Pin are on the map.
        /// </summary>
        private static readonly List<Mark> marks = new List<Mark>();
        /// <summary>
        /// Path of the file whose contents are in marks; null means nothing is loaded.
        /// </summary>
        private static string loadedFor;
        /// <summary>
        /// Time.time at which Update next does its work, giving one pass per second.
        /// </summary>
        private float next;

        public static void Init(ConfigFile c)
        {
            On = c.Bind("Discoveries", "Mark discoveries", true,
                "Places you have found mark themselves on your map: ore you have hit, dungeons you have been inside, camps you have walked into.");
            Dungeons = c.Bind("Discoveries", "Dungeons", true,
                "Burial chambers, sunken crypts, troll caves, frost caves and infested mines.");
            Ore = c.Bind("Discoveries", "Ore", true,
                "Copper, tin, silver, obsidian, iron scrap, black marble and flametal deposits.");
            Camps = c.Bind("Discoveries", "Camps and villages", true,
                "Fuling camps, draugr villages, Dvergr camps and tar pits.");
            ShowOnMap = c.Bind("Discoveries", "Show on the map", true,
                "Show the discovery markers (also the Discoveries chip on the large map).");
            // Sits in the Server section and is flagged admin-only; Active requires it as well as
            // the player's own switch.
            Server = c.Bind("Server", "Allow discovery markers", true,
                new ConfigDescription(
                    "Server: players may have discoveries mark themselves on their map.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Every listed switch must be on; if any is off, nothing is discovered and SyncPins
        /// removes all pins.
        /// </summary>
        private static bool Active { get { return Plugin.Enabled.Value && Logistics.Master.Value && On.Value && Server.Value; } }

        /// <summary>
        /// Matches on the lowercased prefab name, first hit wins. For example, "MineRock_Tin"
        /// becomes "minerock_tin" and returns Tin. Names matching none of the tests return null, so
        /// Hit ignores them.
        /// </summary>
        private static Kind? OreKind(string n)
        {
            n = n.ToLowerInvariant();
            if (n.Contains("copper")) return Kind.Copper;
            if (n.Contains("minerock_tin") || n.StartsWith("tin")) return Kind.Tin;
            if (n.Contains("silvervein") || n.Contains("silver")) return Kind.Silver;
            if (n.Contains("obsidian")) return Kind.Obsidian;
            if (n.Contains("mudpile")) return Kind.Iron;
            if (n.Contains("blackmarble")) return Kind.Marble;
            if (n.Contains("meteorite") || n.Contains("flametal")) return Kind.Flametal;
            return null;
        }

        /// <summary>
        /// Order matters: "sunkencrypt" also contains "crypt", so it is tested first.
        /// "dvergrtownentrance" is tested before the broader "dvergr", so an entrance is a Mine and
        /// other dvergr names are a Camp.
        /// </summary>
        private static Kind? PlaceKind(string n)
        {
            n = n.ToLowerInvariant();
            if (n.Contains("sunkencrypt")) return Kind.Sunken;
            if (n.Contains("crypt")) return Kind.Crypt;
            if (n.Contains("trollcave") || n.Contains("mountaincave") || n.Contains("cave")) return Kind.Cave;
            if (n.Contains("dvergrtownentrance") || n.Contains("infested")) return Kind.Mine;
            if (n.Contains("goblincamp") || n.Contains("woodvillage") || n.Contains("draugrvillage") || n.Contains("dvergr")) return Kind.Camp;
            if (n.Contains("tarpit")) return Kind.Tar;
            return null;
        }

        private static bool IsDungeon(Kind k) { return k == Kind.Crypt || k == Kind.Sunken || k == Kind.Cave || k == Kind.Mine; }

        private static bool IsOre(Kind k) { return k >= Kind.Copper && k <= Kind.Flametal; }

        /// <summary>
        /// Camp and Tar fall to the last branch, so both follow the Camps setting.
        /// </summary>
        private static bool Wanted(Kind k) { return IsDungeon(k) ? Dungeons.Value : IsOre(k) ? Ore.Value : Camps.Value; }

        private static string Name(Kind k)
        {
            switch (k)
            {
                case Kind.Crypt: return "Burial chamber";
                case Kind.Sunken: return "Sunken crypt";
                case Kind.Cave: return "Cave";
                case Kind.Mine: return "Infested mine";
                case Kind.Iron: return "Iron (scrap)";
                case Kind.Marble: return "Black marble";
                case Kind.Camp: return "Camp";
                case Kind.Tar: return "Tar pit";
                // Kinds without a case use their enum name, for example "Copper".
                default: return k.ToString();
            }
        }

        private static Sprite Icon(Kind k)
        {
            // A theme that defined this icon owns it; otherwise the generic strokes are drawn.
            Sprite themed = IconSkin.ThemeArt("mark_" + k.ToString().ToLowerInvariant());
            // The theme key is the lowercased kind name, for example "mark_sunken" for Sunken.
            if (themed != null) return themed;

            switch (k)
            {
                case Kind.Crypt: return ShapeArt.MapMark("crypt", 30f, Color.black);
                case Kind.Sunken: return ShapeArt.MapMark("sunken", 30f, Color.black);
                case Kind.Cave: return ShapeArt.MapMark("cave", 30f, Color.black);
                case Kind.Mine: return ShapeArt.MapMark("mine", 30f, Color.black);
                case Kind.Camp: return ShapeArt.MapMark("camp", 30f, Color.black);
                case Kind.Tar: return ShapeArt.MapMark("tar", 30f, Color.black);
                // All ore kinds share one shape and differ only in colour; Flametal takes the
                // default branch.
                case Kind.Copper: return ShapeArt.MapMark("ore", 30f, Theme.Hex("#c8743a"));
                case Kind.Tin: return ShapeArt.MapMark("ore", 30f, Theme.Hex("#9aa3a8"));
                case Kind.Silver: return ShapeArt.MapMark("ore", 30f, Theme.Hex("#e8eef2"));
                case Kind.Obsidian: return ShapeArt.MapMark("ore", 30f, Theme.Hex("#2a2236"));
                case Kind.Iron: return ShapeArt.MapMark("ore", 30f, Theme.Hex("#7a4a34"));
                case Kind.Marble: return ShapeArt.MapMark("ore", 30f, Theme.Hex("#1c1d22"));
                default: return ShapeArt.MapMark("ore", 30f, Theme.Hex("#e05a2a"));
            }
        }

        private static string FilePath()
        {
            Player p = Player.m_localPlayer;
            ZNet z = ZNet.instance;
            // Null until both exist, and Load then does nothing.
            if (p == null || z == null) return null;
            string world = z.GetWorldName() ?? "world";
            string name = p.GetPlayerName();
            // Every character that is invalid in a file name is replaced with '_' in both the
            // world name and the player name, so neither can break the path.
            foreach (char bad in System.IO.Path.GetInvalidFileNameChars())
            {
                world = world.Replace(bad, '_');
                name = name.Replace(bad, '_');
            }
            return System.IO.Path.Combine(Paths.ConfigPath, "CydaDor", "discoveries", world + "_" + name + ".txt");
        }

        private static void Load()
        {
            string path = FilePath();
            // Returns at once when this file is already loaded, so calling Load on every tick
            // costs little. A different path means the player or world changed: the old pins and
            // marks are dropped first.
            if (path == null || path == loadedFor) return;
            ClearPins();
            marks.Clear();
            // Set before the existence check, so a missing file counts as loaded with an empty
            // list and is not looked for again.
            loadedFor = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(';');
                Kind k;
                float x, y, z;
                // Lines with fewer than four fields or a value that does not parse are skipped
                // silently. Loaded marks have no pin until SyncPins runs.
                if (f.Length >= 4 && Enum.TryParse(f[0], out k)
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    marks.Add(new Mark { K = k, Pos = new Vector3(x, y, z) });
            }
        }

        private static void Save()
        {
            // Writes to the loaded file rather than calling FilePath again, so marks are never
            // written into another player's or world's file.
            string path = loadedFor;
            if (path == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                CultureInfo inv = CultureInfo.InvariantCulture;
                List<string> lines = new List<string>();
                foreach (Mark m in marks)
                    lines.Add(string.Format("{0};{1};{2};{3}", m.K, m.Pos.x.ToString("0.0", inv), m.Pos.y.ToString("0.0", inv), m.Pos.z.ToString("0.0", inv)));
                // The whole file is rewritten each time. Failures are only logged, so a bad disk
                // never interrupts play.
                File.WriteAllLines(path, lines);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Discoveries: could not save: " + e.Message); }
        }

        private static void Discover(Kind k, Vector3 pos)
        {
            if (!Active || !Wanted(k)) return;
            Load();
            // A same-kind mark within 20 units horizontally counts as already found; height is
            // ignored, and a different kind at the same spot is still added.
            foreach (Mark m in marks)
                if (m.K == k && Utils.DistanceXZ(m.Pos, pos) < 20f) return;
            marks.Add(new Mark { K = k, Pos = pos, WasAway = false });
            Save();
            Character me = Player.m_localPlayer;
            if (me == null) return;
            // Shown only for a new mark, because duplicates returned above.
            me.Message(MessageHud.MessageType.TopLeft, "Discovered: " + Name(k), 0, null);
        }

        private static void ClearPins()
        {
            foreach (Mark m in marks)
                if (m.Pin != null)
                {
                    // Errors are swallowed and the pin reference is cleared either way, since this
                    // also runs while the map is being torn down.
                    try { Minimap.instance?.RemovePin(m.Pin); } catch { }
                    m.Pin = null;
                }
        }

        private static void SyncPins()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            // The setting and the per-kind choice are checked on every pass, so changing them adds
            // or removes pins without a reload.
            bool show = Active && ShowOnMap.Value;
            foreach (Mark m in marks)
            {
                bool want = show && Wanted(m.K);
                if (want && m.Pin == null)
                {
                    // Added with an empty label and no world size, then given the kind's icon.
                    m.Pin = map.AddPin(m.Pos, Minimap.PinType.EventArea, "", false, false);
                    m.Pin.m_icon = Icon(m.K);
                    m.Pin.m_worldSize = 0f;
                    m.Pin.m_doubleSize = false;
                    // The pin's UI element may already hold the default sprite, so it is replaced
                    // directly.
                    if (m.Pin.m_iconElement != null) m.Pin.m_iconElement.sprite = m.Pin.m_icon;
                }
                else if (!want && m.Pin != null)
                {
                    map.RemovePin(m.Pin);
                    m.Pin = null;
                }
            }
        }

        private void Update()
        {
            // Without a player or map the session is over: pins and marks are dropped and
            // loadedFor is reset, so the next session loads its own file.
            if (Player.m_localPlayer == null || Minimap.instance == null)
            {
                if (loadedFor != null) { ClearPins(); marks.Clear(); loadedFor = null; }
                return;
            }
            if (Time.time < next) return;
            next = Time.time + 1f;

            // Runs before any discovery so a change of world or player is noticed within a second.
            Load();
            if (Active)
            {
                Player p = Player.m_localPlayer;
                Vector3 pos = p.transform.position;

                // Being somewhere is what marks something. Walking past a crypt on the
                // surface does not: you have to go in.
                Location here = Location.GetLocation(pos, true);
                if (here != null)
                {
                    Kind? k = PlaceKind(Utils.GetPrefabName(here.gameObject));
                    // Caves need InCave, other dungeons need an interior, and camps and tar pits
                    // only need the player inside the location.
                    if (k != null && (k.Value == Kind.Cave ? InCave(p) : (!IsDungeon(k.Value) || p.InInterior())))
                        Discover(k.Value, here.transform.position);
                }

                ForgetMinedOut(pos);
            }
            // Runs even when inactive, so turning a switch off removes the pins.
            SyncPins();
        }

        /// <summary>
        /// Reads EnvMan's private m_forceEnv field.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvMan, string> ForcedEnv =
            AccessTools.FieldRefAccess<EnvMan, string>("m_forceEnv");

        private static int roofMask;
        private static int RoofMask
        {
            // Zero doubles as the not-yet-computed marker; the mask is built on first use.
            get { return roofMask == 0 ? roofMask = LayerMask.GetMask("static_solid", "terrain") : roofMask; }
        }

        /// <summary>
        /// Whether the player is in a cave: inside an interior, under a forced
        /// environment or one named as a cave, or failing those, with a roof of
        /// rock or terrain overhead.
        /// </summary>
        private static bool InCave(Player p)
        {
            if (p.InInterior()) return true;
            EnvMan env = EnvMan.instance;
            if (env != null && !string.IsNullOrEmpty(ForcedEnv(env))) return true;
            EnvSetup cur = env != null ? env.GetCurrentEnvironment() : null;
            if (cur != null && cur.m_name != null && cur.m_name.ToLowerInvariant().Contains("cave")) return true;
            // Last resort: rock or terrain within 40 units straight above the head counts as a
            // roof.
            return UnityEngine.Physics.Raycast(p.GetHeadPoint(), Vector3.up, 40f, RoofMask);
        }

        /// <summary>
        /// A deposit you have mined out stops being a discovery. The mark is forgotten
        /// once you have been away and come back, its zone is loaded and the ore has
        /// been missing for a few seconds.
        /// </summary>
        private static void ForgetMinedOut(Vector3 pos)
        {
            bool changed = false;
            // Walks backwards so RemoveAt does not skip the next mark.
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                Mark m = marks[i];
                if (!IsOre(m.K)) continue;
                float d = Utils.DistanceXZ(m.Pos, pos);
                if (d > 50f) m.WasAway = true;
                // The ore is only judged when the player has been away, is now within 30 units and
                // the zone is loaded. Between 30 and 50 units the timer resets but WasAway stays
                // as it is.
                if (!m.WasAway || d > 30f || !ZoneSystem.instance.IsZoneLoaded(m.Pos))
                {
                    m.ClearSince = -1f;
                    continue;
                }
                bool present = false;
                // Looks within 12 units of the mark for a deposit host whose prefab gives the same
                // ore kind; any other rock nearby does not count.
                foreach (Collider c in Physics.OverlapSphere(m.Pos, 12f))
                {
                    MineRock5 r5 = c.GetComponentInParent<MineRock5>();
                    MineRock r = c.GetComponentInParent<MineRock>();
                    Destructible dn = c.GetComponentInParent<Destructible>();
                    GameObject host = r5 != null ? r5.gameObject : r != null ? r.gameObject : dn != null ? dn.gameObject : null;
                    if (host != null && OreKind(Utils.GetPrefabName(host)) == m.K) { present = true; break; }
                }
                if (present) { m.ClearSince = -1f; continue; }
                if (m.ClearSince < 0f) m.ClearSince = Time.time;
                // Checked once per pass, so a mark goes after five to six seconds missing. For
                // example, missing at t=100 means it stays at t=104 and is removed at t=105.
                if (Time.time - m.ClearSince >= 5f)
                {
                    if (m.Pin != null) { Minimap.instance?.RemovePin(m.Pin); m.Pin = null; }
                    marks.RemoveAt(i);
                    changed = true;
                }
            }
            // The file is saved once, after all removals.
            if (changed) Save();
        }

        // Ore counts as discovered the moment the player hits it, whichever tool and
        // whether or not it broke: hitting it is what told you it was there.
        [HarmonyPatch(typeof(MineRock5), "Damage")] private static class HitRock5 { private static void Postfix(MineRock5 __instance, HitData hit) { Hit(__instance, hit); } }
        /// <summary>
        /// Each postfix runs after the original Damage and passes the hit on to Hit.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), "Damage")] private static class HitRock { private static void Postfix(MineRock __instance, HitData hit) { Hit(__instance, hit); } }
        [HarmonyPatch(typeof(Destructible), "Damage")] private static class HitDestructible { private static void Postfix(Destructible __instance, HitData hit) { Hit(__instance, hit); } }

        private static void Hit(Component rock, HitData hit)
        {
            try
            {
                // Only hits by the local player count; damage from others or with no attacker is
                // ignored.
                if (rock == null || hit == null || Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer) return;
                Kind? k = OreKind(Utils.GetPrefabName(rock.gameObject));
                // Uses the rock's position, so repeated hits on one deposit land within the
                // 20-unit duplicate check. The surrounding catch keeps any error out of the game's
                // own Damage call.
                if (k != null) Discover(k.Value, rock.transform.position);
            }
            catch { }
        }
    }
}
