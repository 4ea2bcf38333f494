// Stand-in for the game engine (TMPro): TMP_FontAsset, TMP_SpriteAsset.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }
    public class TMP_FontAsset : TMP_Asset
    {
        public UnityEngine.TextCore.FaceInfo faceInfo { get; set; }
        public Font sourceFontFile { get; internal set; }
        public Texture2D atlasTexture { get; internal set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
            => File.Exists(font.name) ? Make(Path.GetFileNameWithoutExtension(font.name), font, samplingPointSize, atlasPadding, atlasWidth, atlasHeight) : null;
        internal static TMP_FontAsset Make(string name, Font font, int size, int padding, int w, int h)
        {
            var f = CreateInstance<TMP_FontAsset>();
            f.name = name; f.sourceFontFile = font; f.atlasTexture = new Texture2D(w, h) { name = name + " Atlas" };
            f.faceInfo = new UnityEngine.TextCore.FaceInfo { familyName = name, pointSize = size, scale = 1f, lineHeight = size * 1.2f, ascentLine = size * 0.9f, capLine = size * 0.7f, meanLine = size * 0.5f, baseline = 0f, descentLine = -size * 0.3f };
            f.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
            f.material.SetTexture(ShaderUtilities.ID_MainTex, f.atlasTexture);
            return f;
        }
        /// <summary>
        /// Adds no glyphs and always reports every character as present. TextMeshPro adds glyphs to
        /// the atlas and returns false, listing the characters the font lacks.
        /// </summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false) { missingCharacters = ""; return true; }
    }
    public class TMP_SpriteAsset : TMP_Asset { }
}
