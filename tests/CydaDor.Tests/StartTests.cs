// Job 1 (start): the plug-in loads under the host and UiRoot builds CydaDor_Root with its elements.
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
            var output = Host.Runner.Run(new[] { "start", "world TestWorld", "frames 5", "dump CydaDor_Root 1", "log" });
            var lines = output.Split('\n');
            int root = Array.FindIndex(lines, l => l.StartsWith("CydaDor_Root"));
            Assert.True(root >= 0, output);
            Assert.Contains(lines, l => l.StartsWith("  rhui_inv_overlays"));
            Assert.Contains(lines, l => l.StartsWith("  rhui_Inventory_skin"));
            Assert.Contains("Loading [CydaDor", output);
            Assert.DoesNotContain("Could not build CydaDor", output);
        }
    }
}
