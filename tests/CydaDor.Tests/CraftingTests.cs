// Crafting panel: grouped list, filters, search, requirements with chest stock, amount and queue, quality and style, upgrade, repair.
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static CydaDor.Tests.InventoryTests;

namespace CydaDor.Tests
{
    /// <summary>
    /// Checks the crafting panel's recipe list, requirements, amount queue, upgrade, quality and
    /// style choice, and repair. Each test opens a workbench in a fresh world, clicks through Body,
    /// and then reads either the recipe list from dumps or the items in the bag. The echo --- lines
    /// split Output so List can select one dump by its index.
    /// </summary>
    public class CraftingTests
    {
        const string Body = "CydaDor_Root/CraftPanel/Frame/Body/";
        // The recipe list's shown labels, in order, from a dump of its content.
        static string List(string output, int n) => string.Join(",", ("\n" + output).Split("\n---")[n].Split('\n')
            .Where(l => l.Contains(" Label \"") && !l.Contains("(hidden)")).Select(l => Regex.Match(l, "\"([^\"]*)\"").Groups[1].Value));
        /// <summary>
        /// The content is dumped to depth 2 after an echo --- marker; List(output, 1) reads the
        /// first such dump, because part 0 is everything before the first marker.
        /// </summary>
        const string DumpList = "dump " + Body + "List/Content 2";

        [Fact]
        public void ListIsGroupedFilteredAndSearchedAndCountsChestStock()
        {
            var r = World(null, "give Wood 2", "look chest Box");
            // The chest holds 10 Wood next to the bag's 2, and the requirement reads 12/6, so
            // chest stock nearby counts as available.
            GameHost.Stock("Wood", 10);
            // Chest counts are cached for half a second of game time.
            Run(r, "frames 40", "open station Workbench", "frames 3", "echo ---", DumpList, "dump " + Body + "Details/Requirements/Amount 0",
                "click " + Body + "Chip Tools", "echo ---", DumpList,
                "click " + Body + "Chip Tools", "type " + Body + "rhui_search axe", "echo ---", DumpList);
            Assert.Equal("WEAPONS,Club,Stone axe,ARMOR,Leather tunic,TOOLS,Hammer,Torch,FOOD,Cooked boar meat", List(r.Output, 1));
            Assert.Contains("Amount \"12/6\"", r.Output);
            // The Tools chip narrows the list to its own heading and recipes; clicking the chip
            // again removes the filter before the search.
            Assert.Equal("TOOLS,Hammer,Torch", List(r.Output, 2));
            Assert.Equal("WEAPONS,Stone axe", List(r.Output, 3));
        }

        [Fact]
        public void UngroupedListCanLeaveOutWhatCannotBeMade()
        {
            // With grouping off there are no headings. With unmakeable recipes hidden, 5 Wood and
            // 4 Stone leave only Hammer and Stone axe.
            var r = World(null, "set Crafting/Group recipes=false", "set Crafting/Show recipes you cannot make=false", "give Wood 5",
                "give Stone 4", "open station Workbench", "frames 3", "echo ---", DumpList);
            Assert.Equal("Hammer,Stone axe", List(r.Output, 1));
        }

        [Fact]
        public void AmountQueuesCraftsUntilDone()
        {
            // Pressing + twice raises the amount from 1 to 3, so one Craft click queues three
            // clubs.
            var r = World(null, "give Wood 20", "open station Workbench", "frames 3", "click " + Body + "Details/Button +",
                "click " + Body + "Details/Button +", "click " + Body + "Details/Button Craft", "frames 20", "dump " + Body + "Details/Queue 2", "frames 600");
            Assert.Contains("Count \"3\"", r.Output);
            // 20 Wood minus three clubs leaves 2, so each club costs 6 Wood, and each finished
            // club gets its own cell.
            Assert.Equal("club1@0,0,club1@1,0,club1@2,0,wood2@0,3", Items(Bag));
        }

        [Fact]
        public void UpgradeTabRaisesTheItemsQuality()
        {
            var r = World(null, "give Wood 20", "give Club", "open station Workbench", "frames 3", "click CydaDor_Root/CraftPanel/Frame/Button_Upgrade",
                "frames 3", "echo ---", DumpList, "click " + Body + "Details/Button Craft", "frames 200", "log");
            // On the Upgrade tab, the list line adds the quality step 1 → 2 to the item name in a
            // dim colour tag.
            Assert.Equal("WEAPONS,Club  <color=#DBD6CC8C>1 → 2</color>", List(r.Output, 1));
            Assert.Equal(2, Bag.GetAllItems().Single(i => i.m_shared.m_name == "$item_club").m_quality);
            // The log must not report the queue stopping, so the single upgrade finished normally.
            Assert.DoesNotContain("queue stopped", r.Output);
        }

        [Fact]
        public void QualityStepperAndStylePickShapeTheCraftedItem()
        {
            const string Dialog = "GUI/IngameGui/Inventory_screen/VariantDialog";
            // Line[6] selects the torch recipe. Button_+ raises quality to 2, and Style opens the
            // game's VariantDialog, which is dumped to show the mod's plate styling before variant
            // 1 is picked.
            var r = World(null, "give Wood 10", "give Resin 10", "open station Workbench", "frames 3", "click " + Body + "List/Content/Line[6]",
                "frames 2", "click " + Body + "Details/Button_+", "frames 2", "dump " + Body + "Details/Quality 0", "click " + Body + "Details/Button_Style",
                "frames 3", "dump " + Dialog + " 1", "click " + Dialog + "/VariantRoot/VariantElement[1]", "click " + Body + "Details/Button Craft", "frames 200");
            Assert.Contains("Quality \"2\"", r.Output);
            Assert.Contains("rhui_plate", r.Output);
            var torch = Bag.GetAllItems().Single(i => i.m_shared.m_name == "$item_torch");
            Assert.Equal((2, 1), (torch.m_quality, torch.m_variant));
        }

        [Fact]
        public void RepairMendsTheWornItem()
        {
            var r = World(null, "give Club");
            // The club's durability is lowered by hand, so that the repair can be seen bringing it
            // back to 100.
            Bag.GetAllItems()[0].m_durability = 10f;
            Run(r, "open station Workbench", "frames 3", "click " + Body + "Button Repair", "frames 2");
            Assert.Equal(100f, Bag.GetAllItems()[0].m_durability);
        }
    }
}
