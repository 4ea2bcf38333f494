// World select, new world, world modifiers, manage saves, remove world: the huds mirror and press the game's start-game screens.
using System.Linq;
using Xunit;
using static CydaDor.Tests.MainMenuTests;

namespace CydaDor.Tests
{
    public class WorldSelectTests
    {
        /// <summary>
        /// Path prefixes for the world select frame, the new world frame and the world modifiers
        /// body.
        /// </summary>
        const string W = "CydaDor_Root/WorldSelectHud/Frame/", N = "CydaDor_Root/NewWorldHud/Frame/", M = "CydaDor_Root/WorldModifiersHud/Frame/Body/";

        [Fact]
        public void NewWorldIsMadeAndSelectedThroughOurScreens()
        {
            // Main menu Start, then character Start, then New, typing the name and Create. The
            // world list is then dumped two levels deep.
            var r = Run(null, "start", "frames 10", "click CydaDor_Root/MainMenuHud/Buttons/Button_Start", "frames 2",
                "click CydaDor_Root/CharacterSelectHud/Buttons/Button_Start", "frames 2", "click " + W + "Button_New", "frames 3",
                "type " + N + "Input Asgard", "click " + N + "Button_Create", "frames 3", "dump " + W + "List/Content 2");
            // Only labels indented four spaces are kept, which are the labels inside the list rows
            // at depth 2.
            var rows = Lines(r).Where(l => l.StartsWith("    Label \"")).ToArray();
            // The existing world's name and its seed label come first, and the new world follows
            // them.
            Assert.Equal(new[] { "Midgard", "Seed: abcdefgh", "Asgard" }, rows.Take(3).Select(l => l.Split('"')[1]));
            // The two world rows must differ in the last field of their dump line.
            Assert.NotEqual(rows[0].Split(' ').Last(), rows[2].Split(' ').Last());
            Assert.Equal("Asgard", FejdStartup.instance.GetSelectedWorld().m_name);
        }

        [Fact]
        public void ShortNamesAndPasswordsAreRefusedAndEscStepsBackOnce()
        {
            // "Asg" has 3 characters, which is under the 5-character minimum, so Create must leave
            // the hud open with an error label.
            var r = Run(null, "start", "frames 10", "open newworld", "frames 3", "type " + N + "Input Asg", "frames 2",
                "click " + N + "Button_Create", "frames 2", "dump " + N.TrimEnd('/') + " 1");
            Assert.Contains("Label \"The name needs at least 5 characters.\"", r.Output);
            Assert.True(NewWorldHud.Open);
            // Escape closes only the new world hud and goes back to the game's world list panel,
            // not further.
            r.Exec("key Escape");
            Assert.False(NewWorldHud.Open);
            Assert.True(FejdStartup.instance.m_worldListPanel.activeInHierarchy);
            // Turning on Start Server with a 3-character password must show the warning and
            // disable the game's start button.
            foreach (var l in new[] { "click " + W + "Toggle Start Server", "type " + W + "Password abc", "frames 2", "dump " + W.TrimEnd('/') + " 1" }) r.Exec(l);
            Assert.Contains("Label \"Password too short\"", r.Output);
            Assert.False(FejdStartup.instance.m_worldStart.interactable);
        }

        [Fact]
        public void ModifiersAreWrittenOnDoneOnlyAndRemoveEmptiesTheList()
        {
            // The Hard preset plus the No build cost toggle, then Done, which is the step that
            // writes the keys.
            var r = Run(null, "start", "frames 10", "open worlds", "frames 2", "click " + W + "Button_World modifiers", "frames 3",
                "click " + M + "Button_Hard", "click " + M + "Toggle No build cost", "click " + M + "Button_Done", "frames 2");
            var keys = FejdStartup.instance.GetSelectedWorld().m_startingGlobalKeys;
            Assert.Contains("combat hard", keys);
            Assert.Contains("nobuildcost", keys);
            // 6 is the key count the Hard preset gives together with nobuildcost; the Cancel pass
            // below must leave it unchanged.
            Assert.Equal(6, keys.Count);
            // The dump shows that the hud reopens on the saved Hard preset. Picking Casual and
            // then cancelling must not touch the keys.
            foreach (var l in new[] { "click " + W + "Button_World modifiers", "frames 3", "dump " + M.TrimEnd('/') + " 1",
                "click " + M + "Button_Casual", "click " + M + "Button_Cancel", "frames 2" }) r.Exec(l);
            Assert.Contains("  Label \"Hard\"", r.Output);
            Assert.Equal(6, keys.Count);
            Assert.Contains("raids hard", keys);
            // Remove hides the world select hud (alpha 0) while the game's own remove dialog
            // shows; Yes then deletes the world.
            foreach (var l in new[] { "click " + W + "Button_Remove", "frames 30", "dump CydaDor_Root/WorldSelectHud 0",
                "dump GUI/FejdStartup/StartGame/RemoveWorldDialog/Dialog 1", "click GUI/FejdStartup/StartGame/RemoveWorldDialog/Dialog/Yes", "frames 3" }) r.Exec(l);
            Assert.Contains("WorldSelectHud alpha=0\n", r.Output);
            Assert.Contains("  rhui_plate", r.Output);
            Assert.Empty(FejdStartup.instance.m_worlds);
            r.Exec("dump " + W + "List/Content 1");
            // With no worlds left, the first row object stays in the list but is switched off.
            Assert.Contains("  World 0 (off)", r.Output);
        }

        [Fact]
        public void ManageSavesListsBackupsTabsAndRemoves()
        {
            var s = "CydaDor_Root/ManageSavesHud/Frame/";
            // The › button on the first save row expands it to list its backups.
            var r = Run(null, "start", "frames 10", "click CydaDor_Root/MainMenuHud/Buttons/Button_Manage saves", "frames 3",
                "click " + s + "List/Content/Save 0/Button_›", "frames 2", "dump " + s + "List/Content 2");
            Assert.Contains("    Label \"Midgard_backup0\"", r.Output);
            // This switches to the Characters tab, then selects and removes the only character.
            foreach (var l in new[] { "click " + s + "Button_Characters", "frames 2", "click " + s + "List/Content/Save 0", "frames 2",
                "click " + s + "Button_Remove", "frames 2", "dump " + s.TrimEnd('/') + " 1" }) r.Exec(l);
            Assert.Empty(FejdStartup.instance.m_profiles);
            // Removing a character leaves the world saves alone.
            Assert.Single(FejdStartup.instance.m_worlds);
            Assert.Contains("  Label \"0 Character\"", r.Output);
            // Escape from manage saves returns to the game's main menu.
            r.Exec("key Escape");
            Assert.True(FejdStartup.instance.m_mainMenu.activeSelf);
        }
    }
}
