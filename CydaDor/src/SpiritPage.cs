/// The Spirits page: worn-spirit socket on the left, unlocked spirits in a grid on the
/// right. Placing a spirit is pending: clicking an emblem hands it to
/// RuneheimSouls.LevelScreen.ChooseSpirit (by reflection, one place, failing safe), and
/// nothing is worn until Confirm.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    public class SpiritPage : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes in UI units: Socket is the worn-spirit socket's side, Cell an emblem's
        /// side, Gap the spacing between emblems, Pad the page margin, and LeftW the width of the
        /// left column that holds the socket and detail text.
        /// </summary>
        const float Socket = 116f, Cell = 72f, Gap = 14f, Pad = 18f, LeftW = 270f;

        /// <summary>
        /// Reflection handles into the other assembly, shared by every SpiritPage and filled once
        /// by Look().
        /// </summary>
        static Type spirits;
        static FieldInfo fAll;
        static MethodInfo mOwns, mIcon, mChoose;
        static PropertyInfo pShown, pWorn;
        static bool looked;

        RectTransform host, page;
        CanvasGroup rowsHidden;
        /// <summary>
        /// Snapshot of the look, host size and owned-spirit key at the last Rebuild. LateUpdate
        /// compares against these to decide whether to rebuild. builtKey starts null and Key()
        /// never returns null, so the first LateUpdate always builds.
        /// </summary>
        int builtLook = -1;
        Vector2 builtSize;
        string builtKey;
        Image sockIcon, sockFrame, sockGlow;
        TMP_Text sockName, sockNote, detailName, detailText, detailStats, gridEmpty;
        readonly List<Emblem> emblems = new List<Emblem>();
        string hoverId;       // the spirit whose glyph is being read above
        string shownSock;     // last socket sprite/ring drawn (detects the swap flash)
        string shownDetail;   // last detail-strip content drawn
        bool entrance;        // fade the page/emblems in on its next LateUpdate

        static bool Look()
        {
            // In combat-only mode the page never resolves the other assembly, so LateUpdate does
            // nothing.
            if (SoulsCounter.SoulsCombatOnly)
            { return false; }
            if (looked)
            { return spirits != null; }
            // Set before the scan so the assembly search runs at most once. Later calls answer
            // from the cache by whether the Spirits type was found.
            looked = true;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The first loaded assembly that defines the Spirits type wins. LevelScreen is
                // looked up in that same assembly.
                Type t = a.GetType("RuneheimSouls.Spirits", false);
                if (t == null)
                { continue; }
                spirits = t;
                fAll = t.GetField("All", BindingFlags.Static | BindingFlags.Public);
                mOwns = t.GetMethod("Owns", BindingFlags.Static | BindingFlags.Public);
                mIcon = t.GetMethod("Icon", BindingFlags.Static | BindingFlags.Public);
                pWorn = t.GetProperty("Worn", BindingFlags.Static | BindingFlags.Public);
                Type screen = a.GetType("RuneheimSouls.LevelScreen", false);
                pShown = screen == null ? null : screen.GetProperty("ShownSpirit",
                    BindingFlags.Static | BindingFlags.Public);
                mChoose = screen == null ? null : screen.GetMethod("ChooseSpirit",
                    BindingFlags.Static | BindingFlags.Public);
                break;
            }
            // Showing the page needs the registry type plus the LevelScreen property and method it
            // reads and calls. Owns, Icon and Worn are only guarded at their call sites.
            return spirits != null && pShown != null && mChoose != null;
        }

        /// <summary>
        /// Plain copy of one registry entry, read through Field and Num so this code needs no
        /// compile-time reference to the registry's type.
        /// </summary>
        sealed class Spirit
        {
            public string Id, Name, Blurb;
            public float Eitr, Life, Cooldown;
        }

        static string Field(object d, string f)
        {
            if (d == null)
            { return ""; }
            Type t = d.GetType();
            // A public instance field is tried first, then a property of the same name. A missing
            // member or a null value both end as "".
            object o = t.GetField(f)?.GetValue(d) ?? t.GetProperty(f)?.GetValue(d);
            return o?.ToString() ?? "";
        }

        static float Num(object d, string f)
        {
            float v;
            // The value's ToString output is parsed back with the current culture. A missing or
            // non-numeric member reads as 0.
            return float.TryParse(Field(d, f), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out v) ? v : 0f;
        }

        // Read the registry by reflection so a future spirit shows up with no change here.
        static List<Spirit> All()
        {
            List<Spirit> list = new List<Spirit>();
            // If the All field is missing, null or not an array, the result is an empty list,
            // which leaves the grid empty.
            Array arr = fAll == null ? null : fAll.GetValue(null) as Array;
            if (arr == null)
            { return list; }
            foreach (object d in arr)
            {
                list.Add(new Spirit
                {
                    Id = Field(d, "Id"), Name = Field(d, "Name"), Blurb = Field(d, "Blurb"),
                    Eitr = Num(d, "Eitr"), Life = Num(d, "Life"), Cooldown = Num(d, "Cooldown")
                });
            }
            return list;
        }

        static bool Owns(string id)
        {
            // If Owns was not found, or the call fails or returns a non-bool, the exception is
            // caught and the spirit counts as not owned.
            try { return (bool)mOwns.Invoke(null, new object[] { id }); }
            catch { return false; }
        }

        static Sprite IconOf(string id)
        {
            // An empty id means "no spirit" and returns no sprite without calling into the
            // registry.
            try { return string.IsNullOrEmpty(id) ? null : mIcon?.Invoke(null, new object[] { id }) as Sprite; }
            catch { return null; }
        }

        static string Shown()
        {
            // "" stands for nothing chosen. Any failure reads the same way.
            try { return pShown.GetValue(null) as string ?? ""; }
            catch { return ""; }
        }

        static string Worn()
        {
            try { return pWorn?.GetValue(null) as string ?? ""; }
            catch { return ""; }
        }

        static void Choose(string id)
        {
            // A null id is sent as "", which ChooseSpirit receives as clearing the choice.
            // Failures are handed to RhSafe.Swallowed and do not reach the UI event.
            try { mChoose.Invoke(null, new object[] { id ?? "" }); }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        public static bool IsSpiritPage(Transform page)
        {
            foreach (Text t in page.GetComponentsInChildren<Text>(true))
            {
                // Rich-text tags are stripped before the prefix test, so "<b>Spirit:</b> None"
                // becomes "Spirit: None" and matches. Only text of size 16 or more counts, which
                // keeps small labels from matching.
                if (t.fontSize >= 16 &&
                    System.Text.RegularExpressions.Regex.Replace(t.text ?? "", "<.*?>", "")
                        .StartsWith("Spirit:"))
                { return true; }
            }
            return false;
        }

        public static SpiritPage Ensure(RectTransform panel, RectTransform souls, RectTransform area)
        {
            // The host is found again by name, so repeated calls reuse one page instead of
            // stacking new ones.
            RectTransform host = panel.Find("rhui_spirits") as RectTransform;
            SpiritPage page;
            if (host == null)
            {
                host = UiUtil.NewRect("rhui_spirits", panel);
                page = host.gameObject.AddComponent<SpiritPage>();
                page.host = host;
            }
            else
            { page = host.GetComponent<SpiritPage>(); }
            // The host is centred and copies the area's size and position. SetAsLastSibling puts
            // it last among the panel's children, so it draws over them.
            host.anchorMin = host.anchorMax = host.pivot = new Vector2(0.5f, 0.5f);
            host.sizeDelta = area.sizeDelta;
            host.anchoredPosition = area.anchoredPosition;
            host.SetAsLastSibling();
            // The CanvasGroup is fetched or added only when the souls page changes. Show uses it
            // to hide that page's rows.
            if (page.page != souls)
            {
                page.page = souls;
                page.rowsHidden = souls.GetComponent<CanvasGroup>() ?? souls.gameObject.AddComponent<CanvasGroup>();
            }
            return page;
        }

        public void Show(bool on)
        {
            // The entrance fade is requested only on the change from hidden to shown, not on every
            // call with true.
            if (on && !gameObject.activeSelf)
            { entrance = true; }
            if (gameObject.activeSelf != on)
            { gameObject.SetActive(on); }
            if (rowsHidden != null)
            {
                // While spirits are shown, the underlying rows become invisible and stop taking
                // clicks. Hiding the page restores them.
                rowsHidden.alpha = on ? 0f : 1f;
                rowsHidden.blocksRaycasts = !on;
                rowsHidden.interactable = !on;
            }
        }

        string Key()
        {
            // Lists owned ids in registry order, for example "a,b,". Any unlock or change of order
            // alters the key and forces a rebuild.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Spirit s in All())
            {
                if (Owns(s.Id))
                { sb.Append(s.Id).Append(','); }
            }
            return sb.ToString();
        }

        void Rebuild(string key)
        {
            builtLook = UiLook.Current;
            builtSize = host.sizeDelta;
            builtKey = key;
            // Clearing these makes the next LateUpdate repaint the socket and detail strip onto
            // the new objects.
            shownSock = shownDetail = null;
            // Every child is destroyed and rebuilt from scratch, so all references such as
            // sockIcon and emblems point only at the new objects.
            for (int i = host.childCount - 1; i >= 0; i--)
            { Destroy(host.GetChild(i).gameObject); }
            emblems.Clear();
            int look = builtLook;
            float width = host.sizeDelta.x, height = host.sizeDelta.y;

            // Left: the socket and its detail.
            RectTransform left = UiUtil.NewRect("Worn", host);
            left.pivot = new Vector2(0f, 1f);
            left.anchorMin = left.anchorMax = new Vector2(0f, 1f);
            left.anchoredPosition = new Vector2(Pad, -Pad);
            left.sizeDelta = new Vector2(LeftW, height - Pad * 2f);
            Heading(left, "SPIRIT", 0f);

            RectTransform sock = UiUtil.NewRect("Socket", left);
            sock.anchorMin = sock.anchorMax = new Vector2(0.5f, 1f);
            sock.pivot = new Vector2(0.5f, 0.5f);
            sock.sizeDelta = new Vector2(Socket, Socket);
            // The socket's centre sits 88 below the column top, so the 116 square spans from -30
            // to -146, under the 22-high heading and above the name text at -154.
            sock.anchoredPosition = new Vector2(0f, -88f);  // below heading
            sockGlow = UiUtil.NewImage("Glow", sock, new Color(0.55f, 0.75f, 1f, 0.35f));
            sockGlow.raycastTarget = false;
            sockGlow.sprite = TalismanSlots.GlowArt(look, 185.6f);
            var gr = sockGlow.rectTransform;
            gr.sizeDelta = new Vector2(185.6f, 185.6f);
            gr.pivot = gr.anchorMin = gr.anchorMax = new Vector2(0.5f, 0.5f);
            Image floor = UiUtil.NewImage("Floor", sock, Color.white);
            floor.raycastTarget = true;
            UiUtil.Stretch(floor.rectTransform);
            floor.sprite = TalismanSlots.FloorArt(look, Socket);
            sockFrame = UiUtil.NewImage("Frame", sock, Color.white);
            sockFrame.raycastTarget = false;
            UiUtil.Stretch(sockFrame.rectTransform);
            sockFrame.sprite = TalismanSlots.FrameArt(look, Socket);
            sockIcon = UiUtil.NewImage("Icon", sock, Color.white);
            sockIcon.raycastTarget = false;
            sockIcon.preserveAspect = true;
            // The icon is inset inside the frame, more deeply in the Pov look.
            UiUtil.Stretch(sockIcon.rectTransform, look == UiLook.Pov ? 15f : 10f);

            // Clicks on the socket reach SocketClick through the Floor image, the only raycast
            // target inside it.
            SocketClick sc = sock.gameObject.AddComponent<SocketClick>();
            sc.Page = this;

            // Stacked text bands, each given as a top and a height. For example, the name covers
            // -154 to -176 and the note starts at -176 directly beneath it.
            sockName = Text(left, 15, UiStyle.Rest, -(154f), 22f, true);
            sockNote = Text(left, 11, UiStyle.Muted, -(176f), 16f);
            detailName = Text(left, 13, ShapeArt.GoldBottom, -(204f), Pad, true);
            detailText = Text(left, 12, UiStyle.Muted, -(224f), 72f, false, true);
            detailStats = Text(left, 11, UiStyle.Rest, -(300f), 34f, false, true);

            // Divider.
            Image div = UiUtil.NewImage("Rule", host, new Color(UiStyle.Rest.r, UiStyle.Rest.g,
                UiStyle.Rest.b, 0.18f));
            div.raycastTarget = false;
            RectTransform dr = div.rectTransform;
            dr.pivot = new Vector2(0f, 1f);
            dr.anchorMin = dr.anchorMax = new Vector2(0f, 1f);
            dr.sizeDelta = new Vector2(1f, height - Pad * 2f - 10f);
            // The 1-wide rule sits at 306, halfway across the 36 gap between the left column's
            // edge (288) and the grid's start (324).
            dr.anchoredPosition = new Vector2(LeftW + Pad * 2f, -(Pad + 5f));

            float gridLeft = LeftW + Pad * 3f;
            float gridW = width - gridLeft - Pad;
            RectTransform grid = UiUtil.NewRect("Collection", host);
            grid.pivot = new Vector2(0f, 1f);
            grid.anchorMin = grid.anchorMax = new Vector2(0f, 1f);
            grid.anchoredPosition = new Vector2(gridLeft, -Pad);
            grid.sizeDelta = new Vector2(gridW, height - Pad * 2f);
            Heading(grid, "UNLOCKED SPIRITS", 0f);
            // As many emblems as fit per row, at least one. For example, a host width of 800 gives
            // gridW = 800 - 324 - 18 = 458, and (458 + 14) / 86 = 5.49 rounds down to 5 columns.
            int cols = Mathf.Max(1, Mathf.FloorToInt((gridW + Gap) / (Cell + Gap)));
            int n = 0;
            foreach (Spirit s in All())
            {
                if (!Owns(s.Id))
                { continue; }
                int col = n % cols, row = n / cols;
                RectTransform slot = UiUtil.NewRect("Spirit " + s.Id, grid);
                slot.anchorMin = slot.anchorMax = new Vector2(0f, 1f);
                slot.pivot = new Vector2(0.5f, 0.5f);
                slot.sizeDelta = new Vector2(Cell, Cell);
                // Slots are centre-pivoted, so x starts at 36 (half a cell) and steps by 86. y
                // starts 68 down to clear the heading, and each row steps by 112, which includes
                // 26 for the name label under the emblem.
                slot.anchoredPosition = new Vector2(36f + col * (Cell + Gap),
                    -(36f + 32f + row * (Cell + Gap + 26f)));
                emblems.Add(Emblem.Build(slot, this, s, look));
                n++;
            }
            gridEmpty = Text(grid, 12, UiStyle.Muted, -40f, 60f, false, true);
            // This message is filled only when no spirit is owned. It is blanked otherwise,
            // because the object always exists.
            gridEmpty.text = n == 0 ? "No spirits yet. Traders sell them: Hildir offers the Mimic Veil once her three chests are back." : "";
            if (n > 0)
            {
                // The hint band sits along the grid's bottom: its top is 20 above the inner bottom
                // edge and it is 18 high.
                Text(grid, 11, UiStyle.Muted, -(height - Pad * 2f) + 20f, Pad, false, false).text =
                    "Click a spirit to wear it, then Confirm. Right-click the socket to take it off.";
            }
        }

        void Heading(RectTransform parent, string text, float y)
        {
            TMP_Text t = UiUtil.NewText("Heading", parent, 12, ShapeArt.GoldBottom,
                TextAnchor.UpperCenter, Vector2.zero, true);
            RectTransform r = t.rectTransform;
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            r.offsetMin = new Vector2(0f, y - 22f);
            r.offsetMax = new Vector2(0f, y);
            t.text = text;
            t.characterSpacing = 8f;
            t.alignment = TextAlignmentOptions.Top;
        }

        static TMP_Text Text(RectTransform parent, int size, Color color, float top, float height,
            bool heading = false, bool wrap = false)
        {
            TMP_Text t = UiUtil.NewText("Text", parent, size, color, TextAnchor.UpperCenter,
                Vector2.zero, heading);
            RectTransform r = t.rectTransform;
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            // The rect stretches across the parent with a 4 inset on each side and spans from top
            // down to top - height.
            r.offsetMin = new Vector2(4f, top - height);
            r.offsetMax = new Vector2(-4f, top);
            t.alignment = TextAlignmentOptions.Top;
            t.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            if (!wrap)
            {
                // Non-wrapping lines shrink to fit, from the requested size down to 8, instead of
                // overflowing.
                t.enableAutoSizing = true;
                t.fontSizeMin = 8f;
                t.fontSizeMax = size;
            }
            return t;
        }

        void LateUpdate()
        {
            if (!Look() || host == null)
            { return; }
            string key = Key();
            // The page is rebuilt whenever the look, the host size or the set of owned spirits
            // changes. This runs before the entrance block so the fade acts on the current
            // objects.
            if (builtLook != UiLook.Current || host.sizeDelta != builtSize || key != builtKey)
            { Rebuild(key); }

            if (entrance)
            {
                entrance = false;
                // The socket rect (the icon's parent) fades in first, followed by each emblem.
                List<Transform> items = new List<Transform> { sockIcon.transform.parent };
                foreach (Emblem e in emblems)
                { items.Add(e.transform); }
                StaggerIn.On(host).Play(items, true);
            }

            List<Spirit> all = All();
            string shown = Shown();
            // Socket visuals are redrawn only when the shown spirit differs from the last one
            // drawn.
            if (shown != shownSock)
            {
                // The placement flash plays only when a spirit is newly shown. It does not play
                // when the socket is cleared or on the first draw after a rebuild, because Rebuild
                // resets shownSock to null.
                bool placed = shownSock != null && shown != "";
                shownSock = shown;
                Spirit s = all.Find(x => x.Id == shown);
                Sprite ic = IconOf(shown);
                sockIcon.sprite = ic;
                sockIcon.enabled = ic != null;
                Color rim = UiLook.Current == UiLook.Pov ? PovTheme.SlotFrame : ShapeArt.GoldBottom;
                // An empty socket keeps its frame at 45% alpha and drops the glow.
                sockFrame.color = s != null ? rim : new Color(rim.r, rim.g, rim.b, 0.45f);
                sockGlow.enabled = s != null;
                sockName.text = s != null ? s.Name : "None";
                sockName.color = s != null ? UiStyle.Rest : UiStyle.Muted;
                if (placed)
                { Appear.Play(sockIcon.transform.parent, 0.30f, false); }
            }
            // Three states: the choice differs from what is worn (pending Confirm), a spirit is
            // worn and matches, or nothing is chosen at all.
            sockNote.text = shown != Worn() ? "Not confirmed yet" :
                shown != "" ? "Worn: the Calling Bell calls it" : "Wear one: pick it on the right";
            foreach (Emblem em in emblems)
            { em.Tick(shown); }

            // The blurb stays for the spirit being read (the hovered glyph, else the worn
            // one).
            string want = hoverId ?? shown;
            if (want != shownDetail)
            {
                shownDetail = want;
                Spirit s = all.Find(x => x.Id == want);
                // The name line is filled only while hovering a spirit other than the one in the
                // socket, since the socket already names the shown one.
                detailName.text = s != null && hoverId != null && hoverId != shown ? s.Name : "";
                detailText.text = s != null ? s.Blurb : "Spirits fight beside you when you ring the Calling Bell (crafted at a forge).";
                // Cooldown is divided by 60 for minutes, and each number rounds to a whole value.
                // For example, Eitr 40, Life 90 and Cooldown 300 read "40 eitr · 90 seconds · 5
                // min".
                detailStats.text = s != null ? string.Format("{0:0} eitr   ·   {1:0} seconds   ·   {2:0} min to answer again\nEach bell upgrade: +10% health",
                    s.Eitr, s.Life, s.Cooldown / 60f) : "";
            }
        }

        /// One owned spirit in the grid.
        sealed class Emblem : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            SpiritPage pageRef;
            Spirit s;
            Image frame, mark;
            TMP_Text label;
            bool hover;
            string lastShown;

            public static Emblem Build(RectTransform r, SpiritPage p, Spirit s, int look)
            {
                Emblem e = r.gameObject.AddComponent<Emblem>();
                e.pageRef = p;
                e.s = s;
                Image floor = UiUtil.NewImage("Floor", r, Color.white);
                floor.raycastTarget = true;
                UiUtil.Stretch(floor.rectTransform);
                floor.sprite = TalismanSlots.FloorArt(look, Cell);
                e.frame = UiUtil.NewImage("Frame", r, Color.white);
                e.frame.raycastTarget = false;
                UiUtil.Stretch(e.frame.rectTransform);
                e.frame.sprite = TalismanSlots.FrameArt(look, Cell);
                Image ic = UiUtil.NewImage("Icon", r, Color.white);
                ic.raycastTarget = false;
                ic.preserveAspect = true;
                UiUtil.Stretch(ic.rectTransform, look == UiLook.Pov ? 11f : 8f);
                ic.sprite = IconOf(s.Id);
                ic.enabled = ic.sprite != null;

                // A small dot in the emblem's top-right corner that marks the spirit currently
                // shown in the socket.
                e.mark = UiUtil.NewImage("Worn", r, UiStyle.Hover);
                e.mark.raycastTarget = false;
                e.mark.sprite = ShapeArt.RoundRect(8f, 8f, 4f, Color.white, Color.white);
                var mr = e.mark.rectTransform;
                mr.anchorMin = mr.anchorMax = new Vector2(1f, 1f);
                mr.pivot = new Vector2(0.5f, 0.5f);
                mr.sizeDelta = new Vector2(8f, 8f);
                mr.anchoredPosition = new Vector2(-8f, -8f);

                e.label = UiUtil.NewText("Name", r, 11, UiStyle.Muted, TextAnchor.UpperCenter,
                    Vector2.zero, true);
                RectTransform lr = e.label.rectTransform;
                // The label hangs below the cell, with its top 4 under the cell's bottom edge, and
                // is 14 wider than the cell so longer names fit.
                lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 0f);
                lr.pivot = new Vector2(0.5f, 1f);
                lr.sizeDelta = new Vector2(Cell + 14f, 24f);
                lr.anchoredPosition = new Vector2(0f, -4f);
                e.label.alignment = TextAlignmentOptions.Top;
                e.label.enableAutoSizing = true;
                e.label.fontSizeMin = 8f;
                e.label.fontSizeMax = 11f;
                e.label.text = s.Name;
                return e;
            }

            public void Tick(string shown)
            {
                // Redraws only when the shown spirit changes. While hovered it redraws every
                // frame, and the pointer handlers null lastShown to force one redraw on enter and
                // exit.
                if (shown == lastShown && !hover)
                { return; }
                lastShown = shown;
                bool sel = shown == s.Id;
                Color rim = UiLook.Current == UiLook.Pov ? PovTheme.SlotFrame : ShapeArt.GoldBottom;
                // Selected or hovered emblems get a full-alpha rim, whitened by 35% while hovered.
                // All others get the rim at 60% alpha.
                frame.color = sel || hover ? Color.Lerp(rim, Color.white, hover ? 0.35f : 0f)
                                           : new Color(rim.r, rim.g, rim.b, 0.60f);
                mark.enabled = sel;
                label.color = sel ? UiStyle.Rest : UiStyle.Muted;
            }

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left)
                { return; }
                // Clicking the spirit that is already in the socket clears the choice. Any other
                // spirit replaces it. Both stay pending until Confirm.
                Choose(Shown() == s.Id ? "" : s.Id);
                Appear.Play(transform, 0.25f, false);
            }

            public void OnPointerEnter(PointerEventData e)
            {
                hover = true;
                pageRef.hoverId = s.Id;
                lastShown = null;
            }

            public void OnPointerExit(PointerEventData e)
            {
                hover = false;
                // hoverId is cleared only if it still names this emblem, so a quick move onto a
                // neighbour that has already set its own id keeps it.
                if (pageRef.hoverId == s.Id)
                { pageRef.hoverId = null; }
                lastShown = null;
            }

            /// <summary>
            /// Turning off hover here stops the detail strip from staying on a spirit once the
            /// emblem is hidden with the pointer still over it.
            /// </summary>
            void OnDisable()
            {
                hover = false;
                if (pageRef != null && pageRef.hoverId == s.Id)
                { pageRef.hoverId = null; }
            }
        }

        /// The socket: right-click (or Ctrl+click) clears it.
        sealed class SocketClick : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            public SpiritPage Page;

            public void OnPointerClick(PointerEventData e)
            {
                // Either a right-click or a left-click with either Ctrl key held counts as
                // clearing the socket.
                bool clear = e.button == PointerEventData.InputButton.Right ||
                    (e.button == PointerEventData.InputButton.Left &&
                        (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)));
                // Clearing an already empty socket sends nothing to ChooseSpirit.
                if (clear && Shown() != "")
                { Choose(""); }
            }

            public void OnPointerEnter(PointerEventData e)
            {
                // The tooltip appears only when the socket holds a spirit.
                if (Shown() != "")
                { UiTooltip.Show("Spirit worn", "Right-click or Ctrl+click to take it off (applied on Confirm)."); }
            }

            public void OnPointerExit(PointerEventData e) { }
        }
    }
}
