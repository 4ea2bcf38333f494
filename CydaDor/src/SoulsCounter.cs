/*
 * Reads rune, craft-rune and flask counts from another mod's static properties through reflection
 * on every tick and shows them either as a stack of banner rows or, in the Runeheim look, as a 2x2
 * grid of chips. Look finds the property handles once and keeps them in static fields. SoulsLoaded
 * gates the element on two of those handles and on combat-only mode. Build picks the layout and
 * resets the rune baselines. Tick reads every value through L and banks any rise into a fading
 * gain, then either hands off to TickChips or places and fills the rows; a non-null chips array is
 * what selects the chip path. HideVanilla finds the other mod's HUD under Jotunn's front GUI and
 * hides or restores it.
 */
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Runes and flasks banner — runes, craft runes, flask charges, eitr charges, read from Runeheim
    // Souls when it is loaded (through reflection, every value optional). Eitr hides while flasks
    // are off or there are no eitr charges, flasks while Souls' Flasks is off. While this banner
    // is up, Souls' own HUD is taken down.
    public class SoulsCounter : UiElement
    {
        // culture pinned — the grouping stays the same on every system
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        private static readonly Color Crimson = new Color(0.88f, 0.44f, 0.37f);
        private static readonly Color Eitr = new Color(0.5f, 0.66f, 0.91f);
        private static readonly Color CraftBlue = new Color(0.56f, 0.72f, 0.93f);

        /// <summary>
        /// Step is the row height plus a 5px gap (32 + 5 = 37), so a stack of n rows measures n *
        /// 37 - 5 with the trailing gap trimmed.
        /// </summary>
        private const float W = 230f, H = 32f, Step = 37f;
        /// <summary>
        /// Seconds a gain stays shown. Because alpha is the timer clamped to 0..1, the gain stays
        /// fully lit for the first 1.5s and fades over the last second.
        /// </summary>
        private const float GainTime = 2.5f;
        private BannerRow flask, eitr, runes, craft;
        private long lastRunes = -1, lastCraft = -1; // -1 unread — first edge after a login stays silent
        private long gainRunes, gainCraft;           // the banked gain, a run of merged boons
        /// <summary>
        /// These count down every tick and go negative once expired; they are only ever compared
        /// against zero.
        /// </summary>
        private float runesTimer, craftTimer;
        /// <summary>
        /// Cached once found, so the transform search stops after the first hit.
        /// </summary>
        private Transform soulsHud;

        /// <summary>
        /// Null in banner mode; Tick takes the chip path only when this is set.
        /// </summary>
        private Chip[] chips;
        /// <summary>
        /// ChipRow is ChipH plus ChipGap (34 + 10 = 44), the vertical offset of the upper row.
        /// </summary>
        private const float ChipW = 132f, ChipH = 34f, ChipGap = 10f, ChipRow = 44f;

        private class Chip
        {
            public RectTransform Root;
            public Image Icon;
            public TMP_Text Value;
            public TMP_Text Gain;
            public string Name;
        }

        public override string Title => "Runes and flasks";

        private static bool looked;
        private static PropertyInfo pRunes, pCraft;          // SoulsData
        private static PropertyInfo pLeft, pMax;             // Flask
        private static PropertyInfo pEitrLeft, pEitrMax;     // Flask
        private static PropertyInfo pFlasksOn;               // Flask
        private static bool? combatOnly;

        // looked for, not referenced — the plugin only soft-depends on Souls
        private static void Look()
        {
            if (looked) return;
            // Set before the search, so a search that finds nothing is not retried and every
            // handle stays null for the rest of the process.
            looked = true;
            // The first assembly holding both types wins; the remaining assemblies are not
            // checked.
            foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                System.Type souls = a.GetType("RuneheimSouls.SoulsData");
                System.Type flask = a.GetType("RuneheimSouls.Flask");
                if (souls == null || flask == null) continue;
                // Any property missing by name comes back null, and L turns a null handle into 0.
                pRunes = souls.GetProperty("Runes", BindingFlags.Public | BindingFlags.Static);
                pCraft = souls.GetProperty("CraftRunes", BindingFlags.Public | BindingFlags.Static);
                pLeft = flask.GetProperty("Left", BindingFlags.Public | BindingFlags.Static);
                pMax = flask.GetProperty("MaxCharges", BindingFlags.Public | BindingFlags.Static);
                pEitrLeft = flask.GetProperty("EitrLeft", BindingFlags.Public | BindingFlags.Static);
                pEitrMax = flask.GetProperty("MaxEitrCharges", BindingFlags.Public | BindingFlags.Static);
                pFlasksOn = flask.GetProperty("Enabled", BindingFlags.Public | BindingFlags.Static);
                Plugin.Log.LogInfo("Runes and flasks counter linked to Runeheim Souls");
                return;
            }
        }

        /// <summary>
        /// Only the runes and flask-left handles are required; craft, max and eitr handles may be
        /// absent.
        /// </summary>
        public static bool SoulsLoaded { get { Look(); return pRunes != null && pLeft != null && !SoulsCombatOnly; } }

        // Souls' combat-only mode, read once
        public static bool SoulsCombatOnly
        {
            get
            {
                // Computed once and cached, so a later change of Souls' combat-only setting is not
                // seen.
                if (combatOnly.HasValue) return combatOnly.Value;
                foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    System.Type t = a.GetType("RuneheimSouls.CombatOnly");
                    if (t == null) continue;
                    // A missing property or a non-bool value gives false through
                    // GetValueOrDefault, and a throwing getter also gives false.
                    try { combatOnly = (t.GetProperty("Active", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as bool?).GetValueOrDefault(); }
                    catch { combatOnly = false; }
                    return combatOnly.Value;
                }
                // No assembly defines the type, so false is cached.
                combatOnly = false;
                return false;
            }
        }

        /// <summary>
        /// Converts whatever numeric the property returns to long. A null handle or any exception
        /// during the read gives 0.
        /// </summary>
        private static long L(PropertyInfo p)
        {
            try { return p == null ? 0 : System.Convert.ToInt64(p.GetValue(null)); }
            catch { return 0; }
        }

        /// <summary>
        /// Also hidden while the large map is open.
        /// </summary>
        protected override bool ShouldShow => base.ShouldShow && SoulsLoaded &&
            (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large);

        protected override bool LayoutByLook => true;

        protected override void Build()
        {
            // Cleared first, so a rebuild into banner mode does not leave Tick on the chip path.
            chips = null;
            if (RuneheimLook) { BuildChips(); return; }
            // 4 * 37 - 5 = 143 high. Tick resizes this on every tick to match the rows actually
            // shown.
            Rect.sizeDelta = new Vector2(W, 4 * Step - 5f); // the fullest stack: runes, craft, flask, eitr
            flask = Row(IconSkin.Get("rh_flask"), "Flask");
            eitr = Row(IconSkin.Get("rh_flask_eitr"), "Eitr flask");
            runes = Row(IconSkin.Get("rh_runes"), "Runes");
            craft = Row(IconSkin.Get("rh_craftrunes"), "Craft runes");
            flask.Value.color = Crimson;
            eitr.Value.color = Eitr;
            craft.Value.color = CraftBlue;
            // With -1 the first Tick only records the current totals, so the running balance is
            // not shown as a gain.
            lastRunes = lastCraft = -1; // rebuilt banners need the baseline again
        }

        // a two-line banner: icon, name, value and the run
        private BannerRow Row(Sprite icon, string name)
        {
            BannerRow row = BannerRow.Create(Rect, W, H, BannerRow.Kind.Status);
            RectTransform rt = (RectTransform)row.transform;
            // Bottom-left anchoring makes Place's y a distance from the banner's bottom edge.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
            row.Icon.sprite = icon;
            row.Icon.enabled = icon != null;
            row.Name.text = name;
            return row;
        }

        protected override void ApplyTheme() { }

        // ---- Runeheim Look: a grid of chips, one per counter (each over its own plate,
        //      the gain above it) ----

        private void BuildChips()
        {
            // 2 * 132 + 10 = 274 wide, 2 * 44 = 88 high.
            Rect.sizeDelta = new Vector2(2 * ChipW + ChipGap, 2 * ChipRow); // the 2x2 grid, 10px apart
            chips = new[]
            {
                MakeChip("rh_flask", "Flask"),
                MakeChip("rh_flask_eitr", "Eitr flask"),
                MakeChip("rh_runes", "Runes"),
                MakeChip("rh_craftrunes", "Craft runes"),
            };
            // TickChips relies on this order: 0 flask, 1 eitr, 2 runes, 3 craft.
            chips[0].Value.color = Crimson;
            chips[1].Value.color = Eitr;
            chips[2].Value.color = UiStyle.Hover;
            chips[3].Value.color = CraftBlue;
            lastRunes = lastCraft = -1; // rebuilt HUDs need the baseline again
        }

        private Chip MakeChip(string icon, string name)
        {
            Chip c = new Chip { Name = name };
            c.Root = RuneHudParts.Chip(Rect, "Chip " + name, ChipW, ChipH);
            c.Root.pivot = c.Root.anchorMax = c.Root.anchorMin = new Vector2(0f, 0f);
            Image tap = c.Root.gameObject.AddComponent<Image>(); // the whole pill takes the pointer, icon and all
            tap.color = Color.clear;
            tap.raycastTarget = true;
            c.Icon = UiUtil.NewImage("Icon", c.Root, Color.white);
            c.Icon.raycastTarget = false;
            c.Icon.preserveAspect = true;
            c.Icon.sprite = IconSkin.Get(icon);
            c.Icon.enabled = c.Icon.sprite != null;
            RectTransform ri = c.Icon.rectTransform;
            ri.pivot = new Vector2(0f, 0.5f);
            ri.anchorMin = ri.anchorMax = new Vector2(0f, 0.5f);
            ri.sizeDelta = new Vector2(26f, 26f);
            // The icon spans x = 8..34, which is why the value text starts at ChipH (34).
            ri.anchoredPosition = new Vector2(8f, 0f);
            c.Value = UiUtil.NewText("Value", c.Root, 16, UiStyle.Rest, TextAnchor.MiddleRight, Vector2.zero, true);
            RectTransform rv = c.Value.rectTransform;
            rv.anchorMin = Vector2.zero; rv.anchorMax = Vector2.one;
            rv.offsetMin = new Vector2(ChipH, 0f); rv.offsetMax = new Vector2(-14f, 0f); // clear of the icon, and off the rim
            c.Value.alignment = TextAlignmentOptions.MidlineRight;
            c.Value.textWrappingMode = TextWrappingModes.NoWrap;
            c.Value.raycastTarget = false;
            c.Gain = UiUtil.NewText("Gain", c.Root, 13, UiStyle.Hover, TextAnchor.LowerCenter, new Vector2(ChipW, 18f), true);
            RectTransform rg = c.Gain.rectTransform;
            rg.anchorMax = rg.anchorMin = new Vector2(0.5f, 1f);
            // Pivoted at its bottom and anchored to the chip's top edge, so the gain sits 2px
            // above the plate.
            rg.pivot = new Vector2(0.5f, 0f); rg.anchoredPosition = new Vector2(0f, 2f);
            c.Gain.alignment = TextAlignmentOptions.Bottom;
            c.Gain.raycastTarget = false;
            c.Gain.text = "";
            return c;
        }

        private void TickChips(long left, long max, long eLeft, long eMax, long rn, long cr)
        {
            // A missing Enabled property counts as on.
            bool flasksOn = pFlasksOn == null || (bool)pFlasksOn.GetValue(null);
            // Eitr needs flasks on and a positive maximum.
            bool eitrOn = flasksOn && eMax > 0;
            // 2x2 grid, 10px gaps — runes and craft at the bottom, flasks above them
            chips[2].Root.anchoredPosition = new Vector2(0f, 0f);
            chips[3].Root.anchoredPosition = new Vector2(ChipW + ChipGap, 0f);
            chips[0].Root.anchoredPosition = new Vector2(0f, ChipRow);
            chips[1].Root.anchoredPosition = new Vector2(ChipW + ChipGap, ChipRow);
            if (chips[0].Root.gameObject.activeSelf != flasksOn) chips[0].Root.gameObject.SetActive(flasksOn);
            if (chips[1].Root.gameObject.activeSelf != eitrOn) chips[1].Root.gameObject.SetActive(eitrOn);
            // With flasks on, the height is 44 + 34 = 78; with flasks off, only the bottom row
            // remains (34).
            Rect.sizeDelta = new Vector2(2 * ChipW + ChipGap, flasksOn ? ChipRow + ChipH : ChipH);
            // The value turns grey when no charges are left.
            SetChip(chips[0], left + " / " + max, left > 0 ? Crimson : new Color(0.5f, 0.5f, 0.5f), 0f, 0);
            if (eitrOn) SetChip(chips[1], eLeft + " / " + eMax, eLeft > 0 ? Eitr : new Color(0.5f, 0.5f, 0.5f), 0f, 0);
            SetChip(chips[2], rn.ToString("N0", Ci), UiStyle.Hover, runesTimer, gainRunes);
            SetChip(chips[3], cr.ToString("N0", Ci), CraftBlue, craftTimer, gainCraft);
            // Only active chips raise their tooltip, so a hidden eitr chip stays silent.
            foreach (Chip c in chips)
                if (c.Root.gameObject.activeSelf && UiUtil.Hovered(c.Root)) UiTooltip.Show(c.Name, "");
        }

        private static void SetChip(Chip c, string value, Color colour, float timer, long gain)
        {
            if (c.Value.text != value) c.Value.text = value;
            if (c.Value.color != colour) c.Value.color = colour;
            // Shown only while the timer runs and something was gained.
            string gt = timer > 0f && gain > 0 ? "+" + gain.ToString("N0", Ci) : "";
            if (c.Gain.text != gt) c.Gain.text = gt;
            // Alpha tracks the remaining time clamped to 0..1, e.g. 0.4s left gives alpha 0.4.
            if (gt.Length > 0) { Color g = c.Gain.color; g.a = Mathf.Clamp01(timer); c.Gain.color = g; }
        }

        protected override void Tick()
        {
            long left = L(pLeft), max = L(pMax), eLeft = L(pEitrLeft), eMax = L(pEitrMax);
            long rn = L(pRunes), cr = L(pCraft);
            // A rise while the timer still runs is added to the banked gain, otherwise counting
            // starts fresh. Example: 100 to 150 banks 50 with 2.5s; a second later 150 to 170
            // makes it 70 and restarts the 2.5s. A drop (spending) only moves the baseline.
            if (lastRunes >= 0 && rn > lastRunes) { gainRunes = (runesTimer > 0f ? gainRunes : 0) + (rn - lastRunes); runesTimer = GainTime; }
            if (lastCraft >= 0 && cr > lastCraft) { gainCraft = (craftTimer > 0f ? gainCraft : 0) + (cr - lastCraft); craftTimer = GainTime; }
            lastRunes = rn; lastCraft = cr;
            // Counted down after any restart, so a fresh gain shows 2.5 minus this frame's delta.
            runesTimer -= Time.deltaTime; craftTimer -= Time.deltaTime;
            // Chip mode returns here and leaves the banner rows untouched.
            if (chips != null) { TickChips(left, max, eLeft, eMax, rn, cr); return; }
            bool flasksOn = pFlasksOn == null || (bool)pFlasksOn.GetValue(null);
            bool eitrOn = flasksOn && eMax > 0;
            // bottom-up: craft, runes, eitr, flask — eitr slots between runes and flask
            float y = 0f;
            Place(craft, ref y);
            Place(runes, ref y);
            if (eitr.gameObject.activeSelf != eitrOn) eitr.gameObject.SetActive(eitrOn);
            if (eitrOn) Place(eitr, ref y);
            if (flask.gameObject.activeSelf != flasksOn) flask.gameObject.SetActive(flasksOn);
            if (flasksOn) Place(flask, ref y);
            Rect.sizeDelta = new Vector2(W, y - 5f);
            // A zero maximum gives an empty run instead of a division by zero; 2 of 3 gives about
            // 0.667.
            Set(flask, left + " / " + max, max > 0 ? (float)left / max : 0f, left > 0 ? Crimson : new Color(0.5f, 0.5f, 0.5f));
            // eitrOn implies eMax > 0, so the divisor is non-zero.
            if (eitrOn) Set(eitr, eLeft + " / " + eMax, (float)eLeft / eMax, eLeft > 0 ? Eitr : new Color(0.5f, 0.5f, 0.5f));
            // A null colour leaves the colours set in Build in place.
            Set(runes, rn.ToString("N0", Ci), 1f, null);
            Set(craft, cr.ToString("N0", Ci), 1f, null);
            Gain(runes, "Runes", runesTimer, gainRunes, "#e8c46a");
            Gain(craft, "Craft runes", craftTimer, gainCraft, "#9cc0f0");
        }

        private static void Place(BannerRow b, ref float y)
        {
            ((RectTransform)b.transform).anchoredPosition = new Vector2(0f, y);
            y += Step;
        }

        private static void Set(BannerRow b, string value, float run, Color? colour)
        {
            if (b.Value.text != value) b.Value.text = value;
            if (colour.HasValue && b.Value.color != colour.Value) b.Value.color = colour.Value;
            b.SetRun(run);
        }

        // the gained amount, lit up and coloured, fading as the run runs out
        private static void Gain(BannerRow b, string name, float timer, long amount, string hex)
        {
            // The alpha byte is appended to the six-digit hex to form an RGBA rich-text colour.
            string t = timer > 0f
                ? name + "  <color=" + hex + Alpha(timer) + ">+" + amount.ToString("N0", Ci) + "</color>"
                : name;
            if (b.Name.text != t) b.Name.text = t;
        }

        /// <summary>
        /// Two hex digits from the clamped timer, e.g. 0.25 gives 63.75, which rounds to 64 and
        /// formats as "40"; any timer of 1 or more gives "FF".
        /// </summary>
        private static string Alpha(float timer) =>
            Mathf.RoundToInt(Mathf.Clamp01(timer) * 255f).ToString("X2");

        // Souls' own HUD carries runes and flasks itself — only take it down when
        // that HUD is actually there
        protected override void HideVanilla(bool on)
        {
            // Searched again on each call until found; after that the cached transform is reused.
            if (soulsHud == null && Jotunn.Managers.GUIManager.CustomGUIFront != null)
                soulsHud = Jotunn.Managers.GUIManager.CustomGUIFront.transform.Find("RuneheimSouls_Hud");
            // Reads as on || (plugin, element and Souls all enabled), and then requires that the
            // HUD was found; in every other case, including a HUD that is not there, it restores.
            if ((on || Plugin.Enabled.Value && Enabled.Value && SoulsLoaded) && soulsHud != null)
                VanillaHider.Hide("Souls counter", () => soulsHud as RectTransform);
            else VanillaHider.Restore("Souls counter");
        }
    }
}
