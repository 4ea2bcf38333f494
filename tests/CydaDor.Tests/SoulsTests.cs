// Runeheim Souls present: runes counter, the level screen's talisman and spirit pages (chosen, then Confirm), the
// class screen, the inventory's Equipment tab sockets and the secondary weapon slot.
using System.Linq;
using RuneheimSouls;
using Xunit;

namespace CydaDor.Tests
{
    public class SoulsTests
    {
        /// <summary>
        /// The mod list given to the runner, so Runeheim Souls is present.
        /// </summary>
        static readonly string[] Souls = { "RuneheimSouls" };
        /// <summary>
        /// Lv is the level screen panel's path prefix.
        /// </summary>
        const string Lv = "RuneheimSouls_LevelScreen/Panel/";
        /// <summary>
        /// Builds a runner after Reset clears what earlier tests left behind, runs each line in
        /// order, and returns the runner for further Exec calls and its Output. PovTests calls it
        /// too, with pov set.
        /// </summary>
        internal static Host.Runner Go(bool pov, string[] mods, params string[] lines)
        {
            Host.Runner.Reset();
            var r = new Host.Runner(pov, mods);
            foreach (var l in lines) r.Exec(l);
            return r;
        }

        [Fact]
        public void TalismanDraggedOnTheLevelScreenIsWornOnlyOnConfirm()
        {
            // 250 runes are granted and the counter is dumped before J opens the level screen,
            // where the talisman is dragged from the collection into the first socket.
            var r = Go(false, Souls, "start", "world TestWorld", "frames 30", "souls runes 250", "souls Talismans boar_tusk", "frames 30",
                "dump CydaDor_Root/SoulsCounter/Chip Runes 1", "key J", "frames 5", "click " + Lv + "Talismans", "frames 10",
                "dragto rhui_talismans/Collection/View/Content/Emblem Boar Tusk Talisman => rhui_talismans/Socket 1", "frames 5",
                "dump rhui_talismans/Socket 1 1");
            Assert.Contains("Value \"250\"", r.Output);
            // The counter shows both the total and the gain just made.
            Assert.Contains("Gain \"+250\"", r.Output);
            Assert.Contains("Name \"Boar Tusk Talisman\"", r.Output);
            // A dropped talisman is only pending: slot 0 stays empty until Confirm.
            Assert.Equal("", Talismans.InSlot(0));
            r.Exec("click " + Lv + "Confirm");
            Assert.Equal("boar_tusk", Talismans.InSlot(0));
            // J closes the level screen before the inventory's Equipment tab is opened and dumped.
            foreach (var l in new[] { "key J", "frames 5", "open inventory", "frames 30", "click rhui_inventory_tabs/Button Equipment", "frames 20",
                "dump rhui_inventory_tabs/TalismanPage/Left 2" }) r.Exec(l);
            Assert.Contains("Talisman 1 #", r.Output);
            // The search starts at the Talisman 1 header, so the name must come from that socket's
            // dump and not from the earlier level screen dump.
            Assert.Contains("Name \"Boar Tusk Talisman\"", r.Output.Substring(r.Output.IndexOf("Talisman 1 #")));
            Assert.Contains("Name \"Sealed\"", r.Output);   // Souls opens 3 of the 4 sockets
            Assert.DoesNotContain("! ", r.Output);
        }

        [Fact]
        public void SpiritPickedIsPendingUntilConfirmThenShownOnTheEquipmentTab()
        {
            // The spirit is picked on the level screen and the Worn area is dumped before any
            // Confirm.
            var r = Go(false, Souls, "start", "world TestWorld", "frames 30", "souls Spirits raven", "key J", "frames 5",
                "click " + Lv + "Spirits", "frames 10", "click rhui_spirits/Collection/Spirit raven", "frames 5", "dump rhui_spirits/Worn 1");
            Assert.Contains("Not confirmed yet", r.Output);
            // Until Confirm, the worn spirit is still not raven.
            Assert.NotEqual("raven", Spirits.Worn);
            foreach (var l in new[] { "click " + Lv + "Confirm", "key J", "frames 5", "open inventory", "frames 30",
                "click rhui_inventory_tabs/Button Equipment", "frames 20", "dump rhui_inventory_tabs/TalismanPage/Spirit 1" }) r.Exec(l);
            Assert.Equal("raven", Spirits.Worn);
            Assert.Contains("  Name \"Raven Spirit\"", r.Output);
            // Switched off, our spirit page goes and Souls' own rows show and take clicks again.
            r.Exec("set General/Enabled=false"); r.Exec("frames 3");
            // The CanvasGroup on the level screen's Page holds Souls' own rows, and it must be
            // fully visible and clickable again.
            var rows = Host.Runner.Find(Lv + "Page").GetComponent<UnityEngine.CanvasGroup>();
            Assert.True(rows.alpha == 1f && rows.blocksRaycasts);
        }

        [Fact]
        public void ClassScreenTakesOurPlateAndMarksTheChosenClass()
        {
            const string Cls = "RuneheimSouls_ClassScreen/Panel/";
            // classes opens the class screen, and Hunter is clicked before its line is dumped.
            var r = Go(false, Souls, "start", "world TestWorld", "frames 30", "classes", "frames 5", "click " + Cls + "Hunter", "frames 5",
                "dump " + Cls + "Line 1");
            Assert.NotNull(Host.Runner.Find(Cls + "rhui_plate"));
            Assert.Contains("  rhui_text \"Dexterity 14  ·  Endurance 12\"", r.Output);
            // Only the chosen class's text takes the selected colour; the others keep the rest
            // colour.
            Assert.Equal(UiStyle.Selected, Host.Runner.Find(Cls + "Hunter/Text/rhui_text").GetComponent<TMPro.TMP_Text>().color);
            Assert.Equal(UiStyle.Rest, Host.Runner.Find(Cls + "Warrior/Text/rhui_text").GetComponent<TMPro.TMP_Text>().color);
        }

        [Fact]
        public void WeaponPickedUpAndDroppedOnTheSecondarySlotBecomesSoulsSecondary()
        {
            // With Club given after AxeStone, it sits in grid cell (1, 0). Clicking it picks it
            // up, and clicking the second weapon slot, Slot -1,-1[1], drops it there.
            var r = Go(true, Souls, "start", "set Path of Valheiman/Path of Valheiman layout=false", "world TestWorld", "frames 30",
                "give AxeStone", "give Club", "equip AxeStone", "open inventory", "frames 30",
                "click PlayerWindow/Frame/Slot 1,0", "frames 2", "click PlayerWindow/Frame/Slot -1,-1[1]", "frames 5",
                "dump PlayerWindow/Frame/Slot -1,-1[0] 2", "dump PlayerWindow/Frame/Slot -1,-1[1] 2");
            var p = Player.m_localPlayer;
            var club = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Club");
            Assert.Same(club, WeaponSlots.Secondary(p));
            // The secondary item is marked with "1" under the rh_secondary key in its custom data.
            Assert.Equal("1", club.m_customData["rh_secondary"]);
            Assert.Equal("AxeStone", WeaponSlots.Primary(p).m_dropPrefab.name);
            // Output before the SECONDARY label comes from the first slot's dump, which must show
            // the axe, and output from the last slot header on must show the club.
            var at = r.Output.IndexOf("Label \"SECONDARY\"");
            Assert.Contains("Icon sprite=AxeStone", r.Output.Substring(0, at));
            Assert.Contains("Icon sprite=Club", r.Output.Substring(r.Output.LastIndexOf("Slot -1,-1")));
        }
    }
}
