/*
 * Adds an "Inventory" and an "Equipment" tab to the inventory frame, and builds an Equipment page
 * of talisman sockets, keepsake sockets and a spirit column. The data comes from another assembly,
 * reached through reflection only. Create sets up the tab row and an empty page. Each frame,
 * LateUpdate checks that the talisman type can be found, rebuilds the page when the UI look
 * changes, and crossfades between the vanilla children and the page. While the page is mounted,
 * LateUpdate also ticks every socket and the spirit column. The reflected handles are static and
 * looked up once per type. Each wrapper turns a missing member or a thrown call into an empty
 * result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// The two tabs on Valheim’s own inventory panel, “Inventory” and
    /// “Equipment”. They sit in the empty band between the title and the
    /// rune counter. Inventory is the vanilla panel untouched; Equipment
    /// swaps the whole page inside the frame.
    ///
    /// The page holds four talisman sockets, eight keepsake sockets and the
    /// spirit, each socket drawn to match the current look.
    ///
    /// It does not run while combat souls are on: the talisman rules do not
    /// apply then, and the page would be sockets that work on nothing
    /// (`SoulsCounter.SoulsCombatOnly`).
    /// </summary>
    public class InventoryTabs : MonoBehaviour
    {
        /// <summary>Which tab is showing. Static so it survives the inventory GameObject being recreated.</summary>
        public static Tab Current = Tab.Inventory;

        /// <summary>True while the tab row should be on screen.</summary>
        public static bool Shown;

        /// <summary>
        /// Each button in Create is cast from its array index to this enum, so the order here must
        /// match the order of the button names: index 1 is Talismans, labelled "Equipment".
        /// </summary>
        public enum Tab { Inventory, Talismans }

        /// <summary>
        /// Socket diameters and the gaps between them, in UI units. RightW is the width of the
        /// spirit column, taken off the right side of the page.
        /// </summary>
        private const float TalSock = 62f;
        private const float TalGap = 34f;
        private const float KsSock = 54f;
        private const float KsGap = 14f;
        private const float SpiritSock = 72f;
        private const float RightW = 250f;

        /// <summary>
        /// Handles into the talisman type. `looked` is set before the scan, so a failed search is
        /// cached and never repeated.
        /// </summary>
        private static Type talismans;
        private static PropertyInfo pSlots;
        private static MethodInfo mInSlot;
        private static MethodInfo mFind;
        private static MethodInfo mIcon;
        private static bool looked;

        private static Type spirits;
        private static PropertyInfo pWorn;
        private static PropertyInfo pOn;
        private static MethodInfo mSFind;
        private static MethodInfo mOwned;
        private static MethodInfo mSIcon;
        private static bool spiritsLooked;

        private static Type keepsakes;
        private static MethodInfo mKInSlot;
        private static MethodInfo mKFind;
        private static MethodInfo mKIcon;
        private static MethodInfo mKOwns;
        private static bool keepsakesLooked;

        /// <summary>
        /// Talisman sockets in slot order. The index passed to Worn and compared against Open() is
        /// the list index.
        /// </summary>
        private readonly List<Cell> cells = new List<Cell>();
        /// <summary>
        /// The UiLook value the page was last built for. -1 means nothing has been built yet.
        /// </summary>
        private int builtLook = -1;

        private RectTransform page;
        private float pageW, pageH;
        /// <summary>
        /// The vanilla children of the frame that fade out under the page. They are collected once,
        /// in Create.
        /// </summary>
        private readonly List<Transform> content = new List<Transform>();
        private RectTransform frame;
        private PlateButton[] buttons;

        /// <summary>
        /// The progress last pushed to the CanvasGroups. It starts at -1, so the first Crossfade
        /// always applies instead of returning early.
        /// </summary>
        private float appliedP = -1f;
        private float shownP;
        private CanvasGroup pageGroup;
        private Vector2 pageHome;

        private Image spiritRule;

        public InventoryTabs()
        {
        }

        /// <summary>
        /// The talisman page over the vanilla one: where one appears the other
        /// goes, so the pair reads as a single surface at a time. `content`
        /// fades on its own CanvasGroups and `page` on its own, on the same
        /// curve. `shownP` has a single owner, `Crossfade`, so the two can
        /// never disagree.
        /// </summary>
        private void Crossfade(bool talismans)
        {
            // Steps the progress toward 1 for the page or 0 for vanilla. Each frame moves it one
            // step, so the crossfade plays over several frames.
            shownP = UiAnim.Toward(shownP, talismans ? 1f : 0f, UiAnim.In);
            // Once the progress has settled, this skips the component lookups and writes that
            // would otherwise run every frame.
            if (Mathf.Approximately(shownP, appliedP))
            {
                return;
            }
            appliedP = shownP;

            float curve = UiAnim.Smooth(shownP);

            // The vanilla page: faded on its CanvasGroup. It only takes input
            // once it is no longer behind talismans.
            bool vanilla = !talismans && shownP < 0.5f;
            // Destroyed children are skipped. Any child that lacks a CanvasGroup gets one on first
            // use.
            foreach (Transform t in content)
            {
                if (t == null) continue;
                CanvasGroup g = t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();
                g.alpha = 1f - curve;
                g.blocksRaycasts = vanilla;
                g.interactable = vanilla;
            }

            // The page stays active until the progress is almost exactly 0. This lets it keep
            // fading and ticking on its way out, as LateUpdate expects.
            bool mountPage = shownP > 0.001f;
            if (page.gameObject.activeSelf != mountPage)
            {
                page.gameObject.SetActive(mountPage);
            }

            // Created once. The page's position at that moment becomes the resting point the slide
            // offset is measured from.
            if (pageGroup == null)
            {
                pageGroup = page.GetComponent<CanvasGroup>() ?? page.gameObject.AddComponent<CanvasGroup>();
                pageHome = page.anchoredPosition;
            }
            pageGroup.alpha = curve;
            // Page input follows the chosen tab at once, not the fade. The vanilla side waits for
            // the halfway mark instead.
            pageGroup.blocksRaycasts = talismans;
            // The page slides in from 16 units to the right as it fades in. For example, curve 0.5
            // gives an 8 unit offset, and curve 1 puts it at its home position.
            page.anchoredPosition = pageHome + new Vector2(16f * (1f - curve), 0f);
        }
        /// <summary>True when the talisman system is installed and not ganged off.</summary>
        public static bool Available => Look();

        /// <summary>
        /// Resolves the talisman type by scanning the loaded assemblies, and stops at the first one
        /// that defines it.
        /// </summary>
        private static bool Look()
        {
            // This is checked before the cache, so toggling combat souls takes effect immediately
            // in either direction.
            if (SoulsCounter.SoulsCombatOnly)
            {
                return false;
            }

            if (looked)
            {
                return talismans != null;
            }

            looked = true;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType("RuneheimSouls.Talismans", false);
                if (t == null)
                {
                    continue;
                }

                talismans = t;
                // Members are looked up as public static. Any one that is missing stays null, and
                // the wrappers below turn a null into an empty result.
                pSlots = t.GetProperty("Slots", BindingFlags.Static | BindingFlags.Public);
                mInSlot = t.GetMethod("InSlot", BindingFlags.Static | BindingFlags.Public);
                mFind = t.GetMethod("Find", BindingFlags.Static | BindingFlags.Public);
                mIcon = t.GetMethod("Icon", BindingFlags.Static | BindingFlags.Public);
                break;
            }

            return talismans != null;
        }

        private static int Open()
        {
            try
            {
                // The unlocked slot count, clamped to 0–4 to match the four sockets. A missing
                // property or a value that cannot be cast to int gives 0, which seals all four.
                return pSlots != null ? Mathf.Clamp((int)pSlots.GetValue(null), 0, 4) : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static string Worn(int i)
        {
            // The id worn in slot i. A missing method, a non-string result or an exception all
            // give "", which the sockets treat as empty.
            try { return mInSlot?.Invoke(null, new object[] { i }) as string ?? ""; }
            catch { return ""; }
        }

        private static object Find(string id)
        {
            // An empty id returns null without calling into the other assembly.
            try { return string.IsNullOrEmpty(id) ? null : mFind?.Invoke(null, new object[] { id }); }
            catch { return null; }
        }

        private static Sprite IconOf(string id)
        {
            try { return string.IsNullOrEmpty(id) ? null : mIcon?.Invoke(null, new object[] { id }) as Sprite; }
            catch { return null; }
        }

        /// <summary>
        /// Reads a public field by name, or a property if there is no field. A null object or a
        /// null value gives "", so callers can display the result directly.
        /// </summary>
        private static string Field(object d, string f)
        {
            object v = d?.GetType().GetField(f)?.GetValue(d)
                       ?? d?.GetType().GetProperty(f)?.GetValue(d);
            return v == null ? "" : v.ToString();
        }

        private static Color TierColor(string t)
        {
            // An unknown tier falls back to the accent.
            string h = t == "Common" ? "#b4b0a8" : t == "Uncommon" ? "#6cc46c"
                : t == "Rare" ? "#5d9be8" : t == "Epic" ? "#b77ae6" : t == "Legendary" ? "#e6bc4c" : "";
            // Only the five named tiers have a colour. Any other value, including "", tints with
            // ShapeArt.GoldBottom.
            return h != "" && ColorUtility.TryParseHtmlString(h, out Color c) ? c : ShapeArt.GoldBottom;
        }

        public static InventoryTabs Create(RectTransform frame, float x, float pageX, float pageY, float pageW,
                                           float pageH, int contentFrom)
        {
            // A zero-size root anchored at the frame's top-left corner. The buttons and the page
            // are positioned in the frame's top-left coordinates through it.
            RectTransform root = UiUtil.NewRect("rhui_inventory_tabs", frame);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 1f);
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = Vector2.zero;

            InventoryTabs t = root.gameObject.AddComponent<InventoryTabs>();
            t.pageW = pageW;
            t.pageH = pageH;
            t.frame = frame;
            // Every frame child from contentFrom onward counts as vanilla content. The new root is
            // already a child by this point, so it is skipped explicitly.
            for (int i = contentFrom; i < frame.childCount; i++)
            {
                Transform c = frame.GetChild(i);
                if (c != root)
                {
                    t.content.Add(c);
                }
            }
            string[] names = { "Inventory", "Equipment" };
            t.buttons = new PlateButton[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // A fresh local on each pass, so each lambda captures its own tab. If the lambdas
                // captured `i`, every button would see its final value, 2.
                Tab tab = (Tab)i;
                PlateButton b = PlateButton.Create(root, names[i], new Vector2(118f, 26f), () => Current = tab,
                    12f);
                RectTransform br = (RectTransform)b.transform;
                br.pivot = br.anchorMax = br.anchorMin = new Vector2(0f, 1f);
                // The buttons are 118 wide and spaced 124 apart, leaving a 6 unit gap. Button 1
                // sits at x + 124.
                br.anchoredPosition = new Vector2(x + i * 124f, -10f);
                b.Dim = () => Current != tab;
                t.buttons[i] = b;
            }

            t.page = UiUtil.NewRect("TalismanPage", root);
            t.page.anchorMin = t.page.anchorMax = t.page.pivot = new Vector2(0f, 1f);
            t.page.anchoredPosition = new Vector2(pageX, -pageY);
            t.page.sizeDelta = new Vector2(pageW, pageH);
            // The page starts hidden. Crossfade activates it once the progress leaves 0.
            t.page.gameObject.SetActive(false);
            return t;
        }

        private void LateUpdate()
        {
            // Runs every frame. It is cheap after the first scan, but the combat-souls check is
            // still read live.
            bool ok = Look();
            Shown = ok;

            foreach (PlateButton b in buttons)
            {
                if (b != null && b.gameObject.activeSelf != ok)
                {
                    b.gameObject.SetActive(ok);
                }
            }

            // The tab falls back to Inventory while the system is unavailable, so the page never
            // stays open on sockets with no data behind them.
            if (!ok)
            {
                Current = Tab.Inventory;
            }

            // When the page is about to mount, the stagger plays over it while
            // the vanilla one fades out behind it.
            bool talismans = ok && Current == Tab.Talismans;
            // On the frame the page is about to mount, it is built first if needed so the stagger
            // animates the current cells. The stagger must be set up before Crossfade activates
            // the page.
            if (talismans && !page.gameObject.activeSelf)
            {
                if (builtLook != UiLook.Current)
                {
                    Build();
                }

                StaggerIn.On(page).Play(cellsAsTransforms(), popScale: true);
            }
            Crossfade(talismans);

            // Ticks for as long as the page is mounted, not only while it is
            // the chosen tab, so the fade-out keeps its sockets current.
            if (!page.gameObject.activeSelf)
            {
                // This is reached both while the page is chosen and while it fades out.
                return;
            }

            if (builtLook != UiLook.Current)
            {
                // A look change while the page is mounted rebuilds it in place, with no stagger.
                Build();
            }

            int open = Open();
            for (int i = 0; i < cells.Count; i++)
            {
                // Sockets at or past the unlocked count are sealed. For example, open = 2 seals
                // sockets 2 and 3.
                cells[i].Tick(i >= open, Worn(i));
            }

            // Keepsakes are never sealed, and they only tick if their type was found.
            if (LookKeepsakes())
            {
                for (int i = 0; i < ksCells.Count; i++)
                {
                    ksCells[i].Tick(false, KWorn(i));
                }
            }

            TickSpirit();
        }

        // -- spirit

        private static bool LookSpirits()
        {
            // Searches only the assembly the talisman type came from. The result, found or not, is
            // cached after the first call, so this relies on Look having run first, as it does in
            // LateUpdate.
            if (spiritsLooked)
            {
                return spirits != null;
            }

            spiritsLooked = true;
            Type t = talismans?.Assembly.GetType("RuneheimSouls.Spirits", false);
            if (t == null)
            {
                return false;
            }
            spirits = t;
            pWorn = t.GetProperty("Worn", BindingFlags.Static | BindingFlags.Public);
            pOn = t.GetProperty("On", BindingFlags.Static | BindingFlags.Public);
            mSFind = t.GetMethod("Find", BindingFlags.Static | BindingFlags.Public);
            mOwned = t.GetMethod("Owned", BindingFlags.Static | BindingFlags.Public);
            mSIcon = t.GetMethod("Icon", BindingFlags.Static | BindingFlags.Public);
            return true;
        }

        /// <summary>The keepsake slots, by the same reflection as the talismans.</summary>
        private static bool LookKeepsakes()
        {
            if (keepsakesLooked)
            {
                return keepsakes != null;
            }

            keepsakesLooked = true;
            // Same single, cached lookup as LookSpirits, in the talisman type's assembly.
            Type t = talismans?.Assembly.GetType("RuneheimSouls.Keepsakes", false);
            if (t == null)
            {
                return false;
            }

            keepsakes = t;
            mKInSlot = t.GetMethod("InSlot", BindingFlags.Static | BindingFlags.Public);
            mKFind = t.GetMethod("Find", BindingFlags.Static | BindingFlags.Public);
            mKIcon = t.GetMethod("Icon", BindingFlags.Static | BindingFlags.Public);
            mKOwns = t.GetMethod("Owns", BindingFlags.Static | BindingFlags.Public);
            return true;
        }

        private static string KWorn(int i)
        {
            try { return mKInSlot?.Invoke(null, new object[] { i }) as string ?? ""; }
            catch { return ""; }
        }

        private static object KFind(string id)
        {
            try { return string.IsNullOrEmpty(id) ? null : mKFind?.Invoke(null, new object[] { id }); }
            catch { return null; }
        }

        private static Sprite KIcon(string id)
        {
            try { return string.IsNullOrEmpty(id) ? null : mKIcon?.Invoke(null, new object[] { id }) as Sprite; }
            catch { return null; }
        }

        private static bool KOwns(string id)
        {
            // Returns false when the method is missing or the call throws. Callers use this to dim
            // a worn keepsake, not to hide it.
            try { return mKOwns != null && (bool)mKOwns.Invoke(null, new object[] { id }); }
            catch { return false; }
        }

        private RectTransform spiritRoot;
        private Image spiritIcon, spiritRing;
        private TMP_Text spiritName, spiritBlurb, spiritOwned;
        private string spiritShown;

        private void BuildSpirit(float colX, int look)
        {
            // Stretches over the page's full height, from colX to 10 units short of the right
            // edge.
            spiritRoot = UiUtil.NewRect("Spirit", page);
            spiritRoot.anchorMin = new Vector2(0f, 0f);
            spiritRoot.anchorMax = new Vector2(1f, 1f);
            spiritRoot.pivot = new Vector2(0.5f, 1f);
            spiritRoot.offsetMin = new Vector2(colX, 0f);
            spiritRoot.offsetMax = new Vector2(-10f, 0f);

            // Heading at the column's own top (root), scaling to any size.
            Heading(spiritRoot, "SPIRIT", -12f);

            // The one you are wearing: a socket of its own, with its name and
            // what it does beneath it.
            float headTop = -76f;
            // The socket is centred 76 units below the column top, under the heading band that
            // spans −32 to −12.
            RectTransform socket = UiUtil.NewRect("Cell", spiritRoot);
            socket.anchorMin = socket.anchorMax = new Vector2(0.5f, 1f);
            socket.pivot = new Vector2(0.5f, 0.5f);
            socket.sizeDelta = new Vector2(SpiritSock, SpiritSock);
            socket.anchoredPosition = new Vector2(0f, headTop);

            // The same floor as the talisman and keepsake sockets, so the
            // spirit slot is the same well as the ones beside it.
            Image floor = UiUtil.NewImage("Floor", socket, Color.white);
            floor.raycastTarget = false;
            UiUtil.Stretch(floor.rectTransform);
            floor.sprite = look == UiLook.Elden
                ? EldenTheme.SlotFloor(SpiritSock)
                : ShapeArt.RadialDisc(SpiritSock,
                    look == UiLook.Pov ? new Color(0.10f, 0.12f, 0.13f) : new Color(0.10f, 0.09f, 0.075f),
                    new Color(0.020f, 0.020f, 0.022f));

            spiritRing = UiUtil.NewImage("Ring", socket, Color.white);
            spiritRing.raycastTarget = false;
            UiUtil.Stretch(spiritRing.rectTransform);
            spiritRing.sprite = look == UiLook.Elden ? EldenTheme.SlotEdge(SpiritSock)
                : (look == UiLook.Pov ? (PovTheme.RingRim(SpiritSock) ?? ShapeArt.Ring(SpiritSock, 2f, false))
                    : ShapeArt.Ring(SpiritSock, 2f, false));
            spiritIcon = UiUtil.NewImage("Icon", socket, Color.white);
            spiritIcon.raycastTarget = false;
            spiritIcon.preserveAspect = true;
            UiUtil.Stretch(spiritIcon.rectTransform, look == UiLook.Pov ? 11f : 8f);

            // nameTop = −76 − 36 − 8 = −120, 8 units under the socket. The name, blurb and owned
            // list stack below it in fixed bands: −140 to −120, −204 to −144, and −250 to −210.
            float nameTop = headTop - SpiritSock / 2f - 8f;
            spiritName = UiUtil.NewText("Name", spiritRoot, 13, UiStyle.Rest, TextAnchor.UpperCenter,
                Vector2.zero, bold: true);
            RectTransform nr = spiritName.rectTransform;
            nr.anchorMin = new Vector2(0f, 1f);
            nr.anchorMax = new Vector2(1f, 1f);
            nr.pivot = new Vector2(0.5f, 1f);
            nr.offsetMin = new Vector2(6f, nameTop - 20f);
            nr.offsetMax = new Vector2(-6f, nameTop);
            spiritName.alignment = TextAlignmentOptions.Top;

            spiritBlurb = UiUtil.NewText("Blurb", spiritRoot, 11, UiStyle.Muted, TextAnchor.UpperCenter,
                Vector2.zero);
            RectTransform br2 = spiritBlurb.rectTransform;
            br2.anchorMin = new Vector2(0f, 1f);
            br2.anchorMax = new Vector2(1f, 1f);
            br2.pivot = new Vector2(0.5f, 1f);
            br2.offsetMin = new Vector2(10f, nameTop - 84f);
            br2.offsetMax = new Vector2(-10f, nameTop - 24f);
            spiritBlurb.alignment = TextAlignmentOptions.Top;
            spiritBlurb.textWrappingMode = TextWrappingModes.Normal;
            spiritBlurb.overflowMode = TextOverflowModes.Ellipsis;

            spiritOwned = UiUtil.NewText("Owned", spiritRoot, 11, UiStyle.Muted, TextAnchor.UpperCenter,
                Vector2.zero);
            RectTransform ow = spiritOwned.rectTransform;
            ow.anchorMin = new Vector2(0f, 1f);
            ow.anchorMax = new Vector2(1f, 1f);
            ow.pivot = new Vector2(0.5f, 1f);
            ow.offsetMin = new Vector2(10f, nameTop - 130f);
            ow.offsetMax = new Vector2(-10f, nameTop - 90f);
            spiritOwned.alignment = TextAlignmentOptions.Top;
            spiritOwned.textWrappingMode = TextWrappingModes.Normal;
            spiritOwned.overflowMode = TextOverflowModes.Ellipsis;

            // Worn is never null in TickSpirit, since a missing value becomes "". A null here and
            // a count of −1 therefore force a redraw on the next tick.
            spiritShown = null;
            spiritCount = -1;
        }

        private int spiritCount = -1;

        private void TickSpirit()
        {
            if (spiritRoot == null)
            {
                return;
            }

            // Shown only when the spirit type exists and its On property is true. A missing
            // property counts as off.
            bool mounted = LookSpirits() && (bool)(pOn?.GetValue(null) ?? false);
            if (spiritRoot.gameObject.activeSelf != mounted)
            {
                spiritRoot.gameObject.SetActive(mounted);
            }

            // The divider between the two columns belongs to the spirit section
            // only, so it goes when the section does.
            if (spiritRule != null && spiritRule.gameObject.activeSelf != mounted)
            {
                spiritRule.gameObject.SetActive(mounted);
            }

            if (!mounted)
            {
                return;
            }

            string worn = pWorn?.GetValue(null) as string ?? "";
            // The owned ids are turned into display names. Ids the Find method cannot resolve are
            // dropped.
            System.Collections.IEnumerable own = mOwned?.Invoke(null, null) as System.Collections.IEnumerable;
            List<string> owned = new List<string>();
            if (own != null)
            {
                foreach (object oid in own)
                {
                    // Unlocked, whether you are wearing it or have put it down.
                    object d = mSFind?.Invoke(null, new object[] { oid });
                    if (d != null)
                    {
                        owned.Add(Field(d, "Name"));
                    }
                }
            }

            // A redraw happens only when the worn id or the number of owned names changes.
            if (worn == spiritShown && owned.Count == spiritCount)
            {
                return;
            }
            spiritShown = worn;
            spiritCount = owned.Count;

            object def = string.IsNullOrEmpty(worn) ? null : mSFind?.Invoke(null, new object[] { worn });
            Sprite sp = null;
            // A failure to fetch the icon leaves the socket without an icon, and the rest of the
            // redraw still runs.
            try { sp = def != null ? mSIcon?.Invoke(null, new object[] { worn }) as Sprite : null; }
            catch (Exception ex) { RhSafe.Swallowed(ex, "CydaDor\\Inventory\\InventoryTabs.cs", 214, "TickSpirit"); }
            spiritIcon.sprite = sp;
            spiritIcon.enabled = sp != null;
            Color tc = UiLook.Current == UiLook.Pov ? PovTheme.SlotFrame : ShapeArt.GoldBottom;
            // A worn spirit gets the full-strength ring. An empty socket keeps the same hue at
            // half alpha.
            spiritRing.color = def != null ? tc
                : new Color(tc.r, tc.g, tc.b, 0.5f);

            spiritName.text = def != null ? Field(def, "Name") : "None";
            spiritName.color = def != null ? UiStyle.Rest : UiStyle.Muted;
            spiritBlurb.text = def != null ? Field(def, "Blurb")
                : "Wear a spirit at a Site of Grace, then ring the Calling Bell.";
            spiritOwned.text = owned.Count > 0
                ? "Unlocked: " + string.Join(", ", owned)
                : "No spirits unlocked yet. Traders sell them.";
        }

        /// <summary>Every built cell, so the page's entrance stagger can lead with them.</summary>
        private List<Transform> cellsAsTransforms()
        {
            // The order is talismans, then keepsakes, then the spirit column, which is the order
            // the stagger plays them in. Destroyed cells are left out.
            List<Transform> list = new List<Transform>();
            foreach (Cell c in cells)
            {
                if (c != null)
                {
                    list.Add(c.transform);
                }
            }

            foreach (Cell c in ksCells)
            {
                if (c != null)
                {
                    list.Add(c.transform);
                }
            }

            if (spiritRoot != null)
            {
                list.Add(spiritRoot);
            }

            return list;
        }

        /// <summary>
        /// A 20 unit band across the parent's width whose top edge sits at `top`. For example, top
        /// −12 covers −32 to −12.
        /// </summary>
        private TMP_Text Heading(RectTransform parent, string text, float top)
        {
            TMP_Text t = UiUtil.NewText("Head " + text, parent, 12, ShapeArt.GoldBottom,
                TextAnchor.UpperCenter, Vector2.zero, bold: true);
            RectTransform rt = t.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(0f, top - 20f);
            rt.offsetMax = new Vector2(0f, top);
            t.text = text;
            t.characterSpacing = 8f;
            t.alignment = TextAlignmentOptions.Top;
            return t;
        }

        private readonly List<Cell> ksCells = new List<Cell>();

        private void Build()
        {
            // Recorded first, so LateUpdate stops requesting rebuilds for this look.
            builtLook = UiLook.Current;
            // Destroy takes effect at the end of the frame. Clearing the lists right away stops
            // the old cells from being ticked in the meantime.
            for (int i = page.childCount - 1; i >= 0; i--)
            {
                Destroy(page.GetChild(i).gameObject);
            }

            cells.Clear();
            ksCells.Clear();
            spiritRoot = null;
            int look = builtLook;
            // Left column: the talismans and the keepsakes.
            // Right column: the spirit.
            float colL = pageW - RightW - 20f;
            RectTransform left = UiUtil.NewRect("Left", page);
            left.anchorMin = new Vector2(0f, 0f);
            left.anchorMax = new Vector2(0f, 1f);
            left.pivot = new Vector2(0f, 1f);
            left.sizeDelta = new Vector2(colL, 0f);
            left.anchoredPosition = Vector2.zero;

            Heading(left, "TALISMANS", -12f);
            // Row width = 4 × 62 + 3 × 34 = 350. Sockets are centred on the column, 96 apart, at x
            // = −144, −48, 48 and 144.
            float rowW = 4 * TalSock + 3 * TalGap;
            const float tStep = TalSock + TalGap;
            // −12 − 20 − 8 − 31 = −71. This puts the row's centre 8 units below the heading band.
            float tRow = -12f - 20f - 8f - TalSock / 2f; // rows top below heading
            const float ksStep = KsSock + KsGap;
            for (int i = 0; i < 4; i++)
            {
                RectTransform cr = UiUtil.NewRect("Talisman " + (i + 1), left);
                cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 1f);
                cr.pivot = new Vector2(0.5f, 0.5f);
                cr.sizeDelta = new Vector2(TalSock, TalSock);
                cr.anchoredPosition = new Vector2(-rowW / 2f + TalSock / 2f + i * tStep, tRow);
                cells.Add(Cell.Build(cr, look, TalSock, TalGap));
            }

            // The keepsake heading's top, measured down from the column top. The rule sits 10
            // units above it, at −136.
            float heading2 = 146f;
            Image rule = UiUtil.NewImage("Rule", left, Color.white);
            rule.raycastTarget = false;
            rule.sprite = ShapeArt.HRule(colL - 60f, 1f);
            RectTransform ruleRt = rule.rectTransform;
            ruleRt.pivot = ruleRt.anchorMax = ruleRt.anchorMin = new Vector2(0.5f, 1f);
            ruleRt.sizeDelta = new Vector2(colL - 60f, 1f);
            ruleRt.anchoredPosition = new Vector2(0f, -(heading2 - 10f));
            Heading(left, "KEEPSAKES", -heading2);

            // Row width = 8 × 54 + 7 × 14 = 530, with sockets 68 apart from x = −238 to 238. kRow
            // = −174 − 27 = −201.
            float kRowW = 8 * KsSock + 7 * KsGap;
            float kRow = -(heading2 + 28f) - KsSock / 2f;
            for (int i = 0; i < 8; i++)
            {
                RectTransform cr = UiUtil.NewRect("Keepsake " + (i + 1), left);
                cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 1f);
                cr.pivot = new Vector2(0.5f, 0.5f);
                cr.sizeDelta = new Vector2(KsSock, KsSock);
                cr.anchoredPosition = new Vector2(-kRowW / 2f + KsSock / 2f + i * ksStep, kRow);
                ksCells.Add(Cell.Build(cr, look, KsSock, KsGap, keepsake: true));
            }

            TMP_Text note = UiUtil.NewText("Note", left, 11, UiStyle.Muted, TextAnchor.UpperCenter,
                Vector2.zero);
            RectTransform nr = note.rectTransform;
            nr.anchorMin = new Vector2(0f, 1f);
            nr.anchorMax = new Vector2(1f, 1f);
            nr.pivot = new Vector2(0.5f, 1f);
            // 146 + 28 + 54 + 40 = 268, which leaves room for the keepsake names under the
            // sockets. The note band covers −286 to −268.
            float topNote = heading2 + 28f + KsSock + 40f;
            nr.offsetMin = new Vector2(10f, -(topNote + 18f));
            nr.offsetMax = new Vector2(-10f, -topNote);
            note.text = "Change them at a Site of Grace.";
            note.alignment = TextAlignmentOptions.Top;

            // Divider between the columns: a horizontal rule turned upright.
            spiritRule = UiUtil.NewImage("Divider", page, Color.white);
            spiritRule.raycastTarget = false;
            // The rule's length is the page height less 40, but never under 40. It is drawn
            // horizontally, then rotated 90 degrees.
            float ruleH = Mathf.Max(40f, pageH - 40f);
            spiritRule.sprite = ShapeArt.HRule(ruleH, 1f);
            RectTransform rr = spiritRule.rectTransform;
            rr.pivot = new Vector2(0.5f, 0.5f);
            rr.anchorMax = rr.anchorMin = new Vector2(0.5f, 0.5f);
            rr.sizeDelta = new Vector2(ruleH, 1f);
            // Relative to the page centre, this puts the divider colL + 10 from the left edge, in
            // the middle of the 20 unit gutter.
            rr.anchoredPosition = new Vector2(colL + 10f - pageW / 2f, 0f);
            rr.localRotation = Quaternion.Euler(0f, 0f, 90f);

            // The spirit column starts just past the gutter, and BuildSpirit sets spiritRoot back
            // again after it was cleared above.
            BuildSpirit(colL + 20f, look);
        }

        /// <summary>
        /// One socket. It redraws from the id it is given and the locked state, and shows a tooltip
        /// while hovered. With `ks` set it reads from the keepsake methods.
        /// </summary>
        private class Cell : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            private Image ring, icon, seal;
            private TMP_Text name;
            private string shown;
            private bool hover;
            // The state the sprites were drawn for, so the cells only redraw
            // when the state moved rather than every frame.
            private bool lockedShown, offShown;
            private int look;
            private bool ks;

            public static Cell Build(RectTransform r, int look, float size, float gap, bool keepsake = false)
            {
                Cell c = r.gameObject.AddComponent<Cell>();
                c.look = look;
                c.ks = keepsake;
                // A transparent, raycast-enabled Image on the socket itself. The child images have
                // raycasting off, so this is what receives the pointer enter and exit events over
                // the whole socket.
                Image edge = r.gameObject.AddComponent<Image>();
                edge.color = Color.clear;
                edge.raycastTarget = true;

                // The socket's floor, under the ring, the seal and the icon.
                Image floor = UiUtil.NewImage("Floor", r, Color.white);
                floor.raycastTarget = false;
                UiUtil.Stretch(floor.rectTransform);
                floor.sprite = look == UiLook.Elden
                    ? EldenTheme.SlotFloor(size)
                    : ShapeArt.RadialDisc(size,
                        look == UiLook.Pov ? new Color(0.10f, 0.12f, 0.13f) : new Color(0.10f, 0.09f, 0.075f),
                        new Color(0.020f, 0.020f, 0.022f));

                // The ring holds the talisman's tier, so it and the name are
                // tinted per tier and tell you what rank the stone is.
                c.ring = UiUtil.NewImage("Ring", r, Color.white);
                c.ring.raycastTarget = false;
                UiUtil.Stretch(c.ring.rectTransform);
                c.ring.sprite = look == UiLook.Elden ? EldenTheme.SlotEdge(size)
                    : (look == UiLook.Pov ? (PovTheme.RingRim(size) ?? ShapeArt.Ring(size, 2f, false))
                        : ShapeArt.Ring(size, 2f, false));

                c.seal = UiUtil.NewImage("Seal", r, new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g,
                    ShapeArt.GoldBottom.b, 0.35f));
                c.seal.raycastTarget = false;
                // The seal ring is inset 10 units on each side: 42 across in a talisman socket and
                // 34 in a keepsake socket.
                float sealD = size - 20f;
                c.seal.sprite = look == UiLook.Elden ? EldenTheme.Outline(sealD, sealD, 1f)
                    : ShapeArt.Ring(sealD, 1f, false, true);
                RectTransform sr = c.seal.rectTransform;
                sr.pivot = new Vector2(0.5f, 0.5f);
                sr.anchorMin = sr.anchorMax = new Vector2(0.5f, 0.5f);
                sr.sizeDelta = new Vector2(sealD, sealD);

                // The stone mounted in the socket. `preserveAspect` letterboxes
                // it rather than stretching it into the ring.
                c.icon = UiUtil.NewImage("Icon", r, Color.white);
                c.icon.raycastTarget = false;
                c.icon.preserveAspect = true;
                UiUtil.Stretch(c.icon.rectTransform, look == UiLook.Pov ? 10f : 7f);

                // The name, beneath the socket.
                c.name = UiUtil.NewText("Name", r, 11, UiStyle.Muted, TextAnchor.UpperCenter,
                    Vector2.zero, bold: true);
                RectTransform nr = c.name.rectTransform;
                nr.anchorMin = nr.anchorMax = new Vector2(0.5f, 0f);
                nr.pivot = new Vector2(0.5f, 1f);
                // The name may reach into the gaps on both sides, less 4 units: 92 wide for
                // talismans and 64 for keepsakes. It hangs 5 units below the socket.
                float nameW = size + gap - 4f;
                nr.sizeDelta = new Vector2(nameW, 30f);
                nr.anchoredPosition = new Vector2(0f, -5f);
                c.name.alignment = TextAlignmentOptions.Top;
                // A name wraps onto more rows and shrinks only when it has to.
                c.name.textWrappingMode = TextWrappingModes.Normal;
                c.name.enableAutoSizing = true;
                c.name.fontSizeMin = 7f;
                c.name.fontSizeMax = 11f;
                return c;
            }

            private object Def(string id) => ks ? InventoryTabs.KFind(id) : InventoryTabs.Find(id);

            public void Tick(bool locked, string id)
            {
                if (locked)
                {
                    // A sealed socket ignores whatever is reported in that slot and draws as empty
                    // behind the seal.
                    id = "";
                }

                // A worn keepsake that KOwns rejects is drawn dimmed, and its tooltip says it is
                // not working.
                bool off = ks && !string.IsNullOrEmpty(id) && !InventoryTabs.KOwns(id);

                // The sprites and text are rewritten only when the id, the locked state or the
                // owned state changes.
                if (id != shown || locked != lockedShown || off != offShown)
                {
                    shown = id;
                    lockedShown = locked;
                    offShown = off;
                    object d = Def(id);
                    Sprite sp = ks ? InventoryTabs.KIcon(id) : InventoryTabs.IconOf(id);
                    icon.sprite = sp;
                    icon.enabled = sp != null;
                    icon.color = new Color(1f, 1f, 1f, off ? 0.35f : 1f);
                    seal.enabled = locked;
                    Color tc = d != null ? InventoryTabs.TierColor(InventoryTabs.Field(d, "Tier"))
                        : (look == UiLook.Pov ? PovTheme.SlotFrame : ShapeArt.GoldBottom);
                    // Ring alpha is 0.18 when sealed, 1 when worn (0.45 when dimmed), and 0.5 when
                    // empty.
                    ring.color = locked ? new Color(tc.r, tc.g, tc.b, 0.18f)
                        : (d != null ? new Color(tc.r, tc.g, tc.b, off ? 0.45f : 1f)
                            : new Color(tc.r, tc.g, tc.b, 0.5f));
                    name.text = locked ? "Sealed"
                            : (d != null ? InventoryTabs.Field(d, "Name").Replace(" Keepsake", "") : "Empty");
                    name.color = locked ? new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.3f)
                            : (d != null ? new Color(tc.r, tc.g, tc.b, off ? 0.5f : 1f) : UiStyle.Muted);
                }

                // While the pointer is over a filled socket, the tooltip is shown again on every
                // tick, so it follows the socket's current contents.
                if (hover && !string.IsNullOrEmpty(shown))
                {
                    object d = Def(shown);
                    if (d != null)
                    {
                        // The header is the tier in capitals. Keepsakes add their Works field
                        // after a middle dot.
                        string head = InventoryTabs.Field(d, "Tier").ToUpperInvariant()
                                      + (ks ? " · " + InventoryTabs.Field(d, "Works").ToUpperInvariant() : "");
                        UiTooltip.Show(InventoryTabs.Field(d, "Name"),
                            head + "\n" + InventoryTabs.Field(d, "Effect")
                            + (off ? "\n(Not working: your skill is below its level.)" : ""));
                    }
                }
            }

            public void OnPointerEnter(PointerEventData e)
            {
                hover = true;
            }

            public void OnPointerExit(PointerEventData e)
            {
                hover = false;
            }

            private void OnDisable()
            {
                // Clears hover when the socket is disabled, for example when the page unmounts, so
                // the tooltip does not resume when it comes back.
                hover = false;
            }
        }
    }
}
