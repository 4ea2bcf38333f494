using BepInEx.Configuration;

namespace CydaDor
{
    /// <summary>
    /// Switch for Path of Valheiman's own layout: on, its windows, slots and HUD keep their layout with the Runeheim look and the pieces
    /// they replace stand down; off, Runeheim's own inventory screens and HUD hold Path of Valheiman's slots.
    /// </summary>
    public static class PovLook
    {
        /// <summary>On: Path of Valheiman's own layout</summary>
        public static ConfigEntry<bool> Setting;

        /// <summary>ImmersiveTrader's quest tracker at the top left, under the item hotbar, in the Path of Valheiman theme.</summary>
        public static ConfigEntry<bool> TrackerUnderHotbar;

        /// <summary>Path of Valheiman installed, the setting on and the mod on</summary>
        public static bool On => PovBridge.Present && Setting != null && Setting.Value && Plugin.Enabled.Value;
        /// <summary>
        /// Until Bind runs, Setting is null, and On stays false.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            TrackerUnderHotbar = c.Bind("Path of Valheiman", "Quest tracker under the hotbar", true,
                "ImmersiveTrader: in the Path of Valheiman theme its quest tracker sits at the top left, under the item hotbar. Off: where ImmersiveTrader puts it.");
            Setting = c.Bind("Path of Valheiman", "Path of Valheiman layout", true,
                "On: Path of Valheiman's own inventory, Equipment and Character windows, slots and HUD keep their layout and get the Runeheim look. Off: " +
                "Runeheim's own inventory screens and HUD hold Path of Valheiman's slots. Takes effect the next time a character loads.");
        }

        /// <summary>True for the pieces that stand down while Path of Valheiman's own layout is on.</summary>
        public static bool StandsDown(UiElement e)
        {
            // While not On, nothing stands down, so the mod being off restores every piece.
            if (e == null || !On) return false;
            var t = e.GetType();
            // The result is cached per type. The match uses the simple type name, so namespace is
            // ignored.
            if (!downByType.TryGetValue(t, out var down)) downByType[t] = down = Down.Contains(t.Name);
            return down;
        }
        /// <summary>
        /// The names are compared case-sensitively.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> Down = new System.Collections.Generic.HashSet<string>
        {
            "HotbarHud", "PlayerWindow", "ContainerWindow", "CraftingWindow", "ChestPanel", "TrashPanel", "MenuIcons", "CraftPanel", "PlayerDataWindow",
            "PovCharacterWindow",
            "PovQuickCells",
            "PovToolBar",
        };
        static readonly System.Collections.Generic.Dictionary<System.Type, bool> downByType =
            new System.Collections.Generic.Dictionary<System.Type, bool>();
    }
}
