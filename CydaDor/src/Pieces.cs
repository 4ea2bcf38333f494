/*
 * Declares the UI switches and values as shared static config entries and binds them all in Init
 * against a BepInEx ConfigFile. Each entry gets a section (Compass, Pieces, Animations, Bar
 * animations), a default and a description shown to the user. Init must run before any field is
 * read, since every field is null until then.
 */
using BepInEx.Configuration;

namespace CydaDor
{
    // Each on-screen area keeps to itself. Changing one here does not restyle
    // the others, so a value you like somewhere else stays put. Turning a
    // piece off gives that area the game's own look again. Animations live
    // here too: an off switch and a faster pace.
    public static class Pieces
    {
        /// <summary>
        /// All seven default to true in Init.
        /// </summary>
        public static ConfigEntry<bool> EnemyBars, EnemyAwareness, BuildMenu, ModWindows,
            Popups, SaveIcon, MenuText;
        public static ConfigEntry<bool> CompassMarkers;
        /// <summary>
        /// Distance in meters, limited by Init to 50 through 2000 and defaulting to 300.
        /// </summary>
        public static ConfigEntry<float> CompassRange;

        public static ConfigEntry<bool> AnimOn, AnimFast;
        /// <summary>
        /// Nine bar effect switches, each defaulting to true and each bound under the Bar
        /// animations section.
        /// </summary>
        public static ConfigEntry<bool> FxEase, FxGain, FxHit, FxLow, FxShake, FxMax,
            FxEnemyLag, FxEnemyNumbers, FxEnemyStagger;

        /// <summary>
        /// The section and key strings are the names stored in the config file. Changing one makes
        /// BepInEx treat it as a new setting at its default, leaving the saved value behind.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            CompassMarkers = c.Bind("Compass", "Show map markers", true,
                "Map markers appear on the compass bar when you are within range.");
            // AcceptableValueRange makes BepInEx clamp any value outside 50 to 2000, so a file
            // edited to 5000 yields 2000.
            CompassRange = c.Bind("Compass", "Marker range", 300f,
                new ConfigDescription(
                    "How close a map marker must be to show on the compass bar, in meters.",
                    new AcceptableValueRange<float>(50f, 2000f)));
            EnemyBars   = c.Bind("Pieces", "Enemy health bars", true,
                "Enemy, boss and mount bars in the Runeheim look.");
            EnemyAwareness = c.Bind("Pieces", "Enemy awareness marks", true,
                "The Runeheim sight and hearing marks above enemies.");
            BuildMenu   = c.Bind("Pieces", "Build menu", true,
                "The build menu's slots in the Runeheim look.");
            ModWindows  = c.Bind("Pieces", "Other mods windows", true,
                "Windows of supported mods in the Runeheim look.");
            Popups      = c.Bind("Pieces", "Game pop-ups", true,
                "Trophies, Compendium, trader, large map, chat and the game's other pop-ups in the Runeheim look.");
            SaveIcon    = c.Bind("Pieces", "Save icon", true,
                "The save icon's Runeheim look and position.");
            MenuText    = c.Bind("Pieces", "Runeheim text", true,
                "Runeheim fonts and plain text on the game's menus.");

            AnimOn = c.Bind("Animations", "UI animations", true,
                "Windows and pages fade and slide, lists appear row by row, buttons and slots react. Off: everything appears at once.");
            // AnimFast defaults to false, so animations start at their normal pace.
            AnimFast = c.Bind("Animations", "Fast animations", false,
                "The same animations, almost twice as quick.");

            // Each effect is bound on its own, so any one can be turned off without the others.
            FxEase   = c.Bind("Bar animations", "Smooth bars", true,
                "Health, stamina and eitr glide to their new value instead of jumping.");
            FxGain   = c.Bind("Bar animations", "Gain flash", true,
                "A bright sliver shows where a bar just grew (healing, a flask, regeneration).");
            FxHit    = c.Bind("Bar animations", "Hit flash", true,
                "The health bar flashes white when you take a hit.");
            FxLow    = c.Bind("Bar animations", "Low pulse", true,
                "A bar below a quarter pulses slowly.");
            FxShake  = c.Bind("Bar animations", "Empty shake", true,
                "The stamina or eitr bar shakes when you try something without enough.");
            FxMax    = c.Bind("Bar animations", "Grow with max", true,
                "When a maximum changes (level, food, blessings), the bar's length eases to the new size.");
            FxEnemyLag = c.Bind("Bar animations", "Enemy damage trail", true,
                "An enemy bar's pale trail holds a moment after a hit, then drains.");
            FxEnemyNumbers = c.Bind("Bar animations", "Enemy damage numbers", true,
                "The damage an enemy takes in a quick run of hits is added up beside its bar, then fades.");
            FxEnemyStagger = c.Bind("Bar animations", "Enemy stagger flash", true,
                "An enemy's bar flashes when its stance breaks.");
        }
    }
}
