// HUD: status effects, HUD formats, hotbar tiers and rarity, map filters, enemy stars and awareness, chest names, runestone text.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CydaDor.Tests
{
    /// <summary>
    /// Checks the in-game HUD elements against the player state and the settings that shape them.
    /// Fresh resets the host and builds a runner, with or without Path of Valheiman and one
    /// optional mod. World also loads TestWorld and runs extra commands. Tests change settings with
    /// set commands, wait some frames so the HUD can refresh, and then read text, sprite names,
    /// rects and colours straight from the scene objects by path.
    /// </summary>
    public class HudTests
    {
        static Host.Runner Fresh(bool pov, string mod = null)
        {
            Host.Runner.Reset();
            return new Host.Runner(pov, mod == null ? null : new[] { mod });
        }
        static Host.Runner World(bool pov, params string[] more)
        {
            var r = Fresh(pov);
            foreach (var l in new[] { "world TestWorld" }.Concat(more)) r.Exec(l);
            return r;
        }
        /// <summary>
        /// Host.Runner.Find resolves a scene path, and the helpers below build on it.
        /// </summary>
        static Transform Find(string path) => Host.Runner.Find(path).transform;
        static string Text(string path) => Find(path).GetComponent<TMP_Text>().text;
        /// <summary>
        /// Returns the icon sprite names of the active children whose names start with prefix, in
        /// child order, so hidden or differently named cells do not count.
        /// </summary>
        static string[] Shown(string path, string prefix) => Find(path).Cast<Transform>()
            .Where(t => t.gameObject.activeSelf && t.name.StartsWith(prefix)).Select(t => t.Find("Icon").GetComponent<Image>().sprite.name).ToArray();

        [Fact]
        public void VitalsBarsFollowHealthAndMaxAndFoodCountsDown()
        {
            var r = World(false, "frames 5");
            var health = (RectTransform)Find("CydaDor_Root/VitalsHud/Health");
            float w0 = health.rect.width;
            // Eating raises max health, so the bar's width must grow by more than half even after
            // 10 damage.
            r.Exec("eat CookedMeat"); r.Exec("damage 10"); r.Exec("frames 120");
            var p = Player.m_localPlayer;
            Assert.True(health.rect.width > w0 * 1.5f, health.rect.width + " vs " + w0);
            Assert.Equal(Mathf.CeilToInt(p.GetHealth()).ToString(), Text("CydaDor_Root/VitalsHud/Health/Value"));
            // The fill's right anchor is the health share of max, compared to one decimal.
            Assert.Equal(p.GetHealth() / p.GetMaxHealth(), ((RectTransform)Find("CydaDor_Root/VitalsHud/Health/Fill")).anchorMax.x, 1);
            Assert.Equal("Cooked boar meat", Text("CydaDor_Root/FoodHud/Plate/Name"));
            Assert.Equal("20m", Text("CydaDor_Root/FoodHud/Plate/Value"));
            var stamina = (RectTransform)Find("CydaDor_Root/VitalsHud/Stamina");
            Assert.NotEqual(stamina.rect.width, health.rect.width);
            // With length no longer following max, health and stamina bars settle to the same
            // width.
            r.Exec("set Vitals bars/Length follows max=false"); r.Exec("frames 240");
            Assert.Equal(stamina.rect.width, health.rect.width);
        }

        [Fact]
        public void StatusEffectsFollowOrderTimedOnlyAndNeverEndingList()
        {
            // Shelter gets no timer. Shown order follows the order the effects were applied until
            // TimedFirst moves the untimed Shelter to the end.
            var r = World(false, "status Shelter 0", "status Burning 30", "status Wet 60", "frames 5");
            Assert.Equal(new[] { "Shelter", "Burning", "Wet" }, Shown("CydaDor_Root/StatusRow", "SE"));
            Assert.Equal("30s", Text("CydaDor_Root/StatusRow/SE1/Under"));
            r.Exec("set HUD/Status effect order=TimedFirst"); r.Exec("frames 10");
            Assert.Equal(new[] { "Burning", "Wet", "Shelter" }, Shown("CydaDor_Root/StatusRow", "SE"));
            // With only timed effects shown and burning listed as never running out, Wet is the
            // only one left.
            r.Exec("set HUD/Only timed status effects=true"); r.Exec("set HUD/Effects that never run out=burning"); r.Exec("frames 10");
            Assert.Equal(new[] { "Wet" }, Shown("CydaDor_Root/StatusRow", "SE"));
            r.Exec("set HUD/Compact status effects=true"); r.Exec("frames 10");
            Assert.Equal(new[] { "Wet" }, Shown("CydaDor_Root/StatusRow", "Cell"));
            Assert.Empty(Shown("CydaDor_Root/StatusRow", "SE"));
            // With the clean HUD off, the environment strip takes both Wet and Shelter, and the
            // status row shows no SE cells.
            r.Exec("set Skins/Clean in-game HUD=false"); r.Exec("frames 10");
            Assert.Equal(new[] { "Wet", "Shelter" }, Shown("CydaDor_Root/EnvStrip", "SE"));
            Assert.Empty(Shown("CydaDor_Root/StatusRow", "SE"));
        }

        [Fact]
        public void SeasonGoesToItsChipOrBackToTheRowWithoutTimer()
        {
            var r = Fresh(false, "Seasonality");
            foreach (var l in new[] { "world TestWorld", "status Wet 60", "frames 5" }) r.Exec(l);
            // With Seasonality loaded, the season sits in its own chip and the row holds only Wet.
            Assert.Equal("Winter", Text("CydaDor_Root/SeasonChip/Name"));
            Assert.Equal(new[] { "Wet" }, Shown("CydaDor_Root/StatusRow", "SE"));
            r.Exec("set Element: Season/Enabled=false"); r.Exec("frames 10");
            // With the season element disabled, the season goes back into the row ahead of Wet and
            // shows no timer text under it.
            Assert.Equal(new[] { "Winter", "Wet" }, Shown("CydaDor_Root/StatusRow", "SE"));
            Assert.Equal("", Text("CydaDor_Root/StatusRow/SE0/Under"));
        }

        [Fact]
        public void HudFormatsApplyUnderPathOfValheimanTheme()
        {
            var r = World(true, "status Burning 130", "eat CookedMeat", "frames 5");
            // The same 130-second burn reads 2m under the default timer format, 2:10 as a clock
            // and 3m as Short.
            Assert.Equal("2m", Text("CydaDor_Root/StatusRow/Banner/Value"));
            r.Exec("set HUD formats/Timers=Clock"); r.Exec("set HUD formats/Vitals numbers=CurrentOfMax"); r.Exec("frames 10");
            Assert.Equal("2:10", Text("CydaDor_Root/StatusRow/Banner/Value"));
            Assert.Equal("20:00", Text("CydaDor_Root/FoodHud/Plate/Value"));
            // CurrentOfMax shows current health over a max of 55.
            Assert.Matches(@"^\d+ / 55$", Text("CydaDor_Root/VitalsHud/rhui_vitalnumbers/rhui_num_0/Value"));
            r.Exec("set HUD formats/Clock=H12"); r.Exec("set HUD formats/Day=Hidden"); r.Exec("set HUD formats/Timers=Short"); r.Exec("frames 10");
            // H12 gives the wind clock a 12-hour time with AM/PM.
            Assert.Equal("4:00 AM", Text("CydaDor_Root/MinimapFrame/Wind/Clock"));
            Assert.Equal("3m", Text("CydaDor_Root/StatusRow/Banner/Value"));
            // RingOnly leaves the banner value empty.
            r.Exec("set HUD formats/Timers=RingOnly"); r.Exec("frames 10");
            Assert.Equal("", Text("CydaDor_Root/StatusRow/Banner/Value"));
        }

        [Fact]
        public void HotbarShowsTierAndRarity()
        {
            World(true, "equip AxeStone", "give Club", "item AxeStone quality 3", "frames 5");
            var els = Find("hudroot/HotKeyBar").Cast<Transform>().Where(t => t.name == "HotKeyElement").ToList();
            // The game's hotbar keeps 8 elements. The equipped axe at quality 3 shows tier 3, the
            // club shows tier 1, and an empty slot gets no tier label.
            Assert.Equal(8, els.Count);
            Assert.Equal("3", els[0].Find("rhui_tier").GetComponent<TMP_Text>().text);
            Assert.Equal("1", els[1].Find("rhui_tier").GetComponent<TMP_Text>().text);
            Assert.Null(els[2].Find("rhui_tier"));
            // A second runner is built with the Valheiman layout off and the Runeheim theme, so
            // the mod's own hotbar draws the rarity edge.
            var r = Fresh(true);
            foreach (var l in new[] { "start", "set Path of Valheiman/Path of Valheiman layout=false", "set General/Theme=Runeheim",
                "world TestWorld", "equip AxeStone", "give Club", "item Club valheiman.rarity 2", "frames 70" }) r.Exec(l);
            // The club with rarity 2 gets this gold edge, while the unrated axe keeps the plain
            // hover colour.
            Assert.Equal(new Color(1f, 0.85f, 0.3f), Find("CydaDor_Root/HotbarHud/Slot2/Edge").GetComponent<Image>().color);
            Assert.Equal(UiStyle.Hover, Find("CydaDor_Root/HotbarHud/Slot1/Edge").GetComponent<Image>().color);
        }

        [Fact]
        public void MinimapShapesAndMapFilterChipAndCompass()
        {
            var r = World(false, "pin Home 10 20", "frames 20");
            var small = Find("Minimap/small").GetComponent<Image>();
            // The round default clips the small map with ShapeArt's material. Square drops both
            // the sprite and that material, and leaves no compass ticks on the frame.
            Assert.Equal(ShapeArt.ClipMaterial, small.material);
            r.Exec("set HUD/Minimap shape=Square"); r.Exec("frames 5");
            Assert.Null(small.sprite);
            Assert.NotEqual(ShapeArt.ClipMaterial, small.material);
            Assert.Equal(0, Find("CydaDor_Root/MinimapFrame/Ticks").Cast<Transform>().Count(t => t.name == "Tick"));
            r.Exec("set HUD/Hide minimap=true"); r.Exec("frames 10");
            Assert.False(Host.Runner.Find("CydaDor_Root/MinimapFrame").GetComponent<UiElement>().IsShown);
            // The compass marker uses the icon of the Home pin, even with the minimap hidden.
            Assert.Equal("mapicon_icon0", Find("CydaDor_Root/CompassBar/Markers/Marker/Icon").GetComponent<Image>().sprite.name);
            r.Exec("key M"); r.Exec("frames 3");
            Assert.Equal(1, Find("Minimap/large/map/pin_root").childCount);
            var pin = (RectTransform)Find("Minimap/large/map/pin_root/pin");
            // The large-map pin starts at 36 wide, and a size limit of 24 caps it.
            Assert.Equal(36f, pin.rect.width, 1);
            r.Exec("set Map/Map marker size limit=24"); r.Exec("frames 2");
            Assert.Equal(24f, pin.rect.height, 1);
            Assert.NotNull(Find("Minimap/large/map/CydaDor_LargeMapArrow/PlayerArrow"));
            r.Exec("click Minimap/large/rhui_map_filters/Button icon"); r.Exec("frames 3");
            Assert.Equal(0, Find("Minimap/large/map/pin_root").childCount);
            // The filter button hides pins of kind Icon0, so pin_root empties and the hidden kind
            // is stored in MapUi.Hidden.
            Assert.Equal("Icon0", MapUi.Hidden.Value);
            r.Exec("set General/Enabled=false"); r.Exec("frames 3");
            Assert.Equal(1, Find("Minimap/large/map/pin_root").childCount);   // switched off, the hidden kind shows again
        }

        [Fact]
        public void PingMarkerShowsDistanceAndEldenThemeDarkensMap()
        {
            var r = World(false, "ping 0 30", "frames 3");
            // A ping 30 units ahead shows its distance in metres.
            Assert.Equal("30 m", Text("CydaDor_Root/rhui_ping_markers/rhui_ping/Distance"));
            // The dim overlay does not exist at all until the Elden Ring theme creates it.
            Assert.Null(Find("Minimap/small/map").Find("rhui_map_dim"));
            r.Exec("set General/Theme=EldenRing"); r.Exec("frames 40");
            Assert.True(Find("Minimap/small/map/rhui_map_dim").GetComponent<Image>().enabled);
        }

        [Fact]
        public void EnemyHudShowsHighStarsAwarenessAndDamageNumbers()
        {
            var r = World(false, "enemy Greydwarf 5", "frames 10");
            var hud = Find("EnemyHud/HudRoot").Cast<Transform>().Last(t => t.gameObject.activeSelf);
            // A level 5 Greydwarf shows four active star children.
            Assert.Equal(4, hud.Find("rhui_stars").Cast<Transform>().Count(t => t.gameObject.activeSelf));
            r.Exec("alert aware"); r.Exec("frames 40");
            // After the alert, the awareness icon switches to a texture whose name starts with the
            // Curious slot icon.
            Assert.StartsWith("rhui_sloticon_Curious", hud.Find("Aware/Icon").GetComponent<Image>().sprite.texture.name);
            foreach (var l in new[] { "hurt 30", "frames 10", "hurt 12", "frames 5" }) r.Exec(l);
            var number = hud.Find("Health/rhui_dmg_number");
            // Hits close together add into one number: 30 + 12 = 42.
            Assert.Equal("42", number.GetComponent<TMP_Text>().text);
            r.Exec("frames 150");
            // After 150 more frames the damage number is hidden.
            Assert.False(number.gameObject.activeSelf);
        }

        [Fact]
        public void SaveIconHangsUnderHotbarAndShipDialKeepsRudderBeside()
        {
            var r = World(false, "frames 5");
            Hud.instance.ShowSaveIcon();
            r.Exec("frames 2");
            var c = new Vector3[4];
            ((RectTransform)Find("CydaDor_Root/HotbarHud")).GetWorldCorners(c);
            var icon = Hud.instance.m_saveIcon.transform;
            // The save icon sits centred on the bottom edge's midpoint and below it.
            Assert.Equal((c[0].x + c[3].x) / 2f, icon.position.x, 2);
            Assert.True(icon.position.y < c[0].y);
            r.Exec("ship"); r.Exec("frames 3");
            // The corners are reused for the wind indicator, and under the clean HUD the rudder
            // must sit left of it.
            Assert.True(ShipDial.Measure(out _, out _));
            Hud.instance.m_shipWindIndicatorRoot.GetWorldCorners(c);
            Assert.True(Hud.instance.m_rudder.transform.position.x < c[0].x);
            r.Exec("set Skins/Clean in-game HUD=false"); r.Exec("frames 3");
            // With the clean HUD off, the rudder is no longer moved beside the dial.
            Assert.False(Hud.instance.m_rudder.transform.position.x < c[0].x);
        }

        [Fact]
        public void ChestRenameShowsInHoverAndRunestoneTextTypesIn()
        {
            // Shift+E opens the rename input on the chest in view, and OK renames it to Tools.
            var r = World(false, "look chest Box", "key LeftShift+E", "frames 3", "type TextInput/panel/InputField Tools", "click TextInput/panel/OK", "frames 20");
            // The game's hover name starts with the new name, followed by more text in brackets.
            Assert.StartsWith("Tools (", Text("hudroot/HoverName"));
            Assert.Equal("Tools", Text("CydaDor_Root/HoverPeek/Head"));
            // The runestone text appears after 90 frames, since it types in over time.
            r.Exec("open text Runestone of old"); r.Exec("frames 90");
            Assert.Equal("Runestone of old", Text("CydaDor_Root/RuneText/Topic"));
        }
    }
}
