// Character select, new character look and name: the huds mirror and drive the game's own character screens.
using System.Linq;
using Xunit;
using static CydaDor.Tests.MainMenuTests;

namespace CydaDor.Tests
{
    /// <summary>
    /// Drives character creation and selection through the mod's huds and checks the game's
    /// FejdStartup state behind them. The game's screens stay the source of truth: the model, hair
    /// and selected profile are read from FejdStartup after each click or pad press. Sel, Look and
    /// Name are the root paths of the three huds.
    /// </summary>
    public class CharacterSelectTests
    {
        const string Sel = "CydaDor_Root/CharacterSelectHud/", Look = "CydaDor_Root/NewCharacterHud/Frame/", Name = "CydaDor_Root/NewCharacterNameHud/Frame/";

        [Fact]
        public void NewCharacterIsMadeThroughOurScreens()
        {
            // Toggle Female and one step of the picker arrow change the game's customizer. The
            // name hud then creates Astrid, and the ‹ arrow steps the selection plate to the other
            // profile.
            var r = Run(null, "start", "frames 10", "click CydaDor_Root/MainMenuHud/Buttons/Button_Start", "frames 2",
                "click " + Sel + "Buttons/Button_New", "frames 2", "click " + Look + "Toggle Female", "click " + Look + "Picker/Button_›", "frames 2",
                "dump CydaDor_Root/NewCharacterHud/Frame 2", "type " + Name + "Input Astrid", "click " + Name + "Button_Done", "frames 2",
                "dump " + Sel + "Plate 1", "click " + Sel + "Button_‹", "frames 2", "dump " + Sel + "Plate 1");
            var pc = FejdStartup.instance.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
            Assert.Equal(1, pc.m_model);
            Assert.Equal("Hair2", pc.GetHair());
            // The picker is hidden in the depth-2 dump, while its label still mirrors the game's
            // selected hair text.
            Assert.Contains("  Picker (off)", r.Output);
            Assert.Contains("    Label \"" + pc.m_selectedHair.text + "\"", r.Output);
            // The two plate dumps give the shown names in order, first the new Astrid and then
            // Viking after stepping back.
            var names = Lines(r).Where(l => l.StartsWith("  Name ")).Select(l => l.Split('"')[1]).ToArray();
            Assert.Equal(new[] { "Astrid", "Viking" }, names);
        }

        [Fact]
        public void ButtonsFollowTheGameRulesAndPadSteps()
        {
            // A two-letter name is sent to the game's field; the game's own panel is dumped to
            // show it stays at alpha 0 behind the hud.
            var r = Run(null, "start", "frames 10", "open newcharacter", "frames 2", "type " + Name + "Input Ab", "frames 2",
                "click " + Name + "Button_Done", "frames 2", "dump GUI/FejdStartup/CharacterSelection 1");
            Assert.Contains("  NewCharacterPanel alpha=0", r.Output);
            Assert.Equal("Ab", FejdStartup.instance.m_csNewCharacterName.text);
            foreach (var l in new[] { "type " + Name + "Input Bjorn", "frames 2", "click " + Name + "Button_Done", "frames 2", "click " + Sel + "Button_›", "frames 2" })
                r.Exec(l);
            Assert.Equal("Bjorn", FejdStartup.instance.GetSelectedProfile().GetName());
            // LB steps the selection back to Viking. Clicking ‹ there leaves Viking selected, so
            // the list does not wrap. RB goes forward to Bjorn again.
            r.Exec("pad LB");
            Assert.Equal("Viking", FejdStartup.instance.GetSelectedProfile().GetName());
            r.Exec("click " + Sel + "Button_‹");
            Assert.Equal("Viking", FejdStartup.instance.GetSelectedProfile().GetName());
            r.Exec("pad RB");
            Assert.Equal("Bjorn", FejdStartup.instance.GetSelectedProfile().GetName());
            // B backs out of selection to the game's main menu.
            r.Exec("pad B");
            Assert.True(FejdStartup.instance.m_mainMenu.activeSelf);
        }
    }
}
