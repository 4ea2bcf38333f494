// Stand-in for the game engine (UnityEngine): animation, lights, particles, physics queries, renderers' extras, GPU readback, PlayerPrefs, JsonUtility, TextCore (values only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine.Rendering;
namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }
    public struct AnimatorStateInfo
    {
        internal int m_Hash; internal float m_Time, m_Length, m_Speed;
        public int fullPathHash => m_Hash;
        public float normalizedTime => m_Time;
    }
    public class Animator : Behaviour
    {
        internal List<AnimatorControllerParameter> m_Params = new List<AnimatorControllerParameter>();
        internal Dictionary<int, object> m_Values = new Dictionary<int, object>();
        internal AnimatorStateInfo[] m_States = { new AnimatorStateInfo { m_Speed = 1, m_Length = 1 } };
        public static int StringToHash(string name) { unchecked { int h = 23; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        public AnimatorControllerParameter[] parameters => m_Params.ToArray();
        public int layerCount => m_States.Length;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        T Get<T>(int id) => m_Values.TryGetValue(id, out var v) && v is T t ? t : default;
        public float GetFloat(int id) => Get<float>(id);
        public void SetFloat(int id, float v) => m_Values[id] = v;
        public int GetInteger(int id) => Get<int>(id);
        public void SetInteger(int id, int v) => m_Values[id] = v;
        public bool GetBool(int id) => Get<bool>(id);
        public void SetBool(string name, bool v) => m_Values[StringToHash(name)] = v;
        public void SetBool(int id, bool v) => m_Values[id] = v;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_States[Math.Clamp(layerIndex, 0, m_States.Length - 1)];
        /// <summary>
        /// Always 1, and SetLayerWeight below drops its value, unlike Unity, where layer weights
        /// can be set and layers above the first default to 0.
        /// </summary>
        public float GetLayerWeight(int layerIndex) => 1f;
        public void SetLayerWeight(int layerIndex, float weight) { }
        /// <summary>
        /// A layer of -1 goes to layer 0 and negative infinity resets time to 0 here, unlike Unity,
        /// where -1 picks the first layer holding the state and negative infinity keeps the current
        /// time.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { int l = Math.Max(0, layer); m_States[l].m_Hash = stateNameHash; m_States[l].m_Time = float.IsNegativeInfinity(normalizedTime) ? 0 : normalizedTime; }
        public void Rebind() { m_Values.Clear(); for (int i = 0; i < m_States.Length; i++) m_States[i].m_Time = 0; }
    }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public sealed class ParticleSystem : Component
    {
        public struct MainModule
        {
            readonly ParticleSystem m_P;
            internal MainModule(ParticleSystem p) { m_P = p; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_P.m_Space; set => m_P.m_Space = value; }
            public bool useUnscaledTime { get => m_P.m_Unscaled; set => m_P.m_Unscaled = value; }
        }
        internal ParticleSystemSimulationSpace m_Space; internal bool m_Playing, m_Unscaled;
        public MainModule main => new MainModule(this);
        public bool isPlaying => m_Playing;
        public bool isPaused { get; private set; }
        /// <summary>
        /// withChildren is ignored and no child systems are played, unlike Unity, which also plays
        /// child particle systems when it is true.
        /// </summary>
        public void Play(bool withChildren) { m_Playing = true; isPaused = false; }
    }
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        public bool isEmpty => m_Props.Count == 0;
        public void Clear() => m_Props.Clear();
        internal void CopyFrom(MaterialPropertyBlock o) { m_Props.Clear(); foreach (var kv in o.m_Props) m_Props[kv.Key] = kv.Value; }
    }
    public partial class Renderer
    {
        MaterialPropertyBlock m_Block;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (m_Block != null) dest.CopyFrom(m_Block); else dest.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) m_Block = null; else { m_Block ??= new MaterialPropertyBlock(); m_Block.CopyFrom(properties); } }
    }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public bool updateWhenOffscreen { get; set; }
    }
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual float Radius => 0.5f;
        /// <summary>
        /// An axis-aligned cube of side 2*Radius at the transform's position, so shape, rotation,
        /// scale and centre are ignored, unlike Unity, whose bounds enclose the real collider; a
        /// BoxCollider of size (1,1,1) gives a cube about 1.73 wide.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one * Radius * 2);
        public Vector3 ClosestPoint(Vector3 p) { var b = bounds; return Vector3.Max(b.min, Vector3.Min(b.max, p)); }
    }
    public class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; internal override float Radius => size.magnitude / 2; }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; internal override float Radius => radius; }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; internal override float Radius => Math.Max(radius, height / 2); }
    public class MeshCollider : Collider { }
    public class Rigidbody : Component
    {
    }
    public class Joint : Component { }
    public sealed class Cloth : Component { public bool enabled { get; set; } = true; public void ClearTransformMotion() { } }
    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; set; }
    }
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        static IEnumerable<Collider> Near(Vector3 p, float r, int mask, QueryTriggerInteraction q)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & mask) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && (c.ClosestPoint(p) - p).sqrMagnitude <= r * r);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Near(position, radius, layerMask, q).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Near(position, radius, layerMask, q).Any();
        /// <summary>
        /// Treats each collider as a sphere of Radius at its position, unlike Unity: the hit point
        /// is the ray's closest approach to that centre and the normal is always -dir, not the
        /// surface point and normal Unity reports; only Ignore excludes triggers.
        /// </summary>
        static bool Cast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            hit = default; dir = dir.normalized; float best = float.MaxValue;
            foreach (var c in Object.FindObjectsOfType<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & mask) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)))
            {
                var to = c.transform.position - origin; float t = Vector3.Dot(to, dir); if (t < 0 || t > maxDistance) continue;
                float d = (to - dir * t).magnitude; if (d > radius + c.Radius || t >= best) continue;
                best = t; hit = new RaycastHit { point = origin + dir * t, normal = -dir, distance = t, collider = c };
            }
            return best < float.MaxValue;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, 0, direction, out _, maxDistance, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, q);
    }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public static class Graphics
    {
        static Color32 Sample(Texture src, float u, float v)
        {
            if (src is Texture2D t) return t.GetPixelBilinear(u, v);
            if (src is RenderTexture r && r.m_Pixels != null && r.width > 0 && r.height > 0) return r.m_Pixels[Math.Clamp((int)(v * r.height), 0, r.height - 1) * r.width + Math.Clamp((int)(u * r.width), 0, r.width - 1)];
            return new Color32(0, 0, 0, 0);
        }
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            var d = dest ?? RenderTexture.active; if (d == null || source == null) return;
            int w = d.width, h = d.height; var px = d.Pixels;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) px[y * w + x] = Sample(source, offset.x + (x + 0.5f) / w * scale.x, offset.y + (y + 0.5f) / h * scale.y);
        }
    }
    public static class AudioListener { public static float volume { get; set; } = 1f; }
    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback { get; set; } = true;
    }
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Data; static string s_Path;
        static Dictionary<string, string> Data
        {
            get
            {
                var p = Path.Combine(Application.persistentDataPath, "playerprefs.json");
                // Kept as a JSON string map in playerprefs.json under persistentDataPath and
                // reloaded when that path changes, unlike Unity, which uses a platform store such
                // as the Windows registry.
                if (s_Data == null || s_Path != p) { s_Path = p; try { s_Data = File.Exists(p) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(p)) : new Dictionary<string, string>(); } catch { s_Data = new Dictionary<string, string>(); } }
                return s_Data;
            }
        }
        public static int GetInt(string key, int defaultValue = 0) => Data.TryGetValue(key, out var v) && int.TryParse(v, out int i) ? i : defaultValue;
        public static void SetInt(string key, int value) => Data[key] = value.ToString();
        /// <summary>
        /// Only this call writes the file, unlike Unity, which also saves PlayerPrefs by itself
        /// when the application quits.
        /// </summary>
        public static void Save() { try { Directory.CreateDirectory(Path.GetDirectoryName(s_Path ?? Path.Combine(Application.persistentDataPath, "x"))); var d = Data; File.WriteAllText(s_Path, JsonSerializer.Serialize(d)); } catch (Exception e) { Debug.LogWarning("PlayerPrefs.Save: " + e.Message); } }
        internal static void ResetAll() { s_Data = null; s_Path = null; }
    }
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_Opts = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        /// <summary>
        /// IncludeFields makes System.Text.Json fill public fields, but it also fills public
        /// properties, unlike Unity's JsonUtility, which ignores them.
        /// </summary>
        public static object FromJson(string json, Type type) { if (string.IsNullOrEmpty(json)) return null; return JsonSerializer.Deserialize(json, type, s_Opts); }
    }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public struct AsyncGPUReadbackRequest
    {
        internal Color32[] m_Data; internal bool m_Error;
        public bool hasError => m_Error;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (typeof(T) == typeof(Color32)) return new Unity.Collections.NativeArray<T>((T[])(object)(Color32[])m_Data.Clone());
            var b = new byte[m_Data.Length * 4]; for (int i = 0; i < m_Data.Length; i++) { b[i * 4] = m_Data[i].r; b[i * 4 + 1] = m_Data[i].g; b[i * 4 + 2] = m_Data[i].b; b[i * 4 + 3] = m_Data[i].a; }
            return new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(b).ToArray());
        }
    }
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var r = new AsyncGPUReadbackRequest { width = src != null ? src.width : 0, height = src != null ? src.height : 0 };
            // Data is copied at request time, so the returned request already holds it, unlike
            // Unity, where the readback completes some frames later.
            if (src is RenderTexture rt) r.m_Data = (Color32[])rt.Pixels.Clone(); else if (src is Texture2D t) r.m_Data = t.GetPixels32(); else r.m_Error = true;
            if (callback != null) EngineLoop.Later(() => callback(r));
            return r;
        }
    }
}
namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        readonly T[] m_Array;
        public NativeArray(T[] array) { m_Array = array; }
        public T[] ToArray() => (T[])m_Array.Clone();
        public void Dispose() { }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_Array).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => m_Array.GetEnumerator();
    }
}
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public int pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float capLine { get; set; }
        public float meanLine { get; set; }
        public float baseline { get; set; }
        public float descentLine { get; set; }
    }
}
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
}
