// The companion's loot filter page: with Path of Valheiman, the page opens from the inventory strip and its
// groups, items, volumes and map marks change Path of Valheiman's loot filter.
using PassiveTree;
using Xunit;

namespace CydaDor.Tests
{
    public class PovLootTests
    {
        [Fact]
        public void LootPageChangesPovLootFilter()
        {
            Host.Runner.Reset();   // Path of Valheiman's saved filter, as it loads it at the game's start
            LootFilter.Set("Coal", LootFilter.Group.Take); LootFilter.Set("Flint", LootFilter.Group.Take);
            LootFilter.Master = 1f; LootFilter.SetVolume(LootFilter.Group.Trash, 1f); LootFilter.On = true;
            var r = new Host.Runner(pov: true);
            foreach (var l in new[] { "start", "world TestWorld", "open inventory", "click PT_LootFilter", "frames 2",
                "click Group Mark/Loot Add items", "click Picker/Grid view/Content/Loot Coal", "click Picker/Grid view/Content/Loot Flint",
                "click Picker/Button Back", "click Button Confirm", "frames 2",
                "click Group Mark/Loot Flint", "click Button Confirm", "frames 2",
                "click Top row/rhui_switch", "drag Top row/Slider -100 0", "drag Group Trash/Slider -82.5 0",
                "click Group Trash/Button icon", "dump Groups view/Content/Group Mark 1", "dump Group Trash/Slider 1" }) r.Exec(l);
            var output = r.Output;
            Assert.Equal(LootFilter.Group.Mark, LootFilter.OfPrefab("Coal"));
            Assert.Equal(LootFilter.Group.Take, LootFilter.OfPrefab("Flint"));
            Assert.Contains("  Loot Coal", output);
            Assert.False(LootFilter.On);
            Assert.Equal(0.5f, LootFilter.Master, 3);
            Assert.Equal(0.25f, LootFilter.VolumeOf(LootFilter.Group.Trash), 3);
            Assert.Equal(("pt_loot_trash", 0.125f), LootMarks.Played[LootMarks.Played.Count - 1]);
            Assert.Contains("  Mark sprite=pt_mark_mark", output);
            Assert.Contains("Value \"25%\"", output);
            Assert.DoesNotContain("! ", output);
        }
    }
}
