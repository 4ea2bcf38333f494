// Path of Valheiman present: our character page (stats wheel, appearance page) with PoV's layout off, the item tip
// through our own tooltip, a ring equipped from PoV's sheet into our ring cell, and PoV's HUD pieces taken over once moved or
// resized in our layout.
using System.Linq;
using UnityEngine;
using Valheiman.Api;
using Xunit;

namespace CydaDor.Tests
{
    public class PovTests
    {
        /// <summary>
        /// Page is the path prefix of the character window's frame, shared by every click and dump
        /// below.
        /// </summary>
        const string Page = "PovCharacterWindow/Frame/";

        [Fact]
        public void CharacterPageShowsPovLevelAndTransmogPaysOneRune()
        {
            // The true flag runs the host with PoV present, and its own layout is turned off.
            // Three runes of guise are given, so one transmog can be paid for and its cost
            // counted.
            var r = SoulsTests.Go(true, null, "start", "set Path of Valheiman/Path of Valheiman layout=false", "world TestWorld", "frames 30",
                "give AxeStone", "equip AxeStone", "give Club", "give RuneOfGuise 3", "open inventory", "frames 10",
                "click rhui_playerdata", "frames 10", "click " + Page + "Stats page/Stone Vitals", "frames 30", "dump " + Page + "Stats page 3", "dump " + Page + "Stats page/Gauges 4",
                "click " + Page + "Button Appearance", "frames 30", "click " + Page + "Appearance page/Looks/Content/Look", "frames 5",
                "click " + Page + "Appearance page/Button Transmog", "frames 10", "dump " + Page + "Appearance page 1", "click " + Page + "Button Close", "frames 5");
            Assert.Contains("Text \"" + Progression.Level + "\"", r.Output);
            // No experience has been earned this soon after entering, so the bar reads 0 over the
            // amount needed for the next level.
            Assert.Contains("Text \"0 / " + (int)Progression.XpToNextLevel + " XP\"", r.Output);
            Assert.Contains("Text \"25 / 25\"", r.Output);   // Vitals: the player's health
            var axe = Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "AxeStone");
            // Transmog writes the chosen look's prefab name into the equipped axe's custom data
            // under Looks.Key.
            Assert.Equal("Club", axe.m_customData[Looks.Key]);
            // Three runes given, minus the one the transmog costs, leaves two.
            Assert.Equal(2, Looks.Runes(Player.m_localPlayer));
            Assert.Contains("Text \"Look: Club\"", r.Output);
            // No dumped line carries the "! " marker.
            Assert.DoesNotContain("! ", r.Output);
        }

        [Fact]
        public void ItemTipStandsAboveOurWindowsWhileHoveredAndShutsAfter()
        {
            var r = SoulsTests.Go(true, null, "start", "set Path of Valheiman/Path of Valheiman layout=false", "world TestWorld", "frames 30",
                "give AxeStone", "open inventory", "frames 10", "hover PlayerWindow/Frame/Slot 0,0", "frames 3", "dump GUI/InventoryTooltip 2");
            Assert.Contains("Topic \"Stone axe\"", r.Output);
            // The tooltip is looked up directly, so the test can read its canvas and active state
            // as well as the dumped text.
            var tip = Host.Runner.Find("GUI/InventoryTooltip");
            Assert.Equal(32600, tip.GetComponent<Canvas>().sortingOrder);
            Assert.True(tip.activeSelf);
            r.Exec("hover PlayerWindow/Frame/Header"); r.Exec("frames 3");
            // Once the pointer moves to the header, the tip counts as shut whether it was
            // destroyed (Unity's null) or only deactivated.
            Assert.True(tip == null || !tip.activeInHierarchy);
        }

        [Fact]
        public void RingEquippedFromPovSheetLandsInOurRingCell()
        {
            var r = SoulsTests.Go(true, null, "start", "set Path of Valheiman/Path of Valheiman layout=false", "world TestWorld", "frames 30",
                "give GoldRing", "open inventory", "frames 10", "click Valheiman equipment/Extra rows/ring.0", "frames 5",
                "dump PlayerWindow/Frame/Slot 0,10/IconClip 1");
            var p = Player.m_localPlayer;
            // Grid cell (0, 10) is the ring cell that the sheet's ring.0 click fills.
            var ring = p.GetInventory().GetItemAt(0, 10);
            Assert.Equal("GoldRing", ring?.m_dropPrefab.name);
            // The same item instance must sit in the cell and in the ring.0 equipment slot, not a
            // copy.
            Assert.Same(ring, Equipment.ItemIn(p, "ring.0"));
            Assert.Contains("  Icon sprite=", r.Output);
        }

        [Fact]
        public void HudPieceIsClaimedAndScaledOnlyOnceMovedInOurLayout()
        {
            // No HUD setting is changed at first, so the level piece is compared before and after
            // one change.
            var r = SoulsTests.Go(true, null, "start", "set Path of Valheiman/Path of Valheiman layout=false", "world TestWorld", "frames 90");
            var level = HudPieces.Pieces().First(p => p.Id == "level");
            // Before any change the piece has no owner and keeps its scale of 1.
            Assert.Null(level.Owner);
            Assert.Equal(1f, level.Rect.localScale.x);
            // Setting a scale for this one element claims it and scales it, while the buffs piece,
            // left alone, stays unclaimed.
            r.Exec("set Element: PoV level/Scale=1.5"); r.Exec("frames 60");
            Assert.Equal("welnelix.cydador", level.Owner);
            Assert.Equal(1.5f, level.Rect.localScale.x, 3);
            Assert.Null(HudPieces.Pieces().First(p => p.Id == "buffs").Owner);
        }
    }
}
