// Chest window: take all, stack, sort.
using Xunit;
using static CydaDor.Tests.InventoryTests;

namespace CydaDor.Tests
{
    /// <summary>
    /// Checks the chest window's Take all, Stack, drag and Sort actions. Open gives the bag 10 Wood
    /// and 3 Stone and looks at a chest. It fills the chest through GameHost.Stock before opening
    /// it, so each test starts with a known bag and chest. Results are compared as Items strings,
    /// ordered by row, then column.
    /// </summary>
    public class ChestTests
    {
        const string Frame = "CydaDor_Root/ChestPanel/Frame/";
        static Inventory Chest => GameHost.Chest.GetInventory();

        static Host.Runner Open(string mods, params (string item, int n)[] stock)
        {
            // The bag items are given before the chest is stocked, so their cells are fixed: wood
            // at 0,3 and stone at 1,3.
            var r = World(mods, "give Wood 10", "give Stone 3", "look chest Box");
            foreach (var (item, n) in stock) GameHost.Stock(item, n);
            Run(r, "open chest Box", "frames 3");
            return r;
        }

        [Fact]
        public void TakeAllMovesTheChestIntoTheBag()
        {
            // Take all merges the chest's 20 Wood into the bag stack of 10, giving wood30 in its
            // old cell, and the club lands in the first free cell, 0,0.
            var r = Open(null, ("Wood", 20), ("Club", 1));
            Run(r, "dump " + Frame + "Header 1", "click " + Frame + "Button_Take all", "frames 2");
            Assert.Contains("Part \"CHEST\"", r.Output);
            Assert.Contains("Part \"WEIGHT 42\"", r.Output);
            Assert.Equal("", Items(Chest));
            Assert.Equal("club1@0,0,wood30@0,3,stone3@1,3", Items(Bag));
        }

        [Fact]
        public void StackPutsOnlyWhatTheChestAlreadyHolds()
        {
            var r = Open(null, ("Wood", 5));
            // Stack only tops up kinds already in the chest: the bag's 10 Wood join the chest's 5
            // to make 15, while the stone stays in the bag.
            Run(r, "click " + Frame + "Button_Stack", "frames 2");
            Assert.Equal("wood15@0,1", Items(Chest));
            Assert.Equal("stone3@1,3", Items(Bag));
        }

        [Fact]
        public void DragFromAChestCellLandsInTheBagCell()
        {
            var r = Open(null, ("Flint", 9));
            // The flint stocked into chest cell 0,1 is dragged onto bag cell 6,2 and lands exactly
            // there.
            Run(r, "dragto " + Frame + "Slot 0,1 => CydaDor_Root/PlayerWindow/Frame/Slot 6,2", "frames 3");
            Assert.Equal("", Items(Chest));
            Assert.Equal("flint9@6,2,wood10@0,3,stone3@1,3", Items(Bag));
        }

        [Fact]
        public void SortButtonArrangesTheChestWithQol()
        {
            // With RuneheimQOL the two wood stacks, 4 and 40, merge into 44 during the sort.
            var r = Open("RuneheimQOL", ("Wood", 4), ("Club", 1), ("Stone", 2), ("Wood", 40));
            Run(r, "click " + Frame + "Button_Sort", "frames 2");
            Assert.Equal("stone2@0,0,wood44@1,0,club1@2,0", Items(Chest));
        }
    }
}
