/*
 * Shows a card next to the hover tooltip that compares a hovered weapon, shield, armor piece, tool
 * or torch with the item the local player has in the same slot. Show finds the worn item through
 * Equipped, creates the single card under UiRoot the first time, then calls Fill. Fill builds the
 * rows through Stats, drops the ones that barely differ, and lays them out from a pool of text
 * quadruples that only grows. It rebuilds the window frame when the size changes, then places the
 * card beside the tooltip. Callers must call Show every frame, because LateUpdate hides the card
 * once a frame passes without one.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using RuneheimCore;
namespace CydaDor
{
    /// <summary>
    /// While a weapon, shield or armor piece is hovered, shows its stats against the one
    /// EQUIPPED in that slot, beside the hover tooltip.
    /// </summary>
    public class CompareTip : MonoBehaviour
    {
        /// <summary>
        /// One comparison row. Have is the equipped item's value and Got is the hovered item's
        /// value.
        /// </summary>
        public struct Stat
        {
            public string  Name;
            public float   Have;
            public float   Got;
            public bool    LowerIsBetter;
            /// <summary>
            /// A .NET custom numeric format string, applied to both Have and Got.
            /// </summary>
            public string  Fmt;
            // Set for categorical rows, such as damage-type resists. When set these win
            // outright; Have/Got/LowerIsBetter are ignored.
            public string  HaveText;
            public string  GotText;
            /// <summary>
            /// Sign of the change for categorical rows: +1 means the hovered item is better, -1
            /// means worse, 0 means the same, and Fill drops rows with 0.
            /// </summary>
            public int     Better;
            public bool    Wraps;   // the TEXT names the row: let it wrap, and let the height
        }                           // be the text's.

        static CompareTip instance;

        RectTransform   rt;
        RectTransform   frame;
        TMP_Text        title;
        TMP_Text        sub;
        TMP_Text        none;
        /// <summary>
        /// Size the frame was last built at, so Fill rebuilds the window art only when this size
        /// changes.
        /// </summary>
        Vector2         builtSize;
        /// <summary>
        /// Pooled text columns for each row: name, equipped value, arrow and hovered value. Rows
        /// beyond the current stat count stay hidden.
        /// </summary>
        readonly List<(TMP_Text n, TMP_Text have, TMP_Text to, TMP_Text got)> rows = new List<(TMP_Text, TMP_Text, TMP_Text, TMP_Text)>();

        const float P = 18f, RowH = 24f;

        // Wider when the PathOfValheiman bridge adds its own rows.
        static float W => PovBridge.Present ? 470f : 400f;
        // Value and arrow column widths.
        const float ValW = 86f, ArrowW = 26f;

        /// <summary>
        /// True while left Alt is held, read fresh on each access.
        /// </summary>
        public static bool Held => Input.GetKey(KeyCode.LeftAlt);

        /// <summary>
        /// Accessors for the Humanoid equipment fields named in each call, used by Equipped to read
        /// what the local player wears.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Right    = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Left     = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet   = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest    = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_chestItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs     = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_legItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility  = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        /// <summary>Which slot this item would occupy, and what is in it now.</summary>
        public static ItemDrop.ItemData Equipped(ItemDrop.ItemData it)
        {
            Player p = Player.m_localPlayer;
            // With no local player or no item there is nothing to compare.
            if (p == null || it == null) return null;

            ItemDrop.ItemData worn=null;
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // All hand-held types are compared with the right-hand item. Only a bow falls
                    // back to the left hand when the right hand is empty.
                    worn = Right(p) ?? (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? Left(p) : null);
                    break;
                case ItemDrop.ItemData.ItemType.Shield:          worn = Left(p);     break;
                case ItemDrop.ItemData.ItemType.Helmet:          worn = Helmet(p);   break;
                case ItemDrop.ItemData.ItemType.Chest:           worn = Chest(p);    break;
                case ItemDrop.ItemData.ItemType.Legs:            worn = Legs(p);     break;
                case ItemDrop.ItemData.ItemType.Shoulder:        worn = Shoulder(p); break;
                case ItemDrop.ItemData.ItemType.Utility:         worn = Utility(p);  break;
                // Other item types get no comparison.
                default: return null;
            }
            // Hovering the very item that is worn returns null, so an item is never compared with
            // itself.
            return ReferenceEquals(worn, it) ? null : worn;
        }

        /// <summary>
        /// True only when a different item sits in the slot the hovered item would take.
        /// </summary>
        public static bool Comparable(ItemDrop.ItemData it) => Equipped(it) != null;

        public static void Show(ItemDrop.ItemData hovered)
        {
            ItemDrop.ItemData eq = Equipped(hovered);
            // Does nothing for unsupported types, an empty slot, the worn item itself, or when
            // UiRoot does not exist yet.
            if (eq == null || UiRoot.Instance == null) return;
            if (instance == null) Create();
            instance.Fill(hovered, eq);
        }

        static void Create()
        {
            RectTransform r = UiUtil.NewRect("CydaDor_Compare", UiRoot.Instance.transform);
            Canvas c = r.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true; c.sortingOrder = 32001;     // over the hover tip.
            instance = r.gameObject.AddComponent<CompareTip>();
            instance.rt = r;
            // With both anchors at the parent's bottom-left and the pivot at top-right,
            // anchoredPosition is the card's top-right corner in pixels from the parent's
            // bottom-left. PlaceBesideTooltip relies on this.
            r.anchorMin = r.anchorMax = Vector2.zero;             // positioned in pixels
            r.pivot     = new Vector2(1f, 1f);

            instance.frame = UiUtil.NewRect("Frame", r);
            UiUtil.Stretch(instance.frame, 0f);

            instance.title = Text(r, 15, UiStyle.Hover, true); instance.title.characterSpacing = 4;
            instance.sub   = Text(r, 13, UiStyle.Muted, false);
            Place(instance.title.rectTransform, P, P, W - 2 * P, 20f);
            Place(instance.sub.rectTransform,   P, 40f, W - 2 * P, 18f);

            // Placeholder row, shown and placed by Fill only when no stat differs.
            instance.none = Text(r, 15, UiStyle.Muted, false); instance.none.text = "No differences.";
        }

        static TMP_Text Text(RectTransform parent, int size, Color c, bool heading)
        {
            TMP_Text t = UiUtil.NewText("T", parent, size, c, TextAnchor.UpperLeft, Vector2.zero, heading);
            t.textWrappingMode = TextWrappingModes.NoWrap;     // value columns must line up.
            return t;
        }

        // Top-left anchored and pivoted: x, y are the offset of the top-left corner.
        static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta        = new Vector2(w, h);
        }

        /// <summary>
        /// Hand-held types, shields included, whose attack, draw, block and parry stats are
        /// compared only when both items are one of these.
        /// </summary>
        static bool Wielded(ItemDrop.ItemData.ItemType t) => t == ItemDrop.ItemData.ItemType.OneHandedWeapon
            || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield
            || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Torch;

        /// <summary>
        /// Colours for the hovered value: green when it improves on the equipped one, red when it
        /// does not.
        /// </summary>
        static readonly Color Better = Theme.Hex("#7fd36a"), Worse = Theme.Hex("#ef6a5c");

        /// <summary>
        /// Orders modifiers from worst to best. Normal and any value not listed rank 3, between
        /// weak and resistant, so the difference in rank gives the direction of change.
        /// </summary>
        static int Rank(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.VeryWeak:          return 0;   // bad
                case HitData.DamageModifier.Weak:              return 1;
                case HitData.DamageModifier.SlightlyWeak:      return 2;
                case HitData.DamageModifier.SlightlyResistant: return 4;   // good
                case HitData.DamageModifier.Resistant:         return 5;
                case HitData.DamageModifier.VeryResistant:     return 6;
                case HitData.DamageModifier.Immune:            return 7;
                default:                                       return 3;
            }
        }

        // Splits an enum name into lower-case words: "VeryWeak" becomes "very weak".
        static string Pretty(string s) => System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();

        static string Short(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.VeryWeak:          return "very weak";
                case HitData.DamageModifier.Weak:              return "weak";
                case HitData.DamageModifier.SlightlyWeak:      return "bit weak";
                case HitData.DamageModifier.SlightlyResistant: return "bit resist";
                case HitData.DamageModifier.Resistant:         return "resist";
                case HitData.DamageModifier.VeryResistant:     return "very resist";
                case HitData.DamageModifier.Immune:            return "immune";
                default:                                       return "normal";
            }
        }

        /// <summary>
        /// Upper-cases only the first character. An empty string is returned unchanged.
        /// </summary>
        static string Cap(string s) => s.Length > 0 ? s.Substring(0,1).ToUpperInvariant() + s.Substring(1) : s;

        /// <summary>
        /// Builds every candidate row with the equipped item as Have and the hovered item as Got,
        /// in display order: damage, hand-held stats, armor, durability, weight, modifiers,
        /// resists, then bridge rows.
        /// </summary>
        static List<Stat> Stats(ItemDrop.ItemData eq, ItemDrop.ItemData it)
        {
            List<Stat> list = new List<Stat>();

            // Drops a row only when both values are within 0.001 of zero. For example, two items
            // with no pierce damage produce no Pierce row, while 0 against 12 still does.
            void Add(string n,float a,float b,bool lower=false,string fmt="0"){if(Mathf.Abs(a)>0.001f||Mathf.Abs(b)>0.001f)list.Add(new Stat{Name=n,Have=a,Got=b,LowerIsBetter=lower,Fmt=fmt});}
            // The quoted % in the format is literal, so fractions are scaled here: a movement
            // modifier of -0.05 shows as -5%.
            void AddPct(string n,float a,float b,bool lower=false){Add(n,a*100f,b*100f,lower,"0'%'");}

            ItemDrop.ItemData.SharedData e = eq.m_shared, h = it.m_shared;
            HitData.DamageTypes de = eq.GetDamage(), dh = it.GetDamage();
            Add("Blunt",   de.m_blunt,   dh.m_blunt,   false,"0");
            Add("Slash",   de.m_slash,   dh.m_slash,   false,"0");
            Add("Pierce",  de.m_pierce,  dh.m_pierce,  false,"0");
            Add("Chop",    de.m_chop,    dh.m_chop,    false,"0");
            Add("Pickaxe", de.m_pickaxe, dh.m_pickaxe, false,"0");
            Add("Fire",      de.m_fire,      dh.m_fire,      false,"0");
            Add("Frost",     de.m_frost,     dh.m_frost,     false,"0");
            Add("Lightning", de.m_lightning, dh.m_lightning, false,"0");
            Add("Poison",    de.m_poison,    dh.m_poison,    false,"0");
            Add("Spirit",    de.m_spirit,    dh.m_spirit,    false,"0");

            if (Wielded(e.m_itemType) && Wielded(h.m_itemType))
            {
                // Attack cost rows need both items to have a primary attack; the heavy attack row
                // needs both to have a secondary one.
                if (e.m_attack != null && h.m_attack != null)
                {
                    // What a swing COSTS: lower wins.
                    Add("Attack stamina",       e.m_attack.m_attackStamina,       h.m_attack.m_attackStamina,       true, "0.#");
                    Add("Attack eitr",          e.m_attack.m_attackEitr,          h.m_attack.m_attackEitr,          true, "0.#");
                    Add("Attack health",        e.m_attack.m_attackHealth,        h.m_attack.m_attackHealth,        true, "0.#");
                }
                if (e.m_secondaryAttack != null && h.m_secondaryAttack != null)
                    Add("Heavy attack stamina", e.m_secondaryAttack.m_attackStamina, h.m_secondaryAttack.m_attackStamina, true, "0.#");
                Add("Draw stamina",   eq.GetDrawStaminaDrain(), it.GetDrawStaminaDrain(), true, "0.#");
                Add("Reload time",    eq.GetWeaponLoadingTime(), it.GetWeaponLoadingTime(), true, "0.0's'");
                Add("Knockback",      e.m_attackForce,        h.m_attackForce,        false, "0");
                Add("Backstab",       e.m_backstabBonus,      h.m_backstabBonus,      false, "0.#'x'");
                Add("Block",          eq.GetBaseBlockPower(), it.GetBaseBlockPower(), false, "0");
                Add("Block force",    eq.GetDeflectionForce(),it.GetDeflectionForce(),false, "0");
                Add("Parry bonus",    e.m_timedBlockBonus,  h.m_timedBlockBonus,  false, "0.#'x'");
            }
            Add("Armor",      eq.GetArmor(),         it.GetArmor(),         false, "0");
            Add("Durability", eq.GetMaxDurability(), it.GetMaxDurability(), false, "0");
            Add("Weight",     eq.GetWeight(-1),      it.GetWeight(-1),      true,  "0.0");

            // The stamina-use modifiers cost more as they grow, so lower wins there.
            AddPct("Movement",          e.m_movementModifier,          h.m_movementModifier,          false);
            AddPct("Eitr regen",        e.m_eitrRegenModifier,         h.m_eitrRegenModifier,         false);
            AddPct("Heat resistance",   e.m_heatResistanceModifier,    h.m_heatResistanceModifier,    false);
            Add("Max adrenaline",       e.m_maxAdrenaline,             h.m_maxAdrenaline,             false,"0");
            AddPct("Attack stamina use",e.m_attackStaminaModifier,     h.m_attackStaminaModifier,     true);
            AddPct("Block stamina use", e.m_blockStaminaModifier,      h.m_blockStaminaModifier,      true);
            AddPct("Dodge stamina use", e.m_dodgeStaminaModifier,      h.m_dodgeStaminaModifier,      true);
            AddPct("Jump stamina use",  e.m_jumpStaminaModifier,       h.m_jumpStaminaModifier,       true);
            AddPct("Run stamina use",   e.m_runStaminaModifier,        h.m_runStaminaModifier,        true);
            AddPct("Sneak stamina use", e.m_sneakStaminaModifier,      h.m_sneakStaminaModifier,      true);
            AddPct("Swim stamina use",  e.m_swimStaminaModifier,       h.m_swimStaminaModifier,       true);
            AddPct("Home items stamina use", e.m_homeItemsStaminaModifier, h.m_homeItemsStaminaModifier, true);

            // Resistances are categorical, not numbers: weak is worse, resistant is better, and
            // the row says which way. A type that is normal on BOTH items is dropped.
            List<HitData.DamageType> types = new List<HitData.DamageType>();
            // Collects each damage type that either item modifies, once, in first-seen order.
            foreach (HitData.DamageModPair p in e.m_damageModifiers) if (!types.Contains(p.m_type)) types.Add(p.m_type);
            foreach (HitData.DamageModPair p in h.m_damageModifiers) if (!types.Contains(p.m_type)) types.Add(p.m_type);
            foreach (HitData.DamageType t in types)
            {
                HitData.DamageModifier em = HitData.DamageModifier.Normal, hm = HitData.DamageModifier.Normal;
                // When an item lists one type more than once, the last pair wins. A type the item
                // does not list stays Normal.
                foreach (HitData.DamageModPair p in e.m_damageModifiers) if (p.m_type == t) em = p.m_modifier;
                foreach (HitData.DamageModPair p in h.m_damageModifiers) if (p.m_type == t) hm = p.m_modifier;
                // Drops a type only when both sides rank as Normal. Equal non-normal pairs pass
                // here but get Better 0 and are removed by Fill's filter.
                if (Rank(em) == Rank(hm) && Rank(hm) == Rank(HitData.DamageModifier.Normal)) continue;
                list.Add(new Stat{ Name = Cap(Pretty(t.ToString())) + " resist",
                    HaveText = Short(em), GotText = Short(hm), Better = Math.Sign(Rank(hm) - Rank(em)) });
            }

            // Rows contributed by the PathOfValheiman bridge.
            if (PovBridge.Present)
                foreach (Stat r in PovCompare.Rows(eq, it))
                    list.Add(new Stat{ Name = r.Name, Have = r.Have, Got = r.Got,
                        LowerIsBetter = r.LowerIsBetter, Fmt = r.Fmt, HaveText = r.HaveText,
                        GotText = r.GotText, Better = r.Better, Wraps = true });
            // Rows are copied with Wraps set, so their names wrap instead of being cut with an
            // ellipsis.
            return list;
        }

        void Fill(ItemDrop.ItemData it, ItemDrop.ItemData eq)
        {
            // Records this frame so LateUpdate keeps the card visible.
            shownFrame = Time.frameCount;
            gameObject.SetActive(true);
            rt.SetAsLastSibling();                      // drawn over its siblings.

            // The title names the equipped item in upper case and adds its quality after two
            // spaces when it is above 1, for example "  3".
            title.text = Localization.instance.Localize(eq.m_shared.m_name).ToUpperInvariant() + (eq.m_quality>1?$"  {eq.m_quality}":"");
            // Fonts are swapped in once they are ready, since the card may be created before that.
            if (Fonts.Ready && Fonts.Heading != null && title.font != Fonts.Heading) title.font = Fonts.Heading;
            sub.text = "Equipped now  →  this item";
            if (Fonts.Ready && Fonts.Body != null && sub.font != Fonts.Body) sub.font = Fonts.Body;

            // Keeps categorical rows only when they change direction, and numeric rows only when
            // they differ by at least 0.05. So a weight of 1.00 against 1.02 is hidden.
            List<Stat> ss = Stats(eq, it).FindAll(st => st.HaveText != null
                ? st.Better != 0 : Mathf.Abs(st.Got - st.Have) >= 0.05f);
            // The pool only grows. Later, smaller lists hide the extra rows instead of destroying
            // them.
            while (rows.Count < ss.Count)
                rows.Add((Text(rt, 15, UiStyle.Rest, false), Text(rt, 15, UiStyle.Rest, false),
                          Text(rt, 15, UiStyle.Muted, false), Text(rt, 15, UiStyle.Rest, false)));

            // Rows start 68 down: 18 of padding plus 50 for the title and sub-line.
            float y = P + 50f;                                            // title plus the sub-line
            none.gameObject.SetActive(ss.Count == 0);
            if (ss.Count == 0) { Place(none.rectTransform, P, y, W - 2 * P, RowH); y += RowH; }

            // With W at 400 the name column keeps 166, so value, arrow and value start at 184, 270
            // and 296 and end at 382, which is W minus the padding.
            float nameW = W - 2 * P - 2 * ValW - ArrowW;                  // what the name column keeps
            for (int i = 0; i < rows.Count; i++)
            {
                var ro = rows[i];
                bool on = i < ss.Count;
                ro.n   .gameObject.SetActive(on);
                ro.have.gameObject.SetActive(on);
                ro.to  .gameObject.SetActive(on);
                ro.got .gameObject.SetActive(on);
                if (!on) continue;

                Stat s = ss[i];
                bool good;
                // Categorical rows show their text, and only Better decides the colour.
                if (s.HaveText != null)
                {
                    ro.have.text = s.HaveText; ro.got.text = s.GotText;
                    good = s.Better > 0;
                }
                else
                {
                    // Numeric rows are formatted with the row's own format, such as "0.0's'"
                    // giving 1.5s for a reload time.
                    ro.have.text = s.Have.ToString(s.Fmt);
                    ro.got.text  = s.Got .ToString(s.Fmt);
                    // "Better" for a Health is high, for a Sweat is low — a bool, not a word.
                    good = (s.Got > s.Have) != s.LowerIsBetter;
                }

                ro.n.text = s.Name;
                ro.n.color = UiStyle.Rest;
                // The arrow and the colours are set on every fill, because a pooled row may have
                // been used by another stat before.
                ro.have.color = UiStyle.Muted; ro.to.text = "→"; ro.to.alignment = TextAlignmentOptions.Top;
                ro.got.color  = good ? Better : Worse;
                ro.got.fontStyle = FontStyles.Bold;

                ro.have.alignment = ro.got.alignment = TextAlignmentOptions.TopRight;
                if (Fonts.Ready && Fonts.Body != null)
                    foreach (TMP_Text t in new[] { ro.n, ro.have, ro.to, ro.got }) if (t.font != Fonts.Body) t.font = Fonts.Body;

                ro.n.textWrappingMode = s.Wraps ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
                ro.n.overflowMode     = s.Wraps ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
                // A wrapping name is measured at the name column's width. Its row grows to the
                // text height plus 4, never below 24, while the value columns keep the single-row
                // height.
                float height = s.Wraps ? Mathf.Max(RowH, Mathf.Ceil(ro.n.GetPreferredValues(s.Name, nameW, 0f).y) + 4f) : RowH;
                Place(ro.n.rectTransform,    P, y, nameW, height);
                Place(ro.have.rectTransform, P + nameW, y, ValW, RowH);
                Place(ro.to.rectTransform,   P + nameW + ValW, y, ArrowW, RowH);
                Place(ro.got.rectTransform,  P + nameW + ValW + ArrowW, y, ValW, RowH);
                y += height;
            }

            // Height is the running y plus bottom padding. The width follows W.
            Vector2 want = new Vector2(W, y + P);
            // Rebuilds the window art only when the size moves by more than a fraction of a pixel,
            // destroying the old frame children first.
            if ((want - builtSize).sqrMagnitude > 0.5f)
            {
                builtSize = want; rt.sizeDelta = want;
                foreach (Transform x in frame) Destroy(x.gameObject);
                WindowB.Build(frame, want, true, 60f);
                // Stops the frame's images from catching pointer raycasts, so the card does not
                // block the UI beneath it.
                foreach (Image im in frame.GetComponentsInChildren<Image>()) im.raycastTarget = false;
            }

            // Positioning runs on every fill, so the card follows the tooltip as it moves.
            PlaceBesideTooltip(want);
        }

        void PlaceBesideTooltip(Vector2 size)
        {
            RectTransform tip = UiTooltip.Rect;
            RectTransform parent = (RectTransform)rt.parent;
            // With no active tooltip the card keeps its last position.
            if (tip == null || !tip.gameObject.activeInHierarchy) return;   // nothing to sit beside.

            Vector3[] c = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 1
            // and 2 are the top corners. Subtracting rect.min gives coordinates from the parent's
            // bottom-left, matching the card's anchors.
            tip.GetWorldCorners(c);
            Vector2 min = (Vector2)parent.InverseTransformPoint(c[1]) - parent.rect.min;   // top-left
            Vector2 max = (Vector2)parent.InverseTransformPoint(c[2]) - parent.rect.min;   // top-right

            // To the LEFT of the tooltip, top edges level.
            Vector2 pos = new Vector2(min.x - 8f, min.y);            // pivot is the card's top-right.

            // No room on the left: go to the tooltip's right instead.
            if (pos.x - size.x < 8f) pos = new Vector2(max.x + 8f + size.x, max.y);

            // Keep the card on screen vertically.
            float lo = size.y + 8f, hi = parent.rect.height - 8f;
            // The top edge stays between the card height plus 8 and the parent height minus 8, so
            // neither edge leaves the screen unless the card is taller than the parent.
            pos.y = Mathf.Clamp(pos.y, lo, hi);

            rt.anchoredPosition = pos;
        }

        // Hidden once a frame passes without a Show.
        int shownFrame = -1;

        void LateUpdate()
        {
            // Example: after a Show at frame 10, the card is still shown at frame 11 and hidden at
            // frame 12, so a single missed frame is tolerated. Being inactive also stops
            // LateUpdate until Fill turns the card back on.
            if (Time.frameCount > shownFrame + 1) gameObject.SetActive(false);
        }
    }
}
