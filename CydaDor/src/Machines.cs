/*
 * Automates cooking and crafting stations by feeding their inputs from nearby chests and moving
 * their finished products back into chests. Harmony postfixes on each station's Awake register it
 * in a shared list. Tick walks that list every two seconds and hands each machine this client owns
 * to Run. Run calls AwayCatchUp, then Feed, then Empty. Per-machine settings (which inputs and
 * outputs are automated, the search range and linked chests) are kept as strings in the machine's
 * ZDO, so every client sees the same choices. The hover hint and the Alt+Use menu open
 * MachineWindow for these same stations.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Generic machines (smelter, kiln, oven, fermenter, beehive, sap collector) + chest logistics.
    // Settings live in the machine's ZDO; inputs are fed through the stock RPCs (owner),
    // outputs are emptied and picked up into nearby chests.
    public static class Machines
    {
        /// <summary>
        /// Stations registered by the Awake postfixes. Tick drops entries whose Unity object has
        /// been destroyed, so the list does not hold on to unloaded machines.
        /// </summary>
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        public const float DefaultRange = 10f;
        /// <summary>
        /// ZDO keys holding comma-separated prefab names of automated inputs and outputs, and the
        /// search range as a float.
        /// </summary>
        private static readonly string KIn = "rhui_auto_in";
        private static readonly string KOut = "rhui_auto_out";
        private static readonly string KRange = "rhui_auto_range";
        /// <summary>
        /// ZDO keys holding linked chest ids as comma-separated "userId:id" pairs, one key for the
        /// input side and one for the output side.
        /// </summary>
        private static readonly string KLinksIn = "rhui_auto_links";
        private static readonly string KLinksOut = "rhui_auto_links_out";

        /// <summary>
        /// Handles to station methods found by name through reflection. Call returns the type's
        /// default value when a handle is null, so a missing method reads as zero, false or null
        /// instead of throwing.
        /// </summary>
        private static readonly MethodInfo SmQueue = AccessTools.Method(typeof(Smelter), "GetQueueSize");
        private static readonly MethodInfo SmFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo SmProcessed = AccessTools.Method(typeof(Smelter), "GetProcessedQueueSize");
        private static readonly MethodInfo FeStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
        private static readonly MethodInfo CsFree = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
        private static readonly MethodInfo CsFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
        private static readonly MethodInfo CsDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        private static readonly MethodInfo BhLevel = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
        private static readonly MethodInfo ScLevel = AccessTools.Method(typeof(SapCollector), "GetLevel");

        /// <summary>
        /// Each postfix runs after the stock Awake and adds the new station instance to All.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "Awake")] private static class SmelterAwake { private static void Postfix(Smelter __instance) { Track(__instance); } }
        [HarmonyPatch(typeof(Fermenter), "Awake")] private static class FermenterAwake { private static void Postfix(Fermenter __instance) { Track(__instance); } }
        [HarmonyPatch(typeof(CookingStation), "Awake")] private static class CookingStationAwake { private static void Postfix(CookingStation __instance) { Track(__instance); } }
        [HarmonyPatch(typeof(Beehive), "Awake")] private static class BeehiveAwake { private static void Postfix(Beehive __instance) { Track(__instance); } }
        [HarmonyPatch(typeof(SapCollector), "Awake")] private static class SapCollectorAwake { private static void Postfix(SapCollector __instance) { Track(__instance); } }
        /// <summary>
        /// Errors are swallowed so registration can never break the station's own Awake.
        /// </summary>
        private static void Track(MonoBehaviour m) { try { if (m != null) { All.Add(m); } } catch { } }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class HoverHint
        {
            // '(Alt + E)' hint on hovered machines
            private static void Postfix(Hud __instance, Player player)
            {
                try
                {
                    // The hint is shown only while automation is enabled and the crosshair has a
                    // hover label.
                    if (!Logistics.AutomationOn || player == null || __instance.m_hoverName == null) { return; }
                    string text = __instance.m_hoverName.text;
                    // Find decides whether the hovered object belongs to a supported station;
                    // other objects keep their label unchanged.
                    if (string.IsNullOrEmpty(text) || Find(player.GetHoverObject()) == null) { return; }
                    // The localized hint is built once and cached in the static field below.
                    hint = hint ?? Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Management window");
                    // UpdateCrosshair can leave the label text in place between frames, so the
                    // EndsWith check keeps the hint from being appended over and over.
                    if (!text.EndsWith(hint)) { __instance.m_hoverName.text = text + hint; }
                }
                catch { }
            }
        }
        private static string hint;

        // find a tracked machine for this collider
        public static MonoBehaviour Find(GameObject go)
        {
            // Walks the parents looking for each station type in a fixed order, and the first type
            // found is returned. A collider on a child object still resolves to its station this
            // way.
            if (go == null) { return null; }
            Smelter s = go.GetComponentInParent<Smelter>();
            if (s) { return s; }
            Fermenter f = go.GetComponentInParent<Fermenter>();
            if (f) { return f; }
            CookingStation c = go.GetComponentInParent<CookingStation>();
            if (c) { return c; }
            Beehive b = go.GetComponentInParent<Beehive>();
            if (b) { return b; }
            SapCollector sc = go.GetComponentInParent<SapCollector>();
            if (sc) { return sc; }
            return null;
        }

        // plain menu on alt+E over station machines; bare E keeps the stock window
        [HarmonyPatch(typeof(Player), "Interact")]
        private static class ShiftE
        {
            private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
            {
                try
                {
                    // Returning true lets the stock Interact run. That happens for a plain press,
                    // a held press, when renaming is turned off, for any player other than the
                    // local one, or when there is no target.
                    if (!alt | hold || !Logistics.RenameOn || __instance != Player.m_localPlayer || go == null)
                    {
                        return true;
                    }
                    // For a supported station the management window opens, and returning false
                    // skips the stock interaction.
                    MonoBehaviour m = Find(go);
                    if (m != null)
                    {
                        MachineWindow.Open(m, false);
                        return false;
                    }
                    // chests get the rename dialog
                    Container cont = go.GetComponentInParent<Container>();
                    // If TryRename handles the chest, the stock open-container action is skipped.
                    // Otherwise the normal interaction goes ahead.
                    if (cont != null && ChestNames.TryRename(cont, __instance))
                    {
                        return false;
                    }
                    return true;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("Automation menu: " + ex.Message);
                    return true;
                }
            }
        }

        /// <summary>
        /// Gets the network view from the station's own object, or failing that from one of its
        /// parents. All ZDO reads and writes below go through it.
        /// </summary>
        public static ZNetView View(MonoBehaviour m)
        {
            return m != null ? m.GetComponent<ZNetView>() ?? m.GetComponentInParent<ZNetView>() : null;
        }

        public static string Name(MonoBehaviour m)
        {
            Smelter s = m as Smelter;
            if (s != null) { return Localization.instance.Localize(s.m_name); }
            Fermenter f = m as Fermenter;
            if (f != null) { return Localization.instance.Localize(f.m_name); }
            CookingStation c = m as CookingStation;
            if (c != null) { return Localization.instance.Localize(c.m_name); }
            Beehive b = m as Beehive;
            if (b != null) { return Localization.instance.Localize(b.m_name); }
            SapCollector sc = m as SapCollector;
            if (sc != null) { return Localization.instance.Localize(sc.m_name); }
            // Objects that are not a known station fall back to their GameObject name.
            return Localization.instance.Localize(m.name);
        }

        // the station's known inputs from its recipe data, fuel included
        public static List<ItemDrop> Inputs(MonoBehaviour m)
        {
            List<ItemDrop> r = new List<ItemDrop>();
            Smelter s = m as Smelter;
            if (s != null)
            {
                // Every conversion source is collected. Duplicates are removed at the end by
                // prefab name, keeping the first, so two recipes that start from the same ore give
                // a single entry.
                foreach (Smelter.ItemConversion c in s.m_conversion) { if (c.m_from) { r.Add(c.m_from); } }
                // Fuel is listed only when the smelter actually takes fuel, which matches the fuel
                // check in Feed.
                if (s.m_fuelItem && s.m_maxFuel > 0) { r.Add(s.m_fuelItem); }
            }
            else
            {
                Fermenter f = m as Fermenter;
                if (f != null) { foreach (Fermenter.ItemConversion c in f.m_conversion) { if (c.m_from) { r.Add(c.m_from); } } }
                else
                {
                    CookingStation k = m as CookingStation;
                    if (k != null)
                    {
                        foreach (CookingStation.ItemConversion c in k.m_conversion) { if (c.m_from) { r.Add(c.m_from); } }
                        if (k.m_useFuel && k.m_fuelItem) { r.Add(k.m_fuelItem); }
                    }
                }
            }
            // unique by name
            return r.Where(i => i != null).GroupBy(i => i.name).Select(g => g.First()).ToList();
        }

        // the station's known products, deduplicated by name
        public static List<ItemDrop> Outputs(MonoBehaviour m)
        {
            List<ItemDrop> r = new List<ItemDrop>();
            Smelter s = m as Smelter;
            if (s != null) { foreach (Smelter.ItemConversion c in s.m_conversion) { if (c.m_to) { r.Add(c.m_to); } } }
            else
            {
                Fermenter f = m as Fermenter;
                if (f != null) { foreach (Fermenter.ItemConversion c in f.m_conversion) { if (c.m_to) { r.Add(c.m_to); } } }
                else
                {
                    CookingStation k = m as CookingStation;
                    if (k != null)
                    {
                        foreach (CookingStation.ItemConversion c in k.m_conversion) { if (c.m_to) { r.Add(c.m_to); } }
                        // The overcooked result is stored as a prefab, so its ItemDrop is fetched.
                        // A null result is filtered out below.
                        if (k.m_overCookedItem) { r.Add(k.m_overCookedItem.GetComponent<ItemDrop>()); }
                    }
                    else
                    {
                        Beehive b = m as Beehive;
                        if (b != null) { if (b.m_honeyItem) { r.Add(b.m_honeyItem); } }
                        else
                        {
                            SapCollector sc = m as SapCollector;
                            if (sc != null && sc.m_spawnItem) { r.Add(sc.m_spawnItem); }
                        }
                    }
                }
            }
            // unique by name
            return r.Where(i => i != null).GroupBy(i => i.name).Select(g => g.First()).ToList();
        }

        public static HashSet<string> Get(MonoBehaviour m, bool inputs)
        {
            ZNetView nv = View(m);
            // Without a valid view, or with the key unset, the split finds no entries and the set
            // is empty.
            string text = nv != null && nv.IsValid() ? nv.GetZDO().GetString(inputs ? KIn : KOut, "") : "";
            return new HashSet<string>(text.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        public static void Set(MonoBehaviour m, bool inputs, string item, bool on)
        {
            HashSet<string> set = Get(m, inputs);
            if (on) { set.Add(item); } else { set.Remove(item); }
            // A read-modify-write of the whole list. Adding an item that is already there, or
            // removing one that is absent, leaves the set unchanged, though the string is written
            // again.
            Write(m, inputs ? KIn : KOut, string.Join(",", set));
        }

        public static float GetRange(MonoBehaviour m)
        {
            ZNetView nv = View(m);
            float r = nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(KRange, 0f) : 0f;
            // Zero or negative stored values count as unset. For example, 0 gives 10 and 15 gives
            // 15.
            return r > 0f ? r : DefaultRange;
        }

        public static void SetRange(MonoBehaviour m, float r)
        {
            ZNetView nv = View(m);
            if (nv == null || !nv.IsValid()) { return; }
            // Ownership is claimed first so that the write to the ZDO counts as the owner's
            // change.
            Own(nv);
            nv.GetZDO().Set(KRange, r);
        }

        public static HashSet<ZDOID> Links(MonoBehaviour m, bool inputs)
        {
            HashSet<ZDOID> res = new HashSet<ZDOID>();
            ZNetView nv = View(m);
            if (nv == null || !nv.IsValid()) { return res; }
            string text = nv.GetZDO().GetString(inputs ? KLinksIn : KLinksOut, "");
            foreach (string part in text.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = part.Split(':');
                long u; uint i;
                // Each part must be exactly "long:uint". For example "123:45" becomes ZDOID(123,
                // 45), and malformed parts are skipped quietly.
                if (p.Length == 2 && long.TryParse(p[0], out u) && uint.TryParse(p[1], out i)) { res.Add(new ZDOID(u, i)); }
            }
            return res;
        }

        public static void SetLink(MonoBehaviour m, bool inputs, ZDOID chest, bool on)
        {
            HashSet<ZDOID> set = Links(m, inputs);
            if (on) { set.Add(chest); } else { set.Remove(chest); }
            // Serializes the set in the same "userId:id" form that Links parses.
            Write(m, inputs ? KLinksIn : KLinksOut, string.Join(",", set.Select(z => z.UserID + ":" + z.ID)));
        }

        private static void Write(MonoBehaviour m, string key, string value)
        {
            ZNetView nv = View(m);
            if (nv == null || !nv.IsValid()) { return; }
            // Does nothing without a valid view. Otherwise it claims ownership before setting the
            // string.
            Own(nv);
            nv.GetZDO().Set(key, value);
        }

        private static void Own(ZNetView nv)
        {
            // ClaimOwnership is called only when this client is not already the owner.
            if (!nv.IsOwner()) { nv.ClaimOwnership(); }
        }

        private static float next;
        public static void Tick()
        {
            // Throttles automation to once every 2 seconds of game time, and only while automation
            // is on and a local player exists.
            if (!Logistics.AutomationOn || Player.m_localPlayer == null || Time.time < next) { return; }
            next = Time.time + 2f;
            // Iterates backwards so that RemoveAt does not skip the next entry. Unity's null check
            // also catches destroyed stations.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                MonoBehaviour m = All[i];
                // Exceptions are caught per machine, so one failing station does not stop the
                // others from being processed.
                if (m == null) { All.RemoveAt(i); continue; }
                try { Run(m); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Automation (" + m.name + "): " + e.Message); }
            }
        }

        private static void Run(MonoBehaviour m)
        {
            ZNetView nv = View(m);
            // Only the ZDO owner runs a station. This keeps several clients from feeding or
            // emptying the same machine.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) { return; }
            HashSet<string> ins = Get(m, true), outs = Get(m, false);
            // Machines with nothing selected are skipped before any chest search is done.
            if (ins.Count == 0 && outs.Count == 0) { return; }
            float range = GetRange(m);
            Vector3 pos = m.transform.position;
            // AwayCatchUp runs before the regular feed and empty steps, and it gets the same
            // settings, position, range and both link sets.
            AwayCatchUp.Run(m, nv, ins, outs, pos, range, Links(m, true), Links(m, false));
            if (ins.Count > 0) { Feed(m, nv, ins, pos, range, Links(m, true)); }
            if (outs.Count > 0) { Empty(m, nv, outs, pos, range, Links(m, false)); }
        }

        private static int CountIn(List<Container> chests, string sharedName)
        {
            // Counts by shared item name, not by prefab name, across every chest passed in.
            return chests.Sum(c => c.GetInventory().CountItems(sharedName, -1, true));
        }

        /// <summary>
        /// The shared name is the key that Logistics.Take and CountIn match inventory items by.
        /// </summary>
        private static string Shared(ItemDrop d) { return d.m_itemData.m_shared.m_name; }

        private static T Call<T>(MethodInfo mi, object o)
        {
            // Invokes the method with no arguments and casts the boxed result to T.
            if (mi == null) { return default(T); }
            return (T)mi.Invoke(o, null);
        }

        private static void Feed(MonoBehaviour m, ZNetView nv, HashSet<string> ins, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            // Stops early when no chest is in range or linked, so no station state is read for
            // nothing.
            List<Container> chests = Logistics.Nearby(pos, range, links);
            if (chests.Count == 0) { return; }
            Smelter s = m as Smelter;
            if (s != null)
            {
                // fuel uses ceil(fuel) so 0.97 never counts as having room for a whole unit
                if (s.m_fuelItem && s.m_maxFuel > 0 && ins.Contains(s.m_fuelItem.name))
                {
                    // Missing units = max minus the current fuel rounded up. For example, with a
                    // max of 20 and 17.3 fuel, ceil gives 18, so 2 units are wanted.
                    int want = s.m_maxFuel - Mathf.CeilToInt(Call<float>(SmFuel, s));
                    if (want > 0)
                    {
                        // Take returns how many units it actually removed, and one add-fuel RPC is
                        // sent for each of them.
                        int n = Logistics.Take(Shared(s.m_fuelItem), want, pos, range, links); // every box
                        for (int j = 0; j < n; j++) { nv.InvokeRPC("RPC_AddFuel"); }
                    }
                }
                if (s.m_maxOre > 0)
                {
                    foreach (Smelter.ItemConversion c in s.m_conversion)
                    {
                        if (!c.m_from || !ins.Contains(c.m_from.name)) { continue; }
                        // Free ore space is worked out again for each conversion from the current
                        // queue size.
                        int want = s.m_maxOre - Call<int>(SmQueue, s);
                        // A full queue ends Feed entirely, not just this conversion.
                        if (want <= 0) { return; }
                        int n = Logistics.Take(Shared(c.m_from), want, pos, range, links); // every box
                        // The RPC takes the prefab name, while Take above matched by the shared
                        // name.
                        for (int j = 0; j < n; j++) { nv.InvokeRPC("RPC_AddOre", c.m_from.name, false); }
                    }
                }
                return;
            }
            Fermenter f = m as Fermenter;
            if (f != null)
            {
                // A fermenter is loaded only when its status reads "Empty", because it holds one
                // batch at a time.
                if (Call<object>(FeStatus, f) == null || Call<object>(FeStatus, f).ToString() != "Empty") { return; }
                foreach (Fermenter.ItemConversion c in f.m_conversion)
                {
                    // Checking the count first avoids calling Take for items the chests do not
                    // have.
                    if (!c.m_from || !ins.Contains(c.m_from.name) || CountIn(chests, Shared(c.m_from)) <= 0) { continue; }
                    if (Logistics.Take(Shared(c.m_from), 1, pos, range, links) != 1) { continue; }
                    // Exactly one item is added per tick. The fermenter's RPC identifies the item
                    // by the stable hash of its prefab name.
                    nv.InvokeRPC("RPC_AddItem", c.m_from.name.GetStableHashCode(), false);
                    return;
                }
                return;
            }
            CookingStation k = m as CookingStation;
            if (k != null)
            {
                if (k.m_useFuel && k.m_fuelItem && ins.Contains(k.m_fuelItem.name))
                {
                    int want = k.m_maxFuel - Mathf.CeilToInt(Call<float>(CsFuel, k));
                    if (want > 0)
                    {
                        int n = Logistics.Take(Shared(k.m_fuelItem), want, pos, range, links); // every box
                        for (int j = 0; j < n; j++) { nv.InvokeRPC("RPC_AddFuel"); }
                    }
                }
                foreach (CookingStation.ItemConversion c in k.m_conversion)
                {
                    if (!c.m_from || !ins.Contains(c.m_from.name)) { continue; }
                    // Keeps adding one item at a time while the station reports a free slot
                    // (non-negative), the chests still hold the item and Take removes exactly one.
                    while (Call<int>(CsFree, k) >= 0 && CountIn(chests, Shared(c.m_from)) > 0 &&
                           Logistics.Take(Shared(c.m_from), 1, pos, range, links) == 1)
                    {
                        nv.InvokeRPC("RPC_AddItem", c.m_from.name, false);
                    }
                }
            }
        }

        private static void Empty(MonoBehaviour m, ZNetView nv, HashSet<string> outs, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            Transform at = null;
            Smelter s = m as Smelter;
            if (s != null)
            {
                at = s.m_outputPoint;
                // Processed output is emptied only for smelters that spawn their output as a
                // stack, and only when the processed queue is non-empty.
                if (s.m_spawnStack && Call<int>(SmProcessed, s) > 0) { nv.InvokeRPC("RPC_EmptyProcessed"); }
            }
            else
            {
                Fermenter f = m as Fermenter;
                if (f != null)
                {
                    at = f.m_outputPoint;
                    // A fermenter is tapped only once its status reads "Ready".
                    if (Call<object>(FeStatus, f) != null && Call<object>(FeStatus, f).ToString() == "Ready") { nv.InvokeRPC("RPC_Tap"); }
                }
                else
                {
                    CookingStation k = m as CookingStation;
                    if (k != null)
                    {
                        at = k.m_spawnPoint;
                        // At most one removal per slot, and the loop stops early once no done item
                        // is left.
                        for (int i = 0; i < k.m_slots.Length && Call<bool>(CsDone, k); i++)
                        {
                            nv.InvokeRPC("RPC_RemoveDoneItem", at ? at.position : pos, 1);
                        }
                    }
                    else
                    {
                        Beehive b = m as Beehive;
                        if (b != null)
                        {
                            at = b.m_spawnPoint;
                            if (Call<int>(BhLevel, b) > 0) { nv.InvokeRPC("RPC_Extract"); }
                        }
                        else
                        {
                            SapCollector sc = m as SapCollector;
                            if (sc != null)
                            {
                                at = sc.m_spawnPoint;
                                if (Call<int>(ScLevel, sc) > 0) { nv.InvokeRPC("RPC_Extract"); }
                            }
                        }
                    }
                }
            }
            // Whatever was spawned is swept up around the output point, or around the station
            // itself when there is no output point.
            Collect(at ? at.position : pos, outs, pos, range, links);
        }

        /// <summary>
        /// Static scratch list, cleared at the start of each sweep, that holds the drops to move
        /// into chests.
        /// </summary>
        private static readonly List<ItemDrop> drops = new List<ItemDrop>();          // scratch for the sweep
        /// <summary>
        /// Field accessor for the drop's network view, which is needed to take ownership of the
        /// drop and destroy it.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> DView = AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");
        private static void Collect(Vector3 at, HashSet<string> outs, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            drops.Clear();
            // Looks within 2.5 units of the output point. Drops with several colliders are added
            // only once.
            foreach (Collider hit in Physics.OverlapSphere(at, 2.5f))
            {
                ItemDrop d = hit != null ? hit.GetComponentInParent<ItemDrop>() : null;
                if (d == null || drops.Contains(d)) { continue; }
                string prefab = Utils.GetPrefabName(d.gameObject);
                // Only drops whose prefab name is among the selected outputs are taken.
                if (!outs.Contains(prefab)) { continue; }
                drops.Add(d);
            }
            // Nothing lies on the ground, so the chest search is skipped.
            if (drops.Count == 0) { return; }
            List<Container> chests = Logistics.Nearby(pos, range, links);
            foreach (ItemDrop d in drops)
            {
                ZNetView nv = DView(d);
                if (nv == null || !nv.IsValid()) { continue; }
                foreach (Container c in chests)
                {
                    Inventory inv = c.GetInventory();
                    // A chest is used only if it can take the whole stack and Logistics.Claim
                    // succeeds for it. Otherwise the next chest is tried.
                    if (!inv.CanAddItem(d.m_itemData, d.m_itemData.m_stack) || !Logistics.Claim(c)) { continue; }
                    if (!nv.IsOwner()) { nv.ClaimOwnership(); }
                    // If ownership of the drop cannot be obtained, it is left on the ground and
                    // the chest loop stops for it.
                    if (!nv.IsOwner()) { break; }
                    // A failed add stops the search for this drop, and the drop stays where it is.
                    if (!inv.AddItem(d.m_itemData.Clone())) { break; }
                    // The drop is destroyed only after its clone has been added, so the item is
                    // not lost. Invalidate is then called on Logistics.
                    nv.Destroy();
                    Logistics.Invalidate();
                    break;
                }
            }
        }
    }
}
