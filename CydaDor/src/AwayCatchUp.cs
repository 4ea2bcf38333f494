using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    // While nobody is near a machine its own update does not run, so time passes without production.
    // The time since the machine's last ZDO timestamp is banked as an "away" balance (capped) when its
    // update runs again, and Run then spends that bank: smelters, ovens, bee hives and sap collectors
    // produce what the banked time allows.
    //
    // Fermenter is different: it keeps no bank. Once a batch has sat for twice its fermentation time
    // the finished batches are resolved in one step from the batch's start time.
    //
    // Output goes into nearby chests first; what does not fit is kept in the machine where it can be.
    public static class AwayCatchUp
    {
        const string KAway = "rhui_away"; // accumulated seconds when nobody was there, capped
        const float Threshold = 60f;      // ignore gaps in the simulation that are normal
        const int MaxPerTick = 400;

        static bool Allowed => Logistics.AutomationOn && Logistics.ServerCatchUp.Value;
        /// <summary>
        /// The cap is at least one hour, converted to seconds.
        /// </summary>
        static float Cap => Mathf.Max(1f, Logistics.ServerCatchUpHours.Value) * 3600f;
        static DateTime Now => ZNet.instance.GetTime();

        /// <summary>
        /// Only the owner banks time, so a single peer accounts for each machine.
        /// </summary>
        static bool Eligible(MonoBehaviour m, ZNetView nv) =>
            Allowed && nv != null && nv.IsValid() && nv.IsOwner() &&
            ZNet.instance != null && Machines.Get(m, false).Count > 0;

        // banks the time since the machine's last timestamp and moves the timestamp to now
        static void Capture(ZNetView nv, int stampKey)
        {
            ZDO z = nv.GetZDO();
            long now = Now.Ticks;
            long last = z.GetLong(stampKey, now);
            // Ticks are 100 ns each, so dividing by 1e7 gives seconds.
            double elapsed = (now - last) / 1e7;
            // Short gaps leave the stamp untouched so the machine's own update covers them. A
            // missing stamp reads as now, which gives 0 and banks nothing.
            if (elapsed <= Threshold) return;
            z.Set(stampKey, now);
            // The bank never exceeds Cap. With 12 hours configured, that is 43200 s however long
            // the machine sat idle.
            z.Set(KAway, Mathf.Min(Cap, z.GetFloat(KAway, 0f) + (float)elapsed));
        }

        static readonly Dictionary<int, float> seen = new Dictionary<int, float>();

        // consume the bank only once the machine has been seen for a few seconds so the chests around
        // it are loaded. After 30 seconds it goes on even without any chests nearby.
        static bool ChestsReady(MonoBehaviour m, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            int id = m.GetInstanceID();
            // The first sighting only records the time and returns false. Entries are keyed by
            // instance id and are never removed.
            if (!seen.TryGetValue(id, out float first)) { seen[id] = Time.time; return false; }
            float dt = Time.time - first;
            // Before 5 s this is never ready. From 5 to 30 s it needs at least one chest in range,
            // and after 30 s it is always ready.
            return dt >= 5f && (dt > 30f || Logistics.Nearby(pos, range, links).Count > 0);
        }

        // spends the banked away time of one machine
        public static void Run(MonoBehaviour m, ZNetView nv, HashSet<string> ins, HashSet<string> outs, Vector3 pos, float range, HashSet<ZDOID> linksIn, HashSet<ZDOID> linksOut)
        {
            // A machine with no allowed outputs never spends its bank.
            if (!Allowed || outs.Count == 0 || ZNet.instance == null) return;
            ZDO z = nv.GetZDO();
            // a fermenter keeps no away bank at all: its catch-up is worked out from the batch's
            // start time.
            if (m is Fermenter fe) { if (ChestsReady(m, pos, range, linksOut)) Ferment(fe, nv, ins, outs, pos, range, linksIn, linksOut); return; }
            float away = z.GetFloat(KAway, 0f);
            if (away <= 0f || !ChestsReady(m, pos, range, linksOut)) return;

            float consumed = 0f;
            if (m is Smelter s) consumed = Smelt(s, nv, away, ins, outs, pos, range, linksIn, linksOut);
            else if (m is Beehive b) Honey(b, away, outs, pos, range, linksOut);
            else if (m is SapCollector sc) Sap(sc, away, outs, pos, range, linksOut);
            else if (m is CookingStation cs) Oven(cs, away, ins, outs, pos, range, linksIn, linksOut);
            // The bank is always overwritten. Only the smelter's per-tick cap leaves a remainder
            // for the next run. Every other branch, including one that returned early for lack of
            // roof, biome or fuel, clears it.
            z.Set(KAway, consumed);
        }

        // puts into nearby chests. returns how many actually fit.
        static int Put(string prefab, int count, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            if (count <= 0 || ObjectDB.instance == null) return 0;
            GameObject pf = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop itemDrop = pf != null ? pf.GetComponent<ItemDrop>() : null;
            if (itemDrop == null) return 0;
            int put = 0;
            foreach (Container c in Logistics.Nearby(pos, range, links))
            {
                if (put >= count) break;
                Inventory inv = c.GetInventory();
                ItemDrop.ItemData data = itemDrop.m_itemData.Clone();
                data.m_dropPrefab = pf;
                data.m_worldLevel = (byte)Game.m_worldLevel;
                data.m_stack = 1;
                // Room is the free space in matching stacks plus whole empty slots at full stack
                // size.
                int space = inv.FindFreeStackSpace(data.m_shared.m_name, data.m_worldLevel) + inv.GetEmptySlots() * data.m_shared.m_maxStackSize;
                // A chest is skipped when it has no room or cannot be claimed. Nothing is added to
                // it in that case.
                if (space <= 0 || !Logistics.Claim(c)) continue;
                data.m_stack = Mathf.Min(space, count - put);
                int want = data.m_stack;
                // only credit what AddItem actually took
                if (inv.AddItem(data)) put += want;
            }
            // This runs after every Put, even when nothing was added.
            Logistics.Invalidate();
            return put;
        }

        static string Shared(ItemDrop d) => d.m_itemData.m_shared.m_name;

        // ---- smelter / blast furnace ----------------------------------------------------
        // Products are worked out from the bake timer plus the away time, pulling ore and fuel one
        // product at a time.
        static readonly MethodInfo SmQueueOre = AccessTools.Method(typeof(Smelter), "QueueOre");
        static readonly MethodInfo SmQueueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize");
        static readonly MethodInfo SmQueued = AccessTools.Method(typeof(Smelter), "GetQueuedOre");
        static readonly MethodInfo SmRemove = AccessTools.Method(typeof(Smelter), "RemoveOneOre");
        static readonly MethodInfo SmProcessed = AccessTools.Method(typeof(Smelter), "QueueProcessed");
        static readonly MethodInfo SmGetFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
        static readonly MethodInfo SmSetFuel = AccessTools.Method(typeof(Smelter), "SetFuel");
        static readonly MethodInfo SmGetBake = AccessTools.Method(typeof(Smelter), "GetBakeTimer");
        static readonly MethodInfo SmSetBake = AccessTools.Method(typeof(Smelter), "SetBakeTimer");
        static readonly AccessTools.FieldRef<Smelter, bool> SmRoof = AccessTools.FieldRefAccess<Smelter, bool>("m_haveRoof");
        static readonly AccessTools.FieldRef<Smelter, bool> SmSmoke = AccessTools.FieldRefAccess<Smelter, bool>("m_blockedSmoke");

        // returns the away time left over when the per-tick cap was hit, otherwise 0
        static float Smelt(Smelter s, ZNetView nv, float away, HashSet<string> ins, HashSet<string> outs,
            Vector3 pos, float range, HashSet<ZDOID> linksIn, HashSet<ZDOID> linksOut)
        {
            if (s.m_secPerProduct <= 0f || (s.m_requiresRoof && !SmRoof(s)) || SmSmoke(s)) return 0f;
            float wind = s.m_windmill ? s.m_windmill.GetPowerOutput() : 1f;
            if (wind <= 0.01f) return 0f;

            // The bake timer counts machine time and cook divides by wind, so both sides are real
            // seconds. With 30 s per product at wind 0.5, one product takes 60 s of away time.
            float timer = away + (float)SmGetBake.Invoke(s, null) / wind;
            float cook = s.m_secPerProduct / wind;
            bool wantFuel = s.m_maxFuel > 0 && s.m_fuelItem && ins.Contains(s.m_fuelItem.name);

            int made = 0;
            while (timer >= cook)
            {
                // Hitting the cap moves the whole unspent timer back into the bank and zeroes the
                // bake timer, so this time is not counted twice.
                if (made >= MaxPerTick) { SmSetBake.Invoke(s, new object[] { 0f }); return timer; }

                // put a new ore in the queue when it is empty
                if ((int)SmQueueSize.Invoke(s, null) == 0)
                {
                    bool queued = false;
                    foreach (Smelter.ItemConversion conv in s.m_conversion)
                    {
                        if (conv.m_from && ins.Contains(conv.m_from.name) && Logistics.Take(Shared(conv.m_from), 1, pos, range, linksIn) == 1)
                        { SmQueueOre.Invoke(s, new object[] { conv.m_from.name, false }); queued = true; break; }
                    }
                    // The loop stops when no allowed ore could be taken from the chests.
                    if (!queued) break;
                }
                if (s.m_maxFuel > 0)
                {
                    float fuel = (float)SmGetFuel.Invoke(s, null);
                    if (fuel < s.m_fuelPerProduct && wantFuel)
                    {
                        // Whole fuel items are pulled to cover the shortfall. A gap of 0.4 pulls
                        // 1.
                        int need = Mathf.CeilToInt(s.m_fuelPerProduct - fuel);
                        fuel += Logistics.Take(Shared(s.m_fuelItem), need, pos, range, linksIn);
                    }
                    // Stop without making the product if fuel falls short of one product's worth.
                    // The partial fuel is stored so it is not lost. The epsilon covers float
                    // rounding after fractional fuel.
                    if (fuel < s.m_fuelPerProduct - 0.0001f) { SmSetFuel.Invoke(s, new object[] { fuel }); break; }
                    SmSetFuel.Invoke(s, new object[] { Mathf.Max(0f, fuel - s.m_fuelPerProduct) });
                }

                // the machine takes the head of its own queue, so it is looked up here rather than assumed.
                string from = (string)SmQueued.Invoke(s, null);
                Smelter.ItemConversion conversion = null;
                foreach (Smelter.ItemConversion conv in s.m_conversion)
                {
                    if (conv.m_from && conv.m_from.name == from) { conversion = conv; break; }
                }
                if (conversion != null && conversion.m_to && outs.Contains(conversion.m_to.name))
                {
                    // Delivery is all or nothing for one product. If it does not fit, the loop
                    // stops before the ore is removed from the queue.
                    if (Put(conversion.m_to.name, 1, pos, range, linksOut) != 1) break;
                    SmRemove.Invoke(s, null);
                }
                else
                {
                    // not shipped to chests: leave the product in the machine's processed queue.
                    SmRemove.Invoke(s, null);
                    SmProcessed.Invoke(s, new object[] { from });
                }
                timer -= cook; made++;
            }
            // The leftover is converted back to machine time and held just under one product. For
            // example, 50 real seconds at wind 0.5 store 25, and with 30 s per product the stored
            // value never goes above 29.7.
            SmSetBake.Invoke(s, new object[] { Mathf.Clamp(timer * wind, 0f, s.m_secPerProduct * 0.99f) });
            if (made > 0) Plugin.Log.LogInfo(string.Format("Away catch-up: {0} made {1} while you were away.", Machines.Name(s), made));
            return 0f;
        }

        // ---- fermenter ------------------------------------------------------------------
        static readonly MethodInfo FeTime = AccessTools.Method(typeof(Fermenter), "GetFermentationTime");
        static readonly AccessTools.FieldRef<Fermenter, bool> FeExposed = AccessTools.FieldRefAccess<Fermenter, bool>("m_exposed");

        // resolves as many fermentation cycles as the time allows in one step, refilling from nearby
        // chests after each finished batch, and re-anchors the start time on what is left over.
        static void Ferment(Fermenter f, ZNetView nv, HashSet<string> ins, HashSet<string> outs,
            Vector3 pos, float range, HashSet<ZDOID> linksIn, HashSet<ZDOID> linksOut)
        {
            // Content is stored as the stable hash of the input prefab name, so the conversion is
            // found by comparing hashes.
            Fermenter.ItemConversion Conv(int hash)
            {
                foreach (Fermenter.ItemConversion c in f.m_conversion)
                    if (c.m_from && c.m_from.name.GetStableHashCode() == hash) return c;
                return null;
            }

            ZDO z = nv.GetZDO();
            int content = z.GetInt(ZDOVars.s_content, 0);
            float fermentation = f.m_fermentationDuration;
            if (content == 0 || fermentation <= 0f || FeExposed(f)) return;

            double timer = (double)FeTime.Invoke(f, null);
            // A single batch that is ready is left to the game's own tapping. The catch-up only
            // acts once at least two batches' worth has passed.
            if (timer < fermentation * 2f) return;
            // Catch-up time is limited by the same cap as the bank of the other machines.
            timer = Math.Min(timer, Cap);

            Fermenter.ItemConversion ci = Conv(content);
            int made = 0;

            while (timer >= fermentation && ci != null && ci.m_to && outs.Contains(ci.m_to.name))
            {
                // A batch counts only if all its produced items fit. Otherwise the batch stays in
                // the fermenter.
                if (Put(ci.m_to.name, ci.m_producedItems, pos, range, linksOut) < ci.m_producedItems) break;
                timer -= fermentation; made++;

                // After each batch the fermenter is treated as empty until an allowed input is
                // taken from the chests.
                ci = null; content = 0;
                foreach (Fermenter.ItemConversion c in f.m_conversion)
                {
                    if (c.m_from && ins.Contains(c.m_from.name) && Logistics.Take(Shared(c.m_from), 1, pos, range, linksIn) == 1)
                    { ci = c; content = c.m_from.name.GetStableHashCode(); break; }
                }
            }
            if (made == 0) return;

            z.Set(ZDOVars.s_content, content);
            // The start time is anchored so the leftover keeps counting toward the next batch.
            // With 2400 s per batch and a timer of 6000, two batches finish and start becomes now
            // minus 1200 s. An empty fermenter gets 0.
            z.Set(ZDOVars.s_startTime, content != 0 ? Now.Ticks - (long)(timer * TimeSpan.TicksPerSecond) : 0L);
            Plugin.Log.LogInfo(string.Format("Away catch-up: {0} finished {1} batch(es) while you were away.", Machines.Name(f), made));
        }

        // ---- bee hive -------------------------------------------------------------------
        static readonly MethodInfo BhLevel = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
        static readonly MethodInfo BhAdd = AccessTools.Method(typeof(Beehive), "IncreseLevel");
        static readonly MethodInfo BhBiome = AccessTools.Method(typeof(Beehive), "CheckBiome");
        static readonly MethodInfo BhSpace = AccessTools.Method(typeof(Beehive), "HaveFreeSpace");

        // honey that does not fit into chests is kept in the hive up to its capacity
        static void Honey(Beehive b, float away, HashSet<string> outs, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            if (!b.m_honeyItem || !outs.Contains(b.m_honeyItem.name) || b.m_secPerUnit <= 0f) return;
            // A full hive or one outside its biome makes nothing. The bank is still cleared
            // afterwards.
            if (!(bool)BhBiome.Invoke(b, null) || !(bool)BhSpace.Invoke(b, null)) return;
            // Whole units only; for example, 3600 s at 1200 s per unit gives 3.
            int count = Mathf.FloorToInt(away / b.m_secPerUnit);
            int put = Put(b.m_honeyItem.name, count, pos, range, links);
            int room = b.m_maxHoney - (int)BhLevel.Invoke(b, null);
            // What does not fit in chests stays in the hive only up to its free capacity, and the
            // rest is dropped.
            int keep = Mathf.Min(count - put, room);
            if (keep > 0) BhAdd.Invoke(b, new object[] { keep });
            if (put > 0) Plugin.Log.LogInfo(string.Format("Away catch-up: {0} made {1} while you were away.", Machines.Name(b), put));
        }

        // ---- sap collector --------------------------------------------------------------
        static readonly MethodInfo ScLevel = AccessTools.Method(typeof(SapCollector), "GetLevel");
        static readonly MethodInfo ScAdd = AccessTools.Method(typeof(SapCollector), "IncreseLevel");
        static readonly AccessTools.FieldRef<SapCollector, ResourceRoot> ScRoot = AccessTools.FieldRefAccess<SapCollector, ResourceRoot>("m_root");

        static void Sap(SapCollector sc, float away, HashSet<string> outs, Vector3 pos, float range, HashSet<ZDOID> links)
        {
            if (!sc.m_spawnItem || !outs.Contains(sc.m_spawnItem.name) || sc.m_secPerUnit <= 0f) return;
            ResourceRoot root = ScRoot(sc);
            if (root == null || !root.CanDrain(1f)) return;
            // The yield is also limited by what the root currently holds.
            int count = Mathf.Min(Mathf.FloorToInt(away / sc.m_secPerUnit), (int)root.GetLevel());
            int put = Put(sc.m_spawnItem.name, count, pos, range, links);
            int room = sc.m_maxLevel - (int)ScLevel.Invoke(sc, null);
            int keep = Mathf.Min(count - put, room);
            if (keep > 0) ScAdd.Invoke(sc, new object[] { keep });
            // The root is drained by what went to chests plus what was kept in the collector.
            if (put + Mathf.Max(0, keep) > 0) root.Drain(put + Mathf.Max(0, keep));
            if (put > 0) Plugin.Log.LogInfo(string.Format("Away catch-up: {0} made {1} while you were away.", Machines.Name(sc), put));
        }

        // ---- cooking station (oven) -----------------------------------------------------
        static readonly MethodInfo CsGetSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
        static readonly MethodInfo CsSetSlot = AccessTools.Method(typeof(CookingStation), "SetSlot");
        static readonly MethodInfo CsConv = AccessTools.Method(typeof(CookingStation), "GetItemConversion");
        static readonly MethodInfo CsGetFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
        static readonly MethodInfo CsSetFuel = AccessTools.Method(typeof(CookingStation), "SetFuel");
        static readonly Type CsStatus = AccessTools.Inner(typeof(CookingStation), "Status");

        // burns fuel for the away time, then advances every slot through raw -> cooked with the time
        // the fuel actually covered, shipping cooked items to nearby chests.
        static void Oven(CookingStation cs, float away, HashSet<string> ins, HashSet<string> outs,
            Vector3 pos, float range, HashSet<ZDOID> linksIn, HashSet<ZDOID> linksOut)
        {
            if (!cs.m_useFuel || cs.m_secPerFuel <= 0 || CsStatus == null) return;
            float fuel = (float)CsGetFuel.Invoke(cs, null);
            // This is the fuel needed for the whole away time. For example, 3000 s at 1000 s per
            // fuel needs 3. If 1 fuel is loaded and chests supply 2, all 3000 s count and the fuel
            // drops to 0.
            float burn = away / cs.m_secPerFuel;
            if (fuel < burn && cs.m_fuelItem && ins.Contains(cs.m_fuelItem.name))
                fuel += Logistics.Take(Shared(cs.m_fuelItem), Mathf.Min(Mathf.CeilToInt(burn - fuel), 1000), pos, range, linksIn);
            // only the time the fuel covered counts as cooking time
            float burned = Mathf.Min(away, fuel * cs.m_secPerFuel);
            // Fuel is clamped into 0..m_maxFuel, so pulled fuel beyond the oven's capacity is not
            // kept.
            CsSetFuel.Invoke(cs, new object[] { Mathf.Clamp(fuel - burned / cs.m_secPerFuel, 0f, cs.m_maxFuel) });

            object Cooking = Enum.ToObject(CsStatus, 0); // Status.Cooking
            object Cooked = Enum.ToObject(CsStatus, 1);  // Status.Cooked

            int made = 0;
            for (int i = 0; i < cs.m_slots.Length; i++)
            {
                // The last four entries are filled by GetSlot's out parameters through the array,
                // then read back below.
                object[] get = new object[] { i, null, 0f, null, false };
                CsGetSlot.Invoke(cs, get);
                string item = (string)get[1] ?? ""; float timer = (float)get[2];
                // A missing status is treated as Cooking.
                object status = get[3] ?? Cooking; bool locked = (bool)get[4];
                float left = burned; // the oven is one fire; every slot draws on the same away-time

                for (int done = 0; done < MaxPerTick; done++)
                {
                    if (item == "")
                    {
                        string pick = null;
                        foreach (CookingStation.ItemConversion c in cs.m_conversion)
                        {
                            if (c.m_from && ins.Contains(c.m_from.name) && Logistics.Take(Shared(c.m_from), 1, pos, range, linksIn) == 1) { pick = c.m_from.name; break; }
                        }
                        if (pick == null) break;
                        item = pick; timer = 0f; status = Cooking;
                    }
                    if (!status.Equals(Cooking))
                    {
                        // a finished item waiting in the slot: ship it
                        if (!outs.Contains(item) || Put(item, 1, pos, range, linksOut) != 1) break;
                        item = ""; timer = 0f; status = Cooking; made++;
                        continue;
                    }
                    CookingStation.ItemConversion conv = CsConv.Invoke(cs, new object[] { item }) as CookingStation.ItemConversion;
                    if (conv == null || !conv.m_to) break;
                    // keep the cooktime remainder rather than discarding it
                    float need = conv.m_cookTime - timer;
                    // A partly cooked item keeps the time it got, and this slot stops here.
                    if (left < need) { timer += left; left = 0f; break; }
                    left -= need;

                    if (outs.Contains(conv.m_to.name) && Put(conv.m_to.name, 1, pos, range, linksOut) == 1)
                    { item = ""; timer = 0f; made++; }
                    else { item = conv.m_to.name; timer = conv.m_cookTime; status = Cooked; break; }
                }
                // All slot fields are written back, including an unchanged locked flag.
                CsSetSlot.Invoke(cs, new object[] { i, item, timer, status, locked, 0L });
            }
            if (made > 0) Plugin.Log.LogInfo(string.Format("Away catch-up: {0} made {1} while you were away.", Machines.Name(cs), made));
        }

        // ---------------------------------------------------------------------------------
        // Before each machine's own update, bank the time since its last timestamp.
        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        static class SmelterAway { static void Prefix(Smelter __instance) { try { ZNetView nv = Machines.View(__instance); if (AwayCatchUp.Eligible(__instance, nv)) AwayCatchUp.Capture(nv, ZDOVars.s_startTime); } catch { } } }
        /// <summary>
        /// Hives and sap collectors bank against their last-update stamp, while smelters and ovens
        /// use the start-time stamp.
        /// </summary>
        [HarmonyPatch(typeof(Beehive), "UpdateBees")]
        static class BeehiveAway { static void Prefix(Beehive __instance) { try { ZNetView nv = Machines.View(__instance); if (AwayCatchUp.Eligible(__instance, nv)) AwayCatchUp.Capture(nv, ZDOVars.s_lastTime); } catch { } } }
        /// <summary>
        /// Exceptions in these prefixes are swallowed so the machine's own update still runs.
        /// </summary>
        [HarmonyPatch(typeof(SapCollector), "UpdateTick")]
        static class SapAway { static void Prefix(SapCollector __instance) { try { ZNetView nv = Machines.View(__instance); if (AwayCatchUp.Eligible(__instance, nv)) AwayCatchUp.Capture(nv, ZDOVars.s_lastTime); } catch { } } }
        // only stations that use fuel bank away time
        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        static class OvenAway { static void Prefix(CookingStation __instance) { try { if (__instance.m_useFuel) { ZNetView nv = Machines.View(__instance); if (AwayCatchUp.Eligible(__instance, nv)) AwayCatchUp.Capture(nv, ZDOVars.s_startTime); } } catch { } } }
    }
}
