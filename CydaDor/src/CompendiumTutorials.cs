/*
 * Builds the text of the Compendium's own pages as rich-text strings, reading key bindings and
 * settings from other loaded plugins' configs at the moment each page is built. Build always
 * returns the Keybinds page and adds the Runeheim Souls walkthrough only when that plugin is
 * loaded. Each section is gated on whether its plugin is loaded, and many rows depend on config
 * values: missing plugins, entries or bindings fall back to hard-coded defaults instead of
 * failing. Small formatting helpers (H, Row, Note, R) wrap every line in color tags, so all output
 * is TextMeshPro rich text meant for a text view.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// The Compendium's own pages: the keybinds, and Runeheim Souls' getting started page when that mod is
    /// installed. They read your current bindings when you open them, so they stay true after you change a key.
    /// </summary>
    public static class CompendiumTutorials
    {
        /// <summary>
        /// Hex colors inserted into color tags: Gold for headers and key names, Muted for side
        /// notes.
        /// </summary>
        const string Gold = "#c9a96e";
        const string Muted = "#8a8478";
        /// <summary>
        /// Plugin GUIDs looked up in the Chainloader's table; a section for a mod appears only when
        /// its GUID is present there.
        /// </summary>
        const string SoulsGuid = "welnelix.runeheimsouls";
        const string PerfGuid = "welnelix.runeheimperformance";
        const string QolGuid = "welnelix.runeheimqol";

        /// <summary>
        /// The tuple order is (topic, text); Keybinds comes first, so it stays first whether or not
        /// the Souls page is appended.
        /// </summary>
        public static List<(string topic, string text)> Build()
        {
            var pages = new List<(string, string)> { ("Keybinds", Keybinds()) };
            if (Installed(SoulsGuid)) pages.Add(("Runeheim Souls: getting started", Souls()));
            return pages;
        }

        // ---------- bindings, read live ----------

        static bool Installed(string guid) => Chainloader.PluginInfos.ContainsKey(guid);

        /// <summary>
        /// Returns null when the GUID is absent or the plugin has no live instance yet, so every
        /// caller has to handle a null config.
        /// </summary>
        static ConfigFile Cfg(string guid) =>
            Chainloader.PluginInfos.TryGetValue(guid, out var i) && i.Instance != null ? i.Instance.Config : null;

        /// <summary>
        /// Returns the fallback when the plugin, its config or the entry is missing, and "unbound"
        /// when the entry exists but its main key is None. Callers that pass "unbound" as the
        /// fallback and then compare against it show a row only when a real key is set.
        /// </summary>
        static string ModKey(string guid, string section, string key, string fallback)
        {
            // Looks up the entry as a KeyboardShortcut, so the section and key must name a
            // shortcut setting for the lookup to succeed.
            var cfg = Cfg(guid);
            if (cfg != null && cfg.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<KeyboardShortcut> e))
                return e.Value.MainKey != KeyCode.None ? Pretty(e.Value.ToString()) : "unbound";
            return fallback;
        }

        /// <summary>What the game's own key is right now (Use, Hide, Map: the player's hotkeys page sets these).</summary>
        static string Game(string button, string fallback)
        {
            try
            {
                // An empty string here, whether ZInput is not up yet or the action has no bound
                // key, falls through to the fallback on the next line.
                var s = ZInput.instance != null ? Localization.instance.Localize(ZInput.instance.GetBoundKeyString(button, true)) : "";
                // Any exception from the lookup or localization also yields the fallback, so a bad
                // binding never blanks the page.
                return string.IsNullOrEmpty(s) ? fallback : s;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Takes the first entry whose config key equals the action name and formats its value
        /// through EldenheimKeys.Display; if no entry matches, it returns the fallback.
        /// </summary>
        static string Eld(string action, string fallback)
        {
            foreach (var e in EldenheimKeys.Entries())
                if (e.Definition.Key == action) return EldenheimKeys.Display(e.Value);
            return fallback;
        }

        /// <summary>
        /// The replacements run in order: "Mouse3" becomes "Mouse 4 (side)", and because that text
        /// has a space, the later "Mouse4" replace cannot hit it again. For example "LeftShift +
        /// Alpha2" becomes "LeftShift+2".
        /// </summary>
        static string Pretty(string k) => k.Replace("Mouse3", "Mouse 4 (side)").Replace("Mouse4", "Mouse 5 (side)")
            .Replace("Alpha", "").Replace(" + ", "+");

        /// <summary>
        /// The leading newline puts a blank line above each header, which separates the sections in
        /// the text.
        /// </summary>
        static string H(string t) => "\n<color=" + Gold + "><b>" + t + "</b></color>\n";
        /// <summary>
        /// Each row is one line: the key in gold, two spaces, then the plain description.
        /// </summary>
        static string Row(string key, string what) => "<color=" + Gold + ">" + key + "</color>  " + what + "\n";
        static string Note(string t) => "<color=" + Muted + ">" + t + "</color>\n";

        /// <summary>
        /// Sections go in a fixed order: CydaDor, QOL, Souls, Eldenheim combat, Performance, then
        /// the controller block, each after the first only when its plugin or config is found.
        /// </summary>
        static string Keybinds()
        {
            var sb = new StringBuilder();
            sb.Append(Note("Your current keys, read from the settings each time you open this page. Change them in F8 > Interface > Hotkeys (click a key, then press the new one)."));

            sb.Append(H("CydaDor"));
            // Reads this mod's own settings key by its GUID, with "F8" shown if that entry cannot
            // be read.
            sb.Append(Row(ModKey("welnelix.cydador", "General", "Settings key", "F8"), "Settings (also in the game's Settings, Runeheim tab)"));
            sb.Append(Row("Ctrl + click", "In your inventory, with no chest open: with the trash bin open, puts the item in the bin. Bin closed: puts gear on, or takes worn gear off into your bag"));
            sb.Append(Row("Right-click", "In the trash bin: gives the item back. Confirm in the bin deletes for good"));

            if (Installed(QolGuid))
            {
                sb.Append(H("Runeheim QOL"));
                sb.Append(Row("Shift + " + Game("Use", "E"), "On a smelter, kiln or other machine: its automation window. On a chest: rename it"));
                // Freecam and the logistics toggle are read from Plugin.Guid's config rather than
                // QolGuid, though they are listed under the QOL header.
                sb.Append(Row(ModKey(Plugin.Guid, "Freecam", "Key", "B"), "Freecam building, near a crafting station"));
                var toggleKey = ModKey(Plugin.Guid, "Logistics", "Toggle key", "unbound");
                // The logistics toggle gets a row only when bound, because its fallback is
                // "unbound".
                if (toggleKey != "unbound") sb.Append(Row(toggleKey, "Crafting and building from nearby chests on / off"));
                // Each (setting, description) pair becomes a row only when that inventory-action
                // key is bound in the QOL config.
                foreach (var (a, what) in new[] { ("Sort key", "Sort your bag"), ("Pull key", "Pull: top up materials from nearby chests"),
                    ("Store key", "Store: put items into nearby chests that hold them") })
                {
                    var b = ModKey(QolGuid, "Inventory actions", a, "unbound");
                    if (b != "unbound") sb.Append(Row(b, what));
                }
            }

            if (Installed(SoulsGuid))
            {
                // When Eldenheim's config is found, the lock-on and two-hand rows are left out
                // here and shown in the Eldenheim section below, so they do not appear twice.
                var eld = EldenheimKeys.Config() != null; // move keys belong to this mod when Eldenheim is installed
                sb.Append(H("Runeheim Souls"));
                sb.Append(Row(ModKey(SoulsGuid, "Flask", "Health flask key", "Mouse 5"), "Drink a Flask of Crimson Tears (health), when Elden Ring mode is on"));
                sb.Append(Row(ModKey(SoulsGuid, "Flask", "Eitr flask key", "Mouse 4"), "Drink a Flask of Cerulean Tears (eitr)"));
                sb.Append(Row(Game("Use", "E"), "At a Site of Grace: rest (level up, talismans; in Elden Ring mode also flasks and travel)"));
                sb.Append(Row("Shift + " + Game("Use", "E"), "At a discovered Site of Grace: rename it"));
                // Game("Hide") is called twice so the key name appears both in the key column and
                // inside the description.
                sb.Append(Row(Game("Hide", "R") + " (hold)", "Get your weapons out: your Primary, and your Secondary beside it if you have one (a tap of " +
                    Game("Hide", "R") + " still sheathes as usual)"));
                if (!eld)
                {
                    sb.Append(Row(ModKey(SoulsGuid, "Combat", "Lock-on hotkey", "Q"), "Lock on to the enemy nearest the middle of the screen; again to release. Flick the mouse to switch"));
                    sb.Append(Row(ModKey(SoulsGuid, "Eldenheim movesets", "Two-hand toggle key", "Y") + " (hold)",
                        "Draw your Secondary weapon into your left hand for power stance; hold again to put it away (drop it on the Secondary slot by your character to wield it now)"));
                }
            }

            if (EldenheimKeys.Config() != null)
            {
                // A non-null Fork means the combat keys come from the version built into Runeheim
                // Souls; only the header text changes with it.
                var inSouls = EldenheimKeys.Fork() != null; // the merged build
                sb.Append(H(inSouls ? "Elden Ring combat (built into Runeheim Souls)" : "Eldenheim (Elden Ring combat)"));
                // Each Eld call below falls back to the listed default when no Eldenheim entry has
                // that action name.
                sb.Append(Note("Used while a melee weapon or bare hands are out; bows, staffs and tools use the game's own controls."));
                sb.Append(Row(Eld("LightAttack", "Mouse 1"), "Light attack"));
                sb.Append(Row(Eld("HeavyAttack", "Mouse 2"), "Heavy attack (hold to charge)"));
                sb.Append(Row(Eld("Guard", "Mouse 2"), "Guard, or the left-hand weapon's attack"));
                sb.Append(Row(Eld("Dodge", "Left Alt"), "Roll; with no direction, backstep"));
                sb.Append(Row(Eld("Sprint", "Left Shift"), "Sprint (hold)"));
                sb.Append(Row(Eld("Jump", "Space"), "Jump (attack in the air for a jump attack)"));
                sb.Append(Row(Eld("Crouch", "Left Ctrl"), "Crouch"));
                sb.Append(Row(Eld("LockOn", "Q"), "Lock on; flick the mouse left or right to switch target"));
                // The two-hand toggle key belongs to Souls' config, so these two rows need Souls
                // loaded even though they sit in the Eldenheim section.
                if (Installed(SoulsGuid))
                {
                    var two = ModKey(SoulsGuid, "Eldenheim movesets", "Two-hand toggle key", "Y");
                    sb.Append(Row(two + " (tap)", "Switch your right weapon between one-handing and two-handing (not in power stance)"));
                    sb.Append(Row(two + " (hold)", "Draw your Secondary weapon into your left hand for power stance; hold again to put it away"));
                }
                sb.Append(Row(Eld("TwoHandModifier", "E") + " + attack / guard", "Two-hand the right / left weapon"));
                sb.Append(Row("Heavy after a block", "Guard counter"));
            }

            if (Installed(PerfGuid))
            {
                sb.Append(H("Runeheim Performance"));
                sb.Append(Row(ModKey(PerfGuid, "General", "Overlay key", "F10"), "Performance overlay"));
                sb.Append(Row(ModKey(PerfGuid, "General", "Benchmark key", "F11"), "Benchmark: 10 s with the mod's features, 10 s without"));
            }

            // The controller block is always appended last, whichever mods are loaded.
            Controller(sb);

            return sb.ToString();
        }

        // ---------- controller ----------

        static void Controller(StringBuilder sb)
        {
            sb.Append(H("Controller"));
            // The setting defaults to true, so the Elden Ring layout is described whenever Souls
            // is loaded and the entry cannot be read. Otherwise the else branch names Valheim's
            // own layout.
            if (Installed(SoulsGuid) && SoulsBool("Controller", "Elden Ring controller layout", true))
            {
                bool soulsOnly = SoulsBool("Systems", "Souls Combat Only", false);
                // The extra rows and wording for this layout need both "Souls Combat Only" on and
                // a further plugin loaded under that GUID.
                bool oath = soulsOnly && Installed("treextr.pathofvalheiman");
                sb.Append(Note("Runeheim Souls' Elden Ring layout, while the Elden Ring combat runs (switch it off in its settings for Valheim's own). " +
                    "Buttons are named for your " + Pad.KindName + " controller (Runeheim Core's settings: Controller type) and follow your layout (Runeheim Souls: Controller layout page)."));
                // Each R row sends both its key column and its description through Pad.Say, which
                // is why descriptions here carry the same brace tokens as the keys.
                sb.Append(R("{@LightAttack} / {@HeavyAttack}", "Light attack / heavy attack (hold {@HeavyAttack} to charge)"));
                sb.Append(R("{@Guard}", "Guard"));
                sb.Append(R("{@Dodge}", "Dodge or backstep"));
                sb.Append(R("{@Jump}", "Jump"));
                sb.Append(R("{@Crouch} / {@Sprint}", "Crouch / sprint (click Sprint while moving to sprint until you let go of the stick)"));
                sb.Append(R("{@LockOn}", "Lock on (flick the right stick to switch target)"));
                sb.Append(R("{@Interact}", "Interact (pick up, open, rest)"));
                sb.Append(R("{@Interact} + {@LightAttack} / {@Interact} + {@Guard}", "Two-hand your right / left weapon"));
                sb.Append(R("{@Guard} + {@Interact}", "What Shift + E does: rename a grace or chest, a machine's window"));
                // The item word depends on the two flags: with the extra plugin it is
                // "consumable", with Souls-only combat it is "potion or grease", otherwise "flask
                // or grease". It feeds both carousel rows below.
                var role = oath ? "consumable" : soulsOnly ? "potion or grease" : "flask or grease";
                sb.Append(R("{@UseItem}", "Use the middle " + role + " of your item carousel (bottom left)" + (oath ? "; hold to reload a crossbow" : "")));
                sb.Append(R("{@NextItem}", "Roll the item carousel to the next " + role));
                sb.Append(R("{@Secondary}", "Draw or stow your Secondary weapon"));
                sb.Append(R("{@NextWeapon}", "Swap to the next weapon in your bag"));
                sb.Append(R("{@Radial}", "Radial menu (hotbar, items, emotes)"));
                sb.Append(R("{@Power}", "Forsaken Power"));
                sb.Append(R("{@Menu}", "Inventory; hold for the pause menu"));
                sb.Append(R("{@Map}", "Map"));
                sb.Append(R("Hold {@Map} +", "{@Menu}: chat · {@UseItem}: hide the HUD · right stick: camera zoom · D-pad Left / Right: minimap zoom · {@Crouch}: auto-pickup"));
                if (oath)
                {
                    sb.Append(R("{@Guard} + D-pad Up", "Hugin's Flight"));
                    sb.Append(R("{@Guard} + D-pad Down / Right", "Quick stack / sort bag"));
                    sb.Append(R("{@Guard} + D-pad Left", "Next arrows"));
                    sb.Append(R("{@Guard} + {@UseItem}", "Quick map mark"));
                    sb.Append(R("{@Guard} (hold, planting)", "Mass plant"));
                }
            }
            else
                sb.Append(Note("Valheim's own controller layout (Settings > Controls shows it)."));
            // This note and the settings row after it are appended in both branches, so they close
            // the controller block whichever layout is described.
            sb.Append(Note(Pad.Say("In every Runeheim window: D-pad or left stick moves, {A} selects, {X} uses (right-click), {B} goes back, {LB} / {RB} switch tabs, the right stick scrolls.")));
            sb.Append(R("{Y} (pause or main menu)", "Runeheim settings"));
        }

        /// <summary>
        /// Row does no token handling of its own; all substitution happens in Pad.Say before Row
        /// adds the color tags.
        /// </summary>
        static string R(string keys, string what) => Row(Pad.Say(keys), Pad.Say(what));

        /// <summary>
        /// Returns the fallback when Souls has no live config or the bool entry is missing.
        /// </summary>
        static bool SoulsBool(string section, string key, bool fallback)
        {
            var cfg = Cfg(SoulsGuid);
            return cfg != null && cfg.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<bool> e) ? e.Value : fallback;
        }

        /// <summary>The combat style: EldenRing, RuneheimSouls, or GoosCombatOverhaul.</summary>
        static string SoulsStyle()
        {
            // No Souls config means the style reads as "EldenRing", the same default used when the
            // entry or its value is missing.
            var cfg = Cfg(SoulsGuid);
            if (cfg == null) return "EldenRing";
            // Scans all entries and matches section and key by hand, then turns BoxedValue into a
            // string. This reads the setting without knowing its concrete type, and Souls()
            // compares the result to the style names.
            foreach (var kv in cfg) if (kv.Key.Section == "Combat" && kv.Key.Key == "Combat style") return kv.Value.BoxedValue?.ToString() ?? "EldenRing";
            return "EldenRing";
        }

        // ---------- Runeheim Souls: a walkthrough ----------

        static string Souls()
        {
            // The Use key is looked up once and reused in the grace text for both resting and
            // renaming.
            var eat = Game("Use", "E");
            // The "Elden Ring mode" flag changes the grace bullets, the grace paragraph and the
            // ON/OFF word in section 5.
            var elden = SoulsBool("Systems", "Elden Ring mode", false);
            var style = SoulsStyle();
            var sb = new StringBuilder();
            sb.Append(Note("Elden Ring-style progression and combat for Valheim. Here's how to get going. This page follows your current settings."));

            sb.Append(H("1. Runes"));
            sb.Append("Every kill gives runes, more for tougher creatures. They show in the bottom-right corner. Crafting, building, gathering and exploring earn craft runes too.\n");
            sb.Append("When you die you drop your runes and craft runes where you fell. Glowing orbs mark the spot (gold for runes, blue for craft runes, with the amounts), and a pin shows it on the " +
                "map. Walk up to it, or loot your grave beside it, to get them back. Die again first and they're gone.\n");
            // Checked twice: any death setting adds a note, and when both are on the permadeath
            // wording takes priority.
            if (SoulsBool("Death", "Hardcore death", false) || SoulsBool("Death", "Permadeath", false))
                sb.Append(Note(SoulsBool("Death", "Permadeath", false) ? "Permadeath is ON: dying deletes this character (and this world, if it's yours)." :
                    "Hardcore death is ON: whatever you carry is lost for good when you die."));

            sb.Append(H("2. Sites of Grace"));
            sb.Append("Press " + eat + " at a Site of Grace to rest. Resting is where you:\n");
            // With Elden Ring mode off, only the level-up and talisman bullets are shown; with it
            // on, flask splitting is joined to the talisman bullet and two more bullets follow.
            sb.Append("• level up and spend craft runes on craft skills\n• equip talismans" +
                (elden ? " and split your flask charges" : "") + (elden ? "\n• travel to any grace you've discovered\n• resting here makes this grace your respawn point" : "") + "\n");
            sb.Append("Shift + " + eat + " renames a discovered grace. You can build graces with the hammer.\n");
            // The off branch goes through Note, so it is muted, while the on branch is plain body
            // text.
            sb.Append(elden
                ? "Elden Ring mode is on: golden graces stand across the world and beside the traders, and wisps of light lead you to undiscovered ones nearby. " +
                  "The server admin decides how many more you can build (1 per world by default).\n"
                : Note("Elden Ring mode is off, so there are no graces out in the world: build your own (as many as you like)."));

            sb.Append(H("3. Your first rest: pick a class"));
            sb.Append("Ten starting classes with Valheim names, each starting with a few points in different stats. You can also decide later.\n");

            sb.Append(H("4. Levels and stats"));
            sb.Append("Each level adds a point to one of eight stats:\n");
            sb.Append(Row("Vigor", "health") + Row("Mind", "eitr") + Row("Endurance", "stamina") + Row("Strength", "heavy weapons, equip load") +
                Row("Dexterity", "light weapons, attack speed"));
            sb.Append(Row("Intelligence", "staffs and magic") + Row("Faith", "sacred seals, holy damage, flask healing") + Row("Arcane", "bleed and poison buildup, item luck"));
            sb.Append("Weapons scale with stats (grades S to E in their tooltips) and have stat requirements. Below the requirement they hit softer. Each stat gives less past its soft cap. " +
                "Hover a weapon or armor for a short summary; hold Left Shift for the details, Left Alt to compare.\n");
            sb.Append(Note("The game's own skills are locked: your stats do that job instead."));

            sb.Append(H("5. Elden Ring mode"));
            sb.Append(Note("Experimental and not recommended: it's unfinished and changes a lot about how Valheim plays. Only switch it before starting a world, not in one you've already played."));
            // The ON/OFF word follows the live setting read at the top of this method.
            sb.Append("One switch, off by default (F8 > Mods > Runeheim Souls). It's " + (elden ? "ON" : "OFF") + " in this game.\n");
            // The flask keys are read from Souls' config with the same fallbacks as on the
            // Keybinds page, so the two pages name the same keys.
            sb.Append("On: Sites of Grace across the world, flasks instead of potions (" + ModKey(SoulsGuid, "Flask", "Health flask key", "Mouse 5") + " health, " +
                ModKey(SoulsGuid, "Flask", "Eitr flask key", "Mouse 4") + " eitr; resting refills them, Golden Seeds and Sacred Tears from traders upgrade them), and no portals: travel between graces.\n");
            sb.Append("Off: portals, potions and regeneration work as in Valheim.\n");

            sb.Append(H("6. Fighting"));
            // Any style value other than the two named here, including an unexpected one, takes
            // the Goo's Combat Overhaul text in the final else.
            if (style == "EldenRing")
            {
                sb.Append("You fight with Elden Ring's own moves and animations, built once from your own copy of Elden Ring" +
                    (EldenheimKeys.Fork() == null && EldenheimKeys.Config() != null ? " (by Eldenheim, which you have installed)" : "") + ". The keys are on the Keybinds page.\n");
                sb.Append("• Each weapon has its own Elden Ring moveset (F8 > Mods > Eldenheim movesets).\n");
                sb.Append("• Your equip load sets your roll: light gear rolls quick, heavy gear rolls slow.\n• " +
                    ModKey(SoulsGuid, "Eldenheim movesets", "Two-hand toggle key", "Y") + " (tap) switches your right weapon between one and two hands.\n");
                sb.Append("• Power stance: with your Primary out, equip a second weapon (or drop it on the Secondary slot under your character) to wield it in your left hand. Hold " +
                    ModKey(SoulsGuid, "Eldenheim movesets", "Two-hand toggle key", "Y") + " to put it away or draw it again. Right-click or Ctrl+click either slot to take that weapon off. You can't two-hand in power stance.\n");
                sb.Append("• Knocked down, you can't be hurt until you're back on your feet.\n");
                sb.Append(Note("Elden Ring combat needs its data built once: press Build next to its status on the main menu (or F8 > Mods > Runeheim Souls > Build Elden Ring data). " +
                    "Press it again after an Elden Ring update, or if it ever looks wrong. Its own settings are on F8 > Mods > Elden Ring combat."));
            }
            else if (style == "RuneheimSouls")
            {
                sb.Append("Runeheim's own combat on Valheim's animations: lock on, roll (equip load sets how fast), guard, parry with a buckler, and backstab or riposte staggered enemies for " +
                    "big critical hits. Use power stance by dropping a weapon on the Secondary slot (under your character in the inventory); hold " +
                    ModKey(SoulsGuid, "Eldenheim movesets", "Two-hand toggle key", "Y") + " to put it away or draw it again.\n");
            }
            else
                sb.Append("The combat style is set to Goo's Combat Overhaul, so Runeheim's own combat is off; levels, stats and the rest still work.\n");
            // The status-effect paragraph is shared by the two built-in styles and left out for
            // Goo's Combat Overhaul.
            if (style != "GoosCombatOverhaul")
                sb.Append("Status effects build up on enemies (bleed, frost, poison, rot, burn, shock, holy): fill the bar to set one off. Breaking an enemy's stance leaves it open " +
                    "for a critical hit.\n");
            sb.Append(Note("Combat style (Elden Ring, Runeheim Souls or Goo's Combat Overhaul): F8 > Mods > Runeheim Souls."));

            sb.Append(H("7. Talismans and seals"));
            sb.Append("Talismans are found in the world and worn at a grace. Each one boosts one kind of weapon. Sacred seals cast holy strikes that scale with Faith.\n");

            // Section 8 appears only when respawning dungeons are on; otherwise the numbering
            // stops at 7 before Settings.
            if (SoulsBool("Dungeons", "Respawning dungeons", false))
            {
                sb.Append(H("8. Dungeons"));
                sb.Append("Dungeons fill up again every few in-game days: creatures, fresh loot, pots and ore come back, and doors lock again. It never happens while someone is inside.\n");
            }

            sb.Append(H("Settings"));
            sb.Append(Note("F8 > Mods > Runeheim Souls: combat style, Elden Ring mode, respawning dungeons, hardcore death and permadeath (these two ask you to confirm), difficulty. " +
                "F8 > Mods > Eldenheim movesets and Elden Ring combat for the moves and keys."));
            return sb.ToString();
        }
    }
}
