/*
 * Replaces the vanilla manage-saves menu with a themed screen that mirrors it every tick. The
 * vanilla ManageSavesMenu's private fields are read by reflection, and every click is forwarded to
 * the matching vanilla button, so vanilla keeps all list, selection and storage logic. Build lays
 * the screen out once. Tick then copies button labels and visibility, the storage text and bar
 * fraction, the wait state, and one pooled SaveRow per visible vanilla entry, with backup rows
 * under expanded entries. HideVanilla hides the vanilla panel and swaps the saves camera marker.
 * MenuEscape separately sends Esc to whichever start-menu screen is active, using that screen's
 * own back handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Manage Saves as a render of the vanilla ManageSavesMenu: list, selection, remove/move/back/play
    /// all keep vanilla; the backup storage bar and storage total keep their vanilla bindings too.
    /// </summary>
    public class ManageSavesHud : UiElement
    {
        /// <summary>
        /// W and H are the frame size. RowH is the vertical step between rows and sets both row
        /// positions and the scroll content height.
        /// </summary>
        private const float W = 880f, H = 660f, RowH = 34f;
        private RectTransform frame, listContent;
        private RectTransform barFill, barRt;
        private TMP_Text storage, wait;
        private RuneButton tabWorlds, tabChars, bRemove, bMove, bBack, bAction;
        /// <summary>
        /// Pool of rows that only grows: index i is the i-th row on screen, and rows past this
        /// tick's count are deactivated, not destroyed.
        /// </summary>
        private readonly List<SaveRow> rows = new List<SaveRow>();

        /// <summary>
        /// Vanilla menu fields, resolved once. AccessTools.Field yields null when a name is not
        /// found, and the menu-level reads use ?. so a missing field reads as null.
        /// </summary>
        private static readonly FieldInfo fElements = AccessTools.Field(typeof(ManageSavesMenu), "listElements");
        private static readonly FieldInfo fBack = AccessTools.Field(typeof(ManageSavesMenu), "backButton");
        private static readonly FieldInfo fRemove = AccessTools.Field(typeof(ManageSavesMenu), "removeButton");
        private static readonly FieldInfo fMove = AccessTools.Field(typeof(ManageSavesMenu), "moveButton");
        private static readonly FieldInfo fAction = AccessTools.Field(typeof(ManageSavesMenu), "actionButton");
        private static readonly FieldInfo fStorage = AccessTools.Field(typeof(ManageSavesMenu), "storageUsed");
        private static readonly FieldInfo fBar = AccessTools.Field(typeof(ManageSavesMenu), "storageBar");
        private static readonly FieldInfo fWait = AccessTools.Field(typeof(ManageSavesMenu), "pleaseWait");
        private static readonly FieldInfo fType = AccessTools.Field(typeof(ManageSavesMenu), "currentListType");
        /// <summary>
        /// Per-entry fields of ManageSavesMenuElement, read for every visible entry on every tick.
        /// </summary>
        private static readonly FieldInfo ePrimary = AccessTools.Field(typeof(ManageSavesMenuElement), "primaryElement");
        private static readonly FieldInfo eSel = AccessTools.Field(typeof(ManageSavesMenuElement), "selectedBackground");
        private static readonly FieldInfo eArrow = AccessTools.Field(typeof(ManageSavesMenuElement), "arrow");
        private static readonly FieldInfo eName = AccessTools.Field(typeof(ManageSavesMenuElement), "nameText");
        private static readonly FieldInfo eSize = AccessTools.Field(typeof(ManageSavesMenuElement), "sizeText");
        private static readonly FieldInfo eCount = AccessTools.Field(typeof(ManageSavesMenuElement), "backupCountText");
        private static readonly FieldInfo eDate = AccessTools.Field(typeof(ManageSavesMenuElement), "dateText");
        private static readonly FieldInfo eBackups = AccessTools.Field(typeof(ManageSavesMenuElement), "backupElements");

        protected override bool PadScreen => true;
        public override string Title => "Manage saves";

        /// <summary>
        /// Null whenever there is no FejdStartup instance, for example outside the start scene.
        /// </summary>
        private static ManageSavesMenu M => FejdStartup.instance != null ? FejdStartup.instance.m_manageSavesMenu : null;
        /// <summary>
        /// The screen follows vanilla open and close: it shows only while the vanilla menu exists
        /// and reports itself visible.
        /// </summary>
        protected override bool ShouldShow { get { ManageSavesMenu m = M; return m != null && m.IsVisible(); } }

        protected override void Build()
        {
            // Frame, panel, crest, backdrop and title come first so later children such as tabs,
            // list and buttons draw above them.
            Rect.sizeDelta = new Vector2(W, H);
            frame = UiUtil.NewRect("Frame", Rect);
            UiUtil.Stretch(frame);
            UiParts.Panel(frame);
            UiParts.Crest(frame);
            RoundBackdrop.Add(frame);
            UiParts.Title(frame, "Manage saves", pad: 32f, top: 36f);

            const float pad = 36f;

            // World / Character tabs proxy the vanilla lists
            tabWorlds = RuneButton.Create(frame, "Worlds", new Vector2(150f, 32f), () => PressTab("World"));
            UiParts.Place(tabWorlds.transform as RectTransform, new Vector2(0f, 1f), new Vector2(pad, -76f), new Vector2(150f, 32f));
            tabChars = RuneButton.Create(frame, "Characters", new Vector2(150f, 32f), () => PressTab("Character"));
            UiParts.Place(tabChars.transform as RectTransform, new Vector2(0f, 1f), new Vector2(pad + 160f, -76f), new Vector2(150f, 32f));
            // Tab highlight compares the vanilla currentListType's ToString with "World" or
            // "Character", the same strings PressTab looks for in button names.
            tabWorlds.Selected = () => ListType() == "World";
            tabChars.Selected = () => ListType() == "Character";

            // List panel + grid
            RectTransform area = UiUtil.NewRect("List", frame);
            area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one;
            // List insets leave room below for the storage line, the bar and the action buttons,
            // and above for the title and the tabs at -76.
            area.offsetMin = new Vector2(pad, 150f); area.offsetMax = new Vector2(-pad, -118f);
            Image panel = area.gameObject.AddComponent<Image>();
            UiUtil.Look(panel, KitDraw.Look.Well, Theme.SlotSprite);
            // RectMask2D clips rows that scroll outside the well. Scrolling is vertical only and
            // clamped to the content bounds.
            area.gameObject.AddComponent<RectMask2D>();
            ScrollRect scroll = area.gameObject.AddComponent<ScrollRect>();
            listContent = UiUtil.NewRect("Content", area);
            // Content is stretched across the width and pivoted at the top, so the height Tick
            // writes into sizeDelta.y grows downward from the top edge.
            listContent.anchorMin = new Vector2(0f, 1f); listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = listContent.offsetMax = Vector2.zero;
            scroll.content = listContent;
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            SmoothScroll.On(scroll);

            // storage total + slim backup bar (vanilla bound)
            storage = UiParts.Label(frame, "", 13, Theme.Muted, TextAnchor.MiddleLeft);
            // Anchored bottom-left, 112 up from the bottom, with width W - 2·pad = 808 to line up
            // with the list area.
            UiParts.Place(storage.rectTransform, new Vector2(0f, 0f), new Vector2(pad, 112f), new Vector2(W - pad * 2f, 18f));
            Image bar = UiUtil.NewImage("Bar", frame, Color.white);
            UiUtil.Look(bar, KitDraw.Look.Well, Theme.BarBackSprite);
            UiParts.Place(bar.rectTransform, new Vector2(0f, 0f), new Vector2(pad, 96f), new Vector2(W - pad * 2f, 10f));
            Image fill = UiUtil.NewImage("Fill", bar.rectTransform, Theme.Accent);
            barFill = fill.rectTransform;
            // Fill grows from the left edge: anchorMin.x stays 0 while Tick sets anchorMax.x to
            // the storage fraction. The 2 px offsets inset it inside the bar's border.
            barFill.anchorMin = Vector2.zero; barFill.anchorMax = new Vector2(0f, 1f);
            barFill.offsetMin = new Vector2(2f, 2f); barFill.offsetMax = new Vector2(-2f, -2f);
            barRt = bar.rectTransform;
            // The Clean style swaps the sprite bar for a flat 3 px line at y 99 with no fill
            // inset, and tints the storage label.
            if (UiStyle.Clean)
            {
                bar.sprite = null;
                bar.color = new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.22f);
                UiParts.Place(barRt, new Vector2(0f, 0f), new Vector2(pad, 99f), new Vector2(W - pad * 2f, 3f));
                fill.color = UiStyle.Selected;
                barFill.offsetMin = barFill.offsetMax = Vector2.zero;
                storage.color = new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.75f);
            }

            // action buttons proxy vanilla
            bRemove = Btn("Remove", new Vector2(0f, 0f), new Vector2(pad, pad - 4f), fRemove);
            bMove = Btn("Move", new Vector2(0f, 0f), new Vector2(pad + 190f, pad - 4f), fMove);
            bBack = Btn("Back", new Vector2(0f, 0f), new Vector2(pad + 380f, pad - 4f), fBack);
            bAction = Btn("", new Vector2(1f, 0f), new Vector2(-pad, pad - 4f), fAction);

            // Centered label that Tick shows in place of the list while vanilla's wait object is
            // active.
            wait = UiParts.Label(frame, "Please wait...", 18, Theme.Accent, TextAnchor.MiddleCenter);
            UiParts.Place(wait.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 30f));
        }

        /// <summary>
        /// Both the click and the enabled state read the vanilla button through the field at call
        /// time, so nothing is cached. A click on a vanilla button that is not interactable does
        /// nothing.
        /// </summary>
        private RuneButton Btn(string label, Vector2 anchor, Vector2 pos, FieldInfo field)
        {
            RuneButton b = RuneButton.Create(frame, label, new Vector2(180f, 40f), () =>
            {
                Button vanilla = field?.GetValue(M) as Button;
                if (vanilla != null && vanilla.interactable) vanilla.onClick.Invoke();
            });
            b.Interactable = () => { Button v = field?.GetValue(M) as Button; return v != null && v.interactable; };
            UiParts.Place(b.transform as RectTransform, anchor, pos, new Vector2(180f, 40f));
            return b;
        }

        protected override void ApplyTheme() { }

        /// <summary>
        /// Name of vanilla's current list type, or "" when the menu or the field is missing or the
        /// value is null.
        /// </summary>
        private string ListType()
        {
            ManageSavesMenu m = M;
            if (m == null || fType == null) return "";
            object t = fType.GetValue(m);
            return t != null ? t.ToString() : "";
        }

        /// <summary>
        /// Finds the first vanilla button, inactive children included, whose lowercased name
        /// contains both the type and "tab". For "World", a button named "WorldsTab" would match.
        /// It is clicked only if interactable.
        /// </summary>
        private void PressTab(string type)
        {
            ManageSavesMenu m = M; if (m == null) return;
            Button[] btns = m.GetComponentsInChildren<Button>(true);
            Button target = btns.FirstOrDefault(b => b.name.ToLowerInvariant().Contains(type.ToLowerInvariant())
                && b.name.ToLowerInvariant().Contains("tab"));
            if (target != null && target.interactable) target.onClick.Invoke();
        }

        /// <summary>
        /// Mirrors vanilla state every frame: buttons first, then storage and bar, then the wait
        /// state, then the rows.
        /// </summary>
        protected override void Tick()
        {
            ManageSavesMenu m = M;
            Sync(bRemove, fRemove);
            Sync(bMove, fMove);
            Sync(bBack, fBack);
            Sync(bAction, fAction);

            // storage total + backup bar from vanilla
            TMP_Text vStorage = fStorage?.GetValue(m) as TMP_Text;
            bool storageOn = vStorage != null && vStorage.gameObject.activeInHierarchy;
            storage.gameObject.SetActive(storageOn);
            storage.text = vStorage != null ? Strip(vStorage.text) : "";
            RectTransform vBar = fBar?.GetValue(m) as RectTransform;
            // The bar also needs the vanilla bar to exist and its parent to be active, so a hidden
            // vanilla bar hides ours.
            barRt.gameObject.SetActive(storageOn && vBar != null && vBar.parent != null && vBar.parent.gameObject.activeInHierarchy);
            // Vanilla shows fullness through the bar's localScale.x. It is clamped to 0..1, then
            // raised to at least 0.01 so a sliver stays visible. Examples: 0.37 gives anchorMax.x
            // 0.37, 0 gives 0.01, and 1.4 gives 1.
            float frac = vBar != null ? Mathf.Clamp01(vBar.localScale.x) : 0f;
            barFill.anchorMax = new Vector2(Mathf.Max(0.01f, frac), 1f);

            // While vanilla's please-wait object is active, the list is hidden and only the wait
            // label shows.
            GameObject vWait = fWait?.GetValue(m) as GameObject;
            bool inProgress = vWait != null && vWait.activeInHierarchy;
            wait.gameObject.SetActive(inProgress);
            listContent.gameObject.SetActive(!inProgress);

            // list proxy + only the rows vanilla has built
            int used = 0;
            // used counts the rows filled this tick. Top-level and backup rows share one sequence,
            // in vanilla's order.
            IList vElements = fElements?.GetValue(m) as IList;
            if (vElements != null)
            {
                foreach (ManageSavesMenuElement e in vElements)
                {
                    // Inactive entries are skipped, so only entries vanilla currently shows get
                    // rows.
                    if (e == null || !e.gameObject.activeInHierarchy) continue;
                    Button primary = ePrimary.GetValue(e) as Button;
                    Button arrow = eArrow.GetValue(e) as Button;
                    GameObject sel = eSel.GetValue(e) as GameObject;
                    // The arrow is passed on only when vanilla's own arrow is activeSelf, which
                    // shows ours only for entries that have one. Selection follows vanilla's
                    // selectedBackground.
                    Row(used++).Show(primary, arrow != null && arrow.gameObject.activeSelf ? arrow : null,
                        e.IsExpanded, 0,
                        T(eName, e), T(eSize, e), T(eCount, e), T(eDate, e),
                        sel != null && sel.activeSelf);
                    // Backups are listed only under expanded entries, directly after their parent
                    // row.
                    if (!e.IsExpanded) continue;
                    IList vBackups = eBackups.GetValue(e) as IList;
                    if (vBackups == null) continue;
                    foreach (object be in vBackups)
                    {
                        // Backup entries are read by reflection on their runtime type: a
                        // "rectTransform" field first, else the "GuiInstance" property's
                        // transform. Entries with neither are skipped, and a null Button leaves
                        // the row unclickable.
                        RectTransform rt = AccessTools.Field(be.GetType(), "rectTransform")?.GetValue(be) as RectTransform;
                        if (rt == null)
                        {
                            GameObject go = AccessTools.Property(be.GetType(), "GuiInstance")?.GetValue(be) as GameObject;
                            rt = go != null ? go.transform as RectTransform : null;
                        }
                        Button btn = AccessTools.Property(be.GetType(), "Button")?.GetValue(be) as Button;
                        if (rt == null) continue;
                        // Backup rows are indented with no arrow. Their text comes from children
                        // named name, size, files and date, and they count as selected when a
                        // "selected" child is active.
                        Row(used++).Show(btn, null, false, 1,
                            Child(rt, "name"), Child(rt, "size"), Child(rt, "files"), Child(rt, "date"),
                            rt.Find("selected")?.gameObject.activeSelf == true);
                    }
                }
            }
            // Activates the first used rows and deactivates the rest. Row i sits at y = -8 - i·34,
            // so row 2 lands at -76.
            for (int i = 0; i < rows.Count; i++)
            {
                bool on = i < used;
                if (rows[i].gameObject.activeSelf != on) rows[i].gameObject.SetActive(on);
                if (on) ((RectTransform)rows[i].transform).anchoredPosition = new Vector2(0f, -8f - i * RowH);
            }
            // Height is used·34 plus 8 px of margin at top and bottom, so 5 rows give 186 and the
            // scroll range fits exactly.
            listContent.sizeDelta = new Vector2(0f, used * RowH + 16f);
        }

        /// <summary>
        /// Grows the pool on demand, so index i always exists afterwards. New rows are named by
        /// their pool index.
        /// </summary>
        private SaveRow Row(int i)
        {
            while (rows.Count <= i) rows.Add(SaveRow.Create(listContent, rows.Count));
            return rows[i];
        }

        /// <summary>
        /// Our button is shown only while the vanilla one is active in the hierarchy. Its label is
        /// the vanilla button's first TMP_Text, inactive ones included, with tags stripped.
        /// </summary>
        private void Sync(RuneButton ours, FieldInfo f)
        {
            Button vanilla = (f?.GetValue(M)) as Button;
            bool on = vanilla != null && vanilla.gameObject.activeInHierarchy;
            if (ours.gameObject.activeSelf != on) ours.gameObject.SetActive(on);
            if (!on) return;
            TMP_Text t = vanilla.GetComponentInChildren<TMP_Text>(true);
            if (t != null) ours.SetText(Strip(t.text));
        }

        /// <summary>
        /// Text of a TMP_Text field with tags stripped, or "" when the field is null or holds no
        /// text component.
        /// </summary>
        private static string T(FieldInfo f, object o)
        {
            TMP_Text t = f?.GetValue(o) as TMP_Text;
            return t != null ? Strip(t.text) : "";
        }

        /// <summary>
        /// Transform.Find with a plain name searches direct children only, so the backup's text
        /// objects must sit one level below rt.
        /// </summary>
        private static string Child(RectTransform rt, string n)
        {
            TMP_Text t = rt.Find(n)?.GetComponent<TMP_Text>();
            return t != null ? Strip(t.text) : "";
        }

        /// <summary>
        /// Removes every non-greedy &lt;...&gt; span, such as rich text tags, then trims. For
        /// example "&lt;b&gt;Load&lt;/b&gt; " becomes "Load". Null or empty input gives "".
        /// </summary>
        private static string Strip(string s) { return string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, @"<.*?>", "").Trim(); }

        // Camera while open: the saves marker is swapped for the marker of the screen we came from,
        // so the camera stays put; on close the original saves marker is restored.
        private Transform savesMarker, holdMarker;
        /// <summary>
        /// savesMarker is captured once, before any swap. On close it restores that marker and
        /// picks the marker of the screen now active (character select, start game, else main) as
        /// holdMarker for the next open. If no close has run yet, holdMarker is null and opening
        /// leaves the marker unchanged.
        /// </summary>
        private void HoldCamera(bool open)
        {
            FejdStartup s = FejdStartup.instance;
            if (s == null) return;
            if (savesMarker == null) savesMarker = s.m_cameraMarkerSaves;
            if (!open)
            {
                if (savesMarker != null && s.m_cameraMarkerSaves != savesMarker) s.m_cameraMarkerSaves = savesMarker;
                holdMarker = s.m_characterSelectScreen != null && s.m_characterSelectScreen.activeSelf ? s.m_cameraMarkerCharacter
                    : s.m_startGamePanel != null && s.m_startGamePanel.activeSelf ? s.m_cameraMarkerGame
                    : s.m_cameraMarkerMain;
                return;
            }
            if (holdMarker != null && s.m_cameraMarkerSaves != holdMarker) s.m_cameraMarkerSaves = holdMarker;
        }

        /// <summary>
        /// Disabling the component also restores the saves marker, so a disabled screen does not
        /// leave the camera target swapped.
        /// </summary>
        private void OnDisable() { HoldCamera(false); }

        /// <summary>
        /// Opening hides the vanilla panel, and the wait object only if it is active at that
        /// moment, under fixed keys. Closing restores both keys.
        /// </summary>
        protected override void HideVanilla(bool on)
        {
            HoldCamera(on);
            ManageSavesMenu m = M;
            if (on && m != null)
            {
                VanillaHider.Hide("Vanilla manage saves", () => m.transform as RectTransform);
                GameObject pw = fWait?.GetValue(m) as GameObject;
                if (pw != null && pw.activeInHierarchy)
                    VanillaHider.Hide("Vanilla manage saves wait", () => pw.transform as RectTransform);
            }
            else
            {
                VanillaHider.Restore("Vanilla manage saves");
                VanillaHider.Restore("Vanilla manage saves wait");
            }
        }
    }

    /// <summary>A manage-saves row: clickable ours, vanilla button invoked for real.</summary>
    public class SaveRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        private Image bg;
        private TMP_Text name_, size, count, date;
        private RuneButton arrow;
        private Button vanilla, vanillaArrow;
        private bool hover;

        /// <summary>
        /// The row stretches across the width with 10 px side margins and is 30 px tall. Tick sets
        /// its vertical position. The arrow sits at the left, and four columns split the width:
        /// name 0–0.48, size 0.48–0.64, count 0.64–0.78, date 0.78–1.
        /// </summary>
        public static SaveRow Create(RectTransform parent, int i)
        {
            RectTransform rt = UiUtil.NewRect("Save " + i, parent);
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(10f, -30f); rt.offsetMax = new Vector2(-10f, 0f);
            SaveRow r = rt.gameObject.AddComponent<SaveRow>();
            r.bg = rt.gameObject.AddComponent<Image>();
            r.bg.type = Image.Type.Sliced;
            r.bg.raycastTarget = true;
            // Forwards to whichever vanilla arrow the latest Show stored, without checking
            // interactable.
            r.arrow = RuneButton.Create(rt, "›", new Vector2(28f, 28f), () =>
            {
                if (r.vanillaArrow != null) r.vanillaArrow.onClick.Invoke();
            });
            r.arrow.SetFontSize(24f);
            UiParts.Place(r.arrow.transform as RectTransform, new Vector2(0f, 0.5f), new Vector2(2f, 0f), new Vector2(28f, 28f));
            r.name_ = Col(rt, 0f, 0.48f, TextAlignmentOptions.MidlineLeft, 15, Theme.Text);
            r.size = Col(rt, 0.48f, 0.64f, TextAlignmentOptions.MidlineRight, 13, Theme.Muted);
            r.count = Col(rt, 0.64f, 0.78f, TextAlignmentOptions.MidlineRight, 13, Theme.Muted);
            r.date = Col(rt, 0.78f, 1f, TextAlignmentOptions.MidlineRight, 13, Theme.Muted);
            return r;
        }

        /// <summary>
        /// A label spanning the fractions a..b of the row's width, inset 8 px on each side.
        /// </summary>
        private static TMP_Text Col(RectTransform rt, float a, float b, TextAlignmentOptions align, int size, Color c)
        {
            TMP_Text t = UiParts.Label(rt, "", size, c, TextAnchor.MiddleLeft);
            RectTransform trt = t.rectTransform;
            trt.anchorMin = new Vector2(a, 0f); trt.anchorMax = new Vector2(b, 1f);
            trt.offsetMin = new Vector2(8f, 0f); trt.offsetMax = new Vector2(-8f, 0f);
            t.alignment = align;
            return t;
        }

        /// <summary>
        /// Rebinds the row to a vanilla entry every tick, so a pooled row can show a different save
        /// from one frame to the next.
        /// </summary>
        public void Show(Button v, Button vArrow, bool expanded, int indent, string n, string s, string c, string d, bool selected)
        {
            vanilla = v; vanillaArrow = vArrow;
            arrow.gameObject.SetActive(vArrow != null);
            ((RectTransform)arrow.transform).localRotation = Quaternion.Euler(0f, 0f, expanded ? -90f : 0f);
            // Name text starts at 36 for top-level rows, clearing the 28 px arrow placed at x 2,
            // or 54 for backups. It is written only when it differs by more than 0.1, which avoids
            // relayout every tick.
            float x0 = indent > 0 ? 54f : 36f;
            RectTransform nrt = name_.rectTransform;
            if (Mathf.Abs(nrt.offsetMin.x - x0) > 0.1f)
                nrt.offsetMin = new Vector2(x0, 0f);
            name_.text = n; size.text = s; count.text = c; date.text = d;
            name_.color = indent > 0 ? Theme.Muted : Theme.Text;
            bg.sprite = Theme.RowSprite;
            // Colour priority is selected, then hover, then clear. The Clean style below replaces
            // the background with nothing and moves those states onto the name colour.
            bg.color = selected ? new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.45f)
                : hover ? new Color(1f, 1f, 1f, 0.07f) : Color.clear;
            if (UiStyle.Clean)
            {
                bg.color = Color.clear;
                name_.color = selected ? UiStyle.Selected : hover ? UiStyle.Hover
                    : (indent > 0 ? new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.6f) : UiStyle.Rest);
                count.color = size.color = date.color = new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.7f);
            }
        }

        /// <summary>
        /// The hover flag only takes effect in the next Show call, so the highlight changes on the
        /// following tick.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { hover = true; }
        public void OnPointerExit(PointerEventData e) { hover = false; }

        /// <summary>
        /// Only left clicks are forwarded, and only to a bound vanilla button that is interactable.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || vanilla == null || !vanilla.interactable) return;
            vanilla.onClick.Invoke();
        }
    }

    /// <summary>Esc for our menu screens: invokes the ACTIVE screen's own vanilla back — escape keeps
    /// the exact navigation of clicking "go back" there (Manage Saves -> Start Menu, Create World ->
    /// world select, Create Character -> character list/start, world select -> start menu, credits -> back).</summary>
    public static class MenuEscape
    {
        /// <summary>
        /// The same vanilla back button that ManageSavesHud proxies, so Esc and clicking Back take
        /// the same path.
        /// </summary>
        private static readonly FieldInfo fSavesBack = AccessTools.Field(typeof(ManageSavesMenu), "backButton");

        /// <summary>
        /// Runs only on the frame Escape goes down. The checks are ordered, and the first match
        /// consumes the key with a single back action.
        /// </summary>
        public static void Tick()
        {
            if (!Input.GetKeyDown(KeyCode.Escape)) return;
            FejdStartup s = FejdStartup.instance;
            if (s == null) return;
            try
            {
                // settings float / layout editor own Esc while open; the close frame must not also
                // walk the menu (close on the top layer, back on the next).
                if (SettingsWindow.IsOpen || SettingsWindow.ClosedFrame == Time.frameCount
                    || LayoutEditor.Editing || AddServerHud.Open) return;
                if (Settings.instance != null) return;             // vanilla settings window — its escape
                if (UnifiedPopup.IsVisible()) return;              // confirm popup open — let it handle Esc
                // Create-world is checked before the server options and manage saves, so its back
                // handler wins when it is active alongside them.
                if (Active(s.m_createWorldPanel)) { s.OnNewWorldBack(); return; }
                // our server-options float: Esc closes it through the same Cancel the vanilla system owns
                if (WorldSelectHud.OptionsOpen) { s.OnServerOptionsCancel(); return; }
                // Manage saves goes back through its vanilla back button, which is pressed only if
                // interactable.
                if (s.m_manageSavesMenu != null && s.m_manageSavesMenu.IsVisible())
                {
                    Press(fSavesBack?.GetValue(s.m_manageSavesMenu) as Button);
                    return;
                }
                // The remaining screens are tried as new character, start game, character select,
                // then credits. The first active one gets its own vanilla back call.
                if (Active(s.m_newCharacterPanel)) { s.OnNewCharacterCancel(); return; }
                if (Active(s.m_startGamePanel)) { s.OnStartGameBack(); return; }
                if (Active(s.m_characterSelectScreen)) { s.OnSelelectCharacterBack(); return; }
                if (Active(s.m_creditsPanel)) { s.OnCreditsBack(); return; }
            }
            catch (Exception e)
            {
                // Any exception from a back handler is logged as a warning and swallowed, so it
                // does not escape Tick.
                Plugin.Log.LogWarning("Escape in menu: " + e.Message);
            }
        }

        /// <summary>
        /// Active means present and active in the hierarchy, so a panel whose parent is hidden does
        /// not count.
        /// </summary>
        private static bool Active(GameObject go) { return go != null && go.activeInHierarchy; }

        /// <summary>
        /// Null-safe press that respects the button's interactable state, like a real click.
        /// </summary>
        private static void Press(Button b)
        {
            if (b != null && b.interactable) b.onClick.Invoke();
        }
    }
}
