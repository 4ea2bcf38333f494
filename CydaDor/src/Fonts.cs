using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Faces for UI text, loaded from the mod's fonts folder. Headings use Cinzel, or Almendra SC when
    // Cinzel is missing. Body text uses EB Garamond, or the heading face, or Almendra. Every face gets a
    // soft dark underlay and falls back to the game's own serif for missing characters. Languages other
    // than English keep the game's font.
    public static class Fonts
    {
        private static TMP_FontAsset heading, body, bold;
        private static bool tried, fallbackDone;
        /// <summary>
        /// native is fixed the first time Localization exists. Until then NativeOnly is false and
        /// is asked again on the next call.
        /// </summary>
        private static bool? native;

        // Characters added to every atlas up front.
        private const string Warm = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[]^_`abcdefghijklmnopqrstuvwxyz{|}~\u00A0—’…‹›éöäü→×·";
        // Cinzel's line metrics are scaled down to sit like the other faces.
        private const float CinzelLine = 0.79f;

        /// <summary>The heading face.</summary>
        public static TMP_FontAsset Heading { get { return NativeOnly ? UiUtil.GameFont() : heading; } private set { heading = value; } }
        public static TMP_FontAsset Body { get { return NativeOnly ? UiUtil.GameFont() : body; } private set { body = value; } }

        /// <summary>The same faces as legacy fonts, for text that is still a legacy Text; null until the
        /// files have loaded.</summary>
        public static Font LegacyHeading { get { return Ready && heading != null ? heading.sourceFontFile : null; } }
        public static Font LegacyBody { get { return Ready && body != null ? body.sourceFontFile : null; } }

        /// <summary>Any game language other than English keeps the game's own font.</summary>
        public static bool NativeOnly { get { if (!native.HasValue && Localization.instance != null) native = Localization.instance.GetSelectedLanguage() != "English"; return native == true; } }

        /// <summary>
        /// Loads lazily on first use. True only when a body face exists and the language is
        /// English.
        /// </summary>
        public static bool Ready
        {
            get
            {
                if (NativeOnly) return false;
                Load();
                return body != null;
            }
        }

        public static void Load()
        {
            // tried is set before loading, so a failed or partial load is never retried.
            if (tried) return;
            tried = true;
            try
            {
                heading = Make("Cinzel.ttf", CinzelLine) ?? Make("AlmendraSC-Regular.ttf");
                // When EB Garamond is missing, body may be the very same asset as heading.
                body = Make("EBGaramond.ttf") ?? heading ?? Make("Almendra-Regular.ttf");
                // If the game's font is not loaded yet, this returns without marking itself done,
                // so a later call can still attach it.
                AttachFallback();
                foreach (TMP_FontAsset f in new[] { heading, body, bold })
                {
                    if (f == null) continue;
                    // This is the asset's shared material, so every text using the face gets the
                    // underlay.
                    Material m = f.material;
                    m.EnableKeyword("UNDERLAY_ON");
                    m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.85f));
                    m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
                    m.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.2f);
                    m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.35f);
                }
                Plugin.Log.LogInfo(body != null
                    ? "Fonts loaded: " + (heading != null ? heading.name : "-") + " + " + body.name
                    : "Fonts missing; using Valheim's own");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not load fonts: " + e.Message);
            }
        }

        /// <summary>Hangs the game's own serif behind every face, for characters they do not have.</summary>
        public static void AttachFallback()
        {
            if (fallbackDone || body == null) return;
            TMP_FontAsset game = null;
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f.name.Contains("AveriaSerifLibre")) { game = f; break; }
            }
            if (game == null) return;
            // Set only after the game font is found, so an earlier miss leaves room for a retry.
            fallbackDone = true;
            foreach (TMP_FontAsset f in new[] { heading, body, bold })
            {
                if (f == null) continue;
                f.fallbackFontAssetTable = f.fallbackFontAssetTable ?? new List<TMP_FontAsset>();
                f.fallbackFontAssetTable.Add(game);
            }
        }

        // The font loader cannot open paths with non-ASCII characters, so such a file is copied to a
        // temporary folder whose path is plain ASCII.
        private static string AsciiPath(string path, string file)
        {
            if (IsAscii(path)) return path;
            foreach (string root in new[] { Application.temporaryCachePath, Path.GetTempPath() })
            {
                try
                {
                    if (string.IsNullOrEmpty(root)) continue;
                    string dir = Path.Combine(Path.Combine(root, "CydaDor"), "fonts");
                    // A temp root whose own path is not ASCII would not help, so it is skipped.
                    if (!IsAscii(dir)) continue;
                    Directory.CreateDirectory(dir);
                    string copy = Path.Combine(dir, file);
                    // An existing copy is reused when its size matches; only the size is compared.
                    if (!File.Exists(copy) || new FileInfo(copy).Length != new FileInfo(path).Length)
                        File.Copy(path, copy, true);
                    return copy;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Font copy to " + root + ": " + e.Message);
                }
            }
            // When no temp location works, the original path is used as is.
            return path;
        }

        private static bool IsAscii(string s)
        {
            foreach (char c in s)
                if (c > 127) return false;
            return true;
        }

        private static TMP_FontAsset Make(string file, float lineScale = 1f)
        {
            string path = Path.Combine(Plugin.ModDir, "fonts", file);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("Missing font " + path);
                return null;
            }
            path = AsciiPath(path, file);
            // Sampled at 90 points with 9px padding, into a 1024×1024 SDF atlas. Made from a legacy font,
            // which stays the asset's source file for LegacyHeading and LegacyBody.
            TMP_FontAsset font = TMP_FontAsset.CreateFontAsset(new Font(path), 90, 9, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024);
            // The rhui_ prefix is how ForText and For recognise this mod's faces and leave them
            // unchanged.
            if (font != null) font.name = "rhui_" + Path.GetFileNameWithoutExtension(file);
            if (font != null && lineScale != 1f)
            {
                UnityEngine.TextCore.FaceInfo face = font.faceInfo;
                // With a lineScale of 0.79, a line height of 100 becomes 79. Ascent and descent
                // shrink alike.
                face.ascentLine *= lineScale;
                face.descentLine *= lineScale;
                face.lineHeight *= lineScale;
                font.faceInfo = face;
            }
            if (font != null)
            {
                // Characters the face lacks are skipped. A failure here keeps the font instead of
                // dropping it.
                try { font.TryAddCharacters(Warm, out string missing, false); }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
            return font;
        }

        /// <summary>The face for one text: ours stay, marked texts and the crafting section read as body,
        /// Norse, large and interactive texts as heading, everything else as body.</summary>
        public static TMP_FontAsset ForText(TMP_Text t, TMP_FontAsset original)
        {
            // Null means the text keeps the font it has.
            if (!Ready || t == null) return null;
            if (original != null && original.name.StartsWith("rhui_")) return original;
            if (t.GetComponent<BodyFace>() != null) return Body ?? Heading;
            Transform parent = t.transform.parent;
            if (parent != null && parent.name == "PT_CraftSection") return Body ?? Heading;
            // A text counts as heading-like at 26 points or more, with a Norse face, or below a
            // Selectable, including inactive ones.
            bool headingLike = (original != null && original.name.Contains("Norse")) || t.fontSize >= 26f
                               || t.GetComponentInParent<Selectable>(true) != null;
            // Each face falls back to the other when it is missing.
            return headingLike ? Heading ?? Body : Body ?? Heading;
        }

        /// <summary>The face replacing one of the game's: Norse becomes the heading face, everything else body.</summary>
        public static TMP_FontAsset For(TMP_FontAsset vanilla)
        {
            if (!Ready) return null;
            if (vanilla != null && vanilla.name.StartsWith("rhui_")) return vanilla;
            // Ready guarantees body is set here. A missing heading falls back to body.
            return (vanilla != null ? vanilla.name : "").Contains("Norse") ? Heading ?? Body : Body;
        }

        /// <summary>Marks a text that always reads in the body face.</summary>
        public class BodyFace : MonoBehaviour
        {
        }
    }
}
