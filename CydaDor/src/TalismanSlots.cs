using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RuneheimCore;

namespace CydaDor
{
    // The row of talisman slots above the equipment grid. It lives inside the
    // inventory panel, so it comes and goes with the bag; it is parented over
    // the hidden talisman rows rather than replacing them. Souls owns what a
    // talisman does, how many slots are open, and which ones are worn. This
    // owns the look: the slots, the collection of talismans you have learned
    // and the detail pane beside it.
    public class TalismanSlots : MonoBehaviour
    {
        /// <summary>
        /// Sizes the sockets array for the larger book; the talisman book builds and ticks only the
        /// first four entries because its Src caps Max at 4, so the rest stay null there.
        /// </summary>
        private const int SocketCap = 8;          // Souls keepsakes go to 8
        /// <summary>
        /// Distance from the top of the bag down to the rule drawn under the socket row.
        /// </summary>
        private const float PouchH = 146f;
        private const float Cell = 64f;           // a talisman emblem in the collection
        private const float CellGap = 10f;
        /// <summary>
        /// Height of a tier heading in the collection; it also sets how far the seal is inset
        /// inside a socket (size minus this) and the head offset of the detail art in the Pov look.
        /// </summary>
        private const float HeadRow = 22f;
        private const float Pad = 14f;
        /// <summary>
        /// One row height used in several places: the sort and filter rows, the scroll step per
        /// wheel notch and the height of a weapon cell.
        /// </summary>
        private const float SortRow = 30f;
        private const float Big = 96f;
        /// <summary>
        /// Keepsakes get smaller sockets and tighter gaps so eight fit in one row: 8 * 60 + 7 * 14
        /// = 578 wide, against 4 * 72 + 3 * 34 = 390 for the talisman row.
        /// </summary>
        private float Sock { get { return Ks ? 60f : 72f; } }
        private float SockGap { get { return Ks ? Pad : 34f; } }
        private string Noun { get { return Ks ? "keepsake" : "talisman"; } }

        /// <summary>
        /// Starts on the talisman source; Ensure replaces it with the keepsake source only when it
        /// creates a keepsake bag, and the reused component keeps whatever it was given then.
        /// </summary>
        private Src S = TalSrc;
        private bool Ks { get { return S.Ks; } }
        private int MaxSockets { get { return S.Max; } }

        /// <summary>
        /// Per-book reflection cache; the two static instances below are shared by every bag of
        /// their kind, so the assembly search happens at most once per book.
        /// </summary>
        private sealed class Src
        {
            public readonly bool Ks;
            public readonly int Max;
            /// <summary>
            /// Max is the book's slot ceiling, 8 for keepsakes and 4 for talismans, which also
            /// fixes how many sockets Rebuild lays out.
            /// </summary>
            public Src(bool ks) { Ks = ks; Max = ks ? 8 : 4; }
            public Type Type;
            public PropertyInfo pSlots;
            public MethodInfo mInSlot, mFind, mEquip, mRefresh, mIcon, mOwns, mAffected;
            public FieldInfo fScreen, fAll;
            private bool looked;
            /// <summary>
            /// Resolves the book's type and members on the first call and answers later calls from
            /// the cached Type; false means the bag draws and polls nothing.
            /// </summary>
            public bool Look()
            {
                // Checked before the looked flag is set, so while combat-only mode is on no search
                // is recorded and one still runs once the mode turns off.
                if (SoulsCounter.SoulsCombatOnly)
                {
                    return false;
                }
                if (looked)
                {
                    return Type != null;
                }
                // Set before the search, so a search that finds nothing is not repeated; from then
                // on this returns false.
                looked = true;
                // Walks every loaded assembly and stops at the first that defines the book type;
                // the level screen is looked for in that same assembly.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType(Ks ? "RuneheimSouls.Keepsakes" : "RuneheimSouls.Talismans", false);
                    if (t == null)
                    {
                        continue;
                    }
                    Type = t;
                    pSlots = t.GetProperty("Slots", BindingFlags.Public | BindingFlags.Static);
                    mInSlot = t.GetMethod("InSlot", BindingFlags.Public | BindingFlags.Static);
                    mFind = t.GetMethod("Find", BindingFlags.Public | BindingFlags.Static);
                    // Only talismans list affected weapons; with this null for keepsakes, Weapons
                    // returns an empty string and the weapon grid stays hidden.
                    mAffected = Ks ? null : t.GetMethod("AffectedWeapons", BindingFlags.Public | BindingFlags.Static);
                    mEquip = t.GetMethod("Equip", BindingFlags.Public | BindingFlags.Static);
                    mIcon = t.GetMethod("Icon", BindingFlags.Public | BindingFlags.Static);
                    mOwns = t.GetMethod("Owns", BindingFlags.Public | BindingFlags.Static);
                    fAll = t.GetField("All", BindingFlags.Public | BindingFlags.Static);
                    var ls = asm.GetType("RuneheimSouls.LevelScreen", false);
                    // The level screen's singleton is a non-public static field and its Refresh is
                    // a non-public instance method, hence the NonPublic flags here and on the next
                    // line.
                    fScreen = ls != null ? ls.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static) : null;
                    mRefresh = ls == null ? null : ls.GetMethod("Refresh", BindingFlags.NonPublic | BindingFlags.Instance);
                    // When the level screen exposes its own slot reader and chooser they replace
                    // the book's InSlot and Equip; if the screen or the method is absent, the ??
                    // keeps the book's member found above.
                    mInSlot = ls?.GetMethod(Ks ? "ShownInKeepsakeSlot" : "ShownInSlot", BindingFlags.Public | BindingFlags.Static) ?? mInSlot;
                    mEquip = ls?.GetMethod(Ks ? "ChooseKeepsake" : "Choose", BindingFlags.Public | BindingFlags.Static) ?? mEquip;
                    break;
                }
                return Type != null;
            }
        }

        /// <summary>
        /// Shared, static sources: every talisman bag reads through TalSrc and every keepsake bag
        /// through KsSrc.
        /// </summary>
        private static readonly Src TalSrc = new Src(false);
        private static readonly Src KsSrc = new Src(true);

        /// <summary>
        /// Rarity order for grid sections and the learned summary; the trailing empty tier gives
        /// untiered entries their own section after Legendary, and Detail skips it when counting.
        /// </summary>
        private static readonly string[] TierOrder = new string[] { "Common", "Uncommon", "Rare", "Epic", "Legendary", "" };
        // The talisman book filter and the keepsake filter are independent.
        private static string biomeFilterTal = "";
        /// <summary>
        /// Static, so a chosen filter survives a Rebuild and the bag being closed and opened again;
        /// an empty string means no filter.
        /// </summary>
        private static string biomeFilterKs = "";

        private bool Look()
        {
            // Called at the top of every LateUpdate; cheap after the first call because Src caches
            // its answer.
            return S.Look();
        }

        private Sprite IconOf(string id)
        {
            // Null means no picture; callers disable their Image rather than showing a blank
            // sprite.
            if (string.IsNullOrEmpty(id) || S.mIcon == null)
            {
                return null;
            }
            try
            {
                return S.mIcon.Invoke(null, new object[] { id }) as Sprite;
            }
            catch
            {
                return null;
            }
        }

        private int Open()
        {
            // Number of open slots, clamped to the book's ceiling: a Slots value of 6 on the
            // talisman book gives 4.
            try
            {
                // With no Slots property every socket counts as open, and the catch below does the
                // same if reading it throws.
                return S.pSlots != null ? Mathf.Min(MaxSockets, (int)S.pSlots.GetValue(null)) : MaxSockets;
            }
            catch
            {
                return MaxSockets;
            }
        }

        private string Id(int i)
        {
            try
            {
                // An empty string stands for an empty slot and also for a missing method, a
                // non-string return or an exception, and every caller tests against "" to mean
                // empty.
                return S.mInSlot?.Invoke(null, new object[] { i }) as string ?? "";
            }
            catch
            {
                return "";
            }
        }

        private object Find(string id)
        {
            try
            {
                // Returns the book's own definition object, which the rest of this class reads
                // only by member name through Field; null on an empty id, a missing Find or a
                // throw.
                return string.IsNullOrEmpty(id) ? null : S.mFind?.Invoke(null, new object[] { id });
            }
            catch
            {
                return null;
            }
        }

        private static string Field(object d, string f)
        {
            // Reads a public instance field by name, falling back to a property of that name, and
            // returns its ToString; a null object or a missing member gives "". A Level of 3 comes
            // back as "3" and is parsed again in All.
            return d == null ? "" : (d.GetType().GetField(f)?.GetValue(d) ?? d.GetType().GetProperty(f)?.GetValue(d))?.ToString() ?? "";
        }

        private static string NameOf(object d)
        {
            // The coloured name, when the definition has one, is preferred over the plain name.
            var colored = Field(d, "ColoredName");
            return colored != "" ? colored : Field(d, "Name");
        }

        // The bag's own rarity colours.
        private static string TierHex(string t)
        {
            // Keyed by the exact tier strings in TierOrder; anything else, including an empty
            // tier, gets an empty string.
            switch (t)
            {
                case "Common": return "#b4b0a8";
                case "Uncommon": return "#6cc46c";
                case "Rare": return "#5d9be8";
                case "Epic": return "#b77ae6";
                case "Legendary": return "#e6bc4c";
                default: return "";
            }
        }

        private static Color TierColor(string t)
        {
            Color c;
            string h = TierHex(t);
            // Unknown or empty tiers, and hex strings that fail to parse, fall back to
            // UiStyle.Selected.
            return h != "" && ColorUtility.TryParseHtmlString(h, out c) ? c : UiStyle.Selected;
        }

        private string TierOf(string id)
        {
            // A fresh reflected lookup on every call; Socket.Tick calls it every frame for each
            // filled slot.
            return Field(Find(id), "Tier");
        }

        // The slot's metalwork, per look.
        internal static Sprite FloorArt(int look, float size)
        {
            // Three looks are drawn: Elden and Pov get their own floors, and every other look
            // value falls through to the warm radial disc.
            if (look == UiLook.Elden) return EldenTheme.SlotFloor(size);
            if (look == UiLook.Pov) { return ShapeArt.RadialDisc(size, new Color(0.10f, 0.12f, 0.13f, 1f), new Color(0.03f, 0.04f, 0.045f, 1f)); }
            return ShapeArt.RadialDisc(size, new Color(0.10f, 0.09f, 0.075f, 1f), new Color(0.02f, 0.02f, 0.022f, 1f));
        }
        internal static Sprite FrameArt(int look, float size)
        {
            if (look == UiLook.Elden) return EldenTheme.SlotEdge(size);
            // The Pov theme can return null, in which case the plain two-pixel ring is used as for
            // the default look.
            if (look == UiLook.Pov) { return PovTheme.RingRim(size) ?? ShapeArt.Ring(size, 2f, false, false); }
            return ShapeArt.Ring(size, 2f, false, false);
        }
        // The soft glow behind a slot or emblem: square for look 2, round
        // for the others.
        internal static Sprite GlowArt(int look, float size)
        {
            // Each axis fades from 0.35 of the way out to the edge with SmoothStep, and the
            // product of the two falls off towards both edges and the corners, so the glow is
            // squarish.
            if (look == UiLook.Elden) return ShapeArt.Custom("tal_glow_sq", size, size, (x, y, pw, ph) =>
            {
                float ax = Mathf.Abs((x + 0.5f) / pw * 2f - 1f), ay = Mathf.Abs((y + 0.5f) / ph * 2f - 1f);
                float f = (1f - Mathf.SmoothStep(0.35f, 1f, ax)) * (1f - Mathf.SmoothStep(0.35f, 1f, ay));
                return new Color(1f, 1f, 1f, f);
            }, trilinear: true);
            // Radial falloff: a = 1 - distance from centre, alpha = a²(3 - 2a); at half radius a =
            // 0.5 gives alpha 0.5, and the edge gives 0.
            return ShapeArt.Custom("tal_glow_round", size, size, (x, y, pw, ph) =>
            {
                float dx = (x + 0.5f) / pw * 2f - 1f, dy = (y + 0.5f) / ph * 2f - 1f;
                float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                float a = 1f - d;
                return new Color(1f, 1f, 1f, a * a * (3f - 2f * a));
            }, trilinear: true);
        }
        /// <summary>
        /// A flat snapshot of one definition, read once through Field so sorting and filtering
        /// don't go back through reflection per comparison.
        /// </summary>
        private class Tal
        {
            public string Id, Name, Works, Effect, Tier, Pool;
            /// <summary>
            /// Parsed from the definition's Level; stays 0 when that does not parse.
            /// </summary>
            public int Level;
        }

        // Sort and filter are kept per book: talismans and keepsakes each
        // remember their own.
        private int sortMode { get { return Ks ? sortModeKs : sortModeTal; } set { if (Ks) { sortModeKs = value; } else { sortModeTal = value; } } }
        /// <summary>
        /// Backing fields are static and chosen by book, so each book keeps its own sort and filter
        /// across rebuilds.
        /// </summary>
        private string biomeFilter { get { return Ks ? biomeFilterKs : biomeFilterTal; } set { if (Ks) { biomeFilterKs = value; } else { biomeFilterTal = value; } } }
        /// <summary>
        /// Index into SortNames: 0 is Rarity, 1 is A-Z, 2 is Level for keepsakes or Newest for
        /// talismans.
        /// </summary>
        private static int sortModeTal, sortModeKs;
        private PlateButton biomeButton;
        private string BiomeName(string pool)
        {
            // The empty pool is the "all" entry; keepsake pools are shown as they are, while
            // talisman pools are mapped from biome names.
            if (pool == "") { return Ks ? "All skills" : "All biomes"; }
            if (Ks) { return pool; }
            switch (pool)
            {
                // nameof keeps the case labels equal to the enum member names that pools carry.
                case nameof(Heightmap.Biome.BlackForest): return "Black Forest";
                case nameof(Heightmap.Biome.Mountain): return "Mountains";
                case nameof(Heightmap.Biome.DeepNorth): return "Deep North";
                case nameof(Heightmap.Biome.AshLands): return "Ashlands";
                default: return pool;
            }
        }

        // The pools that have something in them, in world order; any pool
        // not in the order goes after it.
        private List<string> Biomes()
        {
            // Pools that are not on this list still show, after the listed ones, in the order the
            // set below yields them.
            var order = Ks
                ? new List<string> { "Crafting", "Building", "Hunting", "Cooking", "Farming", "Exploring", "Luck" }
                : new List<string> { nameof(Heightmap.Biome.BlackForest), "Swamp", nameof(Heightmap.Biome.Mountain),
                    nameof(Heightmap.Biome.Plains), "Mistlands", nameof(Heightmap.Biome.AshLands),
                    nameof(Heightmap.Biome.DeepNorth), "Ocean", "Meadows" };
            var present = new HashSet<string>();
            foreach (var t in All())
            {
                // Empty and "None" pools are not offered as filters.
                if (!string.IsNullOrEmpty(t.Pool) && t.Pool != "None")
                {
                    present.Add(t.Pool);
                }
            }
            // FindAll walks the order list, so the result keeps its world order and holds only
            // pools that have entries.
            var list = order.FindAll(present.Contains);
            foreach (var p in present)
            {
                if (!list.Contains(p))
                {
                    list.Add(p);
                }
            }
            return list;
        }

        // Keepsakes sort by level; the talisman book offers the learn order
        // instead.
        private string[] SortNames { get { return Ks ? new[] { "Rarity", "A-Z", "Level" } : new[] { "Rarity", "A-Z", "Newest" }; } }

        // The order the talismans were learned in, as Souls keeps it.
        private List<string> LearnedOrder()
        {
            // Empty on any failure, which leaves the Newest sort with every id at index -1.
            var ord = new List<string>();
            try
            {
                // The scrolls type is looked up in the book's own assembly; without a resolved
                // book type the ?. chain yields null and nothing is added.
                var m = S.Type?.Assembly.GetType("RuneheimSouls.TalismanScrolls", false)
                    ?.GetMethod("Found", BindingFlags.Public | BindingFlags.Static);
                // Any enumerable is accepted; non-string and empty items are skipped.
                if (m?.Invoke(null, null) is System.Collections.IEnumerable found)
                {
                    foreach (var x in found)
                    {
                        if (x is string id && id != "")
                        {
                            ord.Add(id);
                        }
                    }
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Inventory\\TalismanSlots.cs", 170, "LearnedOrder"); }
            return ord;
        }

        private bool Owns(string id)
        {
            try
            {
                // False when the method is missing or throws, so keepsakes show as locked and
                // talismans drop out of the grid.
                return S.mOwns != null && (bool)S.mOwns.Invoke(null, new object[] { id });
            }
            catch
            {
                return false;
            }
        }

        private int SlotOf(string id)
        {
            // Only open slots are searched, so an id held in a sealed slot reports -1.
            if (string.IsNullOrEmpty(id))
            {
                return -1;
            }
            // Open and Id are both reflected calls made again on every pass.
            for (int i = 0; i < Open(); i++)
            {
                if (Id(i) == id)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Built once per component and not reset by anything in this class; ownership is not part
        /// of it and is asked through Owns each time.
        /// </summary>
        private List<Tal> all;
        private List<Tal> All()
        {
            if (all != null)
            {
                return all;
            }
            var list = new List<Tal>();
            var arr = S.fAll?.GetValue(null) as Array;
            // When the book's All is missing or not an array an empty list is returned without
            // caching it, so the next call tries again.
            if (arr == null)
            {
                return list;
            }
            foreach (var d in arr)
            {
                int lv;
                int.TryParse(Field(d, "Level"), out lv);
                list.Add(new Tal { Id = Field(d, "Id"), Name = Field(d, "Name"), Works = Field(d, "Works"), Effect = Field(d, "Effect"), Tier = Field(d, "Tier"), Pool = Field(d, "Pool"), Level = lv });
            }
            return all = list;
        }

        // The talisman page is spotted structurally rather than by name: it is
        // the one whose large labels read "Slot ...".
        public static bool IsTalismanPage(Transform page)
        {
            // Looks through every Text on the page, inactive ones included, and strips rich-text
            // tags before the prefix test, so "<b>Slot 1</b>" counts as "Slot 1".
            foreach (var t in page.GetComponentsInChildren<Text>(true))
            {
                if (t.fontSize >= 16 && System.Text.RegularExpressions.Regex.Replace(t.text ?? "", "<.*?>", "").StartsWith("Slot "))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// page is the page this bag currently covers and host is the bag's own rect, which Rebuild
        /// empties and refills.
        /// </summary>
        private RectTransform page;
        private RectTransform host;
        private readonly Socket[] sockets = new Socket[SocketCap];
        private readonly List<Emblem> emblems = new List<Emblem>();
        /// <summary>
        /// CanvasGroup on the bound page, used by Show to fade out and block the rows underneath.
        /// </summary>
        private CanvasGroup rowsHidden;

        // The collection: every learned talisman in an inset list on the
        // left, the detail pane on the right.
        private Vector2 builtSize;
        /// <summary>
        /// builtKey is the Key the layout was last built for; nextCheck is the unscaled time of the
        /// next poll in LateUpdate.
        /// </summary>
        private string builtKey;
        private float nextCheck;
        private RectTransform gridContent;
        private Image detailIcon;
        private TMP_Text detailName, detailWorks, detailText, gridEmpty;
        /// <summary>
        /// Set whenever the bag goes from hidden to shown; the next LateUpdate plays the staggered
        /// entrance and clears it.
        /// </summary>
        private bool entrance = true;

        // Drag state is shared, so any slot can tell what is being carried.
        private static string dragId;
        /// <summary>
        /// dragFrom is the socket index a drag began on, or -1 for a drag from the collection;
        /// dragId null means nothing is being carried.
        /// </summary>
        private static int dragFrom = -1;
        /// <summary>
        /// The drag image is a single static Image under the root canvas, reused by every bag.
        /// </summary>
        private static Image ghost;
        /// <summary>
        /// Set and cleared by Socket pointer events; EndDrag reads it to learn where the drop
        /// landed.
        /// </summary>
        private static Socket overSocket;
        private int selected = -1;
        /// <summary>
        /// hoverSlot is the socket under the pointer and hoverId the collection emblem under it;
        /// Detail prefers hoverId, then hoverSlot, then pinnedId.
        /// </summary>
        private int hoverSlot = -1;
        private string hoverId;
        private string pinnedId;

        // A talisman taken off a slot slides back to its cell once the grid
        // has been refilled.
        private const float SlideTime = 0.32f;
        /// <summary>
        /// The id and host-local start point of a talisman just taken off a slot, consumed once by
        /// SlideBack after the grid has been refilled.
        /// </summary>
        private (string id, Vector3 from)? returning;

        public static void TestPicker()
        {
        }
        // Ensured every time the inventory shows. One instance per kind is
        // reused for whichever page it now belongs on.
        public static TalismanSlots Ensure(RectTransform panel, RectTransform page, RectTransform area)
        {
            // Both public entry points share the private Ensure and differ only in which book they
            // bind.
            return Ensure(panel, page, area, false);
        }

        public static TalismanSlots EnsureKeepsakes(RectTransform panel, RectTransform page, RectTransform area)
        {
            return Ensure(panel, page, area, true);
        }

        private static TalismanSlots Ensure(RectTransform panel, RectTransform page, RectTransform area, bool ks)
        {
            // One child per book is kept under the panel, found again by name on later calls.
            string name = ks ? "rhui_keepsakes" : "rhui_talismans";
            var box = panel.Find(name) as RectTransform;
            TalismanSlots bag;
            if (box == null)
            {
                box = UiUtil.NewRect(name, panel);
                bag = box.gameObject.AddComponent<TalismanSlots>();
                bag.host = box;
                // The book is fixed when the component is created; a bag found again keeps the
                // source it was made with.
                bag.S = ks ? KsSrc : TalSrc;
            }
            else
            {
                bag = box.GetComponent<TalismanSlots>();
            }
            // Centred on the area it covers. Bind only re-finds the page's
            // own rows when the page actually changes.
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
            // The box takes the area's size and position; with centred anchors and pivot it lands
            // on the same spot only when the area is placed the same way.
            box.sizeDelta = area.sizeDelta;
            box.anchoredPosition = area.anchoredPosition;
            // Last sibling so the bag draws and receives pointer events above the page it covers.
            box.SetAsLastSibling();
            bag.Bind(page);
            return bag;
        }

        private void Bind(RectTransform p)
        {
            // Rebinding to the same page does nothing, so calling Ensure on every show is cheap.
            if (page == p)
            {
                return;
            }
            page = p;
            // The page's own rows are hidden rather than destroyed.
            rowsHidden = p.GetComponent<CanvasGroup>() ?? p.gameObject.AddComponent<CanvasGroup>();
        }

        public void Show(bool on)
        {
            // Only a hidden-to-shown change asks for the entrance, so repeated Show(true) calls
            // don't replay it.
            if (on && !gameObject.activeSelf)
            {
                entrance = true;
            }
            if (gameObject.activeSelf != on)
            {
                gameObject.SetActive(on);
            }
            if (rowsHidden != null)
            {
                // While the bag is shown the page's own rows are invisible and take no clicks;
                // hiding the bag gives them back.
                rowsHidden.alpha = on ? 0f : 1f;
                rowsHidden.blocksRaycasts = rowsHidden.interactable = !on;
            }
        }

        // A soft elliptical glow behind the title, built once.
        private static Sprite softGlow;
        /// <summary>
        /// Cached in a static after the first build, so every bag and rebuild reuses one sprite.
        /// </summary>
        private static Sprite SoftGlow()
        {
            if (softGlow != null)
            {
                return softGlow;
            }
            var tex = new Texture2D(256, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[256 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // Coordinates are normalised to -1..1 on each axis of a 256 by 128 texture, so
                    // the circular falloff stretches into a 2:1 ellipse.
                    float dx = (x + 0.5f) / 256f * 2f - 1f, dy = (y + 0.5f) / 128f * 2f - 1f;
                    float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                    float a = 1f - d;
                    a = a * a * (3f - 2f * a);
                    // Row-major index into the pixel array; alpha uses the same smoothstep as the
                    // round glow.
                    px[y * 256 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            tex.SetPixels32(px);
            // No mipmaps, and the second argument releases the CPU copy of the pixels once
            // uploaded.
            tex.Apply(false, true);
            // Kept across scene loads so the cached sprite does not point at a destroyed texture.
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return softGlow = Sprite.Create(tex, new Rect(0, 0, 256, 128), new Vector2(0.5f, 0.5f), 100f);
        }

        // The look, so a flip rebuilds the bag just as a resize does.
        private int look;

        private static Color A(Color c, float a)
        {
            // Same colour with its alpha replaced, used for every tint and fade in this file.
            return new Color(c.r, c.g, c.b, a);
        }

        // ---- The bag -------------------------------------------------------

        private Image detailFrame, detailGlow, erTagEdge;
        /// <summary>
        /// erTag and erTagEdge are the small tag under the name, switched on by Detail when the
        /// definition's Er field reads "True".
        /// </summary>
        private TMP_Text erTag;
        private ScrollRect detailScroll;
        private RectTransform weaponGrid;
        /// <summary>
        /// weaponCellW is the width of one of the two weapon columns; gridInnerW is the usable
        /// width the last FillGrid laid cells out in, reused by sort, filter and worn-set refills.
        /// </summary>
        private float weaponCellW;
        private float gridInnerW;

        // The worn set the grid was last filled for.
        private string wornKey;

        // Built again whenever the size, the look or the learned set changes.
        private void Rebuild(string key)
        {
            // Children are destroyed back to front; Unity finishes the destruction at the end of
            // the frame.
            for (int i = host.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(host.GetChild(i).gameObject);
            }
            emblems.Clear();
            builtKey = key;
            builtSize = host.sizeDelta;
            // Cleared so the next Detail call paints the new pane even if its key has not changed.
            shownDetail = null;
            // Sockets and emblems built below take this look value, and Key includes the current
            // look, so a look change makes the next poll rebuild everything.
            look = UiLook.Current;
            float w = host.sizeDelta.x, h = host.sizeDelta.y;

            // ---- Title and hint (shared by all three looks) ----
            var glow = UiUtil.NewImage("GraceGlow", host, A(ShapeArt.GoldTop, 0.10f));
            glow.sprite = SoftGlow();
            glow.raycastTarget = false;
            glow.rectTransform.pivot = glow.rectTransform.anchorMax = glow.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            glow.rectTransform.sizeDelta = new Vector2(Mathf.Min(w - 40f, 560f), 176f);
            glow.rectTransform.anchoredPosition = new Vector2(0f, 8f);
            // The Elden look draws no soft glow behind the title.
            glow.enabled = look != UiLook.Elden;

            var title = UiUtil.NewText("Title", host, 12, ShapeArt.GoldBottom, TextAnchor.UpperLeft, Vector2.zero, true);
            var titleRt = title.rectTransform;
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.offsetMin = new Vector2(Pad + 4f, -24f);
            titleRt.offsetMax = new Vector2(-Pad, -8f);
            title.text = Ks ? "KEEPSAKES WORN" : "TALISMAN POUCH";
            title.characterSpacing = 8f;
            title.alignment = TextAlignmentOptions.TopLeft;

            var hint = UiUtil.NewText("Hint", host, 11, UiStyle.Muted, TextAnchor.UpperRight, Vector2.zero, false);
            var hintRt = hint.rectTransform;
            hintRt.anchorMin = new Vector2(0f, 1f);
            hintRt.anchorMax = new Vector2(1f, 1f);
            hintRt.pivot = new Vector2(0.5f, 1f);
            hintRt.offsetMin = new Vector2(Pad, -24f);
            hintRt.offsetMax = new Vector2(-Pad - 4f, -9f);
            hint.text = "Drag a " + Noun + " onto a slot to wear it, drag it off to take it off. Click one to read it.";
            hint.alignment = TextAlignmentOptions.TopRight;

            // ---- The slots ----
            float row = MaxSockets * Sock + (MaxSockets - 1) * SockGap;
            // The row is centred: for talismans (width 390) the first centre is at -195 + 36 =
            // -159, then each socket moves 106 to the right, giving -159, -53, 53 and 159.
            for (int i = 0; i < MaxSockets; i++)
            {
                var r = UiUtil.NewRect("Socket " + (i + 1), host);
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
                r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(Sock, Sock);
                // Each centre sits 32 below the top plus half a socket, so the row's top edge is
                // 32 down whatever the socket size.
                r.anchoredPosition = new Vector2(-row / 2f + Sock / 2f + i * (Sock + SockGap), -32f - Sock / 2f);
                sockets[i] = Socket.Build(this, r, i, look);
            }

            // ---- The rule under the slots ----
            var rule = UiUtil.NewImage("PouchRule", host, Color.white);
            // Pure decoration; it takes no raycasts.
            rule.raycastTarget = false;
            rule.sprite = look == UiLook.Elden ? ShapeArt.HRule(w - Pad * 2, 1f) : look == UiLook.Pov ? PovTheme.Rule(w - Pad * 2, 2f) ?? ShapeArt.HRule(w - Pad * 2, 1f) : ShapeArt.HRule(w - Pad * 2, 1f);
            rule.rectTransform.pivot = rule.rectTransform.anchorMax = rule.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            rule.rectTransform.sizeDelta = new Vector2(w - Pad * 2, look == UiLook.Pov ? 2f : 1f);
            rule.rectTransform.anchoredPosition = new Vector2(0f, -PouchH);

            // r1 is the top of the sort row; paneH runs from there to Pad above the bottom, and
            // the pane takes about a third of the width, between 220 and 300.
            float r1 = 156f;
            float paneH = h - r1 - Pad;
            float paneW = Mathf.Round(Mathf.Clamp(w * 0.36f, 220f, 300f));
            // listW is what is left after both pads, the pane and a 12 gap: an 800-wide bag gives
            // paneW 288 and listW 472.
            float listW = w - Pad * 2 - paneW - 12f;

            // ---- Sort and biome, over the list ----
            var sortBox = UiUtil.NewRect("Sort", host);
            // Sort row at y = 156; the filter row goes one row lower at 186 and the collection
            // starts at 216.
            sortBox.anchorMin = sortBox.anchorMax = new Vector2(0f, 1f);
            sortBox.pivot = new Vector2(0f, 1f);
            sortBox.sizeDelta = new Vector2(listW, SortRow - 4f);
            sortBox.anchoredPosition = new Vector2(Pad, -r1);
            var sortLabel = UiUtil.NewText("Label", sortBox, 11, UiStyle.Muted, TextAnchor.MiddleLeft, Vector2.zero, true);
            sortLabel.rectTransform.pivot = new Vector2(0f, 0.5f);
            sortLabel.rectTransform.anchorMin = sortLabel.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            sortLabel.rectTransform.sizeDelta = new Vector2(Cell, 26f);
            sortLabel.rectTransform.anchoredPosition = new Vector2(4f, 0f);
            sortLabel.text = "SORT";
            sortLabel.characterSpacing = 5f;
            sortLabel.alignment = TextAlignmentOptions.Left;
            for (int i = 0; i < SortNames.Length; i++)
            {
                // Copied into a local so each button's closure keeps its own index rather than the
                // loop's final value.
                int mode = i;
                var b = PlateButton.Create(sortBox, SortNames[i], new Vector2(86f, SortRow - 6f), () =>
                {
                    sortMode = mode;
                    // Refills with the width remembered by the first FillGrid in this Rebuild.
                    FillGrid(gridInnerW);
                }, 11);
                var rt = (RectTransform)b.transform;
                rt.pivot = new Vector2(0f, 0.5f);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.anchoredPosition = new Vector2(56f + i * 92f, 0f);
                // A button is dimmed while its mode is not the current one.
                b.Dim = () => sortMode != mode;
            }

            var bioBox = UiUtil.NewRect("Biome", host);
            bioBox.anchorMin = bioBox.anchorMax = new Vector2(0f, 1f);
            bioBox.pivot = new Vector2(0f, 1f);
            bioBox.sizeDelta = new Vector2(listW, SortRow - 4f);
            bioBox.anchoredPosition = new Vector2(Pad, -(r1 + SortRow));
            var bioLabel = UiUtil.NewText("Label", bioBox, 11, UiStyle.Muted, TextAnchor.MiddleLeft, Vector2.zero, true);
            bioLabel.rectTransform.pivot = new Vector2(0f, 0.5f);
            bioLabel.rectTransform.anchorMin = bioLabel.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            bioLabel.rectTransform.sizeDelta = new Vector2(Cell, 26f);
            bioLabel.rectTransform.anchoredPosition = new Vector2(4f, 0f);
            bioLabel.text = Ks ? "SKILL" : "BIOME";
            bioLabel.characterSpacing = 5f;
            bioLabel.alignment = TextAlignmentOptions.Left;
            // Left click steps the filter forward, right click steps it back.
            biomeButton = PlateButton.Create(bioBox, BiomeName(biomeFilter), new Vector2(Mathf.Min(184f, listW - Cell), SortRow - 6f), () => StepBiome(1), 11);
            // The button is at most 184 wide and never wider than the row less one Cell, leaving
            // room for the label.
            var brt = (RectTransform)biomeButton.transform;
            brt.pivot = new Vector2(0f, 0.5f);
            brt.anchorMin = brt.anchorMax = new Vector2(0f, 0.5f);
            brt.anchoredPosition = new Vector2(56f, 0f);
            // The right-button handler steps the filter backwards through the same list that left
            // clicks walk forwards.
            biomeButton.gameObject.AddComponent<RightClick>().Action = () => StepBiome(-1);
            biomeButton.Dim = () => biomeFilter == "";

            // r1 becomes the top of the filter row; the pane below is placed at r1 - SortRow, back
            // at the sort row's top.
            r1 += SortRow;

            // ---- The collection ----
            float columnTop = r1 + SortRow;
            // paneH = h - 170. The grid, from 216 with height paneH - 60, ends at h - 14, Pad
            // above the foot, the same line the pane reaches from 156.
            float gridH = paneH - 60f;
            // Anchored at the top-left and pushed down to columnTop, which is 216.
            var gridBox = UiUtil.NewRect("Collection", host);
            gridBox.anchorMin = gridBox.anchorMax = new Vector2(0f, 1f);
            gridBox.pivot = new Vector2(0f, 1f);
            gridBox.sizeDelta = new Vector2(listW, gridH);
            gridBox.anchoredPosition = new Vector2(Pad, -columnTop);
            // The whole tile is the target, not just the cells: dead space
            // between a list and its box should still scroll the list.
            var gridTile = gridBox.gameObject.AddComponent<Image>();
            // With no sprite given in the last branch's fallback the tile still takes raycasts, so
            // the scroll view catches the wheel everywhere in the box.
            gridTile.raycastTarget = true;
            var gridRim = UiUtil.NewImage("Inset", gridBox, Color.white);
            gridRim.raycastTarget = false;
            UiUtil.Stretch(gridRim.rectTransform);
            // The Elden look draws the well as one sprite and needs no inset shadow on top.
            if (look == UiLook.Elden)
            {
                gridTile.sprite = EldenTheme.Well(listW, gridH);
                gridRim.enabled = false;
            }
            else if (look == UiLook.Pov && PovTheme.TileFill(listW, gridH) is Sprite gridBg)
            {
                gridTile.sprite = gridBg;
                gridTile.color = PovTheme.HexColor(new Color(0.07f, 0.09f, 0.10f, 0.9f));
                gridRim.sprite = PovTheme.TileEdge(listW, gridH);
                gridRim.color = PovTheme.SlotFrame;
            }
            else
            {
                gridTile.sprite = ShapeArt.RoundRect(listW, gridH, 8f, new Color(0.03f, 0.028f, 0.026f, 0.55f), new Color(0.02f, 0.02f, 0.022f, 0.55f));
                gridRim.sprite = ShapeArt.InsetShadow(listW, gridH, 8f, CellGap);
            }
            var gridView = UiUtil.NewRect("View", gridBox);
            // The viewport is inset by CellGap (10) for Pov and 6 otherwise; RectMask2D clips
            // cells to it while scrolling.
            UiUtil.Stretch(gridView, look == UiLook.Pov ? CellGap : 6f);
            gridView.gameObject.AddComponent<RectMask2D>();
            gridContent = UiUtil.NewRect("Content", gridView);
            // Content stretches across the viewport from its top; FillGrid sets its height, which
            // is what the ScrollRect scrolls over.
            gridContent.anchorMin = new Vector2(0f, 1f);
            gridContent.anchorMax = new Vector2(1f, 1f);
            gridContent.pivot = new Vector2(0.5f, 1f);
            gridContent.sizeDelta = Vector2.zero;
            var gridScroll = gridBox.gameObject.AddComponent<ScrollRect>();
            gridScroll.content = gridContent;
            gridScroll.viewport = gridView;
            gridScroll.horizontal = false;
            gridScroll.movementType = ScrollRect.MovementType.Clamped;
            // One wheel notch scrolls 30 units.
            gridScroll.scrollSensitivity = SortRow;
            SmoothScroll.On(gridScroll);
            // Inner width is listW less both viewport insets and one CellGap: listW 472 in a
            // non-Pov look gives 472 - 12 - 10 = 450.
            FillGrid(listW - (look == UiLook.Pov ? 20f : 12f) - CellGap);

            // ---- The detail pane ----
            var pane = UiUtil.NewRect("Detail", host);
            // Anchored at the top-right and aligned with the sort row's top, so pane and
            // collection start at the same height as the sort row.
            pane.anchorMin = pane.anchorMax = new Vector2(1f, 1f);
            pane.pivot = new Vector2(1f, 1f);
            pane.sizeDelta = new Vector2(paneW, paneH);
            pane.anchoredPosition = new Vector2(-Pad, -(r1 - SortRow));
            var paneBg = pane.gameObject.AddComponent<Image>();
            paneBg.raycastTarget = false;
            var edge = UiUtil.NewImage("Edge", pane, A(ShapeArt.GoldBottom, 0.30f));
            edge.raycastTarget = false;
            UiUtil.Stretch(edge.rectTransform);
            // The themed windows for Elden and Pov carry their own edge, so the separate gold edge
            // is switched off for them.
            if (look == UiLook.Elden)
            {
                paneBg.sprite = EldenTheme.Window(paneW, paneH);
                edge.enabled = false;
            }
            else if (look == UiLook.Pov && PovTheme.Window(paneW, paneH) is Sprite povWindow)
            {
                paneBg.sprite = povWindow;
                edge.enabled = false;
            }
            else
            {
                paneBg.sprite = ShapeArt.RoundRect(paneW, paneH, 8f, new Color(0.13f, 0.105f, 0.07f, 0.72f), new Color(0.05f, 0.045f, 0.035f, 0.72f));
                edge.sprite = ShapeArt.RoundRectLine(paneW, paneH, 8f, 1f);
            }

            // Top of the 96-unit art box: 22 down in the Pov look, 14 otherwise.
            float headY = look == UiLook.Pov ? HeadRow : Pad;
            // The glow, tinted by the shown talisman's rarity.
            detailGlow = UiUtil.NewImage("Glow", pane, Color.clear);
            // Starts clear; Detail tints it by the shown talisman's tier.
            detailGlow.sprite = GlowArt(look, glowPx);
            detailGlow.raycastTarget = false;
            detailGlow.rectTransform.pivot = detailGlow.rectTransform.anchorMax = detailGlow.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            detailGlow.rectTransform.sizeDelta = new Vector2(glowPx, glowPx);
            // glowPx 163.2 centred on the 96 box: (163.2 - 96) / 2 = 33.6 above its top.
            detailGlow.rectTransform.anchoredPosition = new Vector2(0f, -headY + (glowPx - Big) / 2f);
            // The 104-unit floor and frame are centred on the 96-unit box: (104 - 96) / 2 = 4
            // above its top.
            var floor = UiUtil.NewImage("Floor", pane, Color.white);
            floor.sprite = FloorArt(look, art);
            floor.raycastTarget = false;
            floor.rectTransform.pivot = floor.rectTransform.anchorMax = floor.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            floor.rectTransform.sizeDelta = new Vector2(art, art);
            floor.rectTransform.anchoredPosition = new Vector2(0f, -headY + (art - Big) / 2f);
            detailFrame = UiUtil.NewImage("Frame", pane, Color.clear);
            detailFrame.sprite = FrameArt(look, art);
            detailFrame.raycastTarget = false;
            detailFrame.rectTransform.pivot = detailFrame.rectTransform.anchorMax = detailFrame.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            detailFrame.rectTransform.sizeDelta = new Vector2(art, art);
            detailFrame.rectTransform.anchoredPosition = new Vector2(0f, -headY + (art - Big) / 2f);
            // The 88-unit emblem sits 4 below the box top, (96 - 88) / 2, which centres it in the
            // same box.
            detailIcon = UiUtil.NewImage("Emblem", pane, Color.white);
            detailIcon.preserveAspect = true;
            detailIcon.raycastTarget = false;
            detailIcon.rectTransform.pivot = detailIcon.rectTransform.anchorMax = detailIcon.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            detailIcon.rectTransform.sizeDelta = new Vector2(DetailIconPx, DetailIconPx);
            detailIcon.rectTransform.anchoredPosition = new Vector2(0f, -headY - (Big - DetailIconPx) / 2f);

            // ---- The name and where it works ----
            float textY = headY + Big + Pad;
            detailName = UiUtil.NewText("Name", pane, 17, UiStyle.Hover, TextAnchor.UpperCenter, Vector2.zero, true);
            var nameRt = detailName.rectTransform;
            nameRt.anchorMin = new Vector2(0f, 1f);
            nameRt.anchorMax = new Vector2(1f, 1f);
            nameRt.pivot = new Vector2(0.5f, 1f);
            nameRt.offsetMin = new Vector2(Pad - 2f, -(textY + 24f));
            nameRt.offsetMax = new Vector2(-Pad + 2f, -textY);
            detailName.alignment = TextAlignmentOptions.Top;
            // Auto-sizing between 11 and 17 with no wrap keeps a long name on one line by
            // shrinking it.
            detailName.enableAutoSizing = true;
            detailName.fontSizeMin = 11f;
            detailName.fontSizeMax = 17f;
            detailName.textWrappingMode = TextWrappingModes.NoWrap;

            detailWorks = UiUtil.NewText("Works", pane, 11, UiStyle.Selected, TextAnchor.UpperCenter, Vector2.zero, true);
            var worksRt = detailWorks.rectTransform;
            worksRt.anchorMin = new Vector2(0f, 1f);
            worksRt.anchorMax = new Vector2(1f, 1f);
            worksRt.pivot = new Vector2(0.5f, 1f);
            worksRt.offsetMin = new Vector2(Pad - 2f, -(textY + 42f));
            worksRt.offsetMax = new Vector2(-Pad + 2f, -(textY + 25f));
            detailWorks.alignment = TextAlignmentOptions.Top;
            detailWorks.characterSpacing = 3f;
            detailWorks.textWrappingMode = TextWrappingModes.NoWrap;
            // One line, cut with an ellipsis if tier plus where-it-works is too long.
            detailWorks.overflowMode = TextOverflowModes.Ellipsis;

            // A tag for talismans that matter in Elden Ring combat.
            erTagEdge = UiUtil.NewImage("ErTag", pane, A(UiStyle.Muted, 0.8f));
            // Hidden until Detail shows a definition whose Er field reads "True".
            erTagEdge.raycastTarget = false;
            erTagEdge.sprite = look == UiLook.Elden ? EldenTheme.Outline(150f, 18f, 0.6f) : ShapeArt.RoundRectLine(150f, 18f, 9f, 1f);
            var erTagBox = erTagEdge.rectTransform;
            erTagBox.pivot = erTagBox.anchorMax = erTagBox.anchorMin = new Vector2(0.5f, 1f);
            erTagBox.sizeDelta = new Vector2(150f, 18f);
            erTagBox.anchoredPosition = new Vector2(0f, -(textY + 46f));
            erTag = UiUtil.NewText("Label", erTagBox, 9, UiStyle.Muted, TextAnchor.MiddleCenter, Vector2.zero, true);
            UiUtil.Stretch(erTag.rectTransform);
            erTag.alignment = TextAlignmentOptions.Center;
            erTag.characterSpacing = 3f;
            erTag.text = "ELDEN RING COMBAT";

            // ---- The effect text, scrollable ----
            var detailRule = UiUtil.NewImage("Rule", pane, Color.white);
            // The rule and the effect view below are placed from textY so they follow the head
            // height of the current look.
            detailRule.sprite = ShapeArt.HRule(paneW - 40f, 1f);
            detailRule.raycastTarget = false;
            detailRule.rectTransform.pivot = detailRule.rectTransform.anchorMax = detailRule.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            detailRule.rectTransform.sizeDelta = new Vector2(paneW - 40f, 1f);
            detailRule.rectTransform.anchoredPosition = new Vector2(0f, -(textY + 70f));
            var textPane = UiUtil.NewRect("EffectView", pane);
            textPane.anchorMin = Vector2.zero;
            textPane.anchorMax = Vector2.one;
            textPane.offsetMin = new Vector2(Pad + 2f, look == UiLook.Pov ? 18 : 10);
            textPane.offsetMax = new Vector2(-Pad + 2f, -(textY + 78f));
            // A clear tile, so the whole pane catches the mouse wheel.
            var textTile = textPane.gameObject.AddComponent<Image>();
            // Clear but raycast-enabled so the wheel works over empty space in the view.
            textTile.color = Color.clear;
            textTile.raycastTarget = true;
            textPane.gameObject.AddComponent<RectMask2D>();
            detailScroll = textPane.gameObject.AddComponent<ScrollRect>();

            var textContent = UiUtil.NewRect("Content", textPane);
            textContent.anchorMin = new Vector2(0f, 1f);
            textContent.anchorMax = new Vector2(1f, 1f);
            textContent.pivot = new Vector2(0.5f, 1f);
            textContent.offsetMin = Vector2.zero;
            textContent.offsetMax = new Vector2(-4f, 0f);
            // The layout group stacks the effect text and then the weapon grid, each at full width
            // and its preferred height.
            var layout = textContent.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // Stretches its content height
            textContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            detailText = UiUtil.NewText("Effect", textContent, 13, UiStyle.Rest, TextAnchor.UpperLeft, Vector2.zero);
            detailText.alignment = TextAlignmentOptions.TopLeft;
            detailText.textWrappingMode = TextWrappingModes.Normal;
            detailText.overflowMode = TextOverflowModes.Overflow;
            detailText.enableAutoSizing = false;
            detailText.fontSize = 13f;
            detailText.raycastTarget = false;
            weaponGrid = UiUtil.NewRect("Weapons", textContent);
            // Two across, each cell an icon and a name.
            weaponCellW = Mathf.Floor((paneW - 16f - 12f - 4f - 6f) / 2f);
            // Two fixed columns of icon-and-name cells.
            var wg = weaponGrid.gameObject.AddComponent<GridLayoutGroup>();
            // (paneW - 38) / 2, floored, with 6 between the two columns. paneW 252 gives 107.
            wg.cellSize = new Vector2(weaponCellW, SortRow);
            // The 6 horizontal spacing matches the 6 subtracted in the cell width above.
            wg.spacing = new Vector2(6f, 4f);
            wg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            wg.constraintCount = 2;
            wg.childAlignment = TextAnchor.UpperLeft;
            // Hidden until Weapons adds at least one cell.
            weaponGrid.gameObject.SetActive(false);
            detailScroll.content = textContent;
            detailScroll.viewport = textPane;
            detailScroll.horizontal = false;
            detailScroll.movementType = ScrollRect.MovementType.Clamped;
            detailScroll.scrollSensitivity = SortRow;
            SmoothScroll.On(detailScroll);
        }
        /// <summary>
        /// Centre-screen message to the local player; with no local player the ?. skips it.
        /// </summary>
        private static void Hint(string s)
        {
            ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, s);
        }

        // ---- changes -------------------------------------------------------

        // The worn set exactly as Souls reports it, so the bag notices the
        // instant one changes, whoever changed it.
        private string WornKey()
        {
            // One entry per open slot, each followed by '|': slots "a", "b" and an empty third
            // give "a|b||", so a change in the open count also changes the key.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Open(); i++)
            {
                sb.Append(Id(i)).Append('|');
            }
            return sb.ToString();
        }

        // Steps the filter through "all" and every pool, wrapping round.
        private void StepBiome(int dir)
        {
            // A fresh list each step with "" for "all" at the front.
            var list = Biomes();
            list.Insert(0, "");
            // A filter no longer in the list gives IndexOf -1, clamped to 0, so stepping continues
            // from "all".
            int i = Mathf.Max(0, list.IndexOf(biomeFilter));
            // Adding Count before the modulo lets -1 wrap: with ["", Swamp, Plains], Plains plus 1
            // gives 3 % 3 = 0 ("all"), and "all" minus 1 gives 2 % 3 = 2 (Plains).
            biomeFilter = list[(i + dir + list.Count) % list.Count];
            biomeButton?.SetText(BiomeName(biomeFilter).ToUpperInvariant());
            FillGrid(gridInnerW);
        }

        /// <summary>
        /// Rebuilds every cell of the collection for the current book, filter and sort, and records
        /// the worn set it was filled for so LateUpdate only refills when that set changes.
        /// </summary>
        private void FillGrid(float innerW)
        {
            gridInnerW = innerW;
            for (int i = gridContent.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(gridContent.GetChild(i).gameObject);
            }
            // The empty notice is parented to the viewport, not the content, so clearing the
            // content's children does not remove it.
            if (gridEmpty != null)
            {
                UnityEngine.Object.Destroy(gridEmpty.gameObject);
                gridEmpty = null;
            }
            emblems.Clear();
            // Cleared because the hovered emblem is being destroyed and will send no exit event to
            // clear it.
            hoverId = null;
            var worn = new HashSet<string>();
            for (int s = 0; s < Open(); s++)
            {
                // Empty slots add "" to the set; only ids found in open slots count as worn.
                worn.Add(Id(s));
            }
            // Recorded here so LateUpdate's compare against WornKey does not refill again at once.
            wornKey = WornKey();
            // Keepsakes list every entry, locked ones included, while talismans list only owned
            // ones; either way the pool filter applies.
            var owned = All().FindAll(t => (Ks || Owns(t.Id)) && (biomeFilter == "" || t.Pool == biomeFilter));
            var list = owned.FindAll(t => !worn.Contains(t.Id));
            // Columns that fit in innerW: 450 wide gives floor(460 / 74) = 6, and at least one
            // column even when the width is tiny.
            int cols = Mathf.Max(1, Mathf.FloorToInt((innerW + CellGap) / (Cell + CellGap)));
            // Centres the block of columns: 6 columns take 6 * 64 + 5 * 10 = 434, so offX = 6 +
            // (450 - 434) / 2 = 14.
            float offX = 6f + (innerW - (cols * Cell + (cols - 1) * CellGap)) / 2f;
            float top = 6f;
            const float SectionHead = 26f;

            // Rarity splits the list into a section per tier; the other sorts
            // show it as one.
            var sections = new List<(string type, List<Tal> tals)>();
            // Sorts other than Rarity produce one untitled section; a null type means no heading
            // is drawn.
            if (sortMode == 1)
            {
                list.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                sections.Add((null, list));
            }
            else if (sortMode == 2 && Ks)
            {
                // Keepsakes by level, ties broken by pool name with ordinal comparison.
                list.Sort((a, b) => a.Level != b.Level ? a.Level.CompareTo(b.Level) : string.CompareOrdinal(a.Pool, b.Pool));
                sections.Add((null, list));
            }
            else if (sortMode == 2)
            {
                var order = LearnedOrder();
                // b is compared before a, so a later position in the learned order sorts first;
                // ids missing from that order get -1 and fall to the end.
                list.Sort((a, b) => order.IndexOf(b.Id).CompareTo(order.IndexOf(a.Id)));
                sections.Add((null, list));
            }
            else
            {
                // The known tiers in their order, then any other tier found.
                var types = new List<string>();
                // Tiers are taken in TierOrder when present in the list, so the empty tier comes
                // after Legendary, and any unknown tier follows in list order.
                foreach (var tier in TierOrder)
                {
                    if (list.Exists(t => t.Tier == tier))
                    {
                        types.Add(tier);
                    }
                }
                foreach (var t in list)
                {
                    if (!types.Contains(t.Tier))
                    {
                        types.Add(t.Tier);
                    }
                }
                foreach (var type in types)
                {
                    var tals = list.FindAll(t => t.Tier == type);
                    // Unlocked keepsakes float to the top of their tier.
                    if (Ks)
                    {
                        // Owned keepsakes first, then by level, then by name; Owns is a reflected
                        // call made for both sides of every comparison.
                        tals.Sort((a, b) => Owns(a.Id) != Owns(b.Id) ? (Owns(a.Id) ? -1 : 1) : a.Level != b.Level ? a.Level.CompareTo(b.Level) : string.CompareOrdinal(a.Name, b.Name));
                    }
                    else
                    {
                        tals.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                    }
                    sections.Add((type, tals));
                }
            }

            foreach (var (type, tals) in sections)
            {
                // Each titled section is a 22-high heading, a fading line and then its cells; the
                // section head advances top by 26.
                if (type != null)
                {
                    var head = UiUtil.NewText("Head " + type, gridContent, 11, UiStyle.Selected, TextAnchor.MiddleLeft, Vector2.zero, true);
                    var hr = head.rectTransform;
                    hr.anchorMin = hr.anchorMax = hr.pivot = new Vector2(0f, 1f);
                    hr.sizeDelta = new Vector2(innerW, HeadRow);
                    hr.anchoredPosition = new Vector2(offX, -top);
                    // The empty tier gets the book's name as its heading.
                    head.text = type == ""
                        ? (Ks ? "KEEPSAKES" : "TALISMANS")
                        : type.ToUpperInvariant();
                    // Headings use their tier colour, and the line below takes the same colour at
                    // 0.45 alpha.
                    head.color = type == "" ? UiStyle.Selected : TierColor(type);
                    head.characterSpacing = 5f;
                    head.alignment = TextAlignmentOptions.Left;
                    head.textWrappingMode = TextWrappingModes.NoWrap;
                    // A fading line runs from the heading to the far side.
                    float lineW = innerW - 120f;
                    // The line starts 110 in from the heading, runs innerW - 120 long and is
                    // skipped when that is 20 or less.
                    if (lineW > 20f)
                    {
                        var line = UiUtil.NewImage("Line", gridContent, A(head.color, 0.45f));
                        line.raycastTarget = false;
                        line.sprite = ShapeArt.Custom("tal_tierline", lineW, 1f, (x, yy, pw, ph) =>
                            new Color(1, 1, 1, 1f - Mathf.SmoothStep(0.2f, 1f, (x + 0.5f) / pw)), trilinear: true);
                        var lineRt = line.rectTransform;
                        lineRt.anchorMin = lineRt.anchorMax = lineRt.pivot = new Vector2(0f, 1f);
                        lineRt.sizeDelta = new Vector2(lineW, 1f);
                        lineRt.anchoredPosition = new Vector2(offX + 110f, -top - 11f);
                    }
                    top += SectionHead;
                }
                for (int i = 0; i < tals.Count; i++)
                {
                    var r = UiUtil.NewRect("Emblem " + tals[i].Name, gridContent);
                    r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
                    r.sizeDelta = new Vector2(Cell, Cell);
                    // Cells fill rows left to right: index i goes to column i % cols and row i /
                    // cols.
                    r.anchoredPosition = new Vector2(offX + (i % cols) * (Cell + CellGap), -(top + (i / cols) * (Cell + CellGap)));
                    emblems.Add(Emblem.Build(this, r, tals[i].Id, Owns(tals[i].Id), tals[i].Tier, look));
                }
                // Rows rounded up, each Cell plus gap, plus 8 between sections: 8 entries in 6
                // columns take 2 rows, 2 * 74 + 8 = 156.
                top += ((tals.Count + cols - 1) / cols) * (Cell + CellGap) + 8f;
            }
            // Content height gives the scroll range, with 4 to spare below the last row.
            gridContent.sizeDelta = new Vector2(0f, top + 4f);
            if (list.Count == 0)
            {
                // Placed on the viewport so the notice stays centred in the visible box whatever
                // the scroll position.
                gridEmpty = UiUtil.NewText("None", gridContent.parent, 13, UiStyle.Muted, TextAnchor.MiddleCenter);
                UiUtil.Stretch(gridEmpty.rectTransform);
                gridEmpty.alignment = TextAlignmentOptions.Center;
                // The text depends on the book and, for talismans, on whether anything is owned at
                // all before the worn ones were removed.
                gridEmpty.text = Ks ? "Every keepsake you've unlocked here is worn."
                    : owned.Count == 0 ? "You haven't learned any talismans yet.\nTalisman Scrolls teach them."
                    : "Every talisman you own is in a slot.";
            }
        }

        private string Key()
        {
            // Size rounded to whole units, the look and the book, then every owned id in All's
            // order; learning a new talisman changes the key and causes a full Rebuild.
            var sb = new System.Text.StringBuilder($"{host.sizeDelta.x:0}x{host.sizeDelta.y:0}|look{UiLook.Current}|{(Ks ? "ks" : "tal")}");
            foreach (var t in All())
            {
                if (Owns(t.Id))
                {
                    sb.Append(',').Append(t.Id);
                }
            }
            return sb.ToString();
        }

        // ---- Picking and dragging ------------------------------------------

        private void Choose(int slot, string id)
        {
            // The equip member is called with the local player, the slot and the id, an empty id
            // meaning clear; errors are logged as warnings and not rethrown.
            try
            {
                S.mEquip?.Invoke(null, new object[] { Player.m_localPlayer, slot, id ?? "" });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning((Ks ? "Keepsake" : "Talisman") + " pick: " + e.Message);
            }
        }

        // Souls' level screen redraws what is worn only when told to.
        private void RefreshSouls()
        {
            try
            {
                // Both the singleton field and Refresh must have been found, and the screen must
                // exist, before anything is called.
                var screen = S.fScreen?.GetValue(null);
                if (screen != null)
                {
                    S.mRefresh?.Invoke(screen, null);
                }
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e, "CydaDor\\Inventory\\TalismanSlots.cs", 526, "RefreshSouls");
            }
        }

        private void Put(int slot, string id)
        {
            // Out-of-range slots are ignored without a hint.
            if (slot < 0 || slot >= MaxSockets)
            {
                return;
            }
            // Locked keepsakes are refused with a hint that reads the definition's Works field as
            // where it unlocks.
            if (Ks && !Owns(id))
            {
                var found = Find(id);
                Hint(found != null ? "Unlocks at " + Field(found, "Works") + "." : "Not unlocked yet.");
                return;
            }
            // Sealed slots are refused with a hint before anything changes.
            if (slot >= Open())
            {
                Hint("This slot is sealed. Use a Talisman Pouch to open it.");
                return;
            }
            // Dropping a talisman on the slot it already occupies does nothing.
            int from = SlotOf(id);
            if (from == slot)
            {
                return;
            }
            // Cleared from its old slot first, so one id never ends up in two slots: moving from
            // slot 2 to slot 0 runs Choose(2, "") then Choose(0, id).
            if (from >= 0)
            {
                Choose(from, "");
            }
            Choose(slot, id);
            RefreshSouls();
        }

        private void Swap(int a, int b)
        {
            // Only b is checked against the open count; a comes from a drag that OnBeginDrag only
            // starts on an open socket.
            if (a == b || a < 0 || b < 0)
            {
                return;
            }
            if (b >= Open())
            {
                Hint("This slot is sealed. Use a Talisman Pouch to open it.");
                return;
            }
            // Both ids are read before either write, so the pair exchanges; swapping slot 0
            // holding "x" with an empty slot 2 runs Choose(0, "") then Choose(2, "x"), which moves
            // it.
            var idA = Id(a);
            var idB = Id(b);
            Choose(a, idB);
            Choose(b, idA);
            RefreshSouls();
        }

        private void TakeOff(int slot, bool animate = true)
        {
            // Empty, sealed and out-of-range slots are left alone.
            if (slot < 0 || slot >= Open() || Id(slot) == "")
            {
                return;
            }
            var id = Id(slot);
            if (animate && sockets[slot] != null)
            {
                var r = (RectTransform)sockets[slot].transform;
                // The socket's centre is carried into host-local space; SlideBack starts the
                // flight there once the grid has its cell again.
                returning = (id, host.InverseTransformPoint(r.TransformPoint(r.rect.center)));
            }
            Choose(slot, "");
            RefreshSouls();
        }

        private void SlideBack()
        {
            // Runs after FillGrid in LateUpdate and consumes the pending return at most once,
            // whether or not it can be shown.
            if (!returning.HasValue)
            {
                return;
            }
            var (id, from) = returning.Value;
            returning = null;
            var emblem = emblems.Find(e => e.Id == id);
            var sprite = IconOf(id);
            // Nothing flies when the talisman's cell is not in the grid (for example, filtered
            // out) or it has no icon.
            if (emblem == null || sprite == null)
            {
                return;
            }
            // Through local space again, because the grid sits under a scroll
            // view that can have moved the emblem since the layout settled:
            // the slide must land on the cell the emblem now occupies.
            var to = host.InverseTransformPoint(((RectTransform)emblem.transform).TransformPoint(((RectTransform)emblem.transform).rect.center));
            // The flying icon is a child of host and destroys itself when SlideIn finishes.
            var icon = UiUtil.NewImage("rhui_talisman_slide", host, Color.white);
            icon.sprite = sprite;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.rectTransform.pivot = icon.rectTransform.anchorMax = icon.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            // SlideIn sets anchoredPosition against a centred anchor, so host-local points are
            // shifted by the host rect's centre.
            var center = host.rect.center;
            var slide = icon.gameObject.AddComponent<SlideIn>();
            slide.From = (Vector2)from - center;
            slide.To = (Vector2)to - center;
            slide.FromSize = Sock - 16f;
            // Shrinks from the socket icon size (Sock - 16) to 54 on the way to the cell.
            slide.ToSize = 54f;
            // The emblem hides its own icon until the flight lands, so the icon is not seen twice.
            emblem.HoldUntil = Time.unscaledTime + SlideTime;
        }

        private void Pin(string id)
        {
            // Clicking the pinned id again unpins it.
            pinnedId = pinnedId == id ? null : id;
            // Forces Detail to repaint even when its key is unchanged, so the pin note appears or
            // goes away.
            shownDetail = null;
        }

        // A click puts the talisman in the selected slot, or else in the
        // first empty open one. Sealed slots are never candidates.
        private void Click(string id, RectTransform from = null)
        {
            int open = Open();
            int target = selected >= 0 && selected < open ? selected : -1;
            if (target < 0)
            {
                for (int i = 0; i < open; i++)
                {
                    if (Id(i) == "")
                    {
                        target = i;
                        break;
                    }
                }
            }
            if (target < 0)
            {
                Hint(open == 0 ? "No talisman slots open yet. Use a Talisman Pouch." : "Every slot is full: drag it onto the slot to replace, or select a slot first.");
                return;
            }
            // Where the emblem was, for the slide: taken before Put clears
            // the grid.
            var start = from != null ? host.InverseTransformPoint(from.TransformPoint(from.rect.center)) : Vector3.zero;
            Put(target, id);
            selected = -1;
            if (from != null && target < MaxSockets && sockets[target] != null)
            {
                Slide(id, start, sockets[target]);
            }
        }

        private void BeginDrag(string id, int from, PointerEventData e)
        {
            // An empty socket hands over "", which starts nothing.
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // Only drags from the collection are checked for a locked keepsake; the drag is
            // refused with the same hint Put gives.
            if (Ks && from < 0 && !Owns(id))
            {
                var found = Find(id);
                Hint(found != null ? "Unlocks at " + Field(found, "Works") + "." : "Not unlocked yet.");
                return;
            }
            // The drag state is recorded before the canvas lookup, so a missing canvas still
            // leaves a drag for EndDrag to resolve.
            dragId = id;
            dragFrom = from;
            var canvas = GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null)
            {
                return;
            }
            // The ghost is created once at this bag's socket size and then reused for every drag,
            // moved to the current root canvas and raised to the top.
            if (ghost == null)
            {
                ghost = UiUtil.NewImage("rhui_talisman_drag", canvas.transform, new Color(1f, 1f, 1f, 0.85f));
                ghost.raycastTarget = false;
                ghost.preserveAspect = true;
                ghost.rectTransform.sizeDelta = new Vector2(Sock - 8f, Sock - 8f);
            }
            ghost.transform.SetParent(canvas.transform, false);
            ghost.transform.SetAsLastSibling();
            ghost.sprite = IconOf(id);
            // With no icon the image is disabled but the object stays active, so Drag keeps moving
            // it.
            ghost.enabled = ghost.sprite != null;
            ghost.gameObject.SetActive(true);
            Drag(e);
        }

        private static void Drag(PointerEventData e)
        {
            // Does nothing unless a drag has shown the ghost.
            if (ghost == null || !ghost.gameObject.activeSelf)
            {
                return;
            }
            var canvasRt = (RectTransform)ghost.transform.parent;
            ghost.rectTransform.pivot = ghost.rectTransform.anchorMax = ghost.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            // Screen point to canvas-local point; the ghost is anchored at the canvas centre,
            // hence the subtraction of rect.center.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt, e.position, e.pressEventCamera, out var p))
            {
                ghost.rectTransform.anchoredPosition = p - canvasRt.rect.center;
            }
        }

        private void EndDrag()
        {
            // The ghost is hidden and the statics cleared first, so a drop is handled once and
            // LateUpdate is free to refill the grid.
            if (ghost != null)
            {
                ghost.gameObject.SetActive(false);
            }
            var id = dragId;
            var from = dragFrom;
            var over = overSocket;
            dragId = null;
            dragFrom = -1;
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // Only sockets of this bag count, so a drop on the other book's row is not applied to
            // this book.
            if (over != null && over.Owner == this)
            {
                // Slot to slot swaps; collection to slot puts.
                if (from >= 0)
                {
                    Swap(from, over.Slot);
                }
                else
                {
                    Put(over.Slot, id);
                }
                return;
            }
            // A slot's talisman dropped away from any socket is taken off without the slide back;
            // a collection drag dropped elsewhere changes nothing.
            if (from >= 0)
            {
                TakeOff(from, false);
            }
        }

        // ---- Unity ---------------------------------------------------------

        private void Entrance()
        {
            // Cleared first so the entrance plays once per showing.
            entrance = false;
            var all = new List<Transform>();
            foreach (var s in sockets)
            {
                if (s != null)
                {
                    all.Add(s.transform);
                }
            }
            foreach (var e in emblems)
            {
                if (e != null)
                {
                    all.Add(e.transform);
                }
            }
            if (all.Count > 0)
            {
                // Existing sockets and emblems are handed to StaggerIn on host in one list,
                // sockets first.
                StaggerIn.On(host).Play(all, true);
            }
        }

        private void LateUpdate()
        {
            // Does nothing while the book is not resolved or while combat-only mode is on.
            if (!Look() || host == null)
            {
                return;
            }
            // The key is built at most once a second, or at once when nothing is built yet or the
            // host was resized.
            if (Time.unscaledTime > nextCheck || builtKey == null || host.sizeDelta != builtSize)
            {
                nextCheck = Time.unscaledTime + 1f;
                var key = Key();
                if (key != builtKey || host.sizeDelta != builtSize)
                {
                    Rebuild(key);
                }
            }
            // The worn set changed (a talisman put on or off anywhere): refill
            // the grid and let a removed talisman slide back into it.
            if (gridContent != null && dragId == null && WornKey() != wornKey)
            {
                // Skipped during a drag so the carried emblem is not destroyed under the pointer;
                // a talisman taken off then slides back into its new cell.
                FillGrid(gridInnerW);
                SlideBack();
            }
            if (entrance && (emblems.Count + sockets.Length) > 0)
            {
                Entrance();
            }
            // Read once per frame and passed on to the socket ticks and to Detail.
            int open = Open();
            // The open count can shrink, which would leave a sealed slot
            // selected.
            if (selected >= open)
            {
                selected = -1;
            }
            // Sockets at or past the open count tick as sealed.
            for (int i = 0; i < MaxSockets; i++)
            {
                sockets[i]?.Tick(i >= open, Id(i), i == selected, dragId != null);
            }
            // Each emblem shows the number of the slot it is worn in.
            var wornIn = new Dictionary<string, int>();
            // The first slot holding an id wins, so an emblem shows one slot number.
            for (int i = 0; i < open; i++)
            {
                var id = Id(i);
                if (id != "" && !wornIn.ContainsKey(id))
                {
                    wornIn[id] = i;
                }
            }
            foreach (var e in emblems)
            {
                // An emblem is drawn as carried only during a drag that started in the collection
                // with its own id.
                e.Tick(wornIn.TryGetValue(e.Id, out var where) ? where : -1, dragId != null && e.Id == dragId && dragFrom < 0);
            }
            Detail(open);
        }

        /// <summary>
        /// Key of what the pane last drew; Detail repaints only when its new key differs.
        /// </summary>
        private string shownDetail;

        private void Detail(int open)
        {
            // Shows, in order of preference, a hovered emblem, the id in a hovered open socket,
            // then the pinned id; with none of these it is a sealed-slot note if a sealed socket
            // is hovered, otherwise a summary of what is worn.
            string slotId = hoverSlot < open && hoverSlot >= 0 ? Id(hoverSlot) : null;
            string heldId = hoverId ?? (string.IsNullOrEmpty(slotId) ? null : slotId) ?? (string.IsNullOrEmpty(pinnedId) ? null : pinnedId);
            var key = heldId ?? (hoverSlot >= open ? "#sealed" : "#worn");
            if (key == "#worn")
            {
                var worn = new System.Text.StringBuilder("#worn");
                for (int s = 0; s < open; s++)
                {
                    worn.Append(Id(s)).Append('|');
                }
                // The summary key includes the worn ids, so putting one on or off repaints it.
                key = worn.ToString();
            }
            if (key == shownDetail || detailText == null)
            {
                return;
            }
            shownDetail = key;
            // New content starts scrolled to the top.
            if (detailScroll != null) detailScroll.verticalNormalizedPosition = 1f;
            var muted = "#" + ColorUtility.ToHtmlStringRGB(UiStyle.Muted);
            if (!string.IsNullOrEmpty(heldId))
            {
                var d = Find(heldId);
                var tier = Field(d, "Tier");
                var works = Field(d, "Works");
                var tierColor = TierColor(tier);
                var sprite = IconOf(heldId);
                detailIcon.sprite = sprite;
                detailIcon.enabled = sprite != null;
                detailIcon.color = Color.white;
                detailFrame.color = tierColor;
                // Legendary gets a stronger glow behind the art: alpha 0.4 against 0.2.
                detailGlow.color = A(tierColor, tier == "Legendary" ? 0.4f : 0.2f);
                detailName.text = Field(d, "Name");
                detailName.color = tierColor;
                // A "Rare" definition with an empty Works field reads "RARE · ANY WEAPON".
                detailWorks.text = ((tier != "" ? tier + " · " : "") + (works == "" ? "Any weapon" : works)).ToUpperInvariant();
                if (Ks && !Owns(heldId))
                {
                    detailWorks.text += "  ·  LOCKED";
                }
                bool er = Field(d, "Er") == "True";
                erTagEdge.enabled = erTag.enabled = er;
                int slot = SlotOf(heldId);
                var weapons = Weapons(heldId, muted);
                // The definition's Detail text is shown only when no weapon list came back.
                var detail = weapons == "" ? Field(d, "Detail") : "";
                // Effect, optional detail, the worn-slot note, the weapon heading and, when
                // pinned, the unpin note are joined with blank lines; the weapon cells follow the
                // text through the layout group.
                detailText.text = Field(d, "Effect") + (detail != "" ? "\n\n" + detail : "")
                    + (slot >= 0 ? string.Format("\n\n<color={0}>Worn in slot {1}.</color>", muted, slot + 1) : "")
                    + weapons + (heldId == pinnedId ? "\n\n<color=" + muted + ">Click again to unpin. Drag onto a slot to wear it.</color>" : "");
                return;
            }
            // Neither the sealed note nor the summary has a tier, art or weapon list.
            detailFrame.color = Color.clear;
            detailGlow.color = Color.clear;
            erTagEdge.enabled = erTag.enabled = false;
            ClearWeapons();
            if (key == "#sealed")
            {
                detailIcon.enabled = false;
                detailName.text = "Sealed slot";
                detailName.color = UiStyle.Hover;
                detailWorks.text = "";
                detailText.text = "Use a Talisman Pouch to open this slot.";
                return;
            }
            detailIcon.enabled = false;
            detailName.text = Ks ? "Worn keepsakes" : "Worn talismans";
            detailName.color = UiStyle.Hover;
            // "1 SLOT OPEN", "3 SLOTS OPEN", or "NO SLOTS OPEN" when the count is 0.
            detailWorks.text = open > 0 ? string.Format("{0} SLOT{1} OPEN", open, open == 1 ? "" : "S") : "NO SLOTS OPEN";
            var sb = new System.Text.StringBuilder();
            for (int s = 0; s < open; s++)
            {
                // Slots whose id has no definition, empty ones included, are left out of the
                // summary.
                var t = Find(Id(s));
                if (t != null)
                {
                    if (sb.Length > 0) sb.Append("\n\n");
                    sb.Append(NameOf(t) + "\n" + Field(t, "Effect"));
                }
            }
            if (sb.Length == 0)
            {
                sb.Append(open > 0
                    ? "Nothing worn yet. Drag a " + Noun + " from the left onto a slot above, then press Confirm."
                    : "Use a Talisman Pouch to open your first slot.");
            }
            var all = All();
            // Owned over known, tier by tier.
            sb.Append("\n\n<color=" + muted + ">" + (Ks ? "UNLOCKED" : "LEARNED") + "</color>");
            // Each known tier with entries gets a coloured line such as "Rare  2 / 5", owned over
            // known; the empty tier is skipped.
            foreach (var tier in TierOrder)
            {
                if (tier == "")
                {
                    continue;
                }
                int found = all.FindAll(t => t.Tier == tier).Count;
                if (found == 0)
                {
                    continue;
                }
                int owned = all.FindAll(t => t.Tier == tier && Owns(t.Id)).Count;
                sb.Append($"\n<color={TierHex(tier)}>{tier}</color>  {owned} / {found}");
            }
            detailText.text = sb.ToString();
        }

        // The weapons a talisman affects, laid out in the weapon grid. When
        // Souls cannot say yet, a note stands in for them.
        private string Weapons(string id, string muted)
        {
            // Clears the previous cells first, so the count read at the end is for this id only.
            ClearWeapons();
            string[] weapons;
            try
            {
                if (S.mAffected == null)
                {
                    return "";
                }
                weapons = S.mAffected.Invoke(null, new object[] { id }) as string[];
            }
            catch
            {
                return "";
            }
            // Null means no list yet and shows a note; an empty array shows nothing.
            if (weapons == null)
            {
                return "\n\n<color=" + muted + ">The weapons with this move show once Elden Ring combat is built.</color>";
            }
            if (weapons.Length == 0)
            {
                return "";
            }
            var odb = ObjectDB.instance;
            // Each entry is a prefab name looked up in ObjectDB; names with no item are skipped,
            // so the heading counts only the cells built.
            foreach (var prefab in weapons)
            {
                var item = odb != null ? odb.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData : null;
                if (item == null)
                {
                    continue;
                }
                var cell = UiUtil.NewRect("W", weaponGrid);
                var icon = UiUtil.NewImage("Icon", cell, Color.white);
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                try
                {
                    // A failing icon lookup leaves the cell with no sprite and keeps the rest of
                    // the list.
                    icon.sprite = item.GetIcon();
                }
                catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Inventory\\TalismanSlots.cs", 762, "Weapons"); }
                var iRt = icon.rectTransform;
                iRt.pivot = new Vector2(0f, 0.5f);
                iRt.anchorMin = iRt.anchorMax = new Vector2(0f, 0.5f);
                iRt.sizeDelta = new Vector2(26f, 26f);
                iRt.anchoredPosition = new Vector2(1f, 0f);
                var name = UiUtil.NewText("Name", cell, 11, UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero);
                var nRt = name.rectTransform;
                nRt.anchorMin = Vector2.zero;
                nRt.anchorMax = Vector2.one;
                nRt.offsetMin = new Vector2(31f, 0f);
                nRt.offsetMax = Vector2.zero;
                name.alignment = TextAlignmentOptions.Left;
                name.textWrappingMode = TextWrappingModes.NoWrap;
                name.overflowMode = TextOverflowModes.Ellipsis;
                // Long names shrink to fit the cell beside the icon.
                name.enableAutoSizing = true;
                // Shrinks to as small as 9 before the ellipsis cuts the name.
                name.fontSizeMin = 9f;
                name.fontSizeMax = 11f;
                name.raycastTarget = false;
                // Item names are localised when Localization exists and shown raw otherwise.
                name.text = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            }
            weaponGrid.gameObject.SetActive(weaponGrid.childCount > 0);
            return weaponGrid.childCount > 0 ? string.Format("\n\n<color={0}>WEAPONS WITH THIS MOVE ({1})</color>", muted, weaponGrid.childCount) : "";
        }

        // Destroyed and detached, so the count of children is right at once.
        private void ClearWeapons()
        {
            // Called from Detail before the pane is first built, when there is no grid yet.
            if (weaponGrid == null)
            {
                return;
            }
            for (int i = weaponGrid.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(weaponGrid.GetChild(i).gameObject);
            }
            // Destroy is deferred to the end of the frame, so without detaching, Weapons would
            // count the cells it just cleared.
            weaponGrid.DetachChildren();
            weaponGrid.gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            // Closing the inventory mid-drag would otherwise leave the shared ghost visible and
            // the statics pointing at a drag that can no longer end.
            if (ghost != null)
            {
                ghost.gameObject.SetActive(false);
            }
            dragId = null;
            dragFrom = -1;
            overSocket = null;
            hoverId = null;
            hoverSlot = -1;
            selected = -1;
            // The pin is dropped too, so a reopened bag starts on the worn summary.
            pinnedId = null;
        }

        // ---- Sizes ---------------------------------------------------------

        private const float DetailIconPx = 88f;
        /// <summary>
        /// art is the detail floor and frame size; glowPx is 96 * 1.7 = 163.2.
        /// </summary>
        private const float art = 104f, glowPx = Big * 1.7f;
        private void Slide(string id, Vector3 start, Socket to)
        {
            var sprite = IconOf(id);
            if (sprite == null)
            {
                return;
            }
            var icon = UiUtil.NewImage("rhui_talisman_slide", host, Color.white);
            icon.sprite = sprite;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.rectTransform.pivot = icon.rectTransform.anchorMax = icon.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            var end = host.InverseTransformPoint(((RectTransform)to.transform).TransformPoint(((RectTransform)to.transform).rect.center));
            var center = host.rect.center;
            var slide = icon.gameObject.AddComponent<SlideIn>();
            slide.From = (Vector2)start - center;
            slide.To = (Vector2)end - center;
            slide.FromSize = 54f;
            slide.ToSize = Sock - 16f;
            to.HoldUntil = Time.unscaledTime + SlideTime;
        }

        // Right click on the filter button steps it back.
        private class RightClick : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// Left clicks are the button's own; this handler acts only on the right button.
            /// </summary>
            public Action Action;

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Right)
                {
                    Action?.Invoke();
                }
            }
        }

        // An icon flying between a slot and a cell, on a small arc.
        private class SlideIn : MonoBehaviour
        {
            /// <summary>
            /// From and To are anchored positions against host's centre; the sizes are the icon's
            /// side at each end.
            /// </summary>
            public Vector2 From;
            public Vector2 To;
            public float FromSize;
            public float ToSize;
            private float t;

            private void Update()
            {
                // Unscaled time, so the flight runs while the game is paused; t reaches 1 after
                // SlideTime (0.32 s).
                t = Mathf.Min(1f, t + Time.unscaledDeltaTime / SlideTime);
                float k = t * t * (3f - 2f * t);
                var rt = (RectTransform)transform;
                // Smoothstep along the straight line plus an arc of sin(πk) * 18, peaking 18 up
                // halfway.
                rt.anchoredPosition = Vector2.Lerp(From, To, k) + new Vector2(0f, Mathf.Sin(Mathf.PI * k) * 18f);
                float size = Mathf.Lerp(FromSize, ToSize, k);
                rt.sizeDelta = new Vector2(size, size);
                if (t >= 1f)
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
        }

        // One worn slot: floor, ring, the worn icon, a seal while it is
        // closed, and a flash when something new goes in.
        private class Socket : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// Owner is the bag whose source this socket reads and writes; Slot is its index in
            /// that book.
            /// </summary>
            public TalismanSlots Owner;
            public int Slot;
            private Image floor;
            private Image ring;
            private Image halo;
            private Image icon;
            private Image flash;
            private Image seal;
            private TMP_Text name;
            private string lastId;
            private float lit;
            private bool hover;
            private int look;
            public float HoldUntil;
            private float flashT = 1f;

            /// <summary>
            /// Children are created in draw order: halo, floor, ring, seal, icon, flash and the
            /// name label, above a clear image that takes the pointer.
            /// </summary>
            public static Socket Build(TalismanSlots owner, RectTransform r, int slot, int look)
            {
                var s = r.gameObject.AddComponent<Socket>();
                s.Owner = owner;
                s.Slot = slot;
                s.look = look;
                float size = owner.Sock;
                float gap = owner.SockGap;
                var hit = r.gameObject.AddComponent<Image>();
                hit.color = Color.clear;
                hit.raycastTarget = true;

                s.halo = UiUtil.NewImage("Halo", r, Color.clear);
                // The halo is 1.9 times the socket and centred on it, spilling past its edges.
                s.halo.sprite = GlowArt(look, size * 1.9f);
                s.halo.raycastTarget = false;
                var haloRt = s.halo.rectTransform;
                haloRt.pivot = haloRt.anchorMax = haloRt.anchorMin = new Vector2(0.5f, 0.5f);
                haloRt.sizeDelta = new Vector2(size * 1.9f, size * 1.9f);

                s.floor = UiUtil.NewImage("Floor", r, Color.white);
                s.floor.sprite = FloorArt(look, size);
                s.floor.raycastTarget = false;
                UiUtil.Stretch(s.floor.rectTransform);

                s.ring = UiUtil.NewImage("Ring", r, Color.white);
                s.ring.sprite = FrameArt(look, size);
                s.ring.raycastTarget = false;
                UiUtil.Stretch(s.ring.rectTransform);

                // The seal is inset by HeadRow: 72 - 22 = 50 for talismans, 60 - 22 = 38 for
                // keepsakes.
                float sealSize = size - HeadRow;
                s.seal = UiUtil.NewImage("Seal", r, A(ShapeArt.GoldBottom, 0.35f));
                s.seal.raycastTarget = false;
                s.seal.sprite = look == UiLook.Elden ? EldenTheme.Outline(sealSize, sealSize, 1f) : ShapeArt.Ring(sealSize, 1f, false, true);
                var sealRt = s.seal.rectTransform;
                sealRt.pivot = sealRt.anchorMax = sealRt.anchorMin = new Vector2(0.5f, 0.5f);
                sealRt.sizeDelta = new Vector2(sealSize, sealSize);

                s.icon = UiUtil.NewImage("Icon", r, Color.white);
                s.icon.preserveAspect = true;
                s.icon.raycastTarget = false;
                UiUtil.Stretch(s.icon.rectTransform, look == UiLook.Pov ? 11f : 8f);

                s.flash = UiUtil.NewImage("Flash", r, Color.clear);
                s.flash.raycastTarget = false;
                s.flash.sprite = look == UiLook.Elden ? EldenTheme.SlotEdge(size) : ShapeArt.Ring(size, 2f, false, false);
                var flashRt = s.flash.rectTransform;
                flashRt.pivot = flashRt.anchorMax = flashRt.anchorMin = new Vector2(0.5f, 0.5f);
                flashRt.sizeDelta = new Vector2(size, size);

                s.name = UiUtil.NewText("Name", r, 11, UiStyle.Muted, TextAnchor.UpperCenter, Vector2.zero, true);
                var nameRt = s.name.rectTransform;
                nameRt.anchorMin = nameRt.anchorMax = new Vector2(0.5f, 0f);
                nameRt.pivot = new Vector2(0.5f, 1f);
                // The label hangs below the socket, as wide as a socket plus its gap less 4, so
                // neighbours' labels stay apart: 102 against a 106 spacing for talismans.
                nameRt.sizeDelta = new Vector2(size + gap - 4f, 28f);
                nameRt.anchoredPosition = new Vector2(0f, -6f);
                s.name.alignment = TextAlignmentOptions.Top;
                s.name.textWrappingMode = TextWrappingModes.Normal;
                s.name.enableAutoSizing = true;
                s.name.fontSizeMin = 8f;
                s.name.fontSizeMax = 11f;
                return s;
            }

            /// <summary>
            /// Ring colour when the slot has no tier to show, per look.
            /// </summary>
            private Color Neutral
            {
                get
                {
                    if (look == UiLook.Pov) return PovTheme.CellFrame;
                    if (look == UiLook.Elden) return new Color(0.78f, 0.74f, 0.64f, 1f);
                    return ShapeArt.GoldBottom;
                }
            }

            public void Tick(bool locked, string id, bool selected, bool dragging)
            {
                // While a slide is flying in, the socket keeps drawing the id it had before, so it
                // does not change ahead of the flight.
                if (Time.unscaledTime < HoldUntil)
                {
                    icon.enabled = false;
                    id = lastId ?? "";
                }
                else
                {
                    // A new non-empty id starts the flash; the first tick (lastId still null) and
                    // a slot being emptied do not.
                    if (lastId != null && id != lastId && id != "")
                    {
                        flashT = 0f;
                    }
                    lastId = id;
                }
                bool filled = !locked && id != "";
                var sprite = filled ? Owner.IconOf(id) : null;
                if (icon.sprite != sprite)
                {
                    icon.sprite = sprite;
                }
                icon.enabled = sprite != null;
                seal.enabled = locked;
                string tier = filled ? Owner.TierOf(id) : "";
                Color tint = filled && tier != "" ? TierColor(tier) : ShapeArt.GoldTop;
                bool target = dragging && hover && !locked;
                // Glow target: sealed 0, drop target 1, selected 0.8, hovered 0.6, filled 0.45,
                // else 0; lit moves there at 5 per second, so 0 to 0.6 takes 0.12 s.
                float want = locked ? 0f : target ? 1f : selected ? 0.8f : hover ? 0.6f : filled ? 0.45f : 0f;
                lit = Mathf.MoveTowards(lit, want, Time.unscaledDeltaTime * 5f);
                halo.color = A(tint, 0.26f * lit);
                Color rim = filled && tier != "" ? tint : Neutral;
                // Sealed rings fade to 0.18 alpha; open ones are full when filled, selected or
                // targeted and 0.55 otherwise.
                ring.color = locked ? A(Neutral, 0.18f) : A(rim, filled || selected || target ? 1f : 0.55f);
                floor.color = locked ? new Color(0.6f, 0.6f, 0.6f, 0.5f) : Color.white;
                if (flashT < 1f)
                {
                    // The flash lasts 0.5 s with an ease-out: it grows from 1 to 1.7 times while
                    // fading from 0.9 alpha to clear.
                    flashT = Mathf.Min(1f, flashT + Time.unscaledDeltaTime / 0.5f);
                    float k = 1f - (1f - flashT) * (1f - flashT);
                    flash.rectTransform.localScale = Vector3.one * Mathf.Lerp(1f, 1.7f, k);
                    flash.color = A(tint, 0.9f * (1f - k));
                }
                else if (flash.color.a != 0f)
                {
                    flash.color = Color.clear;
                }
                // A filled slot shows the definition's Name with " Keepsake" removed, to fit under
                // the socket.
                string label = locked ? "Sealed" : filled ? Field(Owner.Find(id), "Name").Replace(" Keepsake", "") : selected ? "Choose one" : "Empty";
                if (name.text != label)
                {
                    name.text = label;
                }
                name.color = locked ? A(UiStyle.Rest, 0.3f) : filled ? (tier != "" ? tint : UiStyle.Hover) : selected ? UiStyle.Selected : UiStyle.Muted;
            }

            public void OnPointerEnter(PointerEventData e)
            {
                // overSocket is what EndDrag reads as the drop target; hoverSlot drives the detail
                // pane.
                hover = true;
                overSocket = this;
                Owner.hoverSlot = Slot;
            }

            public void OnPointerExit(PointerEventData e)
            {
                hover = false;
                // Cleared only if it still points here, so entering a neighbour first is not
                // undone.
                if (overSocket == this)
                {
                    overSocket = null;
                }
                if (Owner.hoverSlot == Slot)
                {
                    Owner.hoverSlot = -1;
                }
            }

            private void OnDisable()
            {
                // A disabled socket gives up being the drop target.
                hover = false;
                if (overSocket == this)
                {
                    overSocket = null;
                }
            }

            public void OnPointerClick(PointerEventData e)
            {
                // The click that ends a drag is ignored.
                if (e.dragging)
                {
                    return;
                }
                if (e.button != PointerEventData.InputButton.Left)
                {
                    return;
                }
                // Sealed and empty slots answer with a hint; a filled one pins its talisman in the
                // detail pane.
                if (Slot >= Owner.Open())
                {
                    Hint("This slot is sealed. Use a Talisman Pouch to open it.");
                    return;
                }
                var id = Owner.Id(Slot);
                if (id == "")
                {
                    Hint("Drag a " + Owner.Noun + " here to wear it.");
                    return;
                }
                Owner.Pin(id);
            }

            public void OnBeginDrag(PointerEventData e)
            {
                // Drags start only with the left button and only from open slots.
                if (e.button == PointerEventData.InputButton.Left && Slot < Owner.Open())
                {
                    Owner.BeginDrag(Owner.Id(Slot), Slot, e);
                }
            }

            public void OnDrag(PointerEventData e)
            {
                // Every drag frame moves the shared ghost, whichever bag started it.
                Drag(e);
            }

            public void OnEndDrag(PointerEventData e)
            {
                // Ends only a drag that was actually started, since a refused BeginDrag leaves
                // dragId null.
                if (dragId != null)
                {
                    Owner.EndDrag();
                }
            }
        }

        // One cell of the collection: a rarity ring, the icon, and a pip
        // with the slot number while it is worn.
        private class Emblem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// Id is the definition this cell stands for; LateUpdate matches it against the worn
            /// slots.
            /// </summary>
            public TalismanSlots Owner;
            public string Id;
            private Image glow;
            private Image floor;
            private Image ring;
            private Image icon;
            private Image pip;
            private TMP_Text pipText;
            private bool hover;
            private bool owned;
            private float lit;
            private Color tierColor;
            private bool legendary;
            public float HoldUntil;

            /// <summary>
            /// owned is fixed when the cell is built; a change in ownership changes Key, which
            /// rebuilds the bag and all its cells.
            /// </summary>
            public static Emblem Build(TalismanSlots owner, RectTransform r, string id, bool owned, string tier, int look)
            {
                var m = r.gameObject.AddComponent<Emblem>();
                m.Owner = owner;
                m.Id = id;
                m.owned = owned;
                m.tierColor = TierColor(tier);
                m.legendary = tier == "Legendary";
                var hit = r.gameObject.AddComponent<Image>();
                hit.color = Color.clear;
                hit.raycastTarget = true;

                m.glow = UiUtil.NewImage("Glow", r, Color.clear);
                m.glow.sprite = GlowArt(look, Cell * 1.45f);
                m.glow.raycastTarget = false;
                var glowRt = m.glow.rectTransform;
                glowRt.pivot = glowRt.anchorMax = glowRt.anchorMin = new Vector2(0.5f, 0.5f);
                glowRt.sizeDelta = new Vector2(Cell * 1.45f, Cell * 1.45f);

                m.floor = UiUtil.NewImage("Floor", r, Color.white);
                m.floor.sprite = FloorArt(look, Cell);
                m.floor.raycastTarget = false;
                UiUtil.Stretch(m.floor.rectTransform);

                m.ring = UiUtil.NewImage("Ring", r, m.tierColor);
                m.ring.sprite = FrameArt(look, Cell);
                m.ring.raycastTarget = false;
                UiUtil.Stretch(m.ring.rectTransform);

                // Unowned icons start at 0.35 alpha, which Tick keeps unless the entry is worn.
                m.icon = UiUtil.NewImage("Icon", r, new Color(1f, 1f, 1f, owned ? 1f : 0.35f));
                m.icon.preserveAspect = true;
                m.icon.raycastTarget = false;
                UiUtil.Stretch(m.icon.rectTransform, look == UiLook.Pov ? 9f : 6f);
                m.icon.sprite = owner.IconOf(id);
                m.icon.enabled = m.icon.sprite != null;

                m.pip = UiUtil.NewImage("Pip", r, UiStyle.Selected);
                m.pip.sprite = ShapeArt.Disc(16f);
                m.pip.raycastTarget = false;
                var pipRt = m.pip.rectTransform;
                // A 16-unit pip on the top-right corner, pushed 3 outward on each axis.
                pipRt.pivot = pipRt.anchorMax = pipRt.anchorMin = new Vector2(1f, 1f);
                pipRt.sizeDelta = new Vector2(16f, 16f);
                pipRt.anchoredPosition = new Vector2(3f, 3f);
                m.pipText = UiUtil.NewText("N", m.pip.rectTransform, 10, new Color(0.08f, 0.06f, 0.04f, 1f), TextAnchor.MiddleCenter, Vector2.zero, true);
                UiUtil.Stretch(m.pipText.rectTransform);
                m.pipText.alignment = TextAlignmentOptions.Center;
                return m;
            }

            public void Tick(int wornIn, bool carried)
            {
                // The icon stays hidden until a slide into this cell has landed.
                icon.enabled = icon.sprite != null && Time.unscaledTime >= HoldUntil;
                bool worn = wornIn >= 0;
                // Enabled state and text are written only on change.
                if (pip.enabled != worn)
                {
                    pip.enabled = worn;
                    pipText.enabled = worn;
                }
                if (worn)
                {
                    var n = (wornIn + 1).ToString();
                    if (pipText.text != n)
                    {
                        pipText.text = n;
                    }
                }
                // Hover glow eases in and out at 6 per second.
                lit = Mathf.MoveTowards(lit, hover ? 1f : 0f, Time.unscaledDeltaTime * 6f);
                ring.color = A(tierColor, carried ? 0.2f : Mathf.Lerp(0.6f, 1f, lit));
                // Legendary cells pulse between 0.14 and 0.30 alpha at 1.8 radians per second; the
                // glow takes the larger of that pulse and 0.3 times the hover level.
                float pulse = legendary ? 0.22f + 0.08f * Mathf.Sin(Time.unscaledTime * 1.8f) : 0f;
                glow.color = A(tierColor, carried ? 0f : Mathf.Max(pulse, 0.3f * lit));
                // A carried emblem fades to 0.3; owned or worn ones are full; others stay at 0.35.
                icon.color = new Color(1f, 1f, 1f, carried ? 0.3f : owned || worn ? 1f : 0.35f);
                floor.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.85f, 1f, lit));
            }

            public void OnPointerEnter(PointerEventData e)
            {
                hover = true;
                // Emblem hover outranks socket hover and the pin in the detail pane.
                Owner.hoverId = Id;
            }

            public void OnPointerExit(PointerEventData e)
            {
                hover = false;
                // Cleared only if it is still this emblem's id, so a neighbour already entered
                // keeps it.
                if (Owner.hoverId == Id)
                {
                    Owner.hoverId = null;
                }
            }

            private void OnDisable()
            {
                // The shared hoverId is not touched here; FillGrid clears it when it destroys the
                // cells.
                hover = false;
            }

            public void OnPointerClick(PointerEventData e)
            {
                // A plain left click pins or unpins this entry; the click that ends a drag is
                // ignored.
                if (!e.dragging && e.button == PointerEventData.InputButton.Left)
                {
                    Owner.Pin(Id);
                }
            }

            public void OnBeginDrag(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Left)
                {
                    // -1 marks a drag from the collection, so a drop on a socket puts rather than
                    // swaps.
                    Owner.BeginDrag(Id, -1, e);
                }
            }

            public void OnDrag(PointerEventData e)
            {
                // Moves the shared ghost every drag frame.
                Drag(e);
            }

            public void OnEndDrag(PointerEventData e)
            {
                // Ends only a drag BeginDrag accepted, as a locked keepsake never sets dragId.
                if (dragId != null)
                {
                    Owner.EndDrag();
                }
            }
        }
    }
}
