/*
 * Builds and shows an inventory item's tooltip through UiTooltip.Show. Show first lets PovItemTip
 * take the item. Otherwise it localizes the game's own tooltip text, turns the item type into
 * words and builds key hints. From there it takes one of two paths. When PovBridge is active,
 * ShowPov regroups the text into sections and shows the weight apart. Otherwise, gear gets a
 * compact Summary unless Left Shift is held, and PovBridge.Dress may still amend the name, type
 * and body. ShowPov writes into three static StringBuilders that every call shares and clears
 * first.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>Item tooltips in the house style. Hold Left Shift for full item details on gear.</summary>
public static class ItemTooltip
{
    const string Label = "#c9a96e";

    public static void Show(ItemDrop.ItemData it)
    {
        // A true result means PovItemTip has shown the tooltip itself, so nothing else runs.
        if (PovItemTip.Show(it)) return;
        string body = "";
        // If building or localizing the tooltip throws, the body stays empty and the exception
        // goes to RhSafe.Swallowed.
        try { body = Localization.instance.Localize(it.GetTooltip(-1)); } catch (System.Exception e) { RhSafe.Swallowed(e); }
        // Inserts a space at each lower-to-upper case boundary, so "TwoHandedWeaponLeft" becomes
        // "Two Handed Weapon Left".
        string type = Regex.Replace(it.m_shared.m_itemType.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        string name = Localization.instance.Localize(it.m_shared.m_name);
        // Holding the compare key removes all hints. Otherwise a comparable item under PovBridge
        // gets "Hold Left Alt to compare\nHold Left Alt for more details", and the newline appears
        // only when both hints are present.
        string hints = CompareTip.Held ? "" :
            (CompareTip.Comparable(it) ? "Hold Left Alt to compare" : "") +
            (PovBridge.Active ? (CompareTip.Comparable(it) ? "\n" : "") + "Hold Left Alt for more details" : "");
        // ShowPov calls Dress itself and never uses the gear summary, so returning here avoids
        // dressing the text twice.
        if (PovBridge.Active) { ShowPov(it, name, type, body, hints); return; }
        // Summary gets the full body because it copies the highlighted lines out of it.
        if (IsGear(it) && !DetailsHeld)
        {
            body = Summary(it, body);
            // Replaces the hints built above, with the details hint first and the compare hint
            // below it.
            hints = "Hold Left Shift for details" + (CompareTip.Comparable(it) && !CompareTip.Held ? "\nHold Left Alt to compare" : "");
        }
        // Dress may rewrite name, type and body by reference. If it throws, a warning is logged
        // and the tooltip still shows.
        try { PovBridge.Dress(it, ref name, ref type, ref body); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Item tooltip: " + e.Message); }
        // Trailing whitespace is trimmed first so that exactly one blank line separates the body
        // from the muted hints.
        if (hints.Length > 0) { body = body.TrimEnd() + "\n\n<color=#8a8478>" + hints + "</color>"; }
        UiTooltip.Show(name, body, type, it.m_quality, it.m_shared.m_maxQuality);
    }

    /// <summary>
    /// Read live on each call, so the key state at the moment Show runs picks summary or full text.
    /// </summary>
    public static bool DetailsHeld => UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift);

    /// <summary>
    /// True for one- and two-handed weapons, bows, shields and the four armor slots; every other
    /// type is false.
    /// </summary>
    public static bool IsGear(ItemDrop.ItemData it)
    {
        switch (it.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Shoulder:
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Scratch buffers for ShowPov, cleared at the start of each call; their contents are copied
    /// into a new builder before showing.
    /// </summary>
    static readonly StringBuilder stats = new StringBuilder();
    static readonly StringBuilder notes = new StringBuilder();
    static readonly StringBuilder meta = new StringBuilder();

    /// <summary>PathOfViking style when that mod is loaded: the vanilla body split into stats, the mod's section, notes and meta, then the description and hints, with the weight shown apart.</summary>
    static void ShowPov(ItemDrop.ItemData it, string name, string type, string vanilla, string hints)
    {
        // Falls back to the raw key when localization throws.
        static string Loc(string u) { try { return Localization.instance.Localize(u); } catch { return u; } }
        string desc = "";
        try { desc = Localization.instance.Localize(it.m_shared.m_description ?? "").Trim(); } catch (System.Exception e) { RhSafe.Swallowed(e); }
        string body = vanilla ?? "";
        // Removes only the first exact occurrence of the description, so it appears once, as the
        // quoted section near the end.
        if (desc.Length > 0) { int at = body.IndexOf(desc, System.StringComparison.Ordinal); if (at >= 0) body = body.Remove(at, desc.Length); }
        string weightKey = Loc("$item_weight"), weight = "";
        // A body line starting with one of these labels and a colon goes to the meta section.
        string[] metaLabels = { Loc("$item_durability"), Loc("$item_quality"), Loc("$item_crafter"), Loc("$item_value") };
        stats.Clear(); notes.Clear(); meta.Clear();
        // Each non-blank line takes one route: the weight line is pulled out, label matches go to
        // meta, lines with ": " after the first character go to stats, and the rest go to notes.
        // Matching uses the tag-stripped text, but the raw line with its tags is what gets
        // appended.
        foreach (string raw0 in body.Split('\n'))
        {
            string raw = raw0.TrimEnd();
            // Strips rich-text tags for matching, so "<color=orange>Weight:</color> 5" compares as
            // "Weight: 5".
            string clean = Regex.Replace(raw, "<[^>]+>", "").Trim();
            if (clean.Length == 0) continue;
            // "Weight: 2.5" leaves "2.5", and that line stays out of every section.
            if (clean.StartsWith(weightKey + ":")) { weight = clean.Substring(weightKey.Length + 1).Trim(); continue; }
            bool isMeta = false;
            // Empty labels are skipped so they can't match lines that merely start with a colon.
            foreach (string lb in metaLabels) { if (lb.Length > 0 && clean.StartsWith(lb + ":")) { isMeta = true; break; } }
            (isMeta ? meta : raw.IndexOf(": ", System.StringComparison.Ordinal) > 0 ? stats : notes).Append(raw).Append('\n');
        }
        // The mod's own section: whatever it appends after the vanilla text.
        string pov = vanilla ?? "";
        // Stays empty unless Dress kept the vanilla text as a prefix and appended to it. If Dress
        // rewrote earlier text, its section is lost.
        string povSection = "";
        try
        {
            PovBridge.Dress(it, ref name, ref type, ref pov);
            // Trimming makes the prefix test hold even when vanilla has trailing whitespace; any
            // whitespace left at the start of the section is trimmed by Add.
            string van = (vanilla ?? "").TrimEnd();
            if (pov.Length > van.Length && pov.StartsWith(van)) povSection = pov.Substring(van.Length);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Item tooltip: " + e.Message); }

        var sb = new StringBuilder();
        // Trims newlines and spaces, drops empty parts, and puts a form-feed character between
        // consecutive sections, never before the first.
        void Add(string part) { part = (part ?? "").Trim('\n', ' '); if (part.Length == 0) return; if (sb.Length > 0) sb.Append('\f'); sb.Append(part); }
        Add(stats.ToString());
        Add(povSection);
        Add(notes.ToString());
        Add(meta.ToString());
        if (desc.Length > 0) Add("<align=center><i><color=#b8ad97>“" + desc + "”</color></i></align>");
        if (hints.Length > 0) Add("<align=center><color=#8a8478>" + hints + "</color></align>");
        // Weight goes in as a separate "Weight 2.5" argument, or null when no weight line was
        // found.
        UiTooltip.Show(name, sb.ToString(), type, it.m_quality, it.m_shared.m_maxQuality, weight.Length > 0 ? "Weight " + weight : null);
    }

    /// <summary>
    /// Values of 0.5 or less are dropped; 12.6 slash becomes "13 slash".
    /// </summary>
    static void AddDamage(float v, string n, List<string> p) { if (v > 0.5f) p.Add(string.Format("{0:0} {1}", v, n)); }

    /// <summary>
    /// The label is tinted with Label and followed by two spaces, the value and a newline.
    /// </summary>
    static string Row(string label, string value) => "<color=" + Label + ">" + label + "</color>  " + value + "\n";

    /// <summary>
    /// Rows depend on type: weapons and bows get damage, stamina and block; shields get block and
    /// parry; every other type gets armor and resists. Movement and durability appear where they
    /// apply, and weight always appears. The highlighted lines from the full text come last.
    /// </summary>
    static string Summary(ItemDrop.ItemData it, string full)
    {
        var sb = new StringBuilder();
        var s = it.m_shared;
        var t = s.m_itemType;
        int q = it.m_quality;
        float w = it.m_worldLevel;

        if (t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
        {
            var d = it.GetDamage(q, w);
            var parts = new List<string>();
            AddDamage(d.m_blunt, "blunt", parts); AddDamage(d.m_slash, "slash", parts); AddDamage(d.m_pierce, "pierce", parts);
            AddDamage(d.m_fire, "fire", parts); AddDamage(d.m_frost, "frost", parts); AddDamage(d.m_lightning, "lightning", parts);
            AddDamage(d.m_poison, "poison", parts); AddDamage(d.m_spirit, "spirit", parts);
            // For example "25 slash, 10 fire".
            if (parts.Count > 0) sb.Append(Row("Damage", string.Join(", ", parts)));
            if (s.m_attack != null && s.m_attack.m_attackStamina > 0) sb.Append(Row("Stamina", string.Format("{0:0} per attack", s.m_attack.m_attackStamina)));
        }
        if (t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow)
        {
            float power = it.GetBaseBlockPower(q);
            if (power > 0.5f) sb.Append(Row("Block", string.Format("{0:0}", power)));
            // Shows at most one decimal: 1.5 gives "x1.5" and 2 gives "x2".
            if (t == ItemDrop.ItemData.ItemType.Shield && s.m_timedBlockBonus > 1f) sb.Append(Row("Parry", string.Format("x{0:0.#}", s.m_timedBlockBonus)));
        }
        // The exact complement of the weapon and shield set; since Show only calls Summary for
        // gear, this means the four armor slots.
        if (t != ItemDrop.ItemData.ItemType.Shield && t != ItemDrop.ItemData.ItemType.OneHandedWeapon && t != ItemDrop.ItemData.ItemType.TwoHandedWeapon && t != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft && t != ItemDrop.ItemData.ItemType.Bow)
        {
            sb.Append(Row("Armor", string.Format("{0:0}", it.GetArmor(q, w))));
            var mods = new List<string>();
            if (s.m_damageModifiers != null)
                foreach (var m in s.m_damageModifiers)
                    if (m.m_modifier != HitData.DamageModifier.Normal && m.m_modifier != HitData.DamageModifier.Ignore)
                        mods.Add(string.Format("{0} to {1}", m.m_modifier, m.m_type).Replace("VeryResistant", "Very resistant").Replace("VeryWeak", "Very weak").Replace("SlightlyResistant", "Slightly resistant").Replace("SlightlyWeak", "Slightly weak").ToLowerInvariant());
            if (mods.Count > 0) sb.Append(Row("Resists", string.Join(", ", mods)));
        }
        // The 0.001 threshold skips float noise; -0.05 gives "-5%" and 0.1 gives "+10%".
        if (Mathf.Abs(s.m_movementModifier) > 0.001f) sb.Append(Row("Movement", string.Format("{0:+0;-0}%", s.m_movementModifier * 100f)));
        // Both values are rounded up, so 99.2 of 200 reads "100/200".
        if (s.m_useDurability) sb.Append(Row("Durability", string.Format("{0}/{1}", Mathf.CeilToInt(it.m_durability), Mathf.CeilToInt(it.GetMaxDurability()))));
        sb.Append(Row("Weight", string.Format("{0:0.#}", it.GetWeight(-1))));

        // Keep the highlighted extra lines from the vanilla text, one per line.
        var extra = new List<string>();
        string[] lines = full.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Lines carrying that color are kept. A line with "With your stats" also keeps the
            // line after it, and ++i stops that line from being checked again.
            if (!lines[i].Contains("#f0c070")) continue;
            extra.Add(lines[i].Trim());
            if (lines[i].Contains("With your stats") && i + 1 < lines.Length) extra.Add(lines[++i].Trim());
        }
        if (extra.Count > 0) sb.Append("\n").Append(string.Join("\n", extra));
        // Removes the newline left by the last row.
        return sb.ToString().TrimEnd();
    }
}
