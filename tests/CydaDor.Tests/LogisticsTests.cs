// Logistics: craft from nearby chests, machine feeding, loot from player kills only, discovery pins.
using System.Linq;
using UnityEngine;
using Xunit;

namespace CydaDor.Tests
{
    public class LogisticsTests
    {
        /// <summary>
        /// Every test starts from Host.Runner.Reset and a new world named TestWorld, with any extra
        /// script lines after that.
        /// </summary>
        static Host.Runner World(params string[] more)
        {
            Host.Runner.Reset();
            var r = new Host.Runner();
            foreach (var l in new[] { "world TestWorld" }.Concat(more)) r.Exec(l);
            return r;
        }
        /// <summary>
        /// Item names become the "$item_" token with the name in lower case, which is the form
        /// CountItems is given here.
        /// </summary>
        static int Count(Inventory inv, string item) => inv.CountItems("$item_" + item.ToLowerInvariant());
        static Inventory Bag => Player.m_localPlayer.GetInventory();

        /// <summary>
        /// The player holds 2 Wood, and the looked-at chest is moved chestDistance along z and
        /// stocked with 10 Wood.
        /// </summary>
        static Host.Runner CraftClub(float chestDistance)
        {
            var r = World("give Wood 2", "look chest Box");
            GameHost.Chest.transform.position = new Vector3(0f, 0f, chestDistance);
            GameHost.Stock("Wood", 10);
            // Chest counts are cached for 0.5 s: the player walks to the bench and opens the inventory a while later.
            foreach (var l in new[] { "frames 40", "open inventory", "frames 3", "click CydaDor_Root/CraftPanel/Frame/Body/Details/Button Craft", "frames 120" }) r.Exec(l);
            return r;
        }

        [Fact]
        public void CraftingTakesMissingMaterialFromNearbyChest()
        {
            // At a distance of 2 the bag ends with 0 Wood and the chest with 6. The club took 6
            // Wood in total: 2 from the bag and 4 from the chest.
            var r = CraftClub(2f);
            // The run's output is the failure message, so a failed craft shows what the script
            // printed.
            Assert.True(Count(Bag, "Club") == 1, r.Output);
            Assert.Equal(0, Count(Bag, "Wood"));
            Assert.Equal(6, Count(GameHost.Chest.GetInventory(), "Wood"));
        }

        [Fact]
        public void ChestBeyondRangeIsNotUsedForCrafting()
        {
            // At a distance of 30 nothing moves: no club, 2 Wood in the bag and 10 in the chest.
            // The range therefore lies somewhere between 2 and 30.
            CraftClub(30f);
            Assert.Equal(0, Count(Bag, "Club"));
            Assert.Equal(2, Count(Bag, "Wood"));
            Assert.Equal(10, Count(GameHost.Chest.GetInventory(), "Wood"));
        }

        [Fact]
        public void SmelterNearChestIsFedFromIt()
        {
            var r = World("look chest Box");
            GameHost.Stock("CopperOre", 5);
            // Shift with E on the hovered smelter opens our machine window. Toggling the copper
            // ore row makes the smelter take ore from the chest during the 130 frames that follow.
            foreach (var l in new[] { "look machine smelter", "hold LeftShift", "key E", "release LeftShift",
                "click CydaDor_Machine/Window/Rows/Content/Item CopperOre/Toggle Copper ore", "frames 130" }) r.Exec(l);
            var smelter = Player.m_localPlayer.GetHoverObject().GetComponent<Smelter>();
            // All 5 ores are queued and the chest has none left.
            Assert.True(smelter.GetQueueSize() == 5, r.Output);
            Assert.Equal(0, Count(GameHost.Chest.GetInventory(), "CopperOre"));
        }

        [Fact]
        public void SmelterOutputNearChestEndsUpInIt()
        {
            var r = World("look chest Box");
            GameHost.Stock("CopperOre", 1); GameHost.Stock("Coal", 1);
            // Ore, coal and the Copper output row are all toggled on, followed by a wait of 2400
            // frames. The copper bar must end up in the chest.
            foreach (var l in new[] { "look machine smelter", "hold LeftShift", "key E", "release LeftShift",
                "click CydaDor_Machine/Window/Rows/Content/Item CopperOre/Toggle Copper ore", "click CydaDor_Machine/Window/Rows/Content/Item Coal/Toggle Coal",
                "click CydaDor_Machine/Window/Rows/Content/Item Copper/Toggle Copper", "frames 2400" }) r.Exec(l);
            Assert.True(Count(GameHost.Chest.GetInventory(), "Copper") == 1, r.Output);
        }

        /// <summary>
        /// This helper counts ItemDrop instances made by spawning one Boar and killing it with the
        /// given killer. One frame is stepped before counting.
        /// </summary>
        static int Drops(Host.Runner r, string by)
        {
            int before = ItemDrop.s_instances.Count;
            r.Exec("enemy Boar 1");
            GameHost.Kill(by);
            r.Exec("frames 1");
            return ItemDrop.s_instances.Count - before;
        }

        [Fact]
        public void CreatureKilledByNoPlayerDropsNothing()
        {
            var r = World();
            // An empty killer yields no drop, while "player" yields exactly one from the Boar.
            Assert.Equal(0, Drops(r, ""));
            Assert.Equal(1, Drops(r, "player"));
        }

        [Fact]
        public void LootRuleOffKeepsDrops()
        {
            // With the server rule set to false, even a kill by no player leaves its drop.
            var r = World("set Server/Loot from player kills only=false");
            Assert.Equal(1, Drops(r, ""));
        }

        [Fact]
        public void HittingOreRockAddsDiscoveryPin()
        {
            var r = World();
            var rock = GameHost.Hit("MineRock_Copper");
            r.Exec("frames 70");
            // Only EventArea pins are counted, so any other pins on the map don't affect the
            // result.
            var pins = Minimap.instance.GetPins().Where(p => p.m_type == Minimap.PinType.EventArea).ToList();
            Assert.True(pins.Count == 1, r.Output);
            // The pin lies at the rock's z position to one decimal place.
            Assert.Equal(rock.transform.position.z, pins[0].m_pos.z, 1);
            Assert.NotNull(pins[0].m_icon);
        }
    }
}
