// Stand-in for the game (assembly_valheim): world and network data (ZDO, ZNetView, ZNet, ZNetScene, Game, EnvMan, ZoneSystem, Utils).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}
public class ZDO
{
    static uint s_next;
    public ZDOID m_uid = new ZDOID(1, ++s_next);
    public readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public long m_owner;
    public Vector3 m_position;
    T Get<T>(int k, T d) => m_values.TryGetValue(k, out var v) && v is T t ? t : d;
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, float v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, long v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, bool v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, string v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, Vector3 v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, ZDOID v) => Set(name.GetStableHashCode(), v);
    public void Set(int hash, int v) => m_values[hash] = v;
    public void Set(int hash, float v) => m_values[hash] = v;
    public void Set(int hash, long v) => m_values[hash] = v;
    public void Set(int hash, bool v) => m_values[hash] = v ? 1 : 0;
    public void Set(int hash, string v) => m_values[hash] = v;
    public void Set(int hash, Vector3 v) => m_values[hash] = v;
    public void Set(int hash, ZDOID v) => m_values[hash] = v;
    public int GetInt(string name, int d = 0) => GetInt(name.GetStableHashCode(), d);
    public int GetInt(int hash, int d = 0) => Get(hash, d);
    public float GetFloat(string name, float d = 0f) => GetFloat(name.GetStableHashCode(), d);
    public float GetFloat(int hash, float d = 0f) => Get(hash, d);
    public long GetLong(string name, long d = 0) => GetLong(name.GetStableHashCode(), d);
    public long GetLong(int hash, long d = 0) => Get(hash, d);
    public bool GetBool(string name, bool d = false) => GetBool(name.GetStableHashCode(), d);
    public bool GetBool(int hash, bool d = false) => m_values.TryGetValue(hash, out var v) && v is int i ? i != 0 : d;
    public string GetString(string name, string d = "") => GetString(name.GetStableHashCode(), d);
    public string GetString(int hash, string d = "") => Get(hash, d);
    public Vector3 GetPosition() => m_position;
    /// <summary>
    /// Owner 0 counts as owned by the local player in this stub. In the game, an unowned ZDO
    /// reports IsOwner as false.
    /// </summary>
    public bool IsOwner() => m_owner == 0 || m_owner == ZNet.GetUID();
    public void SetOwner(long o) => m_owner = o;
}
public static class ZDOVars
{
    public static readonly int s_startTime = "StartTime".GetStableHashCode(), s_lastTime = "lastTime".GetStableHashCode(),
        s_content = "Content".GetStableHashCode(), s_inUse = "InUse".GetStableHashCode(), s_spawnAmount = "SpawnAmount".GetStableHashCode(),
        s_spawnOre = "SpawnOre".GetStableHashCode(), s_fuel = "fuel".GetStableHashCode(), s_bakeTimer = "bakeTimer".GetStableHashCode(),
        s_queued = "queued".GetStableHashCode(), s_level = "level".GetStableHashCode(), s_text = "text".GetStableHashCode(),
        s_creator = "creator".GetStableHashCode(), s_items = "items".GetStableHashCode(), s_tag = "tag".GetStableHashCode();
}
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public readonly Dictionary<string, Delegate> m_rpcs = new Dictionary<string, Delegate>();
    public void Awake() { if (m_zdo == null) { m_zdo = new ZDO(); m_zdo.m_position = transform.position; } }
    public ZDO GetZDO() { if (m_zdo == null) Awake(); return m_zdo; }
    /// <summary>
    /// A ZDO is created on demand, so this is true for every live view. In the game, a view can be
    /// invalid when it has no ZDO.
    /// </summary>
    public bool IsValid() => GetZDO() != null && this != null;
    public bool IsOwner() => GetZDO().IsOwner();
    public void ClaimOwnership() => GetZDO().SetOwner(ZNet.GetUID());
    public void Register(string name, Action<long> f) => m_rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_rpcs[name] = f;
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(ZNet.GetUID(), method, args);
    /// <summary>
    /// The target is ignored, and the handler runs at once on this object with the local id as the
    /// sender. Names that were never registered fall back to any component method of that name
    /// found by reflection. The game sends the call over the network instead.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (m_rpcs.TryGetValue(method, out var d)) { var a = new object[args.Length + 1]; a[0] = ZNet.GetUID(); args.CopyTo(a, 1); d.DynamicInvoke(a); return; }
        foreach (var c in GetComponents<MonoBehaviour>())
        {
            var m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) continue;
            var a = new object[m.GetParameters().Length]; a[0] = ZNet.GetUID(); Array.Copy(args, 0, a, 1, Math.Min(args.Length, a.Length - 1));
            m.Invoke(c, a); return;
        }
    }
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);
}
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static string m_worldName = "";
    public RectTransform m_passwordDialog;
    public bool m_isServer = true, m_dedicated;
    public DateTime m_start = new DateTime(2026, 1, 1);
    public double m_netTime;
    public void Awake() => instance = this;
    public void Update() => m_netTime += Time.deltaTime;
    /// <summary>
    /// Always 1 in this stub, so every caller and every ZDO owner shares one identity. The game
    /// returns the session's own id.
    /// </summary>
    public static long GetUID() => 1;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public string GetWorldName() => m_worldName;
    public DateTime GetTime() => m_start.AddSeconds(m_netTime);
    public double GetTimeSeconds() => m_netTime;
}
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public void Awake() => instance = this;
    public GameObject GetPrefab(string name) { foreach (var g in m_prefabs) if (g != null && g.name == name) return g; return ObjectDB.instance?.GetItemPrefab(name); }
    public GameObject GetPrefab(int hash) { foreach (var g in m_prefabs) if (g != null && g.name.GetStableHashCode() == hash) return g; return ObjectDB.instance?.GetItemPrefab(hash); }
}
public class ZSyncAnimation : MonoBehaviour
{
    public static int GetHash(string name) => Animator.StringToHash(name);
}
public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_foodRate = 1f;
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}
public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public bool m_usedCheats;
    public string m_playerName = "Viking";
    public long m_playerID = 1;
    public List<PlayerStats> m_playerStats = new List<PlayerStats> { new PlayerStats() };
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}
public class PlayerStats { public List<Dictionary<string, float>> m_enemyStats = new List<Dictionary<string, float>> { new Dictionary<string, float>() }; }
public class EnvSetup { public string m_name = "Clear"; public bool m_isFreezing, m_isWet, m_isCold; }
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup(), new EnvSetup { m_name = "Rain", m_isWet = true }, new EnvSetup { m_name = "Snow", m_isCold = true, m_isFreezing = true } };
    public string m_forceEnv = "";
    public EnvSetup m_currentEnv;
    public long m_dayLengthSec = 1800;
    public double m_totalSeconds = 2100;
    public Vector3 m_windDir = new Vector3(1, 0, 0);
    public float m_windIntensity = 0.5f;
    public void Awake() { instance = this; m_currentEnv = m_environments[0]; }
    public void Update() { m_totalSeconds += Time.deltaTime; var f = m_environments.Find(e => e.m_name == m_forceEnv); if (f != null) m_currentEnv = f; }
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";
    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public bool IsDay() { float f = GetDayFraction(); return f >= 0.25f && f <= 0.75f; }
    public bool IsNight() => !IsDay();
    public float GetWindIntensity() => m_windIntensity;
    public Vector3 GetWindDir() => m_windDir;
    public Vector4 GetWindForce() => new Vector4(m_windDir.x, m_windDir.y, m_windDir.z, m_windIntensity);
}
public enum GlobalKeys { Preset, NoWorkbench = 24, NoCraftCost = 25, NoBuildCost, PlayerEvents }
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    /// <summary>
    /// Always true in this stub. The game reports whether the zone at that point is actually
    /// loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
}
public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public HashSet<string> m_installed = new HashSet<string>();
    public void Awake() => instance = this;
    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
}
public class GlobalWind : MonoBehaviour { }
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s)
    {
        unchecked { int a = 5381, b = a; for (int i = 0; i < s.Length; i += 2) { a = ((a << 5) + a) ^ s[i]; if (i + 1 < s.Length) b = ((b << 5) + b) ^ s[i + 1]; } return a + b * 1566083941; }
    }
}
public static class Utils
{
    public static string GetPrefabName(GameObject go) => go == null ? "" : GetPrefabName(go.name);
    public static string GetPrefabName(string name) { int i = name.IndexOf("(Clone)", StringComparison.Ordinal); return (i >= 0 ? name.Substring(0, i) : name).Trim(); }
    public static Camera GetMainCamera() => Camera.main;
    public static Vector3 WorldToScreenPointScaled(Camera cam, Vector3 p) => cam != null ? cam.WorldToScreenPoint(p) : p;
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
    public static Transform FindChild(Transform t, string name)
    {
        if (t == null) return null;
        for (int i = 0; i < t.childCount; i++) { var c = t.GetChild(i); if (c.name == name) return c; var r = FindChild(c, name); if (r != null) return r; }
        return null;
    }
    public static void ClampUIToScreen(RectTransform t)
    {
        if (t == null) return;
        var c = new Vector3[4]; t.GetWorldCorners(c);
        float dx = 0, dy = 0;
        if (c[2].x > Screen.width) dx = Screen.width - c[2].x; else if (c[0].x < 0) dx = -c[0].x;
        if (c[2].y > Screen.height) dy = Screen.height - c[2].y; else if (c[0].y < 0) dy = -c[0].y;
        t.position += new Vector3(dx, dy, 0);
    }
}
