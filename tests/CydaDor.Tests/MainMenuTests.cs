// Main menu: MainMenuHud mirrors the title list and follows its fade, MenuPopups closes unasked mod popups,
// PopupPlate and PopupPad dress the game's popup, MenuExit fades out before the world loads, ErMenuStatus shows Runeheim Souls' build.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CydaDor.Tests
{
    /// <summary>
    /// Each test drives the game with Host.Runner commands and reads back its text dumps, where
    /// each level of depth adds two spaces of indent and a line may end in a suffix such as
    /// "(off)", "alpha=" or a sprite.
    /// </summary>
    public class MainMenuTests
    {
        /// <summary>
        /// A null mods name passes a null mod list rather than an array that holds null; any other
        /// name becomes a one-element list.
        /// </summary>
        internal static Host.Runner Run(string mods, params string[] lines) => Run(new Host.Runner(mods: mods == null ? null : new[] { mods }), lines);

        /// <summary>
        /// Resets the runner's shared state first, runs each line in order and returns the same
        /// runner, so callers can read its Output or send more commands.
        /// </summary>
        internal static Host.Runner Run(Host.Runner r, string[] lines)
        {
            Host.Runner.Reset();
            foreach (var l in lines)
            {
                r.Exec(l);
                // The plug-in's preload opens and closes windows for a while after each scene; a user waits for it.
                string phase = l == "start" ? "startup" : l.StartsWith("world") ? "world" : null;
                // After "start" it steps one frame at a time, at most 900 frames, until the log
                // holds "Preload (startup): ready", and after a "world ..." line until it holds
                // "Preload (world): ready"; other lines get no wait, and if the line never shows
                // up the test simply goes on.
                for (int i = 0; phase != null && i < 900 && !Logged("Preload (" + phase + "): ready"); i++) r.Exec("frames 1");
            }
            return r;
        }

        /// <summary>
        /// Checks under a lock on the log list itself and matches by substring against every line
        /// logged so far, so a ready line that is already there ends the wait at once.
        /// </summary>
        static bool Logged(string s) { lock (BepInEx.Logging.Logger.Lines) return BepInEx.Logging.Logger.Lines.Any(l => l.Contains(s)); }

        /// <summary>
        /// Splits on newline only, so a trailing newline leaves an empty last entry, which is why
        /// callers skip empty lines.
        /// </summary>
        internal static string[] Lines(Host.Runner r) => r.Output.Split('\n');

        [Fact]
        public void MainMenuMirrorsTheGameListAndPressesItsButtons()
        {
            var r = Run(null, "start", "frames 10", "dump CydaDor_Root/MainMenuHud/Buttons 2", "dump GUI/FejdStartup/Menu 1",
                "click CydaDor_Root/MainMenuHud/Buttons/Button_Start", "dump GUI/FejdStartup/CharacterSelection 0");
            // Four spaces of indent pick the depth-two Text children of the dumped buttons, and
            // the text between the first pair of quotes is kept, so a line reading Text "Start"
            // gives Start.
            var texts = Lines(r).Where(l => l.StartsWith("    Text ")).Select(l => l.Split('"')[1]).ToArray();
            Assert.Equal(new[] { "Start", "Manage saves", "Settings", "Credits", "Exit" }, texts);
            // The game's own list stays in place but fully transparent behind the mirror.
            Assert.Contains("  MenuList alpha=0", r.Output);
            // A bare name with no "(off)" suffix on the last dump line shows that the mirrored
            // Start button opened the game's character selection.
            Assert.Equal("CharacterSelection", Lines(r).Last(l => l.Length > 0));
        }

        [Fact]
        public void MainMenuFollowsTheGameFadeAndButtonSet()
        {
            var r = Run(null, "start", "frames 10");
            var f = FejdStartup.instance;
            // The parent group's 0.5 times the menu group's 0.4 gives the 0.2 that the mirror must
            // copy.
            f.transform.parent.gameObject.AddComponent<CanvasGroup>().alpha = 0.5f;
            var menu = f.m_mainMenu.AddComponent<CanvasGroup>();
            menu.alpha = 0.4f;
            // Hiding Credits in the game's list must drop the matching mirrored button within the
            // next frames.
            f.m_menuList.transform.Find("Credits").gameObject.SetActive(false);
            r.Exec("frames 2");
            var fade = Host.Runner.Find("CydaDor_Root/MainMenuHud").GetComponent<CanvasGroup>();
            Assert.Equal(0.2f, fade.alpha, 3);
            Assert.False(fade.blocksRaycasts);
            // Ignoring parent groups drops the 0.5 factor, so the expected alpha is 0.8 alone and
            // the mirror takes clicks again.
            menu.ignoreParentGroups = true;
            menu.alpha = 0.8f;
            r.Exec("frames 2");
            Assert.Equal(0.8f, fade.alpha, 3);
            Assert.True(fade.blocksRaycasts);
            r.Exec("dump CydaDor_Root/MainMenuHud/Buttons 1");
            Assert.DoesNotContain("Button_Credits", r.Output);
            Assert.Contains("  Button_Exit", r.Output);
            r.Exec("set General/Enabled=false"); r.Exec("frames 3");   // the menu skin gives the game's text colour back
            Assert.Equal(Color.white, Host.Runner.Find("GUI/FejdStartup/Menu/MenuList/StartGame/Text").GetComponent<TMPro.TMP_Text>().color);
        }

        [Fact]
        public void ModPopupsCloseOnTheStartScreenUnlessAskedOrSwitchedOff()
        {
            var r = Run(null, "start", "frames 10");
            // Pushed straight from the test assembly with nobody asking for it, so the start
            // screen closes it and logs the assembly name as its source.
            UnifiedPopup.Push(new WarningPopup("Update", "A mod has news", null));
            Assert.False(UnifiedPopup.IsVisible());
            r.Exec("log");
            Assert.Contains("Main menu: closed a popup from CydaDor.Tests", r.Output);
            // A popup opened through the runner counts as asked for and stays visible.
            r.Exec("open popup From the game");
            Assert.True(UnifiedPopup.IsVisible());
            r.Exec("close");
            // With this setting off, the same unasked mod popup stays open.
            r.Exec("set General/Hide mod popups on the main menu=false");
            UnifiedPopup.Push(new WarningPopup("Update", "A mod has news", null));
            Assert.True(UnifiedPopup.IsVisible());
        }

        [Fact]
        public void PopupGetsPlateChipsAndTopLayerUntilClosed()
        {
            // Depth 3 reaches the popup's buttons and the children placed under them.
            var r = Run(null, "start", "frames 10", "open popup Remove this?", "frames 2", "dump UnifiedPopup/Popup 3");
            var lines = Lines(r);
            Assert.Contains("  rhui_popup_plate", lines);
            // The chip must be the first child of the active left button and must be absent under
            // the switched-off center button.
            int left = Array.FindIndex(lines, l => l.StartsWith("    ButtonLeft ")), center = Array.FindIndex(lines, l => l.StartsWith("    ButtonCenter (off)"));
            Assert.StartsWith("      rhui_popup_chip", lines[left + 1]);
            Assert.DoesNotContain("rhui_popup_chip", lines[center + 1]);
            var canvas = Host.Runner.Find("UnifiedPopup/Popup").GetComponent<Canvas>();
            Assert.True(canvas.overrideSorting);
            // The popup is lifted to sorting order 32450 while it is open.
            Assert.Equal(32450, canvas.sortingOrder);
            r.Exec("pad B");
            Assert.False(UnifiedPopup.IsVisible());
            // Closing with the pad's B button also removes the sorting override.
            Assert.False(canvas.overrideSorting);
        }

        [Fact]
        public void WorldStartFadesOutAndLoadsAfterTheFade()
        {
            // Twelve frames after the click catch the fade midway, before the world has loaded.
            var r = Run(null, "start", "frames 10", "open worlds", "frames 2", "click CydaDor_Root/WorldSelectHud/Frame/Button_Start",
                "frames 12", "dump CustomGUIFront/CydaDor_Leaving 0", "dump GUI/FejdStartup/Loading 0", "dump CydaDor_Root 0");
            var lines = Lines(r);
            Assert.Contains(lines, l => l.StartsWith("CydaDor_Leaving"));
            // The regex needs an alpha of at least 0.1 and below 1, so the loading screen and our
            // root are both mid-fade.
            Assert.Matches(@"^Loading alpha=0\.[1-9]", lines.First(l => l.StartsWith("Loading")));
            Assert.Matches(@"^CydaDor_Root alpha=0\.[1-9]", lines.First(l => l.StartsWith("CydaDor_Root")));
            Assert.Null(Player.m_localPlayer);
            r.Exec("frames 30");
            // Thirty more frames finish the fade and load the world.
            Assert.NotNull(Player.m_localPlayer);
        }

        [Fact]
        public void EldenRingBannerFollowsTheBuild()
        {
            // Four dumps of the banner body: before Elden Ring mode, after turning it on, 40
            // frames into a build, and 120 frames after that.
            var r = Run("RuneheimSouls", "start", "frames 40", "dump CydaDor_Root/rhui_er_status/Body 1",
                "set Systems/Elden Ring mode=true", "frames 40", "dump CydaDor_Root/rhui_er_status/Body 1",
                "click CydaDor_Root/rhui_er_status/Body/Button Build", "frames 40", "dump CydaDor_Root/rhui_er_status/Body 1",
                "frames 120", "dump CydaDor_Root/rhui_er_status/Body 1");
            // Splitting on "Body\n" gives the text before the first dump plus one part for each
            // dump, hence five parts.
            var parts = r.Output.Split("Body\n");
            Assert.Equal(5, parts.Length);
            Assert.Contains("Status \"Elden Ring data needs a build\"", parts[1]);
            Assert.Contains("Button Build (off)", parts[1]);
            Assert.Contains("  Button Build sprite", parts[2]);
            Assert.Contains("Status \"Building Elden Ring data", parts[3]);
            Assert.Contains("  Progress\n", parts[3]);
            // Mid-build the percent shows one or two digits, from 1 to 99.
            Assert.Matches("Percent \"[1-9][0-9]?%\"", parts[3]);
            Assert.Contains("Status \"Elden Ring data ready\"", parts[4]);
            Assert.Contains("Button Build (off)", parts[4]);
            // Once the data is ready, both the button and the progress bar are hidden again.
            Assert.Contains("Progress (off)", parts[4]);
        }
    }
}
