// Appearance window: per-part looks, colours, opacities; presets saved, loaded, deleted; the built-ins.
using System.IO;
using System.Linq;
using Xunit;
using static CydaDor.Tests.MainMenuTests;

namespace CydaDor.Tests
{
    /// <summary>
    /// Drives the Appearance window through the scripted host and checks what each choice changes.
    /// The choices are looks, accent colours, hex input, animation and opacity per UI part, plus
    /// the preset dropdown for saving, loading and deleting. Every test opens the window with Open
    /// and then sends click, type, drag and dump commands to the runner. It asserts on the
    /// Appearance entries, on scoped reads through Appearance.Use and on the dump text that
    /// accumulates in Output. The built-in preset test starts a Path of Valheiman runner and checks
    /// that the built-ins cannot be overwritten by a user save.
    /// </summary>
    public class AppearanceTests
    {
        /// <summary>
        /// A is the window root. Rows is where the option rows live. Pick is a dropdown choice path
        /// that still needs its index appended, so Pick + "4" clicks the fourth choice of whichever
        /// list is open.
        /// </summary>
        const string A = "CydaDor_Appearance/Window/", Rows = A + "Rows/Content/", Pick = A + "Overlay/rhui_dropdown_list/View/Content/Choice ";

        /// <summary>
        /// Loads the world, waits 60 frames, opens settings with F8 and clicks its Appearance
        /// button. The assertion message is the runner output, so a failure shows every command's
        /// result.
        /// </summary>
        static Host.Runner Open(Host.Runner r)
        {
            foreach (var l in new[] { "world TestWorld", "frames 60", "key F8", "click CydaDor_Settings/Window/Button Appearance..." }) r.Exec(l);
            Assert.True(AppearanceWindow.IsOpen, r.Output);
            return r;
        }

        [Fact]
        public void ColoursLooksAndOpacitiesApplyLivePerPart()
        {
            // Run comes from MainMenuTests through the static import; passing null means no extra
            // mods are loaded.
            var r = Open(Run(null));
            foreach (var l in new[] { "click " + A + "Button Colors", "click " + Rows + "Row Accent/Button icon", "click " + Pick + "4",
                "frames 2", "dump " + A + "Button Colors 1", "click " + A + "Categories/List/Cat Windows", "click " + A + "Button Theme",
                "click " + Rows + "Row Look/Button icon", "click " + Pick + "3", "frames 3", "dump CydaDor_Settings/Window 1" }) r.Exec(l);
            // Accent choice 4 is stored by its name, and the Colors tab label in the dump takes
            // the matching tint.
            Assert.Equal("Blood", Appearance.Entry(UiPart.Global, "Accent").Value);
            Assert.Contains("  Label \"COLORS\" #D04C40FF", r.Output);
            // The windows part is drawn in the Elden Ring look while the rest stays Runeheim.
            Assert.Equal(UiLook.Runeheim, UiLook.Current);
            // The settings window dump is taken after the Windows part switched to its own look,
            // so the hidden gem backing shows that look took effect there.
            Assert.Contains("  GemBack (off)", r.Output);
            foreach (var l in new[] { "click " + A + "Categories/List/Cat Vitals", "click " + A + "Button Animation", "click " + Rows + "Row Anim/Button icon", "click " + Pick + "2" }) r.Exec(l);
            // Use scopes reads to one part until disposed: Vitals got animation choice 2 (amount
            // 0), while Hotbar keeps the full amount 1.
            using (Appearance.Use(UiPart.Vitals)) Assert.Equal(0f, UiAnim.Amount);
            using (Appearance.Use(UiPart.Hotbar)) Assert.Equal(1f, UiAnim.Amount);
            // Choice 12 opens the custom hex field. The valid 12ab34 is accepted, and the later
            // "zz" must leave it unchanged, as the next assertion shows.
            foreach (var l in new[] { "click " + A + "Categories/List/Cat Global", "click " + A + "Button Colors", "click " + Rows + "Row Accent/Button icon",
                "click " + Pick + "12", "type " + Rows + "Custom Accent/rhui_search 12ab34\\n", "type " + Rows + "Custom Accent/rhui_search zz\\n",
                "dump " + A + "Button Colors 1",
                "click " + A + "Button Opacity", "drag " + Rows + "Row OpBack/Slider -85 0", "frames 5", "dump CydaDor_Settings/Window/Plate 0" }) r.Exec(l);
            Assert.Equal("#12ab34", Appearance.HexEntry(UiPart.Global, "Accent").Value);
            Assert.Contains("  Label \"COLORS\" #12AB34FF", r.Output);
            // Dragging the opacity slider 85 pixels left settles the back opacity at 52.
            Assert.Equal("52", Appearance.Entry(UiPart.Global, "OpBack").Value);
            // 52% of 255 is 132.6, which rounds to 133, or hex 85, the alpha the plate sprite ends
            // with.
            Assert.Contains("Plate sprite=(unnamed) #FFFFFF85", r.Output);
        }

        [Fact]
        public void PresetsAreSavedLoadedAndDeleted()
        {
            var r = Open(Run(null));
            // After picking accent 4, the preset dropdown choice 2 shows the save row; the name
            // Bloody is typed and saved. The dropdown is then reopened and dumped before choice 1
            // is clicked.
            foreach (var l in new[] { "click " + A + "Button Colors", "click " + Rows + "Row Accent/Button icon", "click " + Pick + "4",
                "click " + A + "Button icon[0]", "click " + Pick + "2", "type " + A + "Save row/rhui_search Bloody", "click " + A + "Save row/Button Save",
                "click " + A + "Button icon[0]", "dump " + A + "Overlay/rhui_dropdown_list/View/Content 2", "click " + Pick + "1" }) r.Exec(l);
            // A saved preset is a plain text file named after the preset inside PresetDir.
            var file = Path.Combine(Appearance.PresetDir, "Bloody.txt");
            // Each stored entry is one pipe-separated line, here the accent entry with its value
            // Blood.
            Assert.Contains("0|Accent|Blood", File.ReadAllLines(file));
            Assert.Contains("    Text \"Delete: Bloody\"", r.Output);
            // Choice 1 brings the accent back to Theme default, so the reload below proves the
            // file, not leftover state, restores Blood.
            Assert.Equal("Theme default", Appearance.Entry(UiPart.Global, "Accent").Value);
            foreach (var l in new[] { "click " + A + "Button icon[0]", "click " + Pick + "2" }) r.Exec(l);
            Assert.Equal("Blood", Appearance.Entry(UiPart.Global, "Accent").Value);
            // Choice 4 is the Delete: Bloody entry seen in the dump, and it removes the file from
            // disk.
            foreach (var l in new[] { "click " + A + "Button icon[0]", "click " + Pick + "4" }) r.Exec(l);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void BuiltInPresetsComeWithPathOfValheimanAndAreNeverOverwritten()
        {
            // Reset runs before the runner is built so that no state from an earlier test leaks
            // in.
            Host.Runner.Reset();
            var r = Open(new Host.Runner(pov: true));
            foreach (var l in new[] { "click " + A + "Button icon[0]", "dump " + A + "Overlay/rhui_dropdown_list/View/Content 2", "click " + Pick + "2" }) r.Exec(l);
            // Takes the quoted text of each four-space Text line from the depth-2 dump of the
            // dropdown content, in order.
            var names = r.Output.Split('\n').Where(l => l.StartsWith("    Text ")).Select(l => l.Split('"')[1]).ToArray();
            Assert.Equal(new[] { "Presets...", "Valheiman Gold", "Frostforged", "Bloodmoon", "Mistlands", "Ashlands", "Default look (reset all)", "Save current as..." }, names);
            // Choice 2 loads Frostforged, which sets both a named frame and a hex stone colour.
            Assert.Equal("Frost", Appearance.Entry(UiPart.Global, "Frame").Value);
            Assert.Equal("#3e4044", Appearance.HexEntry(UiPart.Global, "Stone").Value);
            // Spaces around the name and a different letter case still count as the built-in name,
            // so the save is refused and no file is written.
            Appearance.SavePreset(" frostforged ");
            Assert.False(File.Exists(Path.Combine(Appearance.PresetDir, "frostforged.txt")));
        }
    }
}
