// Layout editor: boxes round the shown elements; drag moves, the wheel scales, right-click and Reset all
// put back; Done (or Escape) ends it and saves the config.
using System.IO;
using UnityEngine;
using Xunit;
using static CydaDor.Tests.MainMenuTests;

namespace CydaDor.Tests
{
    public class LayoutTests
    {
        /// <summary>
        /// The "[4]" index picks one layout box. The Name assert below expects that box to be the
        /// hotbar's.
        /// </summary>
        const string Box = "CydaDor_Root/rhui_layout[4]";

        /// <summary>
        /// Positions go through float scaling, so vectors are compared within 0.01, and the failure
        /// message shows both values.
        /// </summary>
        static void Near(Vector2 want, Vector2 got) => Assert.True((want - got).magnitude < 0.01f, want + " != " + got);

        [Fact]
        public void BoxesMoveScaleAndResetElementsAndDoneSaves()
        {
            var r = Run(null, "world TestWorld", "frames 60", "key F8", "click CydaDor_Settings/Window/Button Edit layout", "frames 40",
                "dump " + Box + " 1", "drag " + Box + "/Drag icon 120 60", "scroll 1 " + Box);
            Assert.True(LayoutEditor.Editing);
            Assert.Contains("  Name \"Hotbar\"", r.Output);
            var hotbar = UiRoot.Elements.Find(e => e.Title == "Hotbar");
            // 120 by 60 screen pixels under the 1.2 UI size are 100 by 50 of the element's own.
            Near(new Vector2(140f, 10f), hotbar.Position.Value);
            // One wheel notch up takes the scale from 1 to 1.05.
            Assert.Equal(1.05f, hotbar.Scale.Value, 3);
            Near(new Vector2(140f, 10f), hotbar.Rect.anchoredPosition);
            // A right-click on the box puts back both the default position and scale 1.
            r.Exec("rclick " + Box);
            Assert.Equal(hotbar.DefaultPos, hotbar.Position.Value);
            Assert.Equal(1f, hotbar.Scale.Value);
            // From the default (40, -40), a drag of 0 by -60 pixels is 0 by -50 in element units,
            // giving (40, -90). One notch down divides by 1.05, giving 0.952381; the config below
            // checks both values.
            foreach (var l in new[] { "drag " + Box + "/Drag icon 0 -60", "scroll -1 " + Box, "click CydaDor_Root/rhui_layout_banner/Button Done" }) r.Exec(l);
            Assert.False(LayoutEditor.Editing);
            // Done must also release Jotunn's input block.
            Assert.False(Jotunn.Managers.GUIManager.InputBlocked);
            var cfg = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            Assert.Contains("Position = {\"x\":40, \"y\":-90}", cfg);
            Assert.Contains("Scale = 0.952381", cfg);
            // Reset all restores the default, and Escape then ends editing without leaving the
            // game's menu open.
            foreach (var l in new[] { "key F8", "click CydaDor_Settings/Window/Button Edit layout", "frames 5",
                "click CydaDor_Root/rhui_layout_banner/Button Reset all", "key Escape" }) r.Exec(l);
            Assert.Equal(hotbar.DefaultPos, hotbar.Position.Value);
            Assert.False(LayoutEditor.Editing);
            Assert.False(Menu.IsVisible());
        }
    }
}
