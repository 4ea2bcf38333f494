// Start: the plug-in loads under the host and UiRoot builds CydaDor_Root with its elements.
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydaDor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBuildsRootWithElements()
        {
            // Runs the script lines in order and returns everything the host wrote.
            var output = Host.Runner.Run(new[] { "start", "world TestWorld", "frames 5", "dump CydaDor_Root 1", "log" });
            var lines = output.Split('\n');
            int root = Array.FindIndex(lines, l => l.StartsWith("CydaDor_Root"));
            // FindIndex gives -1 when the root is missing, and the whole output is passed as the
            // failure message.
            Assert.True(root >= 0, output);
            // Direct children are indented two spaces in a depth-1 dump.
            Assert.Contains(lines, l => l.StartsWith("  rhui_inv_overlays"));
            Assert.Contains(lines, l => l.StartsWith("  rhui_Inventory_skin"));
            Assert.Contains("Loading [CydaDor", output);
            Assert.DoesNotContain("Could not build CydaDor", output);
        }

        [Fact]
        public void EnabledOffRestoresTheVanillaHudAndOnHidesItAgain()
        {
            // The echo lines write off and on as markers, so the output can be split into three
            // parts: before disabling, while disabled, and after enabling again.
            var output = Host.Runner.Run(new[] { "world TestWorld", "frames 60", "dump GUI/IngameGui/HUD/hudroot 1",
                "set General/Enabled=false", "frames 3", "echo off", "dump GUI/IngameGui/HUD/hudroot 1", "dump CydaDor_Root/HotbarHud 0",
                "set General/Enabled=true", "frames 3", "echo on", "dump GUI/IngameGui/HUD/hudroot 1" });
            var parts = output.Split(new[] { "off\n", "on\n" }, StringSplitOptions.None);
            foreach (var piece in new[] { "StatusEffects", "HotKeyBar", "staminapanel" })
            {
                // The game's HUD pieces are faded out while the plug-in is on and shown plain
                // while it is off.
                Assert.Contains("  " + piece + " alpha=0\n", parts[0]);
                Assert.Contains("  " + piece + "\n", parts[1]);
                Assert.Contains("  " + piece + " alpha=0\n", parts[2]);
            }
            // While disabled, our own hotbar is the one faded out.
            Assert.Contains("HotbarHud alpha=0\n", parts[1]);
        }
    }
}
