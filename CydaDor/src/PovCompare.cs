using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using static ItemDrop;
using PovCompareRow = CydaDor.CompareTip.Stat;   // the compare card's own row

namespace CydaDor
{
    // Weighs two items by Path of Valheiman's rarity, socket count, and implicits and affixes -
    // the things Path of Valheiman's own panel shows, so the compare reads that way rather than
    // as a raw item-level diff.
    public static class PovCompare
    {
        /// <summary>
        /// Rich-text tags are removed first, so digits inside a tag such as a colour are not read
        /// as stats.
        /// </summary>
        static readonly Regex Tags = new(@"<.*?>");
        /// <summary>
        /// Group 1 captures a trailing "%", which decides whether a row prints as a percentage.
        /// </summary>
        static readonly Regex Number = new(@"[-+]?\d+(?:\.\d+)?(%?)");
        // A reduction reads lower-is-better: "Pointy pattern: 25% reduced attack speed" gains power
        // the smaller it gets.
        static readonly Regex Reduced = new(@"\b(reduced|less|fewer)\b", RegexOptions.IgnoreCase);
        // The exception: a cost you pay is worse the higher it goes, so those lines climb like the rest.
        static readonly Regex Costly = new(@"\b(cost|costs|taken|cooldown|drain|weight|usage|consumption)\b", RegexOptions.IgnoreCase);

        class Line
        {
            public string Label;
            public string Text;
            public float Value;
            public bool Percent;
            /// <summary>
            /// Numbers counts the numbers on the first copy only. It picks a numeric row (one
            /// number) or a text row (several).
            /// </summary>
            public int Numbers;
        }

        public static List<PovCompareRow> Rows(ItemData have, ItemData got)
        {
            List<PovCompareRow> rows = new();
            try
            {
                // A higher rarity value counts as better. A row appears only when the two rarities
                // differ.
                Valheiman.Api.Rarity a = Valheiman.Api.Items.RarityOf(have), b = Valheiman.Api.Items.RarityOf(got);
                if (a != b)
                    rows.Add(new PovCompareRow { Name = "Rarity", HaveText = Valheiman.Api.Items.RarityTitle(a),
                        GotText = Valheiman.Api.Items.RarityTitle(b), Better = Math.Sign((int)b - (int)a) });

                int h = Valheiman.Api.Items.Sockets(have).Count, g = Valheiman.Api.Items.Sockets(got).Count;
                // A socket row shows whenever either item has sockets, even if the counts match.
                if (h + g > 0)
                    rows.Add(new PovCompareRow { Name = "Sockets", Have = h, Got = g, Fmt = "0" });

                Dictionary<string, Line> was = Lines(have), now = Lines(got);
                // The current item's lines come first in their own order, then lines only the new
                // item has. Each key appears once.
                foreach (string key in was.Keys.Concat(now.Keys.Where(k => !was.ContainsKey(k))))
                {
                    was.TryGetValue(key, out Line had); now.TryGetValue(key, out Line gained);
                    // Wording, label and number count come from the current item's copy when it
                    // has one.
                    Line line = had ?? gained;
                    // A reduction reads lower-is-better, unless it is also a cost.
                    bool wasReduced = Reduced.IsMatch(line.Text), wasCost = Costly.IsMatch(line.Text);
                    // A reduction alone or a cost alone is lower-is-better. "Reduced stamina cost"
                    // matches both, so a bigger value wins.
                    bool lowerIsBetter = wasReduced != wasCost;

                    // A side that lacks the line counts as 0.
                    if (line.Numbers == 1)
                    {
                        rows.Add(new PovCompareRow { Name = line.Label,
                            Have = had?.Value ?? 0, Got = gained?.Value ?? 0,
                            LowerIsBetter = lowerIsBetter, Fmt = line.Percent ? "0.#'%'" : "0.#" });
                    }
                    else
                    {
                        // "none" instead of nothing on a line only one item has: its neighbours
                        // list their ranges, so the blank reads as "no copy", not as a roll.
                        string was1 = Numbers(had), now1 = Numbers(gained);
                        int p = Math.Sign((gained?.Value ?? 0) - (had?.Value ?? 0));
                        rows.Add(new PovCompareRow { Name = line.Label, HaveText = was1, GotText = now1,
                            Better = lowerIsBetter ? -p : p });
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Compare, Path of Valheiman stats: " + e.Message); }
            // If a call throws, the rows already added are still returned.
            return rows;
        }

        // A single average means little for a line with several numbers; they print as written,
        // with their own sign and unit.
        static string Numbers(Line line) =>
            line == null ? "none" : string.Join(" / ", Number.Matches(line.Text).Cast<Match>().Select(m => m.Value));

        static Dictionary<string, Line> Lines(ItemData item)
        {
            Dictionary<string, Line> all = new();
            // Implicits and affixes share one dictionary, so the same label in both merges into
            // one line.
            foreach (var im in Valheiman.Api.Items.Implicits(item)) Take(all, im.Text);
            foreach (var af in Valheiman.Api.Items.Affixes(item)) Take(all, af.Text);
            return all;
        }

        static void Take(Dictionary<string, Line> all, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            string text = Tags.Replace(raw, "").Trim();
            var matches = Number.Matches(text);
            if (matches.Count == 0) return;                  // a flag, not a stat

            // Several numbers on one line count as their average.
            float value = 0;
            foreach (Match m in matches)
                value += float.Parse(m.Value.TrimEnd('%'), CultureInfo.InvariantCulture);

            // Sign and "%" go with the number, so "+15% fire resistance" leaves "fire resistance".
            string label = Number.Replace(text, "");
            label = Regex.Replace(label, @"\s+", " ").Trim(' ', ',', ':', '.');
            // A pair such as "10 to 20 lightning damage" leaves "to lightning damage" behind.
            if (label.StartsWith("to ", StringComparison.OrdinalIgnoreCase)) label = label.Substring(3);
            // A line that is nothing but numbers keeps its whole text as the label.
            if (label.Length == 0) label = text;
            label = char.ToUpperInvariant(label[0]) + label.Substring(1);
            // Lines that differ only in case share a key.
            string key = label.ToLowerInvariant();

            if (all.TryGetValue(key, out var seen))
            {
                // Two copies: count them together on one row.
                seen.Value += value / matches.Count;
                return;
            }
            // "10 to 20 lightning damage" sums to 30 and is stored as 15, with Numbers = 2.
            all[key] = new Line { Label = label, Text = text, Value = value / matches.Count,
                Percent = matches[0].Groups[1].Value == "%", Numbers = matches.Count };
        }
    }
}
