// Strip pages, compendium guides: compendium with keybinds, mods list and quest log, trophies, character page.
using Xunit;
using static CydaDor.Tests.InventoryTests;

namespace CydaDor.Tests
{
    public class StripPagesTests
    {
        /// <summary>
        /// Comp is the compendium window's path prefix.
        /// </summary>
        const string Comp = "CydaDor_Root/CompendiumWindow/Frame/";

        [Fact]
        public void CompendiumListsGuidesFoldedModsAndQuestLog()
        {
            // The settings key is moved to F9 first, so the keybinds guide must show that key and
            // not the default.
            var r = World("ImmersiveTrader", "set General/Settings key=F9", "open inventory", "open texts", "frames 3", "dump " + Comp + "View/Content 2");
            Assert.Contains("Name \"Keybinds\"", r.Output);
            // The mod's topic starts folded, listed as hidden.
            Assert.Contains("Name (hidden) \"ImmersiveTrader\"", r.Output);
            // Topic[2] selects a guide, and the second View holds its text.
            Run(r, "click " + Comp + "View/Content/Topic[2]", "dump " + Comp + "View[1]/Content 1");
            Assert.Contains("<color=#c9a96e>F9</color>  Settings", r.Output);
            // Topic[4] unfolds the mods list, which then lists the mod by name.
            Run(r, "click " + Comp + "View/Content/Topic[4]", "frames 2", "dump " + Comp + "View/Content 2", "dump " + Comp + "View[1]/Content 1");
            Assert.Contains("Name \"ImmersiveTrader\"", r.Output);
            Assert.Contains("mods are installed", r.Output);
            // Accepting in the quest log adds the trader's quest, and its button then reads
            // UNTRACK.
            Run(r, "click " + Comp + "View/Content/Topic[3]", "frames 3", "click " + Comp + "PageHost/rhui_cpage_Quest Log/Right/Button Accept", "frames 3",
                "dump " + Comp + "PageHost/rhui_cpage_Quest Log/Right 4");
            Assert.Contains("Trader \"HALDOR\"", r.Output);
            Assert.Contains("Gather 10 wood (", r.Output);
            Assert.Contains("Label \"UNTRACK\"", r.Output);
            // Opening the same strip page again closes it.
            Run(r, "open texts", "frames 3");
            Assert.False(StripPages.AnyOpen);
        }

        [Fact]
        public void TrophiesFollowPickupsInGridOrderAndToggle()
        {
            // The window is dumped empty first, then again after a deer and a boar trophy are
            // picked up.
            var r = World(null, "open inventory", "open trophies", "frames 3", "dump CydaDor_Root/TrophiesWindow/Frame 2",
                "give TrophyDeer", "give TrophyBoar", "frames 2", "dump CydaDor_Root/TrophiesWindow/Frame 4");
            Assert.Contains("Part \"0 / 2 COLLECTED\"", r.Output);
            Assert.Contains("Empty \"No trophies yet.", r.Output);
            Assert.Contains("Part \"2 / 2 COLLECTED\"", r.Output);
            var o = r.Output;
            // Boar is listed before Deer although the deer came first, so the list follows grid
            // order, not pickup order.
            Assert.True(o.IndexOf("Name \"Boar\"") > 0 && o.IndexOf("Name \"Boar\"") < o.IndexOf("Name \"Deer\""), o);
            // Once a trophy is held, the empty note is switched off.
            Assert.Contains("Empty (off)", o);
            // A second open trophies shuts the page.
            Run(r, "open trophies", "frames 3");
            Assert.False(StripPages.AnyOpen);
        }

        [Fact]
        public void CharacterButtonOpensSoulsReportWithSkillsAndAchievementsHideSecrets()
        {
            var r = World("RuneheimSouls");
            // A stored level left fractional (as a death leaves it) with no bonus shows no bracket.
            Player.m_localPlayer.GetSkills().GetSkill(Skills.SkillType.Axes).m_level = 12.25f;
            // The character button on the inventory opens the report, then the achievements page
            // is opened and dumped.
            Run(r, "open inventory", "frames 3", "click Inventory_screen/root/Info/rhui_playerdata", "frames 3",
                "dump CydaDor_Root/PlayerDataWindow/Frame 4", "open achievements", "frames 3", "dump CydaDor_Root/AchievementsWindow/Frame 4");
            Assert.Contains("Part \"CHARACTER\"", r.Output);
            // With the axe skill set to 12.25 and no bonus, the skill cell reads a bare 12.
            foreach (var cell in new[] { "Runes", "4 / 4", "Empty", "25 / 25", "SKILLS", "39 / 1000", "12" })
                Assert.Contains("Cell \"" + cell + "\"", r.Output);
            // The achievement whose locked icon name starts with "00" is counted and listed first.
            Assert.Contains("Part \"1 / 4\"", r.Output);
            int first = r.Output.IndexOf("Name \"$achievement_00_first_fire\"");
            // first must be found and must precede the first-tree achievement.
            Assert.True(first >= 0 && first < r.Output.IndexOf("Name \"$achievement_first_tree\""), r.Output);
            // Secret achievements show the secret placeholder name instead of their own.
            Assert.Contains("Name \"$inventory_achievement_secret\"", r.Output);
        }
    }
}
