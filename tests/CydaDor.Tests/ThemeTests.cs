// Themes: Runeheim, Elden Ring, Path of Valheiman, Automatic; brightness, panel opacity, transparency, UI size
// live; the theme/*.png kit, art/*.png and fonts when present; the cursor.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;
using static CydaDor.Tests.MainMenuTests;

namespace CydaDor.Tests
{
    public class ThemeTests
    {
        /// <summary>
        /// Win dumps the settings window one level deep.
        /// </summary>
        const string Win = "dump CydaDor_Settings/Window 1";

        [Fact]
        public void ThemeChoiceRedrawsLiveAndAutomaticFollowsTheLastOwnTheme()
        {
            // echo writes a | line between the two dumps, so Split yields the window before and
            // after the theme change.
            var r = Run(null, "world TestWorld", "frames 60", "key F8", Win, "set General/Theme=EldenRing", "frames 3", "echo |", Win);
            var parts = r.Output.Split("|\n");
            Assert.Contains("  GemBack #", parts[0]);
            Assert.Contains("  GemBack (off)", parts[1]);
            Assert.Equal(UiLook.Elden, UiLook.Current);
            // Picking a theme records it as the last own theme, which Automatic then follows.
            Assert.Equal(Plugin.ThemeKind.EldenRing, Plugin.LastOwnTheme.Value);
            // RuneheimCore's shared theme is told the matching look.
            Assert.Equal(RuneheimCore.RhTheme.Look.Vaulted, RuneheimCore.RhTheme.Current);
            r.Exec("set General/Theme=Automatic");
            // Automatic keeps the look of the last own pick, here still Elden.
            Assert.Equal(UiLook.Elden, UiLook.Current);
            r.Exec("set General/Theme=Runeheim");
            Assert.Equal(RuneheimCore.RhTheme.Look.Standard, RuneheimCore.RhTheme.Current);
            r.Exec("set General/Theme=Automatic");
            // After Runeheim was picked, Automatic follows it instead.
            Assert.Equal(UiLook.Runeheim, UiLook.Current);
            // Other mods get the look of each Elden Ring pick, not of the number of changes.
            r.Exec("set General/Theme=EldenRing");
            Assert.Equal(RuneheimCore.RhTheme.Look.Vaulted, RuneheimCore.RhTheme.Current);
        }

        [Fact]
        public void PathOfValheimanLookWhileThatModIsThere()
        {
            // The runner is built by hand so that PoV can be present.
            Host.Runner.Reset();
            var r = new Host.Runner(pov: true);
            foreach (var l in new[] { "world TestWorld", "frames 60" }) r.Exec(l);
            // With PoV there and no theme set, the PoV look is used.
            Assert.Equal(UiLook.Pov, UiLook.Current);
            r.Exec("set General/Theme=EldenRing");
            // Picking EldenRing while PoV is present gives the Runeheim look here.
            Assert.Equal(UiLook.Runeheim, UiLook.Current);
            r.Exec("set General/Theme=PathOfValheiman");
            Assert.True(PovTheme.Active);
        }

        [Fact]
        public void BrightnessOpacityTransparencySizeAndCursorApplyLive()
        {
            var r = Run(null, "world TestWorld", "frames 60", "key F8");
            // Panel colour and the sprite's centre alpha are taken before any change, for
            // comparison.
            Color panel = Theme.Panel;
            float centre = Theme.PanelSprite.texture.GetPixelBilinear(0.5f, 0.5f).a;
            Assert.NotNull(Cursor.texture);
            // Every setting changes live, with only two frames before the checks.
            foreach (var l in new[] { "set General/Brightness=2", "set General/Panel opacity=0.4", "set General/Panel transparency=0.5",
                "set General/UI size=0.8", "set Skins/Runeheim cursor=false", "frames 2", "dump CydaDor_Settings/Window/Plate 0" }) r.Exec(l);
            // Brightness 2 doubles the panel's red channel, checked to three decimals.
            Assert.Equal(panel.r * 2f, Theme.Panel.r, 3);
            // More transparency lowers the alpha at the sprite's centre.
            Assert.True(Theme.PanelSprite.texture.GetPixelBilinear(0.5f, 0.5f).a < centre);
            Assert.Contains("Plate sprite=(unnamed) #FFFFFFBF", r.Output);
            // UI size scales the whole root.
            Assert.Equal(0.8f, UiRoot.Instance.transform.localScale.x, 3);
            // Turning the cursor skin off clears the custom cursor texture.
            Assert.Null(Cursor.texture);
        }

        // The kit, the art and the fonts are read once from beside CydaDor.dll, so this runs the host in a copy of it.
        [Fact]
        public void KitArtAndFontsLoadWhenTheirFilesArePresent()
        {
            // A unique folder name, from the first eight hex digits of a new GUID, keeps runs from
            // sharing files.
            var dir = Path.Combine(Path.GetTempPath(), "cydador-kit-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            try
            {
                // Every DLL and Host file is copied, so the host starts from the new folder with
                // the kit beside CydaDor.dll.
                foreach (var f in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || f.Contains("Host.")))
                    File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
                // Each kit image is a plain one-colour PNG, and each file only has to exist under
                // the expected name.
                foreach (var n in new[] { "panel", "slot", "slot_sel", "button", "button_hover", "tab", "n_crest", "n_crest_s", "n_corner_l", "n_corner_s", "n_gem", "menu_plate", "orn_gem" })
                    Png(Path.Combine(dir, "theme", n + ".png"), 120, 90, 40);
                foreach (var n in new[] { "panel_frame_iron_plank", "panel_frame_iron_knot", "hub_center", "menu_settings" })
                    Png(Path.Combine(dir, "art", n + ".png"), 200, 180, 100);
                Directory.CreateDirectory(Path.Combine(dir, "fonts"));
                // The font files are plain text written under the names the loader looks for.
                File.WriteAllText(Path.Combine(dir, "fonts", "Cinzel.ttf"), "face");
                File.WriteAllText(Path.Combine(dir, "fonts", "EBGaramond.ttf"), "face");
                File.WriteAllLines(Path.Combine(dir, "script.txt"), new[] { "world TestWorld", "frames 60", "log", "key F8",
                    "dump CydaDor_Settings/Window/Rows/Content/Row UI size/Slider/Handle Area/Handle 0", "dump CydaDor_Root/MenuIcons/Frame/Settings/Icon 0" });
                // The host runs as its own process in the copied folder. Standard output is read
                // to the end before WaitForExit, since waiting first could hang on a full pipe.
                var p = Process.Start(new ProcessStartInfo("dotnet", "Host.dll --root root script.txt") { WorkingDirectory = dir, RedirectStandardOutput = true });
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The log must report the kit and both fonts as loaded, and no art or menu icon as
                // missing.
                Assert.Contains("Elden Ring kit loaded (Tarnished Ember)", output);
                Assert.Contains("Fonts loaded: rhui_Cinzel + rhui_EBGaramond", output);
                Assert.DoesNotContain("Missing art", output);
                Assert.DoesNotContain("Missing menu icon " + Path.Combine(dir, "art", "menu_settings.png"), output);
                // The slider's handle is the kit's gem; the settings icon is the PNG, untinted.
                Assert.Contains("Handle sprite=(unnamed) #FFFFFFFF", output);
                Assert.Contains("Icon sprite=(unnamed) #DBDBDBFF", output);
            }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
        }

        /// <summary>
        /// Writes a 64 by 64 PNG of one opaque colour: raw rows are zlib-compressed and framed by
        /// the signature and the header, data and end chunks. The folder is created first.
        /// </summary>
        static void Png(string path, byte r, byte g, byte b)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var raw = new MemoryStream();
            // Each row starts with a zero filter byte, followed by 64 pixels of r, g, b at full
            // alpha.
            for (int y = 0; y < 64; y++) { raw.WriteByte(0); for (int x = 0; x < 64; x++) raw.Write(new byte[] { r, g, b, 255 }); }
            var z = new MemoryStream();
            // leaveOpen keeps z usable after disposing zs, which is what flushes the compressed
            // data into it.
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", new byte[] { 0, 0, 0, 64, 0, 0, 0, 64, 8, 6, 0, 0, 0 });
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            File.WriteAllBytes(path, png.ToArray());
        }

        /// <summary>
        /// Writes one PNG chunk: length, type, data, then a CRC over the type and data only.
        /// </summary>
        static void Chunk(Stream s, string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            // BitConverter gives little-endian bytes on the usual platforms, and reversing them
            // writes the big-endian length PNG needs.
            s.Write(BitConverter.GetBytes(data.Length).Reverse().ToArray());
            s.Write(t); s.Write(data);
            uint crc = 0xFFFFFFFF;
            // Bitwise CRC-32: the mask is all ones only when the low bit is set, so the polynomial
            // is XORed in only then.
            foreach (byte x in t.Concat(data)) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            // The register is complemented at the end and written big-endian like the length.
            s.Write(BitConverter.GetBytes(~crc).Reverse().ToArray());
        }
    }
}
