// Item tooltip and compare card: our tooltip for our slots and in place of the game's; the game's tooltip and drag lifted above our UI.
using HarmonyLib;
using UnityEngine;
using Xunit;
using static CydaDor.Tests.InventoryTests;

namespace CydaDor.Tests
{
    public class TooltipTests
    {
        [Fact]
        public void HoverShowsTheTooltipAndLeftAltTheCompareCard()
        {
            // The club is equipped and the stone axe sits in cell (1, 0). Hovering it shows our
            // tooltip, and holding LeftAlt brings up the compare card.
            var r = World(null, "give Club", "equip Club", "give AxeStone", "open inventory", "frames 3",
                "hover CydaDor_Root/PlayerWindow/Frame/Slot 1,0", "frames 2", "dump CydaDor_Tooltip/Clean 1",
                "hold LeftAlt", "frames 3", "dump CydaDor_Compare 1");
            Assert.Contains("CTitle \"STONE AXE\"", r.Output);
            Assert.Contains("CSub \"One Handed Weapon\"", r.Output);
            Assert.Contains("Damage</color>  12 slash", r.Output);
            Assert.Contains("Hold Left Alt to compare", r.Output);
            Assert.Contains("T \"Equipped now  →  this item\"", r.Output);
            // Each compare row lists the equipped club's value, an arrow, then the axe's: blunt
            // goes from 12 to 0.
            Assert.Matches("T \"Blunt\"[^\\n]*\\n  T \"12\"[^\\n]*\\n  T \"→\"[^\\n]*\\n  T \"0\"", r.Output);
            // Chop goes from 0 to 15.
            Assert.Matches("T \"Chop\"[^\\n]*\\n  T \"0\"[^\\n]*\\n  T \"→\"[^\\n]*\\n  T \"15\"", r.Output);
        }

        [Fact]
        public void GameTooltipIsHiddenAndShownInOursAndItsDragIconLifted()
        {
            var r = new Host.Runner();
            Host.Runner.Reset();
            // The inventory skin is turned off so that the game's own grid is used and its tooltip
            // is hovered.
            Run(r, "start", "set Skins/Runeheim inventory screen=false", "world TestWorld", "give Club",
                "open inventory", "frames 3", "hover GUI/IngameGui/Inventory_screen/root/Player/PlayerGrid/Root/InventoryElement", "frames 2",
                "dump CydaDor_Tooltip/Clean 1");
            // The game's tooltip object is read from a private static field through Harmony's
            // AccessTools.
            var tip = (GameObject)AccessTools.Field(typeof(UITooltip), "m_tooltip").GetValue(null);
            Assert.Contains("CTitle \"CLUB\"", r.Output);
            // The game's tooltip is kept but faded to zero alpha while ours shows the item.
            Assert.Equal(0f, tip.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(32600, tip.GetComponent<Canvas>().sortingOrder);
            r.Exec("click GUI/IngameGui/Inventory_screen/root/Player/PlayerGrid/Root/InventoryElement");
            // Clicking the grid element starts a drag, and the drag object is read from
            // InventoryGui's private field.
            var drag = (GameObject)AccessTools.Field(typeof(InventoryGui), "m_dragGo").GetValue(InventoryGui.instance);
            // The drag icon is lifted above our UI, one step below the tooltip's sorting order.
            Assert.Equal(32550, drag.GetComponent<Canvas>().sortingOrder);
        }
    }
}
