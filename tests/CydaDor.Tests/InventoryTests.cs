// Own inventory window: grid, sort, weight, split overlay, extra slots, gear visibility; vanilla restyle (layout and skin) when it is off.
using System.Linq;
using Xunit;

namespace CydaDor.Tests
{
    /// <summary>
    /// Checks the mod's own inventory window and the restyled vanilla screen used when it is off.
    /// It also holds the shared helpers that BuildTests, ChestTests and CraftingTests import: World
    /// builds a reset runner in TestWorld, Run sends commands and Items turns an inventory into a
    /// compact string. Each test drives the game by commands and compares bag contents through
    /// Items and values in the dumps.
    /// </summary>
    public class InventoryTests
    {
        /// <summary>
        /// The host is reset before each new runner, so earlier state never leaks in. mods is one
        /// mod name or null for none.
        /// </summary>
        internal static Host.Runner World(string mods, params string[] more)
        {
            Host.Runner.Reset();
            var r = new Host.Runner(false, mods == null ? null : new[] { mods });
            foreach (var l in new[] { "world TestWorld" }.Concat(more)) r.Exec(l);
            return r;
        }
        internal static void Run(Host.Runner r, params string[] lines) { foreach (var l in lines) r.Exec(l); }
        internal static string Items(Inventory inv) => string.Join(",", inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .Select(i => $"{i.m_shared.m_name.Replace("$item_", "")}{i.m_stack}@{i.m_gridPos.x},{i.m_gridPos.y}"));
        internal static Inventory Bag => Player.m_localPlayer.GetInventory();
        const string Frame = "CydaDor_Root/PlayerWindow/Frame/";

        [Fact]
        public void WindowShowsBagAndWeightAndSortsThroughQol()
        {
            // The 30 and 10 Wood merge into one stack of 40. The header's sort icon, run through
            // RuneheimQOL, then moves stone and wood into row 1.
            var r = World("RuneheimQOL", "give Wood 30", "give Stone 20", "give Wood 10", "open inventory", "frames 3",
                "dump " + Frame + "Slot 0,3 1", "click " + Frame + "Button icon", "frames 2", "dump " + Frame + "Header 1");
            Assert.Contains("Count \"40\"", r.Output);
            Assert.Contains("Weight \"WEIGHT 120 / 300\"", r.Output);
            Assert.Equal("stone20@0,1,wood40@1,1", Items(Bag));
        }

        [Fact]
        public void PullAndStoreFollowTheServerSwitch()
        {
            var r = World("RuneheimQOL", "admin", "give Wood 30", "look chest Box", "stock Wood 40", "open inventory", "frames 5",
                "click " + Frame + "Button icon[1]", "frames 3");
            Assert.True(Bag.CountItems("$item_wood") == 50, r.Output);
            // With the switch off, the second strip button leaves the bag at 50 Wood.
            Run(r, "set Server/Allow inventory pull and store=false", "click " + Frame + "Button icon[2]", "frames 3");
            Assert.Equal(50, Bag.CountItems("$item_wood"));
            // With Path of Valheiman our bag strip sits in its window and reads the same switch.
            r = SoulsTests.Go(true, new[] { "RuneheimQOL" }, "start", "world TestWorld", "admin", "set Server/Allow inventory pull and store=false",
                "give Wood 30", "look chest Box", "stock Wood 40", "open inventory", "frames 5", "click rhui_bagactions/Button Pull", "frames 3");
            Assert.Equal(30, Bag.CountItems("$item_wood"));
            Run(r, "set Server/Allow inventory pull and store=true", "frames 3", "click rhui_bagactions/Button Pull", "frames 3");
            Assert.True(Bag.CountItems("$item_wood") == 50, r.Output);
        }

        [Fact]
        public void ShiftClickSplitsThroughOurDialog()
        {
            // Shift-click opens the split overlay at half of 30, and Split puts 15 in hand for the
            // click on cell 5,2.
            var r = World(null, "give Wood 30", "open inventory", "frames 3", "hold LeftShift", "click " + Frame + "Slot 0,3",
                "release LeftShift", "dump CydaDor_Root/rhui_inv_overlays/rhui_split/Amount 0",
                "click CydaDor_Root/rhui_inv_overlays/rhui_split/Button Split", "dump CydaDor_Root/rhui_inv_overlays/rhui_drag 1",
                "click " + Frame + "Slot 5,2", "frames 2");
            Assert.Contains("Amount \"15 / 30\"", r.Output);
            Assert.Contains("Amount \"15\"", r.Output);
            Assert.Equal("wood15@5,2,wood15@0,3", Items(Bag));
        }

        [Fact]
        public void CtrlClickWearsGearInItsSlotAndTheEyeHidesIt()
        {
            // Ctrl-click wears the leather chest and moves it to gear slot 1,4. The eye toggle on
            // that slot then hides it from the model.
            var r = World(null, "give ArmorLeatherChest", "open inventory", "frames 3", "hold LeftControl", "click " + Frame + "Slot 0,0",
                "release LeftControl", "click " + Frame + "Slot 1,4/rhui_eye_Chest");
            var p = Player.m_localPlayer; var vis = p.GetComponent<VisEquipment>();
            Assert.Equal("armorleatherchest1@1,4", Items(Bag));
            Assert.True(p.IsItemEquiped(Bag.GetAllItems()[0]), r.Output);
            // A chest item hash of 0 means the model shows no chest piece while it is still worn;
            // the second eye click brings it back.
            Assert.Equal(0, vis.m_currentChestItemHash);
            r.Exec("click " + Frame + "Slot 1,4/rhui_eye_Chest");
            Assert.NotEqual(0, vis.m_currentChestItemHash);
        }

        [Fact]
        public void VanillaInventoryIsRestyledWhileOursIsOffAndRestoredAfter()
        {
            var r = new Host.Runner();
            Host.Runner.Reset();
            // With the mod's screen off, the game's inventory is restyled with the mod's footer.
            // Turning the screen back on must remove that footer again.
            Run(r, "start", "set Skins/Runeheim inventory screen=false", "set Skins/Clean in-game HUD=false", "world TestWorld",
                "give Wood 30", "open inventory", "frames 3", "dump CydaDor_Root/PlayerWindow 1", "dump rhui_inv_footer 1",
                "dump GUI/IngameGui/Inventory_screen/root/Player/PlayerGrid/Root/InventoryElement/sunken 0",
                "set Skins/Runeheim inventory screen=true", "frames 2", "dump rhui_inv_footer 0");
            Assert.Contains("Weight \"60/300\"", r.Output);
            Assert.Contains("Armor \"Armor 0\"", r.Output);
            // The mod's window is either present at alpha 0 or missing from the dump, so only the
            // footer follows it.
            Assert.Matches("PlayerWindow( alpha=0\\n|\\nrhui_inv_footer)", r.Output);
            Assert.Contains("sunken #FFFFFFFF (disabled)", r.Output);
            // Failed commands are written to Output with a leading "!", so the dump of the removed
            // footer shows up as an ArgumentException.
            Assert.Contains("! dump rhui_inv_footer 0: ArgumentException", r.Output);
        }
    }
}
