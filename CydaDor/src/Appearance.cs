/*
 * Holds the per-part appearance settings: which theme a part of the interface is drawn in, its
 * colour, fill, animation, light and opacity choices, and named presets on disk. Bind creates one
 * string config entry per part and option, plus a hex entry for options with a custom colour. Each
 * entry's change bumps that part's counters and clears the lookup cache. A screen being built sets
 * the current part with Use or Enter/Exit, and the getters then resolve that part's values,
 * inheriting the Global part's wherever a part is left on "Same as global". Presets are saved and
 * loaded as pipe-separated lines of part index, option key and value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Per-part appearance (Same as global / Runeheim / Elden Ring, tints, animations, opacities).
/// </summary>
namespace CydaDor
{
    public static class Appearance
    {
        /// <summary>
        /// Every part that gets settings. Bind walks this array to create config entries and
        /// ResetAll walks it to reset them, so a part left out here has no entries and falls back
        /// to nothing.
        /// </summary>
        public static readonly UiPart[] Parts = new UiPart[]
        {
            UiPart.Global,
            UiPart.Inventory,
            UiPart.Crafting,
            UiPart.IconHotbar,
            UiPart.Hotbar,
            UiPart.StatusEffects,
            UiPart.Map,
            UiPart.Vitals,
            UiPart.EnemyBars,
            UiPart.Tooltips,
            UiPart.Windows,
            UiPart.Souls,
            UiPart.EquipHud,
            UiPart.Chat,
            UiPart.MenuTabs
        };
        /// <summary>
        /// Maps a component's exact class name, as GetType().Name gives it, to the part whose
        /// settings style it. PartFor and PartOf read it, and any name not listed resolves to
        /// UiPart.None.
        /// </summary>
        private static readonly Dictionary<string, UiPart> ByType = new Dictionary<string, UiPart>
        {
            { "PlayerWindow", UiPart.Inventory },           // your bag, hand / equipment row and crafting side
            { "ContainerWindow", UiPart.Inventory },        // chests
            { "ChestPanel", UiPart.Inventory },             // the chest peek next to the inventory
            { "TrashPanel", UiPart.Inventory },             // the trash bin panel
            { "InventoryWindow", UiPart.Inventory },        // merged page: the slot patches are the inventory's
            { "TalismanSlots", UiPart.Inventory },
            { "GridView", UiPart.Inventory },
            { "InvOverlays", UiPart.Inventory },            // weight strip, armour/durability marks, hotbar numbers
            { "CraftingWindow", UiPart.Crafting },
            { "CraftPanel", UiPart.Crafting },
            { "MachineWindow", UiPart.Crafting },           // forge, cooking station, ...
            { "BuildSlots", UiPart.Crafting },
            { "MenuIcons", UiPart.IconHotbar },             // the icon strip above the inventory
            { "PlayerDataWindow", UiPart.IconHotbar },      // its pages ride on the strip, so one part decides the look
            { "CompendiumWindow", UiPart.IconHotbar },
            { "TrophiesWindow", UiPart.IconHotbar },
            { "AchievementsWindow", UiPart.IconHotbar },
            { "HotbarHud", UiPart.Hotbar },
            { "StatusIcons", UiPart.StatusEffects },
            { "StatusRow", UiPart.StatusEffects },
            { "EnvStrip", UiPart.StatusEffects },
            { "SeasonChip", UiPart.StatusEffects },
            { "MinimapFrame", UiPart.Map },
            { "CompassBar", UiPart.Map },
            { "MapUi", UiPart.Map },
            { "LargeArrow", UiPart.Map },
            { "VitalsHud", UiPart.Vitals },
            { "FoodHud", UiPart.Vitals },
            { "EnemyBars", UiPart.EnemyBars },
            { "Watch", UiPart.EnemyBars },
            { "GrownMark", UiPart.EnemyBars },              // tree and plant grow bars
            { "UiTooltip", UiPart.Tooltips },
            { "HoverTip", UiPart.Tooltips },
            { "CompareTip", UiPart.Tooltips },
            { "HoverPeek", UiPart.Tooltips },               // what an item box holds, on hover
            { "VanillaTooltips", UiPart.Tooltips },         // Valheim's own hints, restyled to match
            { "MainMenuHud", UiPart.Windows },
            { "PauseMenuHud", UiPart.Windows },
            { "CharacterSelectHud", UiPart.Windows },
            { "NewCharacterHud", UiPart.Windows },
            { "NewCharacterNameHud", UiPart.Windows },
            { "NewWorldHud", UiPart.Windows },
            { "JoinGameHud", UiPart.Windows },
            { "AddServerHud", UiPart.Windows },
            { "ManageSavesHud", UiPart.Windows },
            { "WorldSelectHud", UiPart.Windows },
            { "WorldModifiersHud", UiPart.Windows },
            { "SettingsWindow", UiPart.Windows },
            { "AppearanceWindow", UiPart.Windows },
            { "PopupSkins", UiPart.Windows },
            { "PopupPlate", UiPart.Windows },              // any pop-up on a dark donor plate: tribe info, resets, quit-confirm
            { "VanillaSkin", UiPart.Windows },             // a dark donor plate that is no pop-up: pickers, skill, credits, lore, terms, changelog
            { "ModWindowSkins", UiPart.Windows },
            { "ForeignWindows", UiPart.Windows },          // other mods' windows, restyled per their part
            { "MenuExit", UiPart.Windows },
            { "RuneheimSettingsTab", UiPart.Windows },
            { "MenuTabs", UiPart.MenuTabs },
            { "SoulsCounter", UiPart.Souls },
            { "SoulsSkin", UiPart.Souls },
            { "ErMenuStatus", UiPart.Souls },
            { "SpiritPage", UiPart.Souls }
        };
        /// <summary>
        /// The display name also builds the config section name in Bind, so renaming a part here
        /// moves its settings to a new section of the config file. Parts not listed get an empty
        /// name.
        /// </summary>
        public static string Name(UiPart p)
        {
            switch (p)
            {
                case UiPart.Global: return "Global";
                case UiPart.Inventory: return "Inventory";
                case UiPart.Crafting: return "Crafting";
                case UiPart.IconHotbar: return "Icon hotbar";
                case UiPart.Hotbar: return "Hotbar";
                case UiPart.StatusEffects: return "Status effects";
                case UiPart.Map: return "Map and minimap";
                case UiPart.Vitals: return "Health, stamina and eitr";
                case UiPart.EnemyBars: return "Enemy health bars";
                case UiPart.Tooltips: return "Tooltips";
                case UiPart.Windows: return "Menus and windows";
                case UiPart.Souls: return "Runeheim Souls";
                case UiPart.EquipHud: return "Equipment slots";
                case UiPart.Chat: return "Text chat";
                case UiPart.MenuTabs: return "Menu tabs";
                default: return "";
            }
        }
        /// <summary>
        /// A one-line description of each part; parts not listed get an empty string.
        /// </summary>
        public static string Blurb(UiPart p)
        {
            switch (p)
            {
                case UiPart.Global:
                    return "The defaults every part uses unless it is set on its own.";
                case UiPart.Inventory:
                    return "Your bag, worn gear, chests and the trash bin.";
                case UiPart.Crafting:
                    return "The crafting panel, recipe lists and stations.";
                case UiPart.IconHotbar:
                    return "The icon strip above the inventory and its pages: Character, Compendium, Trophies, Achievements.";
                case UiPart.Hotbar:
                    return "The 1-8 item bar on the HUD.";
                case UiPart.StatusEffects:
                    return "Status effect icons, the rested and weather strip.";
                case UiPart.Map:
                    return "The minimap frame, compass and the large map.";
                case UiPart.Vitals:
                    return "The health, stamina and eitr bars and the food row.";
                case UiPart.EnemyBars:
                    return "Health, stagger and ward bars over enemies.";
                case UiPart.Tooltips:
                    return "Item and button tooltips, compare panels, chest and machine peeks.";
                case UiPart.Windows:
                    return "Main and pause menus, settings, world and character screens, pop-ups and other mods' windows.";
                case UiPart.Souls:
                    return "Runeheim Souls' runes, flasks, status build-up and its other screens.";
                case UiPart.EquipHud:
                    return "Runeheim Souls' Elden Ring equipment slots in the bottom left: your hands and the item carousel.";
                case UiPart.Chat:
                    return "The text chat window: its panel, frame and text.";
                case UiPart.MenuTabs:
                    return "The tab bar at the top of the menu: Inventory, Crafting, Skill tree, Character, Compendium, Trophies.";
            }
            return "";
        }
        // ---- the options -----------------------------------------------------
        public class Option
        {
            /// <summary>
            /// Stable identifier used by Find, the entries and hexes maps, the cache keys and the
            /// preset files. Changing it orphans saved presets.
            /// </summary>
            public string Key;
            /// <summary>
            /// Also the config key in Bind, so changing a title renames the stored setting and the
            /// old value is no longer read.
            /// </summary>
            public string Title;
            public string Desc;
            public string Group;
            public Tab Tab;
            /// <summary>
            /// The stored values. The getters compare against these exact strings, so renaming a
            /// choice means updating the matching switch as well.
            /// </summary>
            public string[] Choices;
            /// <summary>
            /// Same length and order as Choices; a null slot means the choice carries no colour of
            /// its own, which ResolveColor returns as null.
            /// </summary>
            public Color?[] Swatches;         // colour of each named choice
            public bool HasCustom;            // "Custom..." uses the hex entry
            public bool Percent;              // choices are numbers
            public UiPart[] Only;             // only these parts
            public bool PovOnly;              // only offered with the Path of Valheiman theme
            /// <summary>
            /// A null Only means the option applies to every part.
            /// </summary>
            public bool AppliesTo(UiPart p) { return Only == null || Array.IndexOf(Only, p) >= 0; }
            /// <summary>
            /// Options that apply to a part but need the PovTheme theme are hidden unless PovBridge
            /// reports it present.
            /// </summary>
            public bool Offered(UiPart p) { return AppliesTo(p) && (!PovOnly || PovBridge.Present); }
            /// <summary>
            /// Only read for Percent options, by DefaultFor and Opacity; OpSel is built with 70,
            /// every other opacity with 100.
            /// </summary>
            public int DefaultPct = 100;
        }
        public enum EntranceKind { Rise, Fade, Slide, Pop }
        public enum Tab { Theme, Colours, Animation, Effects, Opacity, Formats }
        // named colours and the hex they apply (Custom opens the hex line)
        public const string Same = "Same as global";
        public const string Custom = "Custom...";
        /// <summary>
        /// Each pair is a display name and the hex it applies; a null hex is the theme's own
        /// colour, which ResolveColor turns into null so the caller keeps its colour.
        /// </summary>
        private static readonly (string, string)[] AccentPal = new (string, string)[]
        {
            ("Theme default", null), ("Gold", "#f0c46a"), ("Amber", "#e3a33a"), ("Ember", "#e07a3a"),
            ("Blood", "#d04c40"), ("Rose", "#dc8296"), ("Amethyst", "#ae88e6"), ("Frost", "#8fc6ea"),
            ("Teal", "#5fc8b4"), ("Moss", "#94bc64"), ("Bone", "#e8dfc6"), ("Silver", "#cdd2d8")
        };
        private static readonly (string, string)[] TextPal = new (string, string)[]
        {
            ("Theme default", null), ("Parchment", "#dbd6cc"), ("Bone", "#e8dfc6"), ("White", "#f4f4f4"),
            ("Pale gold", "#ead2a0"), ("Silver", "#cbd0d8"), ("Frost", "#d2e6f2"), ("Ash", "#b9b4aa")
        };
        private static readonly (string, string)[] FramePal = new (string, string)[]
        {
            ("Theme default", null), ("Gold", "#c99c58"), ("Bronze", "#ab7a4c"), ("Copper", "#b8684a"),
            ("Silver", "#acb1b9"), ("Iron", "#73777d"), ("Ember", "#c4643c"), ("Blood", "#a03c36"),
            ("Frost", "#7eaaca"), ("Moss", "#74934e"), ("Amethyst", "#8c6cb8")
        };
        private static readonly (string, string)[] StonePal = new (string, string)[]
        {
            ("Theme default", null), ("Granite", "#6f747a"), ("Basalt", "#2a2c30"), ("Sandstone", "#a08a66"),
            ("Frost", "#5d7f96"), ("Moss", "#566b45"), ("Blood", "#6e2f2c"), ("Ash", "#9a958c"), ("Amethyst", "#5e4b7a")
        };
        /// <summary>
        /// Find searches this list in order, and Bind creates entries for each option in it, per
        /// applicable part.
        /// </summary>
        public static readonly List<Option> Options = new List<Option>
        {
            // theme
            new Option { Key = "Look", Title = "Look", Group = "Theme", Tab = Tab.Theme,
                Choices = new[] { "Global theme", "Runeheim", "Elden Ring" },
                Desc = "Draw this part in another theme than the rest. The global theme is set on the Interface page." },
            // panel fill: the global theme's, darker, lighter, see-through, solid
            new Option { Key = "Fill", Title = "Panel fill", Group = "Panels", Tab = Tab.Theme,
                Choices = new[] { "Theme default", "Darker", "Lighter", "See-through", "Solid" },
                Desc = "How dark and how solid this part's window plates and backgrounds are." },
            // colours, each with the theme's own colours and any hex on request
            new Option { Key = "Accent", Title = "Accent color", Group = "Highlights", Tab = Tab.Colours,
                Choices = Names(AccentPal), Swatches = Swatch(AccentPal), HasCustom = true,
                Desc = "Hovered and chosen things, titles and marks." },
            new Option { Key = "Text", Title = "Text color", Group = "Text", Tab = Tab.Colours,
                Choices = Names(TextPal), Swatches = Swatch(TextPal), HasCustom = true,
                Desc = "Labels, names and values at rest." },
            new Option { Key = "Frame", Title = "Frame color", Group = "Frames", Tab = Tab.Colours,
                Choices = Names(FramePal), Swatches = Swatch(FramePal), HasCustom = true,
                Desc = "Outlines, rules and the thin edges round slots and buttons." },
            // Valheiman stone: windows, slots and buttons
            new Option { Key = "Stone", Title = "Stone color", Group = "Frames", Tab = Tab.Colours,
                Choices = Names(StonePal), Swatches = Swatch(StonePal), HasCustom = true, PovOnly = true,
                Desc = "Path of Valheiman theme: the stone and slate of windows, slots and buttons." },
            // animation
            new Option { Key = "Anim", Title = "Animations", Group = "Motion", Tab = Tab.Animation,
                Choices = new[] { "Normal", "Off", "Subtle", "Lively" },
                Desc = "How much this part moves: windows and panels appearing, rows coming in, buttons reacting." },
            new Option { Key = "Speed", Title = "Animation speed", Group = "Motion", Tab = Tab.Animation,
                Choices = new[] { "Normal", "Slow", "Fast", "Very fast" },
                Desc = "How quickly those animations play." },
            new Option { Key = "Entrance", Title = "Entrance", Group = "Appearing", Tab = Tab.Animation,
                Choices = new[] { "Rise", "Fade", "Slide", "Pop" },
                Desc = "How this part's windows and panels come in: rising into place, fading, " +
                       "sliding in from the side, or popping up." },
            // light
            new Option { Key = "Glow", Title = "Glow", Group = "Light", Tab = Tab.Effects,
                Choices = new[] { "Normal", "Off", "Soft", "Strong" },
                Desc = "The light on hovered buttons and slots and on chosen items." },
            new Option { Key = "Ripples", Title = "Ripples and pulses", Group = "Light", Tab = Tab.Effects,
                Choices = new[] { "On", "Off" },
                Desc = "The gold ring when something lands in a slot and the slow pulse on things that need you." },
            // opacities
            Pct("OpBack", "Window background", "Panels", "The plate behind this part's windows and panels."),
            Pct("OpFrame", "Frames and borders", "Panels", "Outlines, edges and rules round windows, slots and buttons."),
            Pct("OpSlot", "Slots", "Slots", "The backing of empty and filled item slots.",
                new[] { UiPart.Global, UiPart.Inventory, UiPart.Crafting, UiPart.Hotbar, UiPart.EquipHud, UiPart.Souls }),
            Pct("OpIcon", "Item icons", "Slots", "The pictures of items in slots and lists.",
                new[] { UiPart.Global, UiPart.Inventory, UiPart.Crafting, UiPart.Hotbar, UiPart.EquipHud, UiPart.StatusEffects, UiPart.IconHotbar, UiPart.Souls }),
            Pct("OpButton", "Buttons and chips", "Controls", "Buttons, tabs and the category chips at rest.",
                new[] { UiPart.Global, UiPart.Inventory, UiPart.Crafting, UiPart.IconHotbar, UiPart.Map, UiPart.Windows, UiPart.Souls, UiPart.MenuTabs }),
            Pct("OpSel", "Selected highlight", "Highlights", "The open tab, the chosen category, recipe or slot.", null, 70),
            Pct("OpHover", "Hover highlight", "Highlights", "What lights up under the mouse or the controller."),
            Pct("OpGlow", "Glow and shadows", "Highlights", "The soft light on hovered and chosen things, and drop shadows."),
            Pct("OpText", "Text", "Text", "Labels, names and values (not highlighted ones)."),
            Pct("OpTrack", "Bar background", "Bars", "The empty part of health, stamina, eitr and enemy bars.",
                new[] { UiPart.Global, UiPart.Vitals, UiPart.EnemyBars, UiPart.Souls })
        };
        /// <summary>
        /// Builds an opacity option on the Opacity tab. Its one choice is only the default number
        /// as text, so Choices[0] still exists, while the stored value is any number that Opacity
        /// parses.
        /// </summary>
        private static Option Pct(string key, string title, string group, string desc, UiPart[] only = null, int def = 100)
        {
            return new Option
            {
                Key = key, Title = title, Group = group, Desc = desc, Tab = Tab.Opacity, Percent = true,
                DefaultPct = def, Only = only,
                Choices = new[] { def.ToString(CultureInfo.InvariantCulture) }   // marker only
            };
        }
        /// <summary>
        /// Returns the palette names with Custom appended, so a palette of twelve gives thirteen
        /// choices and Custom is always last.
        /// </summary>
        private static string[] Names((string, string)[] pal)
        {
            var n = new string[pal.Length + 1];
            for (int i = 0; i < pal.Length; i++) n[i] = pal[i].Item1;
            n[pal.Length] = Custom;
            return n;
        }
        /// <summary>
        /// The array is one longer than the palette so it lines up with Names; the extra last slot,
        /// for Custom, is left null, because its colour comes from the hex entry instead.
        /// </summary>
        private static Color?[] Swatch((string, string)[] pal)
        {
            var s = new Color?[pal.Length + 1];
            for (int i = 0; i < pal.Length; i++) s[i] = pal[i].Item2 == null ? (Color?)null : Theme.Hex(pal[i].Item2);
            return s;
        }
        /// <summary>
        /// A linear search over Options; returns null for an unknown key, which the callers treat
        /// as "do nothing" or "no colour".
        /// </summary>
        public static Option Find(string key)
        {
            foreach (var o in Options) if (o.Key == key) return o;
            return null;
        }
        // the choices one part is offered; the rest leave a part on the global theme
        public static string[] ChoicesFor(Option o, UiPart p)
        {
            if (p == UiPart.Global) return o.Choices;
            var list = new string[o.Choices.Length + 1];
            list[0] = Same;
            Array.Copy(o.Choices, 0, list, 1, o.Choices.Length);
            return list;
        }
        /// <summary>
        /// Non-global parts default to Same so they follow Global. Global defaults to its first
        /// choice, or for opacities to the default number, e.g. "70" for OpSel.
        /// </summary>
        public static string DefaultFor(Option o, UiPart p)
        {
            if (p != UiPart.Global) return Same;
            return o.Percent ? o.DefaultPct.ToString(CultureInfo.InvariantCulture) : o.Choices[0];
        }
        // ---- the config file -------------------------------------------------
        private static readonly Dictionary<(UiPart, string), ConfigEntry<string>> entries =
            new Dictionary<(UiPart, string), ConfigEntry<string>>();
        // the hex an option picks up when it is Custom
        private static readonly Dictionary<(UiPart, string), ConfigEntry<string>> hexes =
            new Dictionary<(UiPart, string), ConfigEntry<string>>();
        /// <summary>
        /// Raised on every change to any part, alongside Theme.Version.
        /// </summary>
        public static int Version { get; private set; }
        // one counter per part: a widget rebinds only on its own part's changes
        // (every part reaches the global theme's cells, so one counter would
        // rebuild every widget on any change made anywhere)
        private static readonly int[] partVersion = new int[16];
        /// <summary>
        /// The counter at index 0 is weighted by 1000, so a change to that part moves every part's
        /// number. For example, own counter 3 and index-0 counter 2 give 2003. A negative part
        /// gives 0.
        /// </summary>
        public static int VersionOf(UiPart p) { return p >= 0 ? partVersion[(int)p] + partVersion[0] * 1000 : 0; }
        /// <summary>
        /// For each part and each option that applies to it, creates an entry defaulting to
        /// DefaultFor. Options with HasCustom also get a "&lt;title&gt; custom" hex entry
        /// defaulting to white. Both kinds of entry are hidden from the configuration manager's
        /// browser and call Changed for their part.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            foreach (var p in Parts)
            {
                // Commas are stripped from the section name, so "Health, stamina and eitr" becomes
                // "Health stamina and eitr".
                string section = "Appearance - " + Name(p).Replace(",", "");
                foreach (var o in Options)
                {
                    if (!o.AppliesTo(p)) continue;
                    var entry = c.Bind(section, o.Title, DefaultFor(o, p),
                        new ConfigDescription(o.Desc, null, new ConfigurationManagerAttributes { Browsable = false }));
                    var part = p;
                    entry.SettingChanged += (s, a) => Changed(part);
                    entries[(p, o.Key)] = entry;
                    if (o.HasCustom)
                    {
                        var ch = c.Bind(section, o.Title + " custom", "#ffffff",
                            new ConfigDescription("The color for " + o.Title + " = Custom, as #rrggbb.", null,
                            new ConfigurationManagerAttributes { Browsable = false }));
                        ch.SettingChanged += (s, a) => Changed(part);
                        hexes[(p, o.Key)] = ch;
                    }
                }
            }
        }
        /// <summary>
        /// Null when the pair was never bound, either because Bind has not run or because the
        /// option does not apply to that part.
        /// </summary>
        public static ConfigEntry<string> Entry(UiPart p, string key)
        {
            return entries.TryGetValue((p, key), out var e) ? e : null;
        }
        public static ConfigEntry<string> HexEntry(UiPart p, string key)
        {
            return hexes.TryGetValue((p, key), out var e) ? e : null;
        }
        /// <summary>
        /// Clears the whole cache rather than one part's entries, because a part left on Same reads
        /// Global's values.
        /// </summary>
        private static void Changed(UiPart p)
        {
            Version++;
            partVersion[(int)p]++;
            Theme.Version++;
            cache.Clear();
        }
        /// <summary>
        /// Resolves one level of inheritance. A part's own value is used unless it is Same or
        /// missing, and then Global's value is used. UiPart.None yields null, and so does a key
        /// with no Global entry.
        /// </summary>
        public static string Value(UiPart p, string key)
        {
            if (p == UiPart.None) return null;
            var e = Entry(p, key);
            string v = e != null ? e.Value : null;
            if (p != UiPart.Global && (v == null || v == Appearance.Same))
            {
                var g = Entry(UiPart.Global, key);
                v = g != null ? g.Value : null;
            }
            return v;
        }
        /// <summary>
        /// Compares the stored string against the part's default; an unbound pair or an unknown key
        /// counts as unchanged.
        /// </summary>
        public static bool IsChanged(UiPart p, string key)
        {
            var o = Find(key);
            var e = Entry(p, key);
            return e != null && o != null && e.Value != DefaultFor(o, p);
        }
        /// <summary>
        /// Assigns the default through the entry, so its SettingChanged handler can bump the
        /// versions and clear the cache as with any other change.
        /// </summary>
        public static void Reset(UiPart p, string key)
        {
            var o = Find(key);
            var e = Entry(p, key);
            if (e != null && o != null) e.Value = DefaultFor(o, p);
        }
        /// <summary>
        /// Resets only the choice entries; any custom hex entries keep their value.
        /// </summary>
        public static void ResetPart(UiPart p)
        {
            foreach (var o in Options)
                if (o.AppliesTo(p)) Reset(p, o.Key);
        }
        public static void ResetAll()
        {
            foreach (var p in Parts) ResetPart(p);
        }
        // copies one part's look onto another
        public static void CopyPart(UiPart from, UiPart to)
        {
            if (from == to) return;
            foreach (var o in Options)
            {
                var src = Entry(from, o.Key);
                var dst = Entry(to, o.Key);
                if (src == null || dst == null) continue;
                string v = src.Value;
                if (to == UiPart.Global && v == Appearance.Same) v = DefaultFor(o, UiPart.Global);
                dst.Value = v;
                var hs = HexEntry(from, o.Key);
                var hd = HexEntry(to, o.Key);
                if (hs != null && hd != null) hd.Value = hs.Value;
            }
        }
        // ---- the active part while building a screen -------------------------
        // the theme codes are static, so the screen being built says whose options apply
        [ThreadStatic] private static int scope;   // 0 none, part+2 otherwise
        public static UiPart Current
        {
            get { return scope == 0 ? UiPart.None : (UiPart)(scope - 2); }
        }
        /// <summary>
        /// Lets a caller write using (Appearance.Use(part)) { ... } so the previous part comes back
        /// even if building the screen throws.
        /// </summary>
        public struct Scope : IDisposable
        {
            private readonly int was;
            public Scope(UiPart p) { was = Enter(p); }
            public void Dispose() { Exit(was); }
        }
        /// <summary>
        /// Returns the previous scope so nested screens can restore it; every Enter needs a
        /// matching Exit with the returned value.
        /// </summary>
        public static int Enter(UiPart p)
        {
            int was = scope;
            scope = (int)p + 2;
            return was;
        }
        public static void Exit(int was) { scope = was; }
        public static Scope Use(UiPart p) { return new Scope(p); }
        // the part a component belongs to: its own class name, else the first
        // tagged or named behaviour on it or a parent
        private static readonly Dictionary<int, UiPart> partOf = new Dictionary<int, UiPart>();
        /// <summary>
        /// Resolution order: the component's own class name; then, walking up the transform chain,
        /// the first behaviour on each level in component order that is an AppearancePart tag, a
        /// UiElement, or a type listed in ByType. The search stops at the first level that yields a
        /// part.
        /// </summary>
        public static UiPart PartOf(Component c)
        {
            if (c == null) return UiPart.None;
            int key = c.GetInstanceID();
            // Results, including None, are cached by instance ID, so a component moved under
            // another parent keeps its old part until the cache is cleared.
            if (partOf.TryGetValue(key, out var found)) return found;
            var p = PartFor(c.GetType().Name);
            if (p == UiPart.None)
            {
                // One list is reused for every level; GetComponents refills it each time.
                var tagged = new List<MonoBehaviour>();
                for (var t = c.transform; t != null && p == UiPart.None; t = t.parent)
                {
                    t.GetComponents(tagged);
                    foreach (var b in tagged)
                    {
                        if (b == null) continue;
                        if (b is AppearancePart ap) { p = ap.Part; break; }
                        if (b is UiElement el) { p = el.Part; break; }
                        var named = PartFor(b.GetType().Name);
                        if (named != UiPart.None) { p = named; break; }
                    }
                }
            }
            // Dropping the whole cache at 20000 entries caps its size; lookups simply rebuild
            // afterwards.
            if (partOf.Count > 20000) partOf.Clear();
            partOf[key] = p;
            return p;
        }
        public static UiPart PartFor(string typeName)
        {
            return typeName != null && ByType.TryGetValue(typeName, out var p) ? p : UiPart.None;
        }
        // ---- getters -------------------------------------------------------
        // resolved once per change per part: these run every frame on many widgets
        private static readonly Dictionary<(int, string), object> cache = new Dictionary<(int, string), object>();
        /// <summary>
        /// Resolves a value once per part and key until the next change clears the cache. With no
        /// current part it resolves for Global. The cast back to T assumes each key is always built
        /// with one type, which the distinct key names and prefixes below keep.
        /// </summary>
        private static T Cached<T>(string key, Func<UiPart, T> make)
        {
            var p = Current == UiPart.None ? UiPart.Global : Current;
            var k = ((int)p, key);
            if (cache.TryGetValue(k, out var v)) return (T)v;
            var built = make(p);
            cache[k] = built;
            return built;
        }
        /// <summary>
        /// When no part is set and PovTheme is not active, or nothing is bound, the getters return
        /// their neutral values. Those are white fill with no change, animation 1, Rise, ripples on
        /// and no colour overrides.
        /// </summary>
        private static bool Off { get { return (Current == UiPart.None && !PovTheme.Active) || !Bound; } }
        // whether the appearance settings were bound from a config file
        public static bool Bound { get { return entries.Count > 0; } }
        // which theme this part is drawn in: -1 follows the global theme
        public static int LookOverride
        {
            // the Path of Valheiman theme draws everything
            get { return Off || PovTheme.Active ? -1 : Cached("look", p =>
            {
                switch (Value(p, "Look"))
                {
                    case "Runeheim": return 0;
                    case "Elden Ring": return 2;
                    default: return -1;
                }
            }); }
        }
        // a part's named colour (the chosen swatch, or its custom hex); null = the part's own
        public static Color? ColorOf(string key)
        {
            return Off ? (Color?)null : Cached("c_" + key, p => ResolveColor(p, key));
        }
        /// <summary>
        /// Null for an unknown option or a missing value. Otherwise it returns the swatch at the
        /// value's index in Choices, or the parsed custom hex.
        /// </summary>
        private static Color? ResolveColor(UiPart p, string key)
        {
            var o = Find(key);
            string v = Value(p, key);
            if (o == null || v == null) return null;
            if (v == Custom)
            {
                // The hex comes from the part's own hex entry only when the part itself chose
                // Custom. When the Custom value was inherited from Global, Global's hex is used,
                // so a part on Same shows exactly Global's custom colour.
                var h = HexEntry(Entry(p, key) != null && Entry(p, key).Value == Custom ? p : UiPart.Global, key);
                // A leading # is added when missing, so "ff8800" and "#ff8800" both parse; text
                // that does not parse gives null.
                return h != null && ColorUtility.TryParseHtmlString(h.Value.StartsWith("#") ? h.Value : "#" + h.Value, out var col)
                    ? col : (Color?)null;
            }
            // A value that is not among the choices, such as an old name no longer in the palette,
            // gives null and so the theme colour.
            int i = Array.IndexOf(o.Choices, v);
            return i >= 0 && o.Swatches != null && i < o.Swatches.Length ? o.Swatches[i] : (Color?)null;
        }
        public static Color? Accent { get { return ColorOf("Accent"); } }
        public static Color? Text { get { return ColorOf("Text"); } }
        public static Color? Frame { get { return ColorOf("Frame"); } }
        // tint helper: the chosen colour with the theme colour's alpha, or the theme one unchanged
        public static Color Tint(Color themeColor, Color? choice)
        {
            return choice.HasValue ? new Color(choice.Value.r, choice.Value.g, choice.Value.b, themeColor.a) : themeColor;
        }
        // (multiplier, solidity): -1 solidity makes it fully opaque
        public static (float, float) Fill
        {
            get { return Off ? (1f, 1f) : Cached("fill", p => {
                switch (Value(p, "Fill")) { case "Darker": return (0.6f, 1f); case "Lighter": return (1.6f, 1f);
                    case "See-through": return (1f, 0.6f); case "Solid": return (1f, -1f); default: return (1f, 1f); }
            }); }
        }
        // colour with the fill applied to its brightness and solidity
        public static Color FillColor(Color c, string opacity = "OpBack")
        {
            var (mul, solid) = Fill;
            float o = Opacity(opacity);
            // Returns the input untouched when nothing would change it, which keeps it exact and
            // skips building a new colour.
            if (mul == 1f && solid == 1f && o >= 0.999f) return c;
            return new Color(Mathf.Clamp01(c.r * mul), Mathf.Clamp01(c.g * mul), Mathf.Clamp01(c.b * mul),
                (solid < 0 ? 1f : c.a * solid) * o);
        }
        // animation amount (theme uses 1 while no options are bound)
        public static float AnimLevel
        {
            get { return Off ? 1f : Cached("anim", p =>
            {
                switch (Value(p, "Anim"))
                {
                    case "Off": return 0f;
                    case "Subtle": return 0.5f;
                    case "Lively": return 1.6f;
                    default: return 1f;
                }
            }); }
        }
        /// <summary>
        /// A multiplier on playback rate: Slow 0.6, Fast 1.6 and Very fast 2.4; any other value
        /// plays at 1.
        /// </summary>
        public static float AnimSpeed
        {
            get { return Off ? 1f : Cached("speed", p =>
            {
                switch (Value(p, "Speed"))
                {
                    case "Slow": return 0.6f;
                    case "Fast": return 1.6f;
                    case "Very fast": return 2.4f;
                    default: return 1f;
                }
            }); }
        }
        // how this part's windows and panels come in
        public static EntranceKind Entrance
        {
            get { return Off ? EntranceKind.Rise : Cached("entrance", p =>
            {
                switch (Value(p, "Entrance"))
                {
                    case "Fade": return EntranceKind.Fade;
                    case "Slide": return EntranceKind.Slide;
                    case "Pop": return EntranceKind.Pop;
                    default: return EntranceKind.Rise;
                }
            }); }
        }
        /// <summary>
        /// The level times the glow opacity, e.g. Soft with OpGlow at 50 gives 0.25. When Off it is
        /// the opacity alone, which the unbound branch of Opacity turns into the default.
        /// </summary>
        public static float Glow
        {
            get { return Off ? Opacity("OpGlow") : Cached("glow", p =>
            {
                switch (Value(p, "Glow"))
                {
                    case "Off": return 0f;
                    case "Soft": return 0.5f;
                    case "Strong": return 1.6f;
                    default: return 1f;
                }
            }) * Opacity("OpGlow"); }
        }
        /// <summary>
        /// Any value other than exactly "Off" keeps ripples on, so a missing value does as well.
        /// </summary>
        public static bool Ripples { get { return Off ? true : Cached("ripples", p => Value(p, "Ripples") != "Off"); } }
        // a percentage option as 0..1
        public static float Opacity(string key)
        {
            if (!Bound)
            {
                var o2 = Find(key);
                return o2 != null ? o2.DefaultPct / 100f : 1f;
            }
            return Cached("op_" + key, p =>
            {
                string v = Value(p, key);
                if (v != null && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    return Mathf.Clamp01(f / 100f);
                var o = Find(key);
                return o != null ? o.DefaultPct / 100f : 1f;
            });
        }
        // multiplies a colour's alpha by an opacity setting (returns the colour unchanged at 100%)
        public static Color Fade(Color c, string key)
        {
            float o = Opacity(key);
            return o < 0.999f ? new Color(c.r, c.g, c.b, c.a * o) : c;
        }
        // ---- named presets ---------------------------------------------------
        public static string PresetDir
        {
            // A folder under the BepInEx config path; SavePreset creates it when needed.
            get { return Path.Combine(Paths.ConfigPath, "CydaDor", "appearance_presets"); }
        }
        /// <summary>
        /// Lists the saved names without the .txt extension, and nothing while the folder is
        /// missing; built-in presets are not files and do not appear.
        /// </summary>
        public static IEnumerable<string> Presets()
        {
            if (!Directory.Exists(PresetDir)) yield break;
            foreach (var f in Directory.GetFiles(PresetDir, "*.txt")) yield return Path.GetFileNameWithoutExtension(f);
        }
        // built-in presets: name -> (key, value)
        public static readonly (string, (string, string)[])[] PovPresets = new[]
        {
            ("Valheiman Gold", new (string, string)[0]),
            ("Frostforged", new[] { ("Frame", "Frost"), ("Stone", "#3e4044"), ("Accent", "Silver"), ("Text", "Bone") }),
            ("Bloodmoon", new[] { ("Frame", "Blood"), ("Stone", "#38352f"), ("Accent", "Gold"), ("Text", "Bone") }),
            ("Mistlands", new[] { ("Frame", "Amethyst"), ("Stone", "#40443f"), ("Accent", "Teal"), ("Text", "Silver") }),
            ("Ashlands", new[] { ("Frame", "Ember"), ("Stone", "#3a3634"), ("Fill", "Darker"), ("Accent", "Ember") })
        };
        // writes the whole appearance plus the hud formats as a named preset
        public static void SavePreset(string name)
        {
            name = Safe(name);
            if (name.Length == 0) return;
            // Under PovTheme, a name matching a built-in, ignoring case and surrounding spaces, is
            // refused.
            if (PovTheme.Active && IsBuiltIn(name)) return;    // built-ins are never overwritten
            Directory.CreateDirectory(PresetDir);
            var lines = new List<string>();
            foreach (var e in entries) lines.Add(((int)e.Key.Item1) + "|" + e.Key.Item2 + "|" + e.Value.Value);
            foreach (var e in hexes) lines.Add(((int)e.Key.Item1) + "|" + e.Key.Item2 + "#|" + e.Value.Value);
            // the hud formats belong to the theme, so they travel with it
            if (PovTheme.Active)
                foreach (var f in HudFormats.All)
                    if (f != null) lines.Add("F|" + f.Definition.Key + "|" + f.GetSerializedValue());
            File.WriteAllLines(Path.Combine(PresetDir, name + ".txt"), lines);
        }
        /// <summary>
        /// Applies every line of the file in order, each assignment going through the entry so it
        /// triggers Changed. A line that does not split into exactly three fields, or that has a
        /// part that does not parse, is skipped. So is a pair that was never bound, through the
        /// null checks.
        /// </summary>
        public static void LoadPreset(string name)
        {
            string path = Path.Combine(PresetDir, Safe(name) + ".txt");
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                var p = line.Split('|');
                if (p.Length == 3 && p[0] == "F")
                {
                    // Format lines are read only while PovTheme is active, and otherwise dropped.
                    if (PovTheme.Active)
                        foreach (var f in HudFormats.All)
                            if (f != null && f.Definition.Key == p[1])
                                try { f.SetSerializedValue(p[2]); } catch (Exception ex) { RhSafe.Swallowed(ex, "CydaDor\\Theme\\Appearance.cs", 506, "LoadPreset"); }
                    continue;
                }
                if (p.Length != 3 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pi)) continue;
                var part = (UiPart)pi;
                // The trailing # marks a hex line, and is removed to find the option key.
                if (p[1].EndsWith("#"))
                {
                    var h = HexEntry(part, p[1].TrimEnd('#'));
                    if (h != null) h.Value = p[2];
                }
                else
                {
                    var e = Entry(part, p[1]);
                    if (e != null) e.Value = p[2];
                }
            }
        }
        /// <summary>
        /// Trims and ignores case, so " bloodmoon " counts as built-in, while LoadBuiltIn below
        /// needs the exact name.
        /// </summary>
        public static bool IsBuiltIn(string name)
        {
            foreach (var b in PovPresets)
                if (string.Equals(b.Item1, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Resets every part first, so nothing from the previous look survives, and then sets only
        /// Global's entries. A key with no Global entry is skipped along with its hex.
        /// </summary>
        public static void LoadBuiltIn(string name)
        {
            foreach (var b in PovPresets)
            {
                if (b.Item1 != name) continue;
                ResetAll();
                foreach (var set in b.Item2)
                {
                    string key = set.Item1, val = set.Item2;
                    var e = Entry(UiPart.Global, key);
                    if (e == null) continue;
                    // A hex value needs both the hex and the Custom choice; the hex is set first,
                    // so Custom resolves to the new colour as soon as it is chosen.
                    if (val.StartsWith("#"))
                    {
                        var h = HexEntry(UiPart.Global, key);
                        if (h != null) h.Value = val;
                        e.Value = Custom;
                    }
                    else e.Value = val;
                }
                return;
            }
        }
        /// <summary>
        /// Uses the same cleaned name as SavePreset, so the same input reaches the same file; a
        /// missing file is ignored.
        /// </summary>
        public static void DeletePreset(string name)
        {
            string path = Path.Combine(PresetDir, Safe(name) + ".txt");
            if (File.Exists(path)) File.Delete(path);
        }
        /// <summary>
        /// Trims, removes every character not allowed in a file name and cuts the result to 40
        /// characters, so "  My:Look  " becomes "MyLook". A null name gives an empty string, which
        /// SavePreset refuses.
        /// </summary>
        private static string Safe(string n)
        {
            n = (n ?? "").Trim();
            foreach (char ch in Path.GetInvalidFileNameChars()) n = n.Replace(ch.ToString(), "");
            return n.Length > 40 ? n.Substring(0, 40) : n;
        }
    }
}
