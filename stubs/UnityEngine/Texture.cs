// Stand-in for the game engine (UnityEngine): Texture, Texture2D (pixels kept), RenderTexture, Sprite, Material, Shader, Font, Mesh, ImageConversion.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum SpriteMeshType { FullRect, Tight }
    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int mipmapCount { get; protected set; } = 1;
        /// <summary>
        /// Always true here. In Unity it turns false once Apply is called with makeNoLongerReadable
        /// set, and this stub ignores that argument.
        /// </summary>
        public bool isReadable => true;
    }
    public class Texture2D : Texture
    {
        internal Color32[] m_Pixels;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Init(width, height); format = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Log2(Math.Max(1, Math.Max(width, height))) : 1; }
        void Init(int w, int h) { m_Width = Math.Max(0, w); m_Height = Math.Max(0, h); m_Pixels = Enumerable.Repeat(new Color32(205, 205, 205, 205), m_Width * m_Height).ToArray(); }
        internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.m_Pixels = (Color32[])m_Pixels.Clone(); return t; }
        public override int width { get => m_Width; set => throw new UnityException("Texture2D.width can't be set"); }
        public override int height { get => m_Height; set => throw new UnityException("Texture2D.height can't be set"); }
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            else { x = Math.Clamp(x, 0, m_Width - 1); y = Math.Clamp(y, 0, m_Height - 1); }
            return y * m_Width + x;
        }
        public Color GetPixel(int x, int y) => m_Pixels.Length == 0 ? Color.clear : (Color)m_Pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color; }
        public Color GetPixelBilinear(float u, float v)
        {
            if (m_Pixels.Length == 0) return Color.clear;
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f; int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy); float tx = fx - x0, ty = fy - y0;
            return Color.LerpUnclamped(Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx), Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx), ty);
        }
        public Color[] GetPixels() => m_Pixels.Select(c => (Color)c).ToArray();
        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
        public void SetPixels(Color[] colors) { if (colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height"); for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { if (colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, m_Pixels, m_Pixels.Length); }
        /// <summary>
        /// Does nothing. Pixels live only in the managed array, so writes read back at once and no
        /// mip levels are built. Unity uploads the pixels to the GPU and regenerates mips unless
        /// told not to.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) => Apply();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => Apply();
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active render texture this returns without copying, whereas Unity reads from
            // the screen. The copy comes from the stub's managed pixel array, not from the GPU.
            var rt = RenderTexture.active; if (rt == null) return; var src = rt.Pixels;
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) { int sx = (int)source.x + x, sy = (int)source.y + y; if (sx < rt.width && sy < rt.height) SetPixel(destX + x, destY + y, src[sy * rt.width + sx]); }
        }
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// Only PNG is decoded here and markNonReadable is ignored, whereas Unity also loads JPG.
        /// JPG or other non-PNG data leaves an 8x8 texture and returns false. A PNG the decoder
        /// turns down (interlaced, another bit depth or colour type, bad compressed data) keeps its
        /// stated size, gets the default fill colour and still returns true.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            var img = Png.Decode(data, out int w, out int h);
            if (w <= 0 || h <= 0) { Init(8, 8); return false; }
            Init(w, h); format = TextureFormat.RGBA32;
            if (img != null) for (int y = 0; y < h; y++) Array.Copy(img, (h - 1 - y) * w, m_Pixels, y * w, w);
            return true;
        }
    }
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data, false);
    }
    static class Png
    {
        static int BE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
        public static Color32[] Decode(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 24 || d[0] != 0x89 || d[1] != 'P') return null;
            w = BE(d, 16); h = BE(d, 20);
            int depth = d[24], ct = d[25], interlace = d[28];
            byte[] pal = null, trns = null; var idat = new MemoryStream();
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = BE(d, p); string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                if (type == "PLTE") pal = d.Skip(p + 8).Take(len).ToArray(); else if (type == "tRNS") trns = d.Skip(p + 8).Take(len).ToArray(); else if (type == "IDAT") idat.Write(d, p + 8, len); else if (type == "IEND") break;
                p += 12 + len;
            }
            if ((depth != 8 && depth != 16) || interlace != 0 || (ct == 3 && depth != 8)) return null;
            int ch = ct switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 }; if (ch == 0) return null;
            byte[] raw;
            try { idat.Position = 0; using var z = new ZLibStream(idat, CompressionMode.Decompress); var ms = new MemoryStream(); z.CopyTo(ms); raw = ms.ToArray(); } catch { return null; }
            int bpp = ch * depth / 8, stride = w * bpp; var img = new byte[h * stride]; var res = new Color32[w * h];
            if (raw.Length < h * (stride + 1)) return null;
            for (int y = 0; y < h; y++)
            {
                int ft = raw[y * (stride + 1)], src = y * (stride + 1) + 1, dst = y * stride;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? img[dst + i - bpp] : 0, b = y > 0 ? img[dst - stride + i] : 0, c = i >= bpp && y > 0 ? img[dst - stride + i - bpp] : 0, x = raw[src + i];
                    int pr = ft switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                    img[dst + i] = (byte)(x + pr);
                }
                int st = depth / 8;
                for (int i = 0; i < w; i++)
                {
                    int o = dst + i * bpp; byte V(int k) => img[o + k * st];
                    res[y * w + i] = ct switch
                    {
                        0 => new Color32(V(0), V(0), V(0), 255),
                        2 => new Color32(V(0), V(1), V(2), 255),
                        3 => pal != null && img[o] * 3 + 2 < pal.Length ? new Color32(pal[img[o] * 3], pal[img[o] * 3 + 1], pal[img[o] * 3 + 2], trns != null && img[o] < trns.Length ? trns[img[o]] : (byte)255) : new Color32(0, 0, 0, 255),
                        4 => new Color32(V(0), V(0), V(0), V(1)),
                        _ => new Color32(V(0), V(1), V(2), V(3)),
                    };
                }
            }
            return res;
        }
        static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
    }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        internal Color32[] m_Pixels;
        internal Color32[] Pixels { get { if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height) m_Pixels = new Color32[m_Width * m_Height]; return m_Pixels; } }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary does nothing. Unity hands out pooled
        /// textures and takes them back.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public static RenderTexture active { get; set; }
        public void Release() { }
        /// <summary>
        /// Always true, whereas in Unity it is false until the texture has been created on the GPU.
        /// </summary>
        public bool IsCreated() => true;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) return null;
            if (rect.xMax > texture.width + 0.001f || rect.yMax > texture.height + 0.001f || rect.x < 0 || rect.y < 0) throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = "" };
        }
    }
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
    }
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        public Shader() { }
        /// <summary>
        /// Any non-empty name yields a shader, cached by name, whereas Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { if (string.IsNullOrEmpty(name)) return null; if (!s_Shaders.TryGetValue(name, out var s) || s.m_Destroyed) s_Shaders[name] = s = new Shader { name = name }; return s; }
        public static int PropertyToID(string name) { if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1; return id; }
        internal static string IdName(int id) => s_Ids.FirstOrDefault(k => k.Value == id).Key ?? ("#" + id);
        internal static void ResetAll() { s_Shaders.Clear(); }
    }
    public class Material : Object
    {
        readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); }
        internal override Object CloneAsset() { var m = new Material(this); return m; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        T Get<T>(string n, T def) => m_Props.TryGetValue(n, out var v) && v is T t ? t : def;
        /// <summary>
        /// _Color and _MainTex count as present on every material, as does any name set before,
        /// whatever the shader. Unity answers from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string n) => m_Props.ContainsKey(n) || n == "_Color" || n == "_MainTex";
        public bool HasProperty(int id) => HasProperty(Shader.IdName(id));
        public void SetFloat(string n, float v) => m_Props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.IdName(id), v);
        public float GetFloat(string n) => Get(n, 0f);
        public void SetColor(string n, Color v) => m_Props[n] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.IdName(id), v);
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetVector(string n, Vector4 v) => m_Props[n] = v;
        public Vector4 GetVector(string n) => Get(n, Vector4.zero);
        public void SetTexture(string n, Texture v) => m_Props[n] = v;
        public void SetTexture(int id, Texture v) => SetTexture(Shader.IdName(id), v);
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public Texture GetTexture(int id) => GetTexture(Shader.IdName(id));
        public void SetTextureOffset(string n, Vector2 v) => m_Props[n + "_ST_o"] = v;
        public Vector2 GetTextureOffset(string n) => Get(n + "_ST_o", Vector2.zero);
        public void SetTextureScale(string n, Vector2 v) => m_Props[n + "_ST_s"] = v;
        public Vector2 GetTextureScale(string n) => Get(n + "_ST_s", Vector2.one);
        public void EnableKeyword(string k) => m_Keywords.Add(k);
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m.m_Props) m_Props[kv.Key] = kv.Value; foreach (var k in m.m_Keywords) m_Keywords.Add(k); }
    }
    public sealed class Font : Object
    {
        // A font read from a file is named by its path.
        public Font(string name) { this.name = name; }
    }
    public sealed class Mesh : Object
    {
        internal override Object CloneAsset() { var m = (Mesh)base.CloneAsset(); m.m_Weights = (BoneWeight[])m_Weights.Clone(); return m; }
        public Mesh() { }
        public bool isReadable { get; set; } = true;
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_Weights.Clone(); set => m_Weights = value == null ? Array.Empty<BoneWeight>() : (BoneWeight[])value.Clone(); }
        BoneWeight[] m_Weights = Array.Empty<BoneWeight>();
    }
}
