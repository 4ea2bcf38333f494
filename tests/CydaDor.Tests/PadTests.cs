// Gamepad: inventory pad and options, menu tabs, tool picker, focus art, pad keyboard, Worldhalla pad, menu escape.
using System.Linq;
using Xunit;
using static CydaDor.Tests.InventoryTests;

namespace CydaDor.Tests
{
    public class PadTests
    {
        [Fact]
        public void InventoryOptionsAndTabsAnswerThePad()
        {
            // LB is pressed before the inventory opens. Slot 0,3 is then focused, A opens the pad
            // options and B shuts them, and RB moves to the next tab before the tabs and root are
            // dumped.
            var r = World(null, "give Wood 5", "pad LB", "open inventory", "frames 70", "dump CydaDor_Root/rhui_MenuTabs 1",
                "focus CydaDor_Root/PlayerWindow/Frame/Slot 0,3", "pad A", "dump CydaDor_Root/rhui_PadOptions 1", "pad B", "frames 2", "pad RB", "frames 3",
                "dump CydaDor_Root/rhui_MenuTabs 1", "dump CydaDor_Root 1");
            Assert.Contains("Label \"TROPHIES\"", r.Output);
            Assert.Contains("Button Split stack", r.Output);
            // After RB the CRAFTING label carries the colour #F0C46AFF.
            Assert.Contains("Label \"CRAFTING\" #F0C46AFF", r.Output);
            // B has closed the options, so the root dump no longer lists them.
            Assert.DoesNotContain("  rhui_PadOptions", r.Output);
            // On the same slot, Drop chosen from the pad options must leave no Wood in the bag.
            Run(r, "pad LB", "focus CydaDor_Root/PlayerWindow/Frame/Slot 0,3", "pad A", "focus CydaDor_Root/rhui_PadOptions/Button Drop", "pad A", "frames 2");
            Assert.DoesNotContain(Bag.GetAllItems(), i => i.m_dropPrefab.name == "Wood");
            // Pad B switches the menu tabs off.
            Run(r, "pad B", "frames 3", "dump CydaDor_Root/rhui_MenuTabs 0");
            Assert.Contains("rhui_MenuTabs (off)", r.Output);
        }

        [Fact]
        public void ToolPickerOffersHotbarToolsAndEquipsThePick()
        {
            // The View button opens the tool picker. The second cell is focused and confirmed with
            // A.
            var r = World(null, "give Hammer", "give Wood 5", "give AxeStone", "pad View", "frames 3", "dump CydaDor_Root/rhui_ToolPicker 1",
                "focus CydaDor_Root/rhui_ToolPicker/ToolCell[1]", "dump CydaDor_Root/rhui_ToolPicker/ToolCell[1] 2", "pad A", "frames 2");
            Assert.Contains("Label \"Hammer\"", r.Output);
            Assert.Contains("Label \"Stone axe\"", r.Output);
            // Wood is in the hotbar but not offered, since only tools are listed.
            Assert.DoesNotContain("Label \"Wood\"", r.Output);
            Assert.Contains("rhui_focus", r.Output);
            Assert.True(Player.m_localPlayer.IsItemEquiped(Bag.GetAllItems().First(i => i.m_dropPrefab.name == "AxeStone")));
            // After A the picker no longer exists, and Find throws ArgumentException for the
            // missing path.
            Assert.Throws<System.ArgumentException>(() => Host.Runner.Find("CydaDor_Root/rhui_ToolPicker"));
        }

        [Fact]
        public void PadKeyboardTypesTheWorldName()
        {
            // Appending a key name to K focuses that key on the pad keyboard.
            const string K = "focus CydaDor_Root/rhui_PadKeyboard/Button_";
            // The runner is made before Reset, and Run then drives it.
            var r = new Host.Runner();
            Host.Runner.Reset();
            // Keys w, o, o and d are pressed with A, with X and Y in between, and Start confirms.
            // The input must then read Wood and the keyboard must be off.
            Run(r, "start", "frames 30", "pad LB", "open newworld", "frames 30", "focus CydaDor_Root/NewWorldHud/Frame/Input", "pad A", "frames 3",
                K + "w", "pad A", K + "o", "pad A", "pad A", "pad X", "pad Y", K + "d", "pad A", "pad Start", "frames 3",
                "dump CydaDor_Root/NewWorldHud/Frame/Input 2", "dump CydaDor_Root/rhui_PadKeyboard 0");
            Assert.Contains("Text \"Wood\"", r.Output);
            Assert.Contains("rhui_PadKeyboard (off)", r.Output);
        }

        [Fact]
        public void EscapeStepsOutOfStartScreenPanels()
        {
            var r = new Host.Runner();
            Host.Runner.Reset();
            // Escape closes New World. Escape from characters must leave the main menu on.
            Run(r, "start", "frames 30", "open newworld", "frames 3", "key Escape", "frames 3", "dump FejdStartup/NewWorld 0",
                "open characters", "frames 3", "key Escape", "frames 3", "dump FejdStartup/Menu 0");
            Assert.Contains("NewWorld (off)", r.Output);
            Assert.DoesNotContain("Menu (off)", r.Output);
        }
    }
}
