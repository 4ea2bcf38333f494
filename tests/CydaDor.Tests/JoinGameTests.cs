// Join game, add server, password dialog: the huds mirror and press the game's server list, and the
// password dialog the game shows while joining is skinned.
using System.Linq;
using Xunit;
using static CydaDor.Tests.MainMenuTests;

namespace CydaDor.Tests
{
    public class JoinGameTests
    {
        /// <summary>
        /// J and A are path prefixes for the join-game and add-server frames. Each ends in a slash
        /// so that child names can be appended directly, and TrimEnd('/') turns one back into the
        /// frame's own path for a dump.
        /// </summary>
        const string J = "CydaDor_Root/JoinGameHud/Frame/", A = "CydaDor_Root/AddServerHud/Frame/";

        [Fact]
        public void ServerIsAddedAndJoinedThroughOurScreens()
        {
            // The script goes from the world list to the join hud and adds a server by typing an
            // address and confirming. It then waits 40 frames before dumping the list, selects row
            // 0, connects, and finally dumps the game's connection-failed dialog.
            var r = Run(null, "start", "frames 10", "open worlds", "frames 2", "click CydaDor_Root/WorldSelectHud/Frame/Button_Join Game", "frames 2",
                "click " + J + "Button_Add server", "frames 3", "type " + A + "Address 10.0.0.5:2456", "click " + A + "Button_Add server",
                "frames 2", "dump " + A.TrimEnd('/') + " 1", "frames 40", "dump " + J + "List/Content 2",
                "click " + J + "List/Content/Server 0", "click " + J + "Button_Connect", "frames 2", "dump GUI/FejdStartup/ConnectionFailed 1");
            // The output is split into lines so the new row can be matched by its exact indent.
            // Four spaces put the Label two levels below the dumped list content.
            var lines = Lines(r);
            Assert.Contains(lines, l => l.StartsWith("    Label \"10.0.0.5:2456\""));
            // A server added by address shows a Private marker that is switched off. Only the
            // shape of the colour is matched, not its value.
            Assert.Matches("    Private #[0-9A-F]+ \\(disabled\\)", r.Output);
            // The failure dialog's Error text repeats the typed address, and a lookup status label
            // is expected as well.
            Assert.Contains("  Error \"Failed to connect 10.0.0.5:2456\"", r.Output);
            Assert.Contains("  Label \"Looking up the server...\"", r.Output);
        }

        [Fact]
        public void FilterTabsAndEscapeWorkOnTheVanillaList()
        {
            // The two "server" lines fill the game's own list. After "valh" is typed into our
            // filter, the counter must read 1 / 2, meaning one of the two entries is shown.
            var r = Run(null, "start", "frames 10", "open join", "frames 2", "server Valhalla", "server Midgard-2", "frames 2",
                "type " + J + "Filter valh", "frames 2", "dump " + J.TrimEnd('/') + " 1");
            Assert.Contains("  Label \"1 / 2\"", r.Output);
            // The typed filter must reach the game's ServerListGui input field, not stay only in
            // our hud.
            Assert.Equal("valh", FejdStartup.instance.m_serverListPanel.GetComponent<ServerListGui>().m_filterInputField.text);
            r.Exec("click " + J + "Button_Add server");
            r.Exec("frames 2");
            // Escape on the add-server hud closes just that hud. The game's server list panel
            // below it must stay active.
            r.Exec("key Escape");
            Assert.False(AddServerHud.Open);
            Assert.True(FejdStartup.instance.m_serverListPanel.activeInHierarchy);
            var tabs = Host.Runner.Find(J.TrimEnd('/')).transform;
            // Tab buttons are the frame's direct children named exactly "Button_". ElementAt(1)
            // takes the second one, which the last assert expects to be tab index 1.
            var recent = Enumerable.Range(0, tabs.childCount).Select(tabs.GetChild).Where(t => t.name == "Button_").ElementAt(1);
            // The tab is pressed through the EventSystem with a fresh pointer event instead of the
            // script's click command.
            UnityEngine.EventSystems.ExecuteEvents.Execute(recent.gameObject, new UnityEngine.EventSystems.PointerEventData(null), UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
            r.Exec("frames 2");
            // The press must switch the game's own tab handler, not only our tab visuals.
            Assert.Equal(1, FejdStartup.instance.m_serverListPanel.GetComponent<ServerListGui>().m_serverListTabHandler.GetActiveTab());
        }

        [Fact]
        public void PasswordDialogIsSkinnedAndChecksThePassword()
        {
            // This server is given a password, so connecting brings up the game's password dialog.
            // A wrong password is entered first.
            var r = Run(null, "start", "frames 10", "open join", "frames 2", "server Valhalla secret", "frames 2", "dump " + J + "List/Content 2",
                "click " + J + "List/Content/Server 0", "click " + J + "Button_Connect", "frames 40", "dump GUI/IngameGui/PasswordDialog 1",
                "type GUI/IngameGui/PasswordDialog/panel/InputField nope", "click GUI/IngameGui/PasswordDialog/panel/OK", "frames 5",
                "dump GUI/FejdStartup/ConnectionFailed 1");
            // The server row carries the lock sprite, and our plate is the first child of
            // PasswordDialog, ahead of the game's panel.
            Assert.Contains("Private sprite=lock", r.Output);
            Assert.Contains("PasswordDialog\n  rhui_plate\n  panel", r.Output);
            Assert.Contains("  Error \"Wrong password\"", r.Output);
            // After the wrong password there is still no local player, so the join did not go
            // through.
            Assert.Null(Player.m_localPlayer);
            // The second round runs on the same runner, opening the join screen again and entering
            // the right password.
            foreach (var l in new[] { "open join", "frames 2", "server Valhalla secret", "frames 2", "click " + J + "List/Content/Server 0",
                "click " + J + "Button_Connect", "frames 40", "type GUI/IngameGui/PasswordDialog/panel/InputField secret",
                "click GUI/IngameGui/PasswordDialog/panel/OK", "frames 5" }) r.Exec(l);
            Assert.NotNull(Player.m_localPlayer);
            // A successful join leaves ZNet's password dialog hidden.
            Assert.False(ZNet.instance.m_passwordDialog.gameObject.activeSelf);
        }

        [Fact]
        public void PathOfValheimanLookDressesPasswordAndFailureDialogs()
        {
            // The runner is built with pov set and passed to the Run overload that takes a runner,
            // so the flag reaches the host.
            var r = Run(new Host.Runner(pov: true), new[] { "start", "open join", "frames 2", "server Valhalla secret", "frames 2",
                "click " + J + "List/Content/Server 0", "click " + J + "Button_Connect", "frames 40", "dump GUI/IngameGui/PasswordDialog/panel 2",
                "type GUI/IngameGui/PasswordDialog/panel/InputField nope", "click GUI/IngameGui/PasswordDialog/panel/OK", "frames 5",
                "dump GUI/FejdStartup/ConnectionFailed 2", "dump CydaDor_Root/MainMenuHud 1" });
            // Under this look the game's panel stays in place but disabled, with our menu frame as
            // its first child.
            Assert.Contains("panel #FFFFFFFF (disabled)\n  rhui_menuframe", r.Output);
            Assert.Contains("    Title \"Enter password\"", r.Output);
            // The game's topic text is kept but disabled, while our Title shows the same words.
            Assert.Contains("  topic \"Enter password\" #FFFFFFFF (disabled)", r.Output);
            Assert.Contains("    rhui_pwwell", r.Output);
            Assert.Contains("    Title \"Connection\"", r.Output);
            // While the failure dialog is open, the main menu hud dump ends right after its name,
            // so it has no active children.
            Assert.EndsWith("MainMenuHud\n", r.Output);
            r.Exec("click GUI/FejdStartup/ConnectionFailed/Ok");
            r.Exec("frames 3");
            r.Exec("dump CydaDor_Root/MainMenuHud 1");
            // After Ok is pressed, the Buttons child shows up again in the dump.
            Assert.EndsWith("  Buttons\n", r.Output);
        }
    }
}
