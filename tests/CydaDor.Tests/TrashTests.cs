// Trash bin: Ctrl+click and a carried stack go in, Confirm delete removes them; closing the inventory hands them back.
using Xunit;
using static CydaDor.Tests.InventoryTests;

namespace CydaDor.Tests
{
    public class TrashTests
    {
        /// <summary>
        /// Frame is the path prefix of the player window's frame. Bin is the fourth icon button
        /// under it (index 3); it both opens the trash panel and takes a stack the cursor is
        /// carrying.
        /// </summary>
        const string Frame = "CydaDor_Root/PlayerWindow/Frame/", Bin = Frame + "Button icon[3]";

        static Host.Runner Fill()
        {
            // The steps are: the first Bin click opens the panel. A Ctrl+click on Slot 0,3 sends
            // the wood straight in. A plain click on Slot 1,3 lifts the stone, and the second Bin
            // click drops it in. The header dump lets callers read the panel's count.
            var r = World(null, "give Wood 30", "give Stone 10", "give Club", "open inventory", "frames 3", "click " + Bin, "frames 2",
                "hold LeftControl", "click " + Frame + "Slot 0,3", "release LeftControl", "click " + Frame + "Slot 1,3", "click " + Bin, "frames 2",
                "dump CydaDor_Root/TrashPanel/Frame/Header 1");
            return r;
        }

        [Fact]
        public void ItemsGoInAndConfirmDeleteRemovesThem()
        {
            var r = Fill();
            // 40 is the 30 wood plus the 10 stone; the club was never clicked, so it stays in the
            // bag.
            Assert.Contains("Part \"40 ITEMS\"", r.Output);
            Assert.Equal("club1@0,0", Items(Bag));
            Assert.Equal("wood30@0,1,stone10@1,1", Items(TrashBin.Inv));
            Run(r, "click CydaDor_Root/TrashPanel/Frame/Button Confirm delete", "frames 2", "dump CydaDor_Root/TrashPanel/Frame/Header 1");
            Assert.Contains("Part \"EMPTY\"", r.Output);
            Assert.Equal("", Items(TrashBin.Inv));
            Assert.Equal("club1@0,0", Items(Bag));
        }

        [Fact]
        public void ClosingTheInventoryHandsTheBinBack()
        {
            var r = Fill();
            Run(r, "close", "frames 2");
            Assert.False(TrashBin.Open);
            Assert.Equal("", Items(TrashBin.Inv));
            // Closing hands each stack back to the slot it left, 0,3 and 1,3, and leaves the bin
            // empty.
            Assert.Equal("club1@0,0,wood30@0,3,stone10@1,3", Items(Bag));
        }
    }
}
