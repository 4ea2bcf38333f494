// Other mods' windows: ImmersiveTrader's log key opening our quest log page, and its tracker, VNEI hosted in our crafting panel, Worldhalla's
// preview text plates, a Jotunn wood-panel window of another mod (ForeignWindows) and the Beyond skin under the PoV look.
using ImmersiveTrader.Quests;
using UnityEngine;
using Xunit;

namespace CydaDor.Tests
{
    /// <summary>
    /// Each test loads the named other mods through SoulsTests.Go, runs the commands and checks the
    /// dumps, where a "(disabled)" element is usually followed by our rhui_ element standing in for
    /// it.
    /// </summary>
    public class ModWindowsTests
    {
        [Fact]
        public void QuestAcceptedOnOurQuestLogPageIsTrackedInOurColours()
        {
            // The page's right side is dumped before Accept is clicked, and the tracker hud is
            // dumped after the page is closed.
            var r = SoulsTests.Go(false, new[] { "ImmersiveTrader" }, "start", "world TestWorld", "frames 30", "key Y", "frames 20",
                "dump PageHost/rhui_cpage_Quest Log/Right 1", "click PageHost/rhui_cpage_Quest Log/Right/Button Accept", "frames 5",
                "close", "frames 10", "dump IT_QuestHud 2");
            // The checks take the first catalog quest as the one that the Accept button took.
            var q = QuestCatalog.All[0];
            Assert.Contains("Trader \"HALDOR\"", r.Output);   // ImmersiveTrader's log key opened our page, not its own window
            // ImmersiveTrader's own quest window was never built.
            Assert.True(QuestWindow.root == null);
            Assert.Equal(QuestProgress.State.Active, (QuestProgress.State)QuestProgress.GetState(q));
            Assert.True(QuestProgress.IsTracked(q));
            // Our tracker line puts the title at size 19 above a size 14 line tinted #D9A24E.
            Assert.Contains("rhui_quest_text \"<size=19>" + q.Title + "</size>\\n<size=14><color=#D9A24E>", r.Output);
            Assert.Contains("  Text \"<b><size=23>" + q.Title, r.Output);   // theirs stays, switched off
            // Our text comes straight after the line of a disabled element in the dump.
            Assert.Contains("(disabled)\n    rhui_quest_text", r.Output);
        }

        [Fact]
        public void TraderTrainingAndClockWindowsTakeThePovLookAndGiveItBack()
        {
            var r = SoulsTests.Go(true, new[] { "ImmersiveTrader" }, "start", "world TestWorld", "frames 30", "open trader Haldor", "train", "dungeon",
                "frames 60", "dump IT_QuestWindow 0", "dump IT_QuestWindow/Trader/PageName 1", "dump IT_QuestWindow/Trader/StorePage/Store/ItemList/Items/Viewport/Content 2",
                "dump IT_TrainingWindow 4", "dump IT_DungeonClock 2", "set General/Theme=Runeheim", "frames 10", "echo off",
                "dump IT_QuestWindow/Trader/PageName 1", "dump IT_TrainingWindow 4", "dump IT_DungeonClock 2");
            // Splitting at "off\n" separates the dumps taken under the first look from those taken
            // after "echo off", once the theme is Runeheim.
            var parts = r.Output.Split("off\n");
            Assert.Contains("IT_QuestWindow sprite=(unnamed) #FFFFFFFF\n", parts[0]);   // our plate on the trader window
            // The trader's page name keeps its text but is disabled, and our rhui_text repeats it
            // in #E0BD78.
            Assert.Contains("PageName \"Haldor\" #FFA133FF (disabled)\n  rhui_text \"Haldor\" #E0BD78FF", parts[0]);
            Assert.Contains("  ItemElement\n    bkg sprite=(unnamed)", parts[0]);   // the docked store's rows
            Assert.Contains("  panel sprite=(unnamed) #FFFFFFFF\n    title \"Training\" #E0BD78FF", parts[0]);
            // Training list items get a dark #121416EB plate with an rhui_edge child.
            Assert.Contains("      item sprite=(unnamed) #121416EB\n        rhui_edge", parts[0]);
            Assert.Contains("(disabled)\n    rhui_text \"9:5", parts[0]);   // the dungeon clock's time
            // Under Runeheim the training window shows its own colours again and has no plate
            // sprites.
            Assert.Contains("  panel #1A1A1AF2\n    title \"Training\" #FFA133FF\n    list\n      item #333333E6\n", parts[1]);
            // No added rhui_ element and no disabled original may remain after the switch.
            Assert.DoesNotContain("rhui_", parts[1]);
            Assert.DoesNotContain("(disabled)", parts[1]);
        }

        [Fact]
        public void VneiWindowOpensFromOurTabInsideTheCraftingPanel()
        {
            var r = SoulsTests.Go(false, new[] { "VNEI" }, "start", "world TestWorld", "frames 30", "open station Workbench", "frames 20",
                "click CraftPanel/Frame/Button_VNEI", "frames 20", "dump VNEI(Clone) 1", "log");
            // The item list text begins with ArmorLeatherChest and then AxeStone, so VNEI's items
            // loaded inside the panel.
            Assert.Contains("Items \"ArmorLeatherChest\\nAxeStone", r.Output);
            // The VNEI window's canvas overrides sorting.
            Assert.True(Host.Runner.Find("VNEI(Clone)").GetComponent<Canvas>().overrideSorting);
            Assert.DoesNotContain("Hosting VNEI(Clone)", r.Output);
        }

        [Fact]
        public void WorldhallaPreviewGetsPlatesOnlyBehindTextsThatShow()
        {
            // 250 frames give Worldhalla's new world preview time to build its texts.
            var r = SoulsTests.Go(false, new[] { "Worldhalla" }, "start", "frames 10", "open newworld", "frames 250", "dump WorldhallaPanel/Preview 1");
            // A plate sits just before the Label it backs.
            Assert.Contains("  rhui_textplate sprite=(unnamed) #FFFFFFFF\n  Label \"New world\"", r.Output);
            // Percent is empty, so the line before it has no plate, and the plate after it belongs
            // to the next text.
            Assert.Contains("  Percent \"\" #FFFFFFFF\n  rhui_textplate", r.Output);   // none before the empty Percent
            Assert.Contains("  Caption \"Seed ", r.Output);
        }

        [Fact]
        public void JotunnWoodPanelOfAnotherModIsThemedAndGivenBack()
        {
            // No other mods are loaded; the wood panels below are made directly through Jotunn's
            // GUIManager.
            var r = SoulsTests.Go(false, null, "start", "world TestWorld", "frames 30");
            // A 400 by 300 wood panel centred in Jotunn's front canvas, renamed so that the dumps
            // can find it.
            var panel = Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(Jotunn.Managers.GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 400f, 300f);
            panel.name = "OtherMod_Window";
            // A second panel holds a new legacy Text with no font set, to see which face the theme
            // gives it.
            var notes = Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(Jotunn.Managers.GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 300f, 200f);
            var note = new GameObject("Note", typeof(RectTransform)).AddComponent<UnityEngine.UI.Text>();
            note.transform.SetParent(notes.transform, false);
            r.Exec("frames 90");
            Assert.EndsWith("EBGaramond.ttf", note.font.name);   // a legacy text takes our body face
            foreach (var l in new[] { "dump OtherMod_Window 1", "set General/Enabled=false", "frames 5", "echo off", "dump OtherMod_Window 1" }) r.Exec(l);
            var parts = r.Output.Split("off\n");
            // Under the theme the wood sprite is tinted fully transparent and an rhui_plate child
            // covers it.
            Assert.Contains("OtherMod_Window sprite=woodpanel #00000000\n  rhui_plate", parts[0]);   // our plate over the hidden wood
            // After disabling, the depth-1 dump is just the root line: the wood is back to opaque
            // white and no plate child is left.
            Assert.Equal("OtherMod_Window sprite=woodpanel #FFFFFFFF", parts[1].Trim());
        }

        [Fact]
        public void BeyondMenuAndProphecyWindowAreDressedUnderThePovLook()
        {
            // F8 opens the Beyond menu, and its Prophecy entry opens the window dumped at depth 2
            // under the PoV look.
            var r = SoulsTests.Go(true, new[] { "Beyond" }, "start", "world TestWorld", "frames 30", "key F8", "frames 70",
                "click Beyond menu/Prophecy", "frames 70", "dump Beyond presentation 2", "set General/Theme=Runeheim", "frames 5", "echo off", "dump Beyond presentation 1");
            var parts = r.Output.Split("off\n");
            // Both Beyond's menu and its Prophecy window carry our unnamed plate sprite.
            Assert.Contains("  Beyond menu sprite=(unnamed)", parts[0]);
            Assert.Contains("  Prophecy window sprite=(unnamed)", parts[0]);
            Assert.Contains("  Beyond menu #FFFFFFFF\n", parts[1]);   // the Runeheim look gives it back as Beyond made it
        }
    }
}
