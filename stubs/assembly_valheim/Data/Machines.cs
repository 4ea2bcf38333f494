// Stand-in for the game (assembly_valheim): pieces in the world (Container, Smelter, Fermenter, CookingStation, Beehive, SapCollector, rocks, ships, traders).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public class EffectList
{
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>
    /// Returns an empty array and creates nothing in this stub, unlike the game, where Create
    /// instantiates the enabled effect prefabs at the given position and rotation.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}
public abstract class Machine : MonoBehaviour
{
    public string m_name = "";
    public ZNetView m_nview;
    float m_tick;
    public virtual void Awake() { m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>(); }
    public void Update() { m_tick += Time.deltaTime; if (m_tick >= 1f) { float dt = m_tick; m_tick = 0f; Tick(dt); } }
    protected abstract void Tick(float dt);
    protected ZDO Z => m_nview.GetZDO();
    protected long Ticks => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks;
    protected float Elapsed(int key) { long now = Ticks, last = Z.GetLong(key, now); Z.Set(key, now); return Math.Max(0f, (float)((now - last) / 1e7)); }
    protected void Spawn(ItemDrop item, int amount, Transform at) { if (item != null && amount > 0) ItemDrop.DropItem(item.m_itemData, amount, at != null ? at.position : transform.position, Quaternion.identity); }
    protected Transform Point(string n) { var t = new GameObject(n).transform; t.SetParent(transform, false); return t; }
}
public class Container : MonoBehaviour, Interactable, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public Piece m_piece;
    public bool m_loading;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        Load();
    }
    void OnContainerChanged() { if (!m_loading) Save(); }
    public void Save() => m_nview.GetZDO().Set(ZDOVars.s_items, string.Join(";", m_inventory.GetAllItems().Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + "," + i.m_stack + "," + i.m_gridPos.x + "," + i.m_gridPos.y)));
    public void Load()
    {
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (data == "") return;
        m_loading = true;
        m_inventory.m_inventory.Clear();
        foreach (var e in data.Split(';'))
        {
            var p = e.Split(','); var pf = ObjectDB.instance?.GetItemPrefab(p[0]); var d = pf != null ? pf.GetComponent<ItemDrop>() : null;
            if (d == null) continue;
            var it = d.m_itemData.Clone(); it.m_dropPrefab = pf; it.m_stack = int.Parse(p[1]); it.m_gridPos = new Vector2i(int.Parse(p[2]), int.Parse(p[3]));
            m_inventory.m_inventory.Add(it);
        }
        m_inventory.Changed();
        m_loading = false;
    }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
    public void SetInUse(bool inUse) => m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_piece == null || m_piece.GetCreator() == playerID;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        var p = character as Player;
        if (p != null && !CheckAccess(p.GetPlayerID())) { p.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        if (IsInUse()) return false;
        if (p == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(this, 1);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    public string GetHoverName() => m_name;
}
public class TombStone : MonoBehaviour { public string m_text = ""; }
public class Vagon : MonoBehaviour { }
public class Ship : MonoBehaviour
{
    public static Ship s_currentShip;
    public float m_windAngle;
    public static Ship GetLocalShip() => s_currentShip;
    /// <summary>
    /// Returns a fixed field in this stub, unlike the game, where the wind angle is worked out from
    /// the current wind direction relative to the ship.
    /// </summary>
    public float GetWindAngle() => m_windAngle;
}
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public HashSet<long> m_permitted = new HashSet<long>();
    public void Awake() => m_allAreas.Add(this);
    public void OnDestroy() => m_allAreas.Remove(this);
    /// <summary>
    /// The flash and wardCheck arguments are ignored in this stub, unlike the game, where a denied
    /// check with flash set makes the ward show its flash effect.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (var a in m_allAreas) if (a.m_enabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius && !a.m_permitted.Contains(id)) return false;
        return true;
    }
}
/// <summary>
/// Gives a fixed m_power in this stub, unlike the game, where a windmill's output depends on the
/// wind and on whether the windmill is covered.
/// </summary>
public class Windmill : MonoBehaviour { public float m_power = 1f; public float GetPowerOutput() => m_power; }
public class Smelter : Machine
{
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; }
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 20, m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack, m_requiresRoof;
    public Windmill m_windmill;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_haveRoof = true, m_blockedSmoke;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake() { base.Awake(); m_outputPoint = Point("output"); m_windmill = GetComponent<Windmill>(); }
    protected override void Tick(float dt) => UpdateSmelter();
    ItemConversion GetItemConversion(string name) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == name);
    public int GetQueueSize() => Z.GetInt(ZDOVars.s_queued);
    public string GetQueuedOre() => GetQueueSize() > 0 ? Z.GetString("item0") : "";
    public void QueueOre(string name, bool b = false) { int n = GetQueueSize(); Z.Set("item" + n, name); Z.Set(ZDOVars.s_queued, n + 1); }
    public void RemoveOneOre() { int n = GetQueueSize(); if (n == 0) return; for (int i = 0; i < n - 1; i++) Z.Set("item" + i, Z.GetString("item" + (i + 1))); Z.Set("item" + (n - 1), ""); Z.Set(ZDOVars.s_queued, n - 1); }
    public float GetFuel() => Z.GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => Z.Set(ZDOVars.s_fuel, fuel);
    public float GetBakeTimer() => Z.GetFloat(ZDOVars.s_bakeTimer);
    public void SetBakeTimer(float t) => Z.Set(ZDOVars.s_bakeTimer, t);
    public int GetProcessedQueueSize() => Z.GetInt(ZDOVars.s_spawnAmount);
    public void QueueProcessed(string ore)
    {
        var c = GetItemConversion(ore); if (c == null) return;
        if (!m_spawnStack) { Spawn(c.m_to, 1, m_outputPoint); return; }
        string have = Z.GetString(ZDOVars.s_spawnOre);
        if (have != "" && have != ore) { RPC_EmptyProcessed(0); }
        Z.Set(ZDOVars.s_spawnOre, ore); Z.Set(ZDOVars.s_spawnAmount, GetProcessedQueueSize() + 1);
    }
    public void RPC_AddOre(long sender, string name, bool b) { if (GetItemConversion(name) != null && GetQueueSize() < m_maxOre) QueueOre(name); }
    public void RPC_AddFuel(long sender) { if (GetFuel() < m_maxFuel) SetFuel(GetFuel() + 1f); }
    public void RPC_EmptyProcessed(long sender)
    {
        var c = GetItemConversion(Z.GetString(ZDOVars.s_spawnOre));
        if (c != null) Spawn(c.m_to, GetProcessedQueueSize(), m_outputPoint);
        Z.Set(ZDOVars.s_spawnOre, ""); Z.Set(ZDOVars.s_spawnAmount, 0);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Elapsed(ZDOVars.s_startTime);
        if (GetQueueSize() == 0 || (m_requiresRoof && !m_haveRoof) || m_blockedSmoke) return;
        if (m_maxFuel > 0 && GetFuel() < m_fuelPerProduct) return;
        float t = GetBakeTimer() + dt * (m_windmill != null ? m_windmill.GetPowerOutput() : 1f);
        if (t >= m_secPerProduct)
        {
            string ore = GetQueuedOre(); RemoveOneOre(); QueueProcessed(ore);
            if (m_maxFuel > 0) SetFuel(GetFuel() - m_fuelPerProduct);
            t = 0f;
        }
        SetBakeTimer(t);
    }
}
public class Fermenter : Machine
{
    public enum Status { Empty, Fermenting, Exposed, Ready }
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 4; }
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_exposed;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake() { base.Awake(); m_outputPoint = Point("output"); }
    protected override void Tick(float dt) { }
    public int GetContent() => Z.GetInt(ZDOVars.s_content);
    public double GetFermentationTime() { long s = Z.GetLong(ZDOVars.s_startTime); return s == 0 ? 0.0 : (Ticks - s) / 1e7; }
    public Status GetStatus() => GetContent() == 0 ? Status.Empty : m_exposed ? Status.Exposed : GetFermentationTime() >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    ItemConversion Conv(int hash) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == hash);
    public void RPC_AddItem(long sender, int hash, bool b) { if (GetStatus() != Status.Empty || Conv(hash) == null) return; Z.Set(ZDOVars.s_content, hash); Z.Set(ZDOVars.s_startTime, Ticks); }
    public void RPC_Tap(long sender)
    {
        if (GetStatus() != Status.Ready) return;
        var c = Conv(GetContent()); if (c != null) Spawn(c.m_to, c.m_producedItems, m_outputPoint);
        Z.Set(ZDOVars.s_content, 0); Z.Set(ZDOVars.s_startTime, 0L);
    }
}
public class CookingStation : Machine
{
    public enum Status { NotDone, Done, Burnt }
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
    public Transform[] m_slots;
    public bool m_useFuel;
    public ItemDrop m_fuelItem, m_overCookedItem;
    public int m_maxFuel = 10, m_secPerFuel = 5000;
    public Transform m_spawnPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake() { base.Awake(); m_spawnPoint = Point("spawn"); if (m_slots == null) m_slots = new[] { Point("slot0"), Point("slot1") }; }
    protected override void Tick(float dt) => UpdateCooking();
    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    public float GetFuel() => Z.GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => Z.Set(ZDOVars.s_fuel, fuel);
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool locked)
    {
        itemName = Z.GetString("slot" + slot); cookedTime = Z.GetFloat("slotCook" + slot); status = (Status)Z.GetInt("slotstatus" + slot); locked = Z.GetBool("slotlocked" + slot);
    }
    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool locked, long owner)
    {
        Z.Set("slot" + slot, itemName); Z.Set("slotCook" + slot, cookedTime); Z.Set("slotstatus" + slot, (int)status); Z.Set("slotlocked" + slot, locked);
    }
    public int GetFreeSlot() { for (int i = 0; i < m_slots.Length; i++) { GetSlot(i, out var n, out _, out _, out _); if (n == "") return i; } return -1; }
    public bool HaveDoneItem() { for (int i = 0; i < m_slots.Length; i++) { GetSlot(i, out var n, out _, out var s, out _); if (n != "" && s != Status.NotDone) return true; } return false; }
    public void RPC_AddItem(long sender, string itemName, bool b) { int i = GetFreeSlot(); if (i >= 0 && GetItemConversion(itemName) != null) SetSlot(i, itemName, 0f, Status.NotDone, false, 0L); }
    public void RPC_AddFuel(long sender) { if (GetFuel() < m_maxFuel) SetFuel(GetFuel() + 1f); }
    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            GetSlot(i, out var n, out _, out var s, out _);
            if (n == "" || s == Status.NotDone) continue;
            var pf = ObjectDB.instance?.GetItemPrefab(n); Spawn(pf != null ? pf.GetComponent<ItemDrop>() : null, 1, m_spawnPoint);
            SetSlot(i, "", 0f, Status.NotDone, false, 0L); amount--;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Elapsed(ZDOVars.s_startTime);
        if (m_useFuel) { if (GetFuel() <= 0f) return; SetFuel(Mathf.Max(0f, GetFuel() - dt / m_secPerFuel)); }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var n, out var t, out var s, out var l);
            if (n == "" || s == Status.Burnt) continue;
            var c = GetItemConversion(n); t += dt;
            if (s == Status.NotDone && c != null && t >= c.m_cookTime) { SetSlot(i, c.m_to != null ? c.m_to.gameObject.name : n, 0f, Status.Done, l, 0L); continue; }
            if (s == Status.Done && t >= 20f && m_overCookedItem != null) { SetSlot(i, m_overCookedItem.gameObject.name, 0f, Status.Burnt, l, 0L); continue; }
            SetSlot(i, n, t, s, l, 0L);
        }
    }
}
public class Beehive : Machine
{
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public Transform m_spawnPoint;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake() { base.Awake(); m_spawnPoint = Point("spawn"); }
    protected override void Tick(float dt) => UpdateBees();
    public int GetHoneyLevel() => Z.GetInt(ZDOVars.s_level);
    public void IncreseLevel(int i) => Z.Set(ZDOVars.s_level, Mathf.Clamp(GetHoneyLevel() + i, 0, m_maxHoney));
    /// <summary>
    /// Always true in this stub, unlike the game, where the hive checks that it stands in its
    /// required biome.
    /// </summary>
    public bool CheckBiome() => true;
    /// <summary>
    /// Always true in this stub, unlike the game, where the hive checks that there is enough open
    /// space around it.
    /// </summary>
    public bool HaveFreeSpace() => true;
    public void RPC_Extract(long caller) { int n = GetHoneyLevel(); if (n <= 0) return; Spawn(m_honeyItem, n, m_spawnPoint); Z.Set(ZDOVars.s_level, 0); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBees()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !CheckBiome() || !HaveFreeSpace()) return;
        float dt = Elapsed(ZDOVars.s_lastTime);
        float p = Z.GetFloat("product") + dt;
        if (p > m_secPerUnit) { IncreseLevel((int)(p / m_secPerUnit)); p = 0f; }
        Z.Set("product", p);
    }
}
public class ResourceRoot : MonoBehaviour
{
    /// <summary>
    /// m_regenPerSec is never applied and the level lives only in this field in this stub, unlike
    /// the game, where the root's sap level regenerates over time.
    /// </summary>
    public float m_maxLevel = 100f, m_regenPerSec = 0.003f, m_level = 100f;
    public float GetLevel() => m_level;
    public bool CanDrain(float amount) => m_level >= amount;
    public bool Drain(float amount) { if (!CanDrain(amount)) return false; m_level -= amount; return true; }
}
public class SapCollector : Machine
{
    public ItemDrop m_spawnItem;
    public int m_maxLevel = 10;
    public float m_secPerUnit = 60f;
    public Transform m_spawnPoint;
    public ResourceRoot m_root;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake() { base.Awake(); m_spawnPoint = Point("spawn"); m_root = GetComponentInParent<ResourceRoot>(); }
    protected override void Tick(float dt) => UpdateTick();
    public int GetLevel() => Z.GetInt(ZDOVars.s_level);
    public void IncreseLevel(int i) => Z.Set(ZDOVars.s_level, Mathf.Clamp(GetLevel() + i, 0, m_maxLevel));
    public void RPC_Extract(long caller) { int n = GetLevel(); if (n <= 0) return; Spawn(m_spawnItem, n, m_spawnPoint); Z.Set(ZDOVars.s_level, 0); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTick()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_root == null) return;
        float dt = Elapsed(ZDOVars.s_lastTime);
        float p = Z.GetFloat("product") + dt;
        if (p > m_secPerUnit && m_root.Drain(1f)) { IncreseLevel(1); p = 0f; }
        Z.Set("product", p);
    }
}
public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= hit.GetTotalDamage(); if (m_health <= 0f) Destroy(gameObject); }
}
public class MineRock : MonoBehaviour
{
    public float m_health = 30f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= hit.GetTotalDamage(); if (m_health <= 0f) Destroy(gameObject); }
}
public class MineRock5 : MonoBehaviour
{
    public float m_health = 60f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= hit.GetTotalDamage(); if (m_health <= 0f) Destroy(gameObject); }
}
public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;
    public void Awake() => s_allLocations.Add(this);
    public void OnDestroy() => s_allLocations.Remove(this);
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (var l in s_allLocations) if (Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius) return l;
        return null;
    }
}
public class Trader : MonoBehaviour
{
    [Serializable] public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1, m_price = 100, m_incrementAmount; public string m_requiredGlobalKey = "", m_buyKey = "", m_incrementKey = ""; }
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
}
