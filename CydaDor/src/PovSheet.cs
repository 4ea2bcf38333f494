/*
 * Gathers a player's character-page data into named areas of headed sections of label/value rows.
 * It reads progression, build and gear through the Valheiman API and PassiveTree, then drives the
 * backend's own character sheet by reflection and copies its tiles and grouped lists out of it.
 * Read is the entry point and calls the readers in a fixed order; later readers can override Class
 * and insert sections ahead of earlier ones. The reflected type, its instance, its holder and the
 * failure flag are static, so all PovSheets share one backend sheet, and one failure switches the
 * stats off for every later read. Tooltips are stored as delegates and built only when asked for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace CydaDor
{
    public class PovSheet
    {
        public int Level;
        public int Free;
        public int Spent;
        public float Xp;
        /// <summary>
        /// Experience needed for the next level. When it is not above zero, the experience row gets
        /// no denominator and a Fill of -1.
        /// </summary>
        public float Next;
        /// <summary>
        /// Set from the path title, then replaced by the ascendancy, then replaced again by the
        /// text after the dot in the backend's level line when ReadSheet succeeds.
        /// </summary>
        public string Class = "";
        /// <summary>
        /// Might, finesse and spirit, in that order, each rounded to an integer and stored as text.
        /// </summary>
        public readonly string[] Attrs = { "0", "0", "0" };
        /// <summary>
        /// Sections keep their insertion order within an area, except tile sections, which Tiles
        /// puts at the front.
        /// </summary>
        public readonly Dictionary<string, List<PovSection>> Areas = new Dictionary<string, List<PovSection>>();
        List<PovSection> Area(string name)
        {
            // Creates the area on first use, so callers never see a missing key.
            if (!Areas.TryGetValue(name, out var list)) { Areas[name] = list = new List<PovSection>(); }
            return list;
        }
        PovSection Section(string area, string heading)
        {
            // Always appends a new section, even when one with the same heading already exists in
            // that area.
            var section = new PovSection(heading);
            Area(area).Add(section);
            return section;
        }

        /// <summary>
        /// Instance members only, public or not; static members of the reflected types are not
        /// found with these flags.
        /// </summary>
        const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        /// <summary>
        /// Strips any rich-text tag, so "&lt;b&gt;Fire&lt;/b&gt;" becomes "Fire".
        /// </summary>
        static readonly Regex Tags = new Regex(@"<[^>]+>", RegexOptions.Compiled);
        /// <summary>
        /// Removes opening and closing link tags but keeps the text between them.
        /// </summary>
        static readonly Regex Links = new Regex(@"</?link[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// Matches signed numbers with an optional dot or comma decimal part, such as "-12" or
        /// "3,5".
        /// </summary>
        static readonly Regex Num = new Regex(@"-?\d+(?:[.,]\d+)?", RegexOptions.Compiled);

        public static PovSheet Read(Player p, RectTransform holder)
        {
            var sheet = new PovSheet();

            // An exception in any of these skips the readers after it, but the partly filled sheet
            // is still returned and failed is not set.
            try
            {
                sheet.ReadProgress(p);
                sheet.ReadBuild(p);
                sheet.ReadResources(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Character page: " + e.Message);
            }

            // The flag is static, so one failed read turns off ReadSheet for every later sheet.
            if (!failed)
            {
                try
                {
                    sheet.ReadSheet(p, holder);
                }
                catch (Exception e)
                {
                    // Nothing here resets the flag, so the placeholder row below appears on every
                    // later read.
                    failed = true;
                    // Reflection wraps the backend's exceptions in TargetInvocationException, so
                    // the inner message is the useful one.
                    Plugin.Log.LogWarning("Character page stats: " + (e.InnerException ?? e).Message);
                }
            }

            if (failed)
            {
                sheet.Section("Offense", "").Rows.Add(new PovRow { Label = "Stats are unavailable with this version of Path of Valheiman", Value = "-" });
            }

            return sheet;
        }

        static string Clean(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : Tags.Replace(s, "").Trim();
        }

        static string Nice(string id)
        {
            // Dashes and underscores become spaces before title casing, so "storm_caller" becomes
            // "Storm Caller".
            return string.IsNullOrEmpty(id) ? "" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(id.Replace('-', ' ').Replace('_', ' '));
        }

        void ReadProgress(Player p)
        {
            Level = Valheiman.Api.Progression.Level;
            Xp = Valheiman.Api.Progression.Xp;
            Next = Valheiman.Api.Progression.XpToNextLevel;
            Free = Valheiman.Api.Progression.FreePoints;
            Spent = Valheiman.Api.Progression.SpentPoints;
            Attrs[0] = Mathf.RoundToInt(Valheiman.Api.Stats.Get("AttrMight")).ToString();
            Attrs[1] = Mathf.RoundToInt(Valheiman.Api.Stats.Get("AttrFinesse")).ToString();
            Attrs[2] = Mathf.RoundToInt(Valheiman.Api.Stats.Get("AttrSpirit")).ToString();

            var s = Section("Progress", "Passive tree");
            // With Xp 240.7 and Next 500 the row shows "240" and "/ 500", with Fill of about
            // 0.481.
            s.Rows.Add(new PovRow { Label = "Experience", Value = Mathf.FloorToInt(Xp).ToString(), Sub = Next > 0f ? "/ " + Mathf.CeilToInt(Next) : "", Fill = Next > 0f ? Xp / Next : -1f });
            s.Rows.Add(new PovRow { Label = "Points to spend", Value = Free.ToString() });
            s.Rows.Add(new PovRow { Label = "Points spent", Value = Spent.ToString() });
            s.Rows.Add(new PovRow { Label = "Nodes taken", Value = Valheiman.Api.Progression.Nodes.Count.ToString() });
            if (!string.IsNullOrEmpty(Valheiman.Api.Build.PathTitle))
            {
                Class = Valheiman.Api.Build.PathTitle;
                s.Rows.Add(new PovRow { Label = "Path", Value = Valheiman.Api.Build.PathTitle });
            }

            if (!string.IsNullOrEmpty(Valheiman.Api.Build.AscendancyClass))
            {
                // The ascendancy takes precedence over the path title when both are set.
                Class = Nice(Valheiman.Api.Build.AscendancyClass);
                s.Rows.Add(new PovRow { Label = "Ascendancy", Value = Nice(Valheiman.Api.Build.AscendancyClass) });
            }

            var masteries = Section("Progress", "Masteries");
            foreach (var pick in Valheiman.Api.Build.Masteries)
            {
                var names = new List<string>();
                foreach (var id in pick.Value)
                {
                    names.Add(Nice(id));
                }

                // The names list is created inside the loop, so each tooltip holds its own list;
                // the row's value is the number of picks.
                masteries.Rows.Add(new PovRow { Label = Nice(pick.Key), Value = names.Count.ToString(), Tip = () => string.Join("\n", names) });
            }

            var crafting = Section("Progress", "Crafting");
            // Craft may be null; the total crafting XP row below does not depend on it.
            var craft = PassiveTree.Progress.Current?.Craft;
            if (Valheiman.Api.Crafting.TotalXp > 0d)
            {
                crafting.Rows.Add(new PovRow { Label = "Crafting experience", Value = Math.Floor(Valheiman.Api.Crafting.TotalXp).ToString("0", CultureInfo.InvariantCulture) });
            }

            if (craft != null)
            {
                foreach (var id in Valheiman.Api.Crafting.Professions)
                {
                    int level = craft.ProfessionLevel(id);
                    // Professions at level zero get no row.
                    if (level > 0)
                    {
                        crafting.Rows.Add(new PovRow { Label = Nice(id), Value = level.ToString() });
                    }
                }
            }

        }

        // The combat gauges, from the backend's own per-tick numbers.
        void ReadResources(Player p)
        {
            // The section is added before the null check, so an empty "Combat resources" section
            // can remain.
            var res = Section("Vitals", "Combat resources");
            var r = PassiveTree.Progress.Current?.Stats;
            if (r == null)
            {
                return;
            }
            void AddResource(string name, PassiveTree.AffixSource now, PassiveTree.AffixSource max)
            {
                float m = PassiveTree.AffixSources.Read(max, PassiveTree.Stat.MaxValue, r);
                float c = PassiveTree.AffixSources.Read(now, PassiveTree.Stat.MaxValue, r);
                // A resource with no maximum gets no row, which also keeps the division below from
                // dividing by zero.
                if (m <= 0f) { return; }
                // With c = 37.6 and m = 50 the row shows "37 / 50" with Fill 0.752. Fill is not
                // clamped here.
                res.Rows.Add(new PovRow { Label = name, Value = Mathf.FloorToInt(c) + " / " + Mathf.CeilToInt(m), Fill = c / m });
            }
            AddResource("Adrenaline", PassiveTree.AffixSource.ResourceValue, PassiveTree.AffixSource.ResourceMax);
            AddResource("Rage", PassiveTree.AffixSource.ResourceValue2, PassiveTree.AffixSource.ResourceMax2);
            AddResource("Fortification", PassiveTree.AffixSource.ResourceValue3, PassiveTree.AffixSource.ResourceMax3);

        }

        // The dressed build and what it carries: each gem's rank and what it does now.
        void ReadBuild(Player p)
        {
            var section = Section("Build", "Skill board");
            var state = PassiveTree.Gems.GemPlayer.State;
            var scheme = PassiveTree.Gems.GemPlayer.Scheme;
            // With 7.2 used of 10 the row shows "8 / 10" with Fill 0.72. A capacity of zero gives
            // Fill -1.
            section.Rows.Add(new PovRow { Label = "Capacity", Value = Mathf.CeilToInt(scheme.CapacityUsed) + " / " + Mathf.FloorToInt(scheme.Capacity), Fill = scheme.Capacity > 0f ? scheme.CapacityUsed / scheme.Capacity : -1f });
            section.Rows.Add(new PovRow { Label = "Reserved eitr", Value = Mathf.CeilToInt(scheme.Reserved).ToString() });
            foreach (var cell in state.Cells)
            {
                // Empty cells are skipped.
                if (cell.Value == null) { continue; }
                var def = cell.Value.Def;
                // A cell without a placed node, or with a working one, shows no state text.
                scheme.Nodes.TryGetValue(cell.Key, out var placed);
                section.Rows.Add(new PovRow
                {
                    Label = PassiveTree.Gems.GemCatalog.Name(def),
                    Value = "Rank " + cell.Value.Rank,
                    Sub = placed != null && !placed.Works ? placed.State.ToString() : "",
                    Tip = () => Clean(def.Text),
                });
            }

            var worn = Section("Build", "Worn");

            void Item(ItemDrop.ItemData it, string slot)
            {
                // Empty slots produce no row.
                if (it == null) { return; }
                worn.Rows.Add(new PovRow
                {
                    Label = slot,
                    Value = Localization.instance.Localize(it.m_shared.m_name),
                    Sub = Valheiman.Api.Items.RarityOf(it) != default(Valheiman.Api.Rarity) ? Valheiman.Api.Items.RarityTitle(Valheiman.Api.Items.RarityOf(it)) : "",
                    Tip = () => Localization.instance.Localize(it.GetTooltip(-1)),
                });
            }

            // Looks up ten fixed ring slots, "ring.0" through "ring.9".
            for (int i = 0; i < 10; i++)
            {
                Item(Valheiman.Api.Equipment.ItemIn(p, "ring." + i), "Ring");
            }

            foreach (var it in Valheiman.Api.Trinkets.Worn(p))
            {
                Item(it, "Trinket");
            }

        }

        // The backend's own stats composer, on its own panel and tick. The page lifts the tiles
        // and the grouped lists back out of it, in the backend's words.
        static Type sheetType;
        /// <summary>
        /// One backend sheet is shared by all PovSheets. Tooltips from Entries call Compose on this
        /// field when shown, so they use whichever sheet is current at that moment.
        /// </summary>
        static object sheet;
        /// <summary>
        /// The holder the shared sheet was built on; a different holder causes a rebuild.
        /// </summary>
        static Transform host;
        static bool failed;

        void ReadSheet(Player p, RectTransform holder)
        {
            if (sheetType == null)
            {
                // throwOnError is true, so a missing type throws into Read's catch and sets
                // failed.
                sheetType = typeof(PassiveTree.Gems.GemPlayer).Assembly.GetType("PassiveTree.UI.CharacterSheet", true);
            }

            // A new instance is built on the first read and whenever the holder changes, and only
            // then is it fitted to 620 by 620 and shown.
            if (sheet == null || host != holder)
            {
                sheet = sheetType
                    .GetConstructor(Any, null, new[] { typeof(InventoryGui), typeof(RectTransform), typeof(TMP_FontAsset) }, null)
                    .Invoke(new object[] { InventoryGui.instance, holder, Fonts.Body });
                host = holder;
                sheetType.GetMethod("Fit", Any).Invoke(sheet, new object[] { Vector2.zero, new Vector2(620f, 620f) });
                sheetType.GetMethod("Show", Any).Invoke(sheet, new object[] { true });
            }

            // Tick runs on every read before any field is read, so the texts below reflect this
            // player now.
            sheetType.GetMethod("Tick", Any).Invoke(sheet, new object[] { p });

            var level = sheetType.GetField("levelText", Any).GetValue(sheet) as TMP_Text;
            if (level != null)
            {
                // "Level 12 · Warden" yields "Warden", which replaces the Class set by
                // ReadProgress because this runs later.
                var m = Regex.Match(Clean(level.text), @"[·•]\s*(.+)$");
                if (m.Success) { Class = m.Groups[1].Value.Trim(); }
            }

            // The title strip and the page order: the backend's three tile rows, then its lists.
            Tiles("vitals", "Vitals", "", true);
            // Each tile row goes to its own area and is inserted at index 0, ahead of sections
            // already there.
            Tiles("defences", "Defence", "", false);
            Tiles("resists", "Resist", "", true);

            var lists = sheetType.GetField("lists", Any).GetValue(sheet) as System.Collections.IDictionary;
            if (lists == null)
            {
                return;
            }

            foreach (System.Collections.DictionaryEntry e in lists)
            {
                string key = e.Key.ToString();
                // Keys other than these three, for example "Movement", go to Utility.
                string area = key == "Damage" ? "Offense" : key == "Defence" ? "Defence" : key == "Minions" ? "Minions" : "Utility";
                // Values that are not enumerable are skipped.
                if (e.Value is System.Collections.IEnumerable entries)
                {
                    Entries(entries, area);
                }
            }
        }

        void Tiles(string field, string area, string heading, bool gauge)
        {
            // A null or non-enumerable field value leaves the area unchanged.
            if (!(sheetType.GetField(field, Any).GetValue(sheet) is System.Collections.IEnumerable list))
            {
                return;
            }

            var section = new PovSection(heading);
            // Inserting at the front puts tiles ahead of sections such as "Combat resources" in
            // Vitals.
            Area(area).Insert(0, section);
            foreach (object tile in list)
            {
                var t = tile.GetType();
                // Tiles flagged as not live are dropped; if Live is not a bool, the tile is kept.
                if (t.GetField("Live", Any).GetValue(tile) is bool live && !live)
                {
                    continue;
                }

                string value = Clean((t.GetField("value", Any).GetValue(tile) as TMP_Text)?.text);
                string label = Clean((t.GetField("label", Any).GetValue(tile) as TMP_Text)?.text);
                string sub = Clean((t.GetField("sub", Any).GetValue(tile) as TMP_Text)?.text);
                // Tiles with a blank label or value are dropped.
                if (label.Length == 0 || value.Length == 0)
                {
                    continue;
                }

                // The Hover property and its Text field are optional; if either is missing, the
                // row has no tip.
                var hover = t.GetProperty("Hover", Any)?.GetValue(tile);
                var text = hover?.GetType().GetField("Text", Any)?.GetValue(hover) as Func<string>;
                // The tip strips only link tags, keeps other rich text, and calls the backend's
                // delegate each time it is shown.
                var row = new PovRow
                {
                    Label = label,
                    Value = value,
                    Sub = sub,
                    Tip = text != null ? (Func<string>)(() => Links.Replace(text() ?? "", "")) : null,
                };
                // Only the vitals and resists rows are given gauges.
                if (gauge) { row.Fill = FillOf(value, sub); }
                section.Rows.Add(row);
            }
        }

        // One fill formula for both tile rows: read the two sides out of the text the backend
        // wrote, so it follows the layout instead of guessing at it.
        static float FillOf(string value, string sub)
        {
            // "120 / 150" holds two numbers, giving 120 / 150 = 0.8.
            var n = Num.Matches(value);
            if (n.Count >= 2)
            {
                return Ratio(n[0].Value, n[1].Value);
            }

            var s = Num.Matches(sub ?? "");
            // A value of "45" with a sub of "of 60" gives 0.75; any other shape gives -1.
            return n.Count == 1 && s.Count >= 1 ? Ratio(n[0].Value, s[0].Value) : -1f;
        }

        static float Ratio(string a, string b)
        {
            // The comma is turned into a dot so that "0,5" parses as 0.5 under the invariant
            // culture.
            float x = float.Parse(a.Replace(',', '.'), CultureInfo.InvariantCulture);
            float y = float.Parse(b.Replace(',', '.'), CultureInfo.InvariantCulture);
            // Ratios are clamped, so 180 over 150 gives 1; a divisor of zero or less gives -1.
            return y > 0f ? Mathf.Clamp01(x / y) : -1f;
        }

        void Entries(System.Collections.IEnumerable entries, string area)
        {
            // Compose may be absent; tips then show only the meaning text.
            var compose = sheetType.GetMethod("Compose", Any);
            PovSection section = null;
            foreach (object entry in entries)
            {
                var t = entry.GetType();
                string label = Clean(t.GetField("Label", Any).GetValue(entry) as string);
                string value = Clean(t.GetField("Value", Any).GetValue(entry) as string);
                // Headers are checked before empty values, so a header without a value still opens
                // a section.
                if ((bool)t.GetField("Header", Any).GetValue(entry))
                {
                    section = Section(area, label);
                    continue;
                }

                if (value.Length == 0)
                {
                    continue;
                }

                // Rows that come before any header go into one untitled section, created when
                // first needed.
                if (section == null)
                {
                    section = Section(area, "");
                }

                // Meaning, sources and row are captured now; the detail is composed from them only
                // when the tip is shown.
                string meaning = Clean(t.GetField("Meaning", Any).GetValue(entry) as string);
                object sources = t.GetField("Sources", Any).GetValue(entry);
                object row = t.GetField("Row", Any).GetValue(entry);
                section.Rows.Add(new PovRow
                {
                    Label = label,
                    Value = value,
                    Tip = () =>
                    {
                        string detail = "";
                        if (compose != null)
                        {
                            detail = Links.Replace(compose.Invoke(sheet, new object[] { "", sources, row }) as string ?? "", "");
                        }

                        // Meaning and detail are joined by a blank line when both exist; otherwise
                        // whichever is non-empty is used.
                        return !string.IsNullOrEmpty(meaning) ? (!string.IsNullOrEmpty(detail) ? meaning + "\n\n" + detail : meaning) : detail;
                    },
                });
            }
        }
    }
}
