// Settings window: the settings key, pad A on the menus, the Runeheim tab in the game's Settings, the pages,
// the hotkeys page (KeyCapture, PathCapture, clashes), Beyond's clash note, typing, LanguageGuard.
using System.Linq;
using UnityEngine.UI;
using Xunit;
using static CydaDor.Tests.MainMenuTests;

namespace CydaDor.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// W is the settings window's path prefix, and Rows, built from it, is the content of its
        /// scrolling row list.
        /// </summary>
        const string W = "CydaDor_Settings/Window/", Rows = W + "Rows/Content/";

        [Fact]
        public void SettingsKeyOpensTheWindowAndItsPagesChangeTheConfig()
        {
            // F8 opens the window, then one step changes each kind of control: a toggle, a theme
            // button whose dropdown is picked from the overlay, a dragged slider, and a search
            // field on the HUD page. The field is committed by the escaped newline.
            var r = Run(null, "world TestWorld", "frames 60", "key F8", "dump " + W + "Pages/Content 1",
                "click " + Rows + "Row Hide key hints/Toggle", "click " + Rows + "Row Theme/Button icon",
                "click " + W + "Overlay/rhui_dropdown_list/View/Content/Choice 3", "drag " + Rows + "Row UI size/Slider 35.2 0",
                "click " + W + "Pages/Content/Page HUD", "type " + Rows + "Row Effects that never run out/rhui_search Spring, Summer\\n");
            Assert.Contains("  Page Hotkeys", r.Output);
            Assert.Contains("  Page Elements", r.Output);
            Assert.False(Plugin.HideKeyHints.Value);
            Assert.Equal(Plugin.ThemeKind.EldenRing, Plugin.ThemeChoice.Value);
            // Dragging the slider handle to 35.2 lands the UI size at 1.4, checked to two
            // decimals.
            Assert.Equal(1.4f, Plugin.UiSize.Value, 2);
            Assert.Equal("Spring, Summer", Plugin.NoTimerEffects.Value);
            r.Exec("key F8");
            // The settings key toggles, so a second F8 closes the window.
            Assert.False(SettingsWindow.IsOpen);
            // Entering a world right after the start screen (whose preload opened the window) leaves no input held.
            Assert.False(Jotunn.Managers.GUIManager.InputBlocked);
        }

        [Fact]
        public void KeysWaitWhileTypingAndPadAOpensOnlyOnTheMenus()
        {
            // On the start screen pad A opens the window; pad B closes it again below.
            var r = Run(null, "start", "frames 30", "pad A");
            Assert.True(SettingsWindow.IsOpen);
            // In the world, with no menu showing, pad A leaves the window shut.
            foreach (var l in new[] { "pad B", "world TestWorld", "frames 30", "pad A" }) r.Exec(l);
            Assert.False(SettingsWindow.IsOpen);
            // Return gives the chat focus, and F8 typed into the chat must not open the window.
            foreach (var l in new[] { "key Return", "key F8" }) r.Exec(l);
            Assert.True(Chat.instance.HasFocus());
            Assert.False(SettingsWindow.IsOpen);
            // After Escape, F5 and F8 still leave the window shut.
            foreach (var l in new[] { "key Escape", "key F5", "key F8" }) r.Exec(l);
            Assert.False(SettingsWindow.IsOpen);
            // With the pause menu open, pad A opens our window and the game menu is hidden.
            foreach (var l in new[] { "key F5", "open pause", "pad A" }) r.Exec(l);
            Assert.True(SettingsWindow.IsOpen);
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void HotkeysPageCapturesKeysAndMarksClashes()
        {
            // The static forkLooked flag is cleared so this run starts as a new session would for
            // EldenheimKeys.
            Fresh(typeof(EldenheimKeys), "forkLooked");
            // B is captured for the settings key to show the clash note, then Shift+F9 is captured
            // while Shift is held. For Dodge, Escape cancels the first capture and Mouse4 is taken
            // on the second.
            var r = Run("RuneheimSouls", "world TestWorld", "frames 60", "key F8", "click " + W + "Pages/Content/Page Hotkeys",
                "click " + Rows + "Row Settings key/Button F8", "key B", "dump " + Rows + "Row Settings key 1",
                "click " + Rows + "Row Settings key/Button B", "hold LeftShift", "key F9", "release LeftShift",
                "click " + Rows + "Row Dodge/Button Left Alt", "key Escape", "click " + Rows + "Row Dodge/Button Left Alt", "key Mouse4",
                "dump " + Rows + "Row Dodge 1", "dump " + Rows + "Row Guard 1");
            Assert.Contains("Desc \"<color=#e06a50>Clashes with CydaDor: Key</color>\"", r.Output);
            // The held Shift is stored as a modifier of the captured key.
            Assert.Equal("LeftShift + F9", Plugin.SettingsKey.Value.ToString());
            Assert.True(SettingsWindow.IsOpen);
            // Mouse4, once captured, is shown as "Mouse 5" and stored as the input path below.
            Assert.Contains("  Button Mouse 5", r.Output);
            Assert.Equal("<Mouse>/forwardButton", EldenheimKeys.Entries().First(e => e.Definition.Key == "Dodge").Value);
            // Guard follows the game's Block on purpose: only the Build menu on that key clashes.
            Assert.Contains("  Desc \"<color=#e06a50>Clashes with Valheim: Build menu</color>\"", r.Output);
        }

        [Fact]
        public void BeyondKeepsItsKeyAndOurWindowStaysShut()
        {
            // beyondNoted is cleared so that the one-time Beyond notice is shown again in this
            // run.
            Fresh(typeof(Plugin), "beyondNoted");
            // With Beyond present, F8 stays Beyond's: our window stays shut and the centre message
            // points to the other ways in.
            var r = Run("Beyond", "world TestWorld", "frames 60", "key F8", "dump GUI/IngameGui/MessageHud/CenterMessage 0");
            Assert.False(SettingsWindow.IsOpen);
            Assert.Contains("\"F8 opens Beyond. Runeheim settings: game Settings, Runeheim tab, or pick your own key on the Hotkeys page.\"", r.Output);
            // Once the settings key is moved to F7, that key opens our window.
            r.Exec("set General/Settings key=F7");
            r.Exec("key F7");
            Assert.True(SettingsWindow.IsOpen);
        }

        [Fact]
        public void RuneheimTabEmbedsThePageAndGuardsTheHiddenLanguageArrows()
        {
            const string S = "Menu/Settings/Panel/";
            // Opening the game's Settings and our tab embeds our page, and both the tab content
            // and our rows are dumped.
            var r = Run(null, "world TestWorld", "frames 60", "open settings", "click " + S + "Button_Runeheim",
                "dump " + S + "TabContent 1", "dump rhui_RuneheimPage/Window/Rows/Content 1");
            Assert.True(SettingsWindow.EmbeddedOpen);
            // The game's Gameplay panel is only faded out, so its controls still exist and can be
            // invoked.
            Assert.Contains("  Gameplay alpha=0", r.Output);
            Assert.Contains("  Row Enabled", r.Output);
            var right = Host.Runner.Find(S + "TabContent/Gameplay/Language/Right").GetComponent<Button>();
            // Invoking the hidden Right arrow directly bypasses the pointer; the guard keeps
            // English and logs why.
            right.onClick.Invoke();
            // log appends the log to the output, where the guard's message is checked.
            r.Exec("log");
            Assert.Equal("English", LanguageText());
            Assert.Contains("Kept the language", r.Output);
            // The game's tab under ours (which the game keeps unclickable) closes our page too.
            r.Exec("click " + S + "TabButtons/Gameplay");
            Assert.False(SettingsWindow.EmbeddedOpen);
            // With our page closed the arrow is no longer held back, and the language changes.
            right.onClick.Invoke();
            Assert.NotEqual("English", LanguageText());
        }

        // What the plug-in looks up or shows once per process is looked up anew, as in a new game session.
        static void Fresh(System.Type t, string flag) => t.GetField(flag, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);

        /// <summary>
        /// Reads the text of the game's language value under the Gameplay tab.
        /// </summary>
        static string LanguageText() => Host.Runner.Find("Menu/Settings/Panel/TabContent/Gameplay/Language/Value").GetComponent<TMPro.TMP_Text>().text;
    }
}
