// Build menu tiles, build camera and the build window's pad.
using Xunit;
using static CydaDor.Tests.InventoryTests;

namespace CydaDor.Tests
{
    /// <summary>
    /// Checks the build menu and the build camera against the game's own objects while a hammer is
    /// equipped. It uses the World and Run helpers from InventoryTests, sends keys and pad buttons,
    /// and asserts on dump text and on the player and camera positions.
    /// </summary>
    public class BuildTests
    {
        [Fact]
        public void BuildMenuGetsTilesAndPadStepsCategories()
        {
            // LB with Mouse1 opens the selection window, RB steps to the next category and B
            // closes it. Each 40-frame wait lets the tiles fill before the dump.
            var r = World(null, "give Hammer", "equip Hammer", "pad LB", "key Mouse1", "frames 40", "dump SelectionWindow/Pieces 2",
                "pad RB", "frames 40", "dump SelectionWindow/Pieces 2", "dump SelectionWindow/Tags 2", "pad B", "frames 2", "dump SelectionWindow 0");
            var o = r.Output;
            Assert.Contains("rhui_slot_sel", o);
            Assert.Contains("Piece Icon sprite=piece_workbench", o);
            Assert.Contains("Piece Icon sprite=woodwall", o);
            Assert.Contains("rhui_chipfill", o);
            Assert.Contains("SelectionWindow (off)", o);
        }

        [Fact]
        public void FreecamNeedsAStationAndFliesTheCameraOnly()
        {
            // Without a crafting station in view, B only raises a centre message and does not
            // start freecam.
            var r = World(null, "give Hammer", "equip Hammer", "key B", "dump MessageHud/CenterMessage 0");
            Assert.Contains("Freecam needs a crafting station nearby", r.Output);
            Run(r, "look station Workbench", "key B", "dump MessageHud/TopLeftMessage 1");
            Assert.Contains("Text \"Freecam building\"", r.Output);
            // Both positions are recorded before moving so that holding W can be shown to move the
            // camera alone.
            var player = Player.m_localPlayer.transform.position;
            var cam = GameCamera.instance.transform.position;
            Run(r, "hold W", "frames 30", "release W");
            Assert.Equal(player, Player.m_localPlayer.transform.position);
            Assert.NotEqual(cam, GameCamera.instance.transform.position);
            // R puts the hammer away and ends the mode; B typed in chat doesn't start it again.
            Run(r, "key R", "log");
            Assert.False(CydaDor.BuildCam.Active);
            // The log must hold no freecam line, so R ends the mode quietly.
            Assert.DoesNotContain("Freecam:", r.Output);
            // Return opens chat first, so the following B is typed as text and must not switch
            // freecam on.
            Run(r, "equip Hammer", "key Return", "key B");
            Assert.False(CydaDor.BuildCam.Active);
        }
    }
}
