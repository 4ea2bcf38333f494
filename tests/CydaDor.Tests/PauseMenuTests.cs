// Pause menu: PauseMenuHud mirrors the game's pause entries, last-save line and logout/quit questions.
using System.Linq;
using Xunit;
using static CydaDor.Tests.MainMenuTests;

namespace CydaDor.Tests
{
    public class PauseMenuTests
    {
        /// <summary>
        /// P is the pause HUD's path prefix under the root, and every click and dump path in these
        /// tests is built from it.
        /// </summary>
        const string P = "CydaDor_Root/PauseMenuHud/";

        [Fact]
        public void PauseEntriesPressTheGameMenu()
        {
            // Escape comes only after 40 frames in the world, and the two dumps bracket the Save
            // press so that the second one shows the entries as Save left them.
            var r = Run(null, "world Midgard", "frames 40", "key Escape", "frames 2", "dump " + P + "Entries 2",
                "click " + P + "Entries/Button_Save", "frames 2", "dump " + P + "Entries 1");
            // Only the entry labels are indented four spaces in the depth-2 dump, so this picks
            // them out, and Split('"')[1] keeps just the quoted text.
            var texts = Lines(r).Where(l => l.StartsWith("    Text ")).Select(l => l.Split('"')[1]).ToArray();
            Assert.Equal(new[] { "Continue", "Save", "Settings", "Logout", "Exit" }, texts);
            // After Save, the last-save label must show a two-digit hour and minute.
            Assert.Matches("  Label \"Last save [0-9]{2}:[0-9]{2}\"", r.Output);
            r.Exec("click " + P + "Entries/Button_Continue");
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void LogoutAsksFirstAndPadBackCloses()
        {
            // Logout opens the Confirm question instead of acting at once, and No is pressed
            // before the whole HUD is dumped one level deep.
            var r = Run(null, "world Midgard", "frames 40", "key Escape", "frames 2", "click " + P + "Entries/Button_Logout", "frames 2",
                "dump " + P + "Confirm 1", "click " + P + "Confirm/Button_No", "frames 2", "dump " + P.TrimEnd('/') + " 1");
            Assert.Contains("Confirm\n  Question \"Log out?\"", r.Output);
            Assert.Contains("  Button_Yes", r.Output);
            // After No, Entries stays up and Confirm is listed as off.
            Assert.Contains("  Entries\n  Confirm (off)", r.Output);
            r.Exec("pad B");
            Assert.False(Menu.IsVisible());
            // Exit then Yes on the same Confirm leaves the world for the start screen: no local
            // player remains and FejdStartup exists.
            foreach (var l in new[] { "key Escape", "frames 2", "click " + P + "Entries/Button_Exit", "frames 2", "click " + P + "Confirm/Button_Yes", "frames 3" })
                r.Exec(l);
            Assert.Null(Player.m_localPlayer);
            Assert.NotNull(FejdStartup.instance);
        }
    }
}
