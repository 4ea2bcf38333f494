using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// Lets the ImmersiveTrader quest log live in our Compendium.
    ///
    /// It's reflection rather than a reference - IT's quest types are internal and
    /// the log still runs on its own window - so this is purely an extra front door:
    /// traders and their quests with the same reputation gating, accept, track,
    /// abort. Everything degrades to "not shown" when IT isn't there or its surface
    /// has moved.
    /// </summary>
    internal static class ItQuests
    {
        // ---- lookup ----------------------------------------------------

        private static bool looked;
        private static Type catalog, progress, reputation, bridge, hud, window, registry;

        public static bool Available
        {
            // Only these three are required. Bridge, hud, window and reputation just switch off
            // their own features when missing.
            get { Look(); return catalog != null && progress != null && registry != null; }
        }

        /// <summary>Resolve IT's quest surface once. Each part is independent, and a
        /// miss just drops that feature.</summary>
        private static void Look()
        {
            if (looked) return;
            if (!ItMod.Loaded) return; // retried on later opens, not cached empty
            looked = true;

            catalog = ItMod.Type("ImmersiveTrader.Quests.QuestCatalog");
            progress = ItMod.Type("ImmersiveTrader.Quests.QuestProgress");
            bridge = ItMod.Type("ImmersiveTrader.Quests.ItBridge");
            hud = ItMod.Type("ImmersiveTrader.Quests.QuestHud");
            window = ItMod.Type("ImmersiveTrader.Quests.QuestWindow");
            reputation = ItMod.Type("ImmersiveTrader.TraderReputation");
            registry = ItMod.Type("ImmersiveTrader.TraderRegistry");

            // Bridge, hud and reputation are not listed, so a miss on any of them is not logged.
            foreach (var (t, name) in new (Type, string)[]
            {
                (catalog, "QuestCatalog"), (progress, "QuestProgress"),
                (registry, "TraderRegistry"), (window, "QuestWindow"),
            })
                if (t == null)
                    Plugin.Log.LogWarning($"Quest log: this ImmersiveTrader version has no {name}; "
                                          + "the Compendium's quest page stays hidden.");
        }

        private static object Call(Type t, string name, params object[] args)
        {
            try
            {
                // The overload is chosen by each argument's runtime type, and a null argument only
                // matches an object parameter. If that lookup finds nothing, the lookup by name
                // alone is tried.
                return (AccessTools.Method(t, name, args.Select(a => a?.GetType() ?? typeof(object)).ToArray())
                       ?? AccessTools.Method(t, name))?.Invoke(null, args);
            }
            catch (Exception e)
            {
                // Invoke wraps the target's own exception in a TargetInvocationException, so the
                // inner message is the one worth logging.
                Plugin.Log.LogWarning($"Quest log: {t?.Name}.{name}: {e.InnerException?.Message ?? e.Message}");
                return null;
            }
        }

        private static T F<T>(object o, string member)
        {
            if (o == null) return default;
            // The field is tried first, then the property. A field holding null also falls through
            // to a property of the same name.
            var v = Traverse.Create(o).Field(member).GetValue() ?? Traverse.Create(o).Property(member).GetValue();
            // A value of a different type gives default, e.g. 0 for int or null for string.
            return v is T t ? t : default;
        }

        // ---- data ------------------------------------------------------

        public enum State { Locked, Available, Active, Done }

        public class Trader
        {
            public string Id, Name;
            public int Tier;
            public bool Legendary;
        }

        /// <summary>Everyone IT knows, in qualification order: by biome tier,
        /// legendary traders last.</summary>
        public static List<Trader> Traders()
        {
            var list = new List<Trader>();
            var all = AccessTools.Field(registry, "Traders")?.GetValue(null) as System.Collections.IEnumerable;
            if (all == null) return list;

            foreach (var t in all)
                list.Add(new Trader
                {
                    Id = F<string>(t, "Id"), Name = F<string>(t, "Name"),
                    Tier = F<int>(t, "BiomeTier"), Legendary = F<bool>(t, "IsLegendary"),
                });

            // Sorting is stable, so traders with the same tier keep the registry's order.
            // Non-legendary traders with tiers 3, 1 and legendary tier 0 come out as 1, 3, 0.
            return list.OrderBy(t => t.Legendary ? 1 : 0).ThenBy(t => t.Tier).ToList();
        }

        /// <summary>Quests belonging to one trader (their ladder), untyped.</summary>
        public static List<object> Quests(string trader)
        {
            var all = Call(catalog, "ForTrader", trader) as System.Collections.IEnumerable;
            return all == null ? new List<object>() : all.Cast<object>().ToList();
        }

        /// <summary>
        /// A missing result becomes 0, which is Locked. The order of State must match the numeric
        /// values of IT's own enum, because the value is cast, not parsed by name.
        /// </summary>
        public static State StateOf(object q) => (State)Convert.ToInt32(Call(progress, "GetState", q) ?? 0);
        public static int Step(object q) => Convert.ToInt32(Call(progress, "Step", q) ?? 0);
        /// <summary>
        /// "is true" turns null or a non-bool result into false.
        /// </summary>
        public static bool RepLocked(object q) => Call(progress, "IsReputationLocked", q) is true;
        public static int NeededRep(object q) => Convert.ToInt32(Call(progress, "NeededReputation", q) ?? 0);
        public static bool Tracked(object q) => Call(progress, "IsTracked", q) is true;
        public static void Track(object q, bool on) => Call(progress, on ? "Track" : "Untrack", q);
        public static void Abort(object q) => Call(progress, "Abort", q);

        public static string Title(object q) => F<string>(q, "Title") ?? "";
        public static string Description(object q) => F<string>(q, "Description") ?? "";

        /// <summary>The quest's objective texts.</summary>
        public static List<string> Steps(object q)
        {
            var list = new List<string>();
            if (F<System.Collections.IEnumerable>(q, "Objectives") is System.Collections.IEnumerable objs)
                foreach (var o in objs) list.Add(F<string>(o, "Text") ?? "");
            return list;
        }

        /// <summary>Reward rows as prefab names with amounts.</summary>
        public static List<(string prefab, int qty)> Rewards(object q)
        {
            var list = new List<(string, int)>();
            if (F<System.Collections.IEnumerable>(q, "Rewards") is System.Collections.IEnumerable rs)
                foreach (var r in rs)
                    list.Add((F<string>(r, "Prefab"), F<int>(r, "Amount")));
            return list;
        }

        // ---- the world link -------------------------------------------

        /// <summary>
        /// A step's line as IT's HUD writes it, from the player's position (a static,
        /// so it works without the HUD object being live). Null when IT gives none.
        /// </summary>
        public static string StepLine(object q, int i)
        {
            var m = AccessTools.Method(hud, "Line");
            try
            {
                return m?.Invoke(null, new object[]
                {
                    q, i, Player.m_localPlayer?.transform.position, true,
                }) as string;
            }
            catch { return null; }
        }

        /// <summary>A known trader's camp, relayed by IT's own discovery system.</summary>
        public static bool TraderPosition(string id, out Vector3 pos)
        {
            pos = Vector3.zero;
            var m = AccessTools.Method(bridge, "TryTraderPosition");
            if (m == null) return false;
            var args = new object[] { id, null };
            // For an out parameter, reflection writes the result back into args[1], so the
            // position is read from the array after the call.
            var ok = m.Invoke(null, args) is true;
            if (ok) pos = (Vector3)args[1];
            else
                // Nudge IT to broadcast so the next open has it (best effort).
                Call(bridge, "AskForCamps");
            return ok;
        }

        public static bool Accept(object q, string trader)
        {
            // The && stops early, so Accept is never called without a camp position. Passing pos
            // as a Vector3 steers Call to the Vector3 overload.
            return TraderPosition(trader, out var pos) && Call(progress, "Accept", q, pos) is true;
        }

        /// <summary>How IT's log regards a trader (found / heard of / unknown)
        /// for preview-mode page styling - the exact same test its window uses.</summary>
        public enum Standing { Known, Locked, NotFound }

        public static Standing StandingOf(string id)
        {
            var m = AccessTools.Method(window, nameof(StandingOf));
            // The fallback of 2 is NotFound. As with State, the member order has to line up with
            // the integers IT's window returns.
            try { return (Standing)Convert.ToInt32(m?.Invoke(null, new object[] { id }) ?? 2); }
            catch { return Standing.NotFound; }
        }

        /// <summary>
        /// One trader's standing, for the reputation band: the player's raw value,
        /// their level and its name, and what IT reports as the next level's start.
        /// </summary>
        public static (int current, int rank, string name, int need) Reputation(string id)
        {
            var player = Player.m_localPlayer;
            // The signature is spelled out here because Player.m_localPlayer can be null, and Call
            // would then look for an object parameter instead of Player.
            var raw = Convert.ToInt32(AccessTools.Method(reputation, "Get",
                new[] { typeof(Player), typeof(string) })?.Invoke(null, new object[] { player, id }) ?? 0);
            var level = Convert.ToInt32(Call(reputation, "LevelOf", raw) ?? 1);
            return (raw,
                level,
                Call(reputation, "NameOf", level) as string ?? "",
                Convert.ToInt32(Call(reputation, "NextLevelAt", raw) ?? 1));
        }

        /// <summary>Open IT's own window (the real thing - quest + route, already styled).</summary>
        public static MethodInfo OpenLogMethod
        {
            get
            {
                // Look may not have run yet if Available was never read, which would leave window
                // null.
                Look();
                return AccessTools.Method(window, "OpenLog");
            }
        }
    }
}
