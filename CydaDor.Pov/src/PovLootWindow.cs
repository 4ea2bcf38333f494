/*
 * The loot filter page: clicks never change LootFilter directly but are staged in a pending map of
 * item to target group, and Confirm applies them all while Discard or hiding the page drops them.
 * The frame shows one of two bodies: the scrolling list of groups that Refill rebuilds from
 * scratch, or the add-items picker that FillPicker lays out from pooled tiles over a catalog built
 * once from the object database. Redraw chooses between them: with the picker open it refills at
 * once, otherwise it raises needRefill, which Tick acts on while the group list shows. Items moved
 * from a group back to Take are remembered in a config string of prefab:number pairs so the picker
 * can list them under Removed. Build must run first, since it binds that config entry and creates
 * every rect the other methods use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using PassiveTree;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// The loot filter page. Six groups and every item in the game: what is ignored, what
    /// is picked up as usual, and what is marked on the map with which sound.
    ///
    /// The add page lists every item in the current world's object database with its own icon.
    /// </summary>
    public class PovLootWindow : StripPageWindow
    {
        public override string Title => "Loot filter";
        public override StripPage Kind => StripPage.LootFilter;

        /// <summary>
        /// When PovLook.On is set the answer comes from the strip page system; otherwise from
        /// PovPage.Loot together with PovBridge.Active.
        /// </summary>
        protected override bool Extra => PovLook.On
            ? StripPages.Is(StripPage.LootFilter)
            : PovPage.Loot && PovBridge.Active;

        /// <summary>
        /// Height of the top row; the group view starts this far down the frame.
        /// </summary>
        private const float ViewTop = 84f;
        private const float CellS = 40f;
        /// <summary>
        /// Gap between group cells; the 46 used in Refill is CellS plus this gap.
        /// </summary>
        private const float CellG = 6f;
        /// <summary>
        /// Picker tile size, also used as the width of every switch.
        /// </summary>
        private const float PickS = 44f;
        /// <summary>
        /// Space at the top of a group section for the headline and note, above the first row of
        /// cells.
        /// </summary>
        private const float HeadH = 62f;
        private const float BarH = 30f;
        /// <summary>
        /// Room kept free above the foot bar by both scrolling views.
        /// </summary>
        private const float BarRoom = 40f;

        /// <summary>
        /// Static and null until Build binds it, so ReadRemoved and ConfirmChanges need Build to
        /// have run.
        /// </summary>
        private static ConfigEntry<string> RemovedItems;
        /// <summary>
        /// Sort key for picker sections through Array.IndexOf; a section not listed gets -1 and
        /// sorts before Weapons.
        /// </summary>
        private static readonly string[] SectionOrder =
            { "Weapons", "Armor", "Tools", "Ammo", "Food", "Utility", "Materials", "Trophies" };

        /// <summary>
        /// Prefab to target group; Stage keeps an entry only while its target differs from the
        /// stored group.
        /// </summary>
        private readonly Dictionary<string, LootFilter.Group> pending = new Dictionary<string, LootFilter.Group>();
        private RectTransform topRow, groupsView, groups;
        private RectTransform pickerPage, pickerGrid;
        private TMP_Text status;
        private SlideToggle filterOn;
        private TMP_InputField search;
        private TMP_Text pickerTitle;
        /// <summary>
        /// The group the picker is currently adding to.
        /// </summary>
        private LootFilter.Group pickFor;
        /// <summary>
        /// Whether this page holds the GUIManager input block, so every block is later released
        /// exactly once.
        /// </summary>
        private bool searchBlocks;
        /// <summary>
        /// Starts true so the first Tick builds the group list.
        /// </summary>
        private bool needRefill = true;
        /// <summary>
        /// Pools reused by FillPicker; pickHeads and pickRules grow together and share an index.
        /// </summary>
        private readonly List<PovLootCell> pickCells = new List<PovLootCell>();
        private readonly List<TMP_Text> pickHeads = new List<TMP_Text>();
        private readonly List<Image> pickRules = new List<Image>();

        /// <summary>
        /// Width inside the 24-pixel side margins, less a further 8.
        /// </summary>
        private float ContentW => W - 48f - 8f;

        protected override void HideVanilla(bool on)
        {
            base.HideVanilla(on);
            // Releases the block taken while the search box had focus, so game input is not left
            // blocked after the page goes away.
            if (!on && searchBlocks) { searchBlocks = false; GUIManager.BlockInput(false); }
            // Leaving without a decision goes nowhere.
            if (!on && pending.Count > 0) { pending.Clear(); needRefill = true; }
        }

        // -- what the page shows and acts on ---------------------------------

        /// Where an item will be once everything waiting is confirmed.
        private LootFilter.Group Effective(string prefab) =>
            pending.TryGetValue(prefab, out LootFilter.Group g) ? g : LootFilter.OfPrefab(prefab);

        /// Waits an item in a group. Back where it started: nothing waiting.
        private void Stage(string prefab, LootFilter.Group g)
        {
            // Example: an item stored in Mark, staged to Take and then back to Mark, ends with no
            // entry, so the pending count returns to zero.
            if (LootFilter.OfPrefab(prefab) == g)
                pending.Remove(prefab);
            else
                pending[prefab] = g;
            Redraw();
        }

        /// The parts that draw a group come back from a changed pending set.
        private void Redraw()
        {
            // The group list is not rebuilt while the picker covers it; ClosePicker raises
            // needRefill for that.
            if (pickerPage.gameObject.activeSelf)
                FillPicker();
            else
                needRefill = true;
        }

        // -- Confirm / Discard ------------------------------------------------

        private void ConfirmChanges()
        {
            // Items moved back to the default group are remembered with the group they left.
            var removed = ReadRemoved();
            // Removal records are read once, edited for every pending change and written back in
            // one assignment.
            foreach (var change in pending)
            {
                // Read before Set below, so this is the group the item leaves.
                var home = LootFilter.OfPrefab(change.Key);
                // A target other than Take clears any removal record; a move into Take from
                // another group records that group. Example: a Mark item sent to Take is stored
                // with Mark, and adding it to Hide later drops the record.
                if (change.Value != LootFilter.Group.Take)
                    removed.Remove(change.Key);
                else if (home != LootFilter.Group.Take)
                    removed[change.Key] = home;

                // Applied for every pending change, whatever happened to the record above.
                LootFilter.Set(change.Key, change.Value);
            }
            // Written as prefab:number pairs joined by semicolons, with the number being the
            // group's integer value.
            RemovedItems.Value = string.Join(";",
                removed.Select(kv => kv.Key + ":" + ((int)kv.Value).ToString()));
            pending.Clear();
            Redraw();
        }

        /// <summary>
        /// LootFilter was never touched by staging, so forgetting the pending map undoes
        /// everything.
        /// </summary>
        private void DiscardChanges()
        {
            pending.Clear();
            Redraw();
        }

        /// Item -> group for everything taken out. The add page reads the same value.
        private static Dictionary<string, LootFilter.Group> ReadRemoved()
        {
            var removed = new Dictionary<string, LootFilter.Group>();
            // Empty chunks from stray semicolons are skipped.
            foreach (var chunk in RemovedItems.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = chunk.Split(':');
                // A chunk without exactly one colon or with a non-numeric group is skipped; a
                // repeated prefab keeps its last value.
                if (kv.Length == 2 && int.TryParse(kv[1], out int g))
                    removed[kv[0]] = (LootFilter.Group)g;
            }
            return removed;
        }

        /// <summary>
        /// Builds the frame, the top row, the foot bar, the group view and a hidden picker; Refill
        /// fills the groups later from Tick.
        /// </summary>
        protected override void Build()
        {
            MakeFrame(new Vector2(W, H));
            var head = HeaderLine.Create(Frame, W - 48f, 12f, W - 48f - 180f, BarH);
            var headRect = (RectTransform)head.transform;
            // Anchored at the top centre, 16 pixels down.
            headRect.pivot = new Vector2(0.5f, 1f);
            headRect.anchorMax = headRect.anchorMin = new Vector2(0.5f, 1f);
            headRect.anchoredPosition = new Vector2(0f, -16f);
            head.Set(new[] { "Loot filter" });
            Place((RectTransform)PlateButton.Create(Frame, "Close", new Vector2(70f, 26f), () =>
            {
                // Closes through whichever host is active, matching the two cases in Extra.
                if (PovLook.On) StripPages.Close();
                else PovPage.ToggleLoot();
            }, 12).transform, W - 24f - 70f, 12f, 70f, 26f);

            // -- settings ---------------------------------------------------

            RemovedItems = Plugin.Instance.Config.Bind("Loot filter", "Removed items", "", new ConfigDescription("Items taken out of a loot filter group, for the Removed section of the add page.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // Top row: settings that act at once and are not staged like group changes.
            topRow = UiUtil.NewRect("Top row", Frame);
            Place(topRow, 0f, 0f, W, ViewTop);
            Label(topRow, "Filter volume", 24f, 50f, 110f, 14, UiStyle.Rest);
            // The slider reads and writes LootFilter.Master directly.
            PovSlider.Create(topRow, 140f, 50f, 200f,
                () => LootFilter.Master, v => LootFilter.Master = v);

            Label(topRow, "Filter on", W - 24f - PickS - 76f, 50f, 70f, 14, UiStyle.Rest);
            // The switch sits at the right margin, with its label placed 76 pixels to its left.
            filterOn = Switch(topRow, W - 24f - PickS, 49f, () => LootFilter.On, v => LootFilter.On = v);
            HoverTip.On(filterOn.gameObject, () => "Filter on",
                () => "Turns the whole loot filter on or off. Off: ignored items are picked up and drop again, and nothing is marked. Your groups stay as they are.");

            // -- the confirm / discard bar at the foot -------------------------
            float barY = H - 24f - BarH;
            // Empty here; Tick writes the waiting count into it.
            status = Label(Frame, "", 24f, barY + 5f, W - 48f - 240f, 14, UiStyle.Muted);
            var confirm = PlateButton.Create(Frame, "Confirm", new Vector2(120f, BarH), ConfirmChanges, 13);
            Place((RectTransform)confirm.transform, W - 24f - 120f, barY, 120f, BarH);
            var discard = PlateButton.Create(Frame, "Discard", new Vector2(100f, BarH), DiscardChanges, 13);
            Place((RectTransform)discard.transform, W - 24f - 120f - 8f - 100f, barY, 100f, BarH);
            // Both buttons are only usable while something is staged.
            confirm.Interactable = discard.Interactable = () => pending.Count > 0;
            confirm.Tip = "Confirm"; confirm.TipBody = "Save the changes you have clicked.";
            discard.Tip = "Discard"; discard.TipBody = "Forget the changes you have clicked. Closing this page does the same.";

            // -- the groups, scrolling --------------------------------

            groupsView = UiUtil.NewRect("Groups view", Frame);
            // Height is H less the top row, the 24-pixel bottom margin and BarRoom for the foot
            // bar.
            Place(groupsView, 24f, ViewTop, W - 48f, H - ViewTop - 24f - BarRoom);
            groups = ScrollArea(groupsView);

            // -- add items page (replaces the body while open) ---------------

            pickerPage = UiUtil.NewRect("Picker", Frame);
            // Starts at 50, above ViewTop, over the top row that OpenPicker hides; H - ViewTop +
            // 34 equals H - 50, so the height is H - 50 - 24 - BarRoom.
            Place(pickerPage, 24f, 50f, W - 48f, H - ViewTop + 34f - 24f - BarRoom);
            Place((RectTransform)PlateButton.Create(pickerPage, "Back", new Vector2(70f, 26f), ClosePicker, 12).transform, 0f, 0f, 70f, 26f);

            pickerTitle = Label(pickerPage, "", 80f, 0f, 300f, 14, UiStyle.Hover);
            search = CraftPanel.SearchBox(pickerPage, W - 48f - 210f, 0f, 210f, 26f);
            // Every keystroke lays the picker out again.
            search.onValueChanged.AddListener(_ => FillPicker());

            var gridView = UiUtil.NewRect("Grid view", pickerPage);
            // Below the 36-pixel row that holds Back, the title and the search box.
            Place(gridView, 0f, 36f, W - 48f, H - ViewTop + 34f - 24f - BarRoom - 36f);
            pickerGrid = ScrollArea(gridView);
            // Hidden until OpenPicker shows it.
            pickerPage.gameObject.SetActive(false);
        }

        /// A clipped, scrolling area on view. Returns its content.
        private static RectTransform ScrollArea(RectTransform view)
        {
            // A transparent image makes the whole view hit-testable, and RectMask2D clips content
            // to it.
            var mask = view.gameObject.AddComponent<Image>();
            mask.color = Color.clear;
            mask.raycastTarget = true;              // wheel over empty space counts
            view.gameObject.AddComponent<RectMask2D>();

            var scroll = view.gameObject.AddComponent<ScrollRect>();
            var content = UiUtil.NewRect("Content", view);
            // Content hangs from the top and stretches across the width; callers set its height
            // through sizeDelta.y.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            // Clamped so the list cannot be dragged past its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            SmoothScroll.On(scroll);
            return content;
        }

        private static TMP_Text Label(RectTransform parent, string text, float x, float y, float w, int size, Color c, bool heading = false)
        {
            // Single line of fixed 20-pixel height, cut with an ellipsis, and ignoring raycasts so
            // hovers pass to what lies beneath.
            var t = UiUtil.NewText("Label", parent, size, c, TextAnchor.MiddleLeft, default, heading);
            t.alignment = TextAlignmentOptions.Left;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            t.text = text;
            Place(t.rectTransform, x, y, w, 20f);
            return t;
        }

        /// <summary>
        /// Every switch with its getter; Tick redraws each from its getter, and Refill drops those
        /// under the groups before destroying them.
        /// </summary>
        private readonly List<(SlideToggle toggle, Func<bool> get)> switches = new List<(SlideToggle, Func<bool>)>();

        /// A toggle with a click added. Tick sets its state and hover
        /// every frame from get.
        private SlideToggle Switch(RectTransform parent, float x, float y, Func<bool> get, Action<bool> set)
        {
            var sw = SlideToggle.Create(parent, true);
            Place((RectTransform)sw.transform, x, y, PickS, 22f);
            // A click flips whatever get returns; the toggle's look is set by Tick, not by the
            // click.
            sw.gameObject.AddComponent<PovClick>().OnClick = () => set(!get());
            switches.Add((sw, get));
            return sw;
        }

        // -- typing focus, toggle sync, status ---------------------------

        protected override void Tick()
        {
            bool typing = search != null && search.isFocused;
            // BlockInput is called only when focus changes, not every frame.
            if (typing != searchBlocks) { searchBlocks = typing; GUIManager.BlockInput(typing); }

            // Destroyed Unity objects compare equal to null and are passed over.
            foreach (var (sw, get) in switches)
                if (sw != null)
                    sw.Set(get(), UiUtil.Hovered((RectTransform)sw.transform), true);

            // The status line in the bar at the foot.
            {
                string word = pending.Count == 0
                    ? "No changes waiting"
                    : pending.Count + (pending.Count == 1 ? " change" : " changes") + " waiting for Confirm";
                // Assigned only when the text differs, so the label is not updated every frame.
                if (status.text != word) status.text = word;
            }

            // A change made on the other page, redone once this one shows.
            if (needRefill && !pickerPage.gameObject.activeSelf)
            { needRefill = false; Refill(); }
        }

        // -- the groups --------------------------------------------------

        private static string TitleOf(LootFilter.Group g) => g == LootFilter.Group.Trash ? "Very rare" : g.ToString();

        /// <summary>
        /// The default arm covers Legendary and any other value.
        /// </summary>
        private static string NoteOf(LootFilter.Group g) => g switch
        {
            LootFilter.Group.Hide    => "Not marked, and never picked up automatically.",
            LootFilter.Group.Take    => "Not marked, picked up as usual. Every item not in another group.",
            LootFilter.Group.Mark    => "Marked on the map, plays a sound when it drops.",
            LootFilter.Group.Trash   => "Its own map mark and its own drop sound.",
            LootFilter.Group.Unique  => "Every unique item. Set by rarity, cannot be edited.",
            _                        => "Every legendary item. Set by rarity, cannot be edited.",   // Legendary
        };

        /// Every group, top to bottom, with its items below its own
        /// controls.
        private void Refill()
        {
            // Drops entries whose toggle is already gone or lies under the groups about to be
            // destroyed.
            switches.RemoveAll(s => s.toggle == null || s.toggle.transform.IsChildOf(groups));
            // Everything in here goes; the scroll catcher behind it stays.
            for (int i = groups.childCount - 1; i >= 0; i--)
            {
                // A child with this name is kept so the scroll catcher survives the rebuild.
                if (groups.GetChild(i).name == "rhui_scrollcatch") continue;
                // Walked backwards over child indices; Unity destroys the objects only later in
                // the frame, so the old sections still exist beside the new ones until then.
                Destroy(groups.GetChild(i).gameObject);
            }

            float cw = ContentW;
            float y = 0f;
            // Cells per row: width less 14 padding each side, plus 6 for the missing gap after the
            // last cell, over 46. Example: cw 600 gives 578 / 46, so 12.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((cw - 28f + 6f) / 46f));
            // Walks every integer from Hide to Legendary, one section each.
            for (int n = (int)LootFilter.Group.Hide; n <= (int)LootFilter.Group.Legendary; n++)
            {
                var g = (LootFilter.Group)n;
                bool selectable = LootFilter.Editable(g);
                // Take lists nothing, since it holds every item not placed elsewhere, and groups
                // that cannot be edited get no cells at all.
                var items = selectable && g != LootFilter.Group.Take
                    ? LootFilter.In(g) : new List<string>();
                if (selectable && g != LootFilter.Group.Take)
                    items.AddRange(pending.Where(p => p.Value == g && !items.Contains(p.Key)).Select(p => p.Key).OrderBy(p => p, StringComparer.Ordinal).ToList());
                // One extra cell for the add tile.
                int cellCount = selectable ? items.Count + 1 : 0;
                int rows = (cellCount + perRow - 1) / perRow;
                // Example: 13 cells at 12 per row give 2 rows, so 62 + 86 + 12 = 160; with no
                // cells it is 62 - 6 + 12 = 68.
                float height = HeadH + (rows > 0 ? rows * 46f - 6f : -6f) + 12f;

                var section = UiUtil.NewRect("Group " + g, groups);
                Place(section, 0f, y, cw, height);
                var fill = section.gameObject.AddComponent<Image>();
                fill.raycastTarget = false;
                fill.sprite = ShapeArt.RoundRect(cw, height, 8f, new Color(0.024f, 0.024f, 0.028f, 0.55f), new Color(0.024f, 0.024f, 0.028f, 0.55f));
                var inset = UiUtil.NewImage("Inset", section, Color.white);
                inset.sprite = ShapeArt.InsetShadow(cw, height, 8f, 10f);
                UiUtil.Stretch(inset.rectTransform);
                inset.raycastTarget = false;

                // The controls are built first so the headline knows how much width it has.
                float rightCut = Controls(section, g, cw);
                // The headline shows the group's number and its title.
                Label(section, $"{(int)g}  ·  {TitleOf(g).ToUpperInvariant()}", 14f, 10f, cw - rightCut - 28f, 13, UiStyle.Hover, true)
                    .characterSpacing = 4f;
                Label(section, NoteOf(g), 14f, 32f, cw - rightCut - 28f, 13, UiStyle.Muted);

                for (int i = 0; i < cellCount; i++)
                {
                    float x = 14f + (i % perRow) * 46f;
                    float ry = HeadH + (i / perRow) * 46f;
                    var cell = PovLootCell.Create(section, CellS);
                    Place((RectTransform)cell.transform, x, ry, CellS, CellS);
                    if (i < items.Count)
                    {
                        string prefab = items[i];
                        var (tip, icon) = Describe(prefab);
                        bool waiting = pending.TryGetValue(prefab, out var tag);
                        // Staged with a different target means leaving; staged with this group
                        // means joining.
                        bool leaving = waiting && tag != g;
                        string act = leaving ? "Leaves this group when you Confirm. Click to keep it."
                            : waiting ? "Joins this group when you Confirm. Click to cancel."
                                      : "Click to remove it from this group. Nothing changes until you Confirm.";
                        cell.Set(icon, null, 0, waiting, tip, act,
                            () => Stage(prefab, waiting ? LootFilter.OfPrefab(prefab) : LootFilter.Group.Take));
                        // Leaving cells are dimmed to 0.35, while joining cells stay fully opaque.
                        if (waiting) cell.Staged(!leaving, leaving ? 0.35f : 1f);
                    }
                    else
                    {
                        // The tile at the end of every group opens the
                        // item picker for it.
                        var target = g;
                        cell.Set(null, "+", 0, false, "Add items", $"Add items to {TitleOf(g)}.", () => OpenPicker(target));
                    }
                }

                // Sections are 10 pixels apart.
                y += height + 10f;
            }

            // Sets the content height, so the scroll range covers every section.
            groups.sizeDelta = new Vector2(0f, y);
        }

        /// What a group's section sets itself up with, from its right edge
        /// left, and how far into the section the headline has to stay so
        /// it does not run under them. Groups without a sound have none.
        private float Controls(RectTransform row, LootFilter.Group g, float cw)
        {
            // Controls stop 14 pixels short of the section's right edge.
            float rightEdge = cw - 14f;
            // Hide has no sound, so it gets the Disable drop switch instead and reserves 150
            // pixels.
            if (g == LootFilter.Group.Hide)
            {
                var hide = Switch(row, rightEdge - 44f, 16f, () => LootFilter.NoDrop, v => LootFilter.NoDrop = v);
                HoverTip.On(hide.gameObject, () => "Disable drop", () =>
                    "Items in this group don't drop at all from your kills, chopping, mining and gathering. Other players still get them.");
                Label(row, "Disable drop", rightEdge - 44f - 96f, 17f, 90f, 13, UiStyle.Rest);
                return 40f + 110f;
            }
            // No sound means no controls, and the headline may use the full width.
            if (LootFilter.SoundOf(g) == null) return 0f;

            var target = g;
            // The play button, then the group's map mark, then the volume slider.
            var play = PlateButton.Create(row, null, new Vector2(34f, 34f),
                () => LootMarks.Preview(target), 0f, ShapeArt.Arrow(14f),
                new Vector2(13f, 13f), -90f);
            play.Tip = "Play";
            play.TipBody = "Hear this group's drop sound.";
            Place((RectTransform)play.transform, rightEdge - 34f, 10f, 34f, 34f);
            // The 34-pixel button plus a 6-pixel gap.
            float right = rightEdge - 40f;

            var mark = LootFilter.MapIcon(g);
            if (mark != null)
            {
                var markImg = UiUtil.NewImage("Mark", row, Color.white);
                markImg.sprite = mark;
                markImg.preserveAspect = true;
                markImg.raycastTarget = true;
                Place(markImg.rectTransform, right - 28f, 13f, 28f, 28f);
                HoverTip.On(markImg.gameObject, () => "Map mark", () => "How this group shows on the map.");
                // The 28-pixel mark plus a 10-pixel gap.
                right -= 38f;
            }

            // The 110-wide slider starts 160 left of the current edge, so it ends 50 short of it.
            PovSlider.Create(row, right - 160f, 17f, 110f,
                () => LootFilter.VolumeOf(target), v => LootFilter.SetVolume(target, v));
            // Reserved width runs from the slider's left edge to rightEdge. Example: with a mark,
            // right is rightEdge - 78, so 238 is reserved.
            return rightEdge - (right - 160f);
        }

        // -- the items page ----------------------------------------------

        /// An item's name and icon from the database, prefab name when gone.
        private static (string, Sprite) Describe(string prefab)
        {
            // With no database or an unknown prefab, the prefab name and a null icon are returned.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            return item != null
                ? (Localization.instance.Localize(item.m_itemData.m_shared.m_name), item.m_itemData.GetIcon())
                : (prefab, null);
        }

        /// <summary>
        /// Shows the picker for one group, building the catalog on first use; ObjectDB must exist
        /// by then.
        /// </summary>
        private void OpenPicker(LootFilter.Group g)
        {
            pickFor = g;
            pickerTitle.text = $"Add items to {TitleOf(g)}";
            if (catalog.Count == 0) BuildCatalog();
            // Cleared without firing onValueChanged; FillPicker below runs once instead.
            search.SetTextWithoutNotify("");
            topRow.gameObject.SetActive(false);
            groupsView.gameObject.SetActive(false);
            pickerPage.gameObject.SetActive(true);
            FillPicker();
            // Focusing the search box makes Tick block game input.
            search.ActivateInputField();
        }

        /// <summary>
        /// Brings the group list back and lets Tick refill it with anything staged in the picker.
        /// </summary>
        private void ClosePicker()
        {
            pickerPage.gameObject.SetActive(false);
            topRow.gameObject.SetActive(true);
            groupsView.gameObject.SetActive(true);
            needRefill = true;
        }

        /// One entry per item in the game: prefab, name, icon, section order,
        /// section; sorted by section, then by name.
        private readonly List<(string prefab, string name, Sprite icon, int order, string group)> catalog =
            new List<(string, string, Sprite, int, string)>();

        /// <summary>
        /// Keeps only items with at least one icon and a localized name that does not start with
        /// "$".
        /// </summary>
        private void BuildCatalog()
        {
            var seen = new HashSet<string>();
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var shared = item != null ? item.m_itemData?.m_shared : null;
                if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0) continue;
                string name = Localization.instance.Localize(shared.m_name);
                // Keyed on the display name, so when two prefabs share a name only the first is
                // listed.
                if (string.IsNullOrEmpty(name) || name.StartsWith("$") || !seen.Add(name)) continue;

                // Trophies are sorted by item type; every other item goes to CraftPanel.Group.
                string group = shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                    ? "Trophies" : CraftPanel.Group(item.m_itemData);
                catalog.Add((prefab.name, name, item.m_itemData.GetIcon(),
                    Array.IndexOf(SectionOrder, group), group));
            }
            // Ordered by section, then by name ignoring case.
            catalog.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order)
                : string.Compare(a.name, b.name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// One pool of tiles, filled per view from where the items live now.
        private void FillPicker()
        {
            // Surrounding spaces in the search do not affect matching.
            string term = (search.text ?? "").Trim();
            float cw = ContentW;
            float y = 0f;
            // Tiles per row use a 50-pixel pitch, PickS plus 6. Example: cw 600 gives 606 / 50, so
            // 12.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((cw + 6f) / (PickS + 6f)));
            // Counts of tiles and headings claimed from the pools, and tiles placed in the current
            // section.
            int used = 0, heads = 0, inGroup = 0;
            string last = null;

            // Removed items first, then every section of the catalog.
            var removedNow = ReadRemoved().Where(r => Effective(r.Key) == LootFilter.Group.Take)
                .Select(r => (prefab: r.Key, home: r.Value, info: Describe(r.Key)))
                .Where(r => term.Length == 0 || r.info.Item1.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .OrderBy(r => r.info.Item1, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (removedNow.Count > 0)
            {
                // Each heading with its rule takes 30 pixels.
                Head(heads++, "Removed", y, cw);
                y += 30f;
                for (int i = 0; i < removedNow.Count; i++)
                {
                    var r = removedNow[i];
                    var cell = PickCell(used++);
                    Place((RectTransform)cell.transform, (i % perRow) * (PickS + 6f), y + (i / perRow) * (PickS + 6f), PickS, PickS);
                    cell.Set(r.info.Item2, null, 0, false, r.info.Item1,
                        $"Removed from {TitleOf(r.home)}. Click to add it to {TitleOf(pickFor)}.", () => Stage(r.prefab, pickFor));
                }
                // Rows at 50 pixels each, plus a 6-pixel gap before the next heading.
                y += (removedNow.Count + perRow - 1) / perRow * (PickS + 6f) + 6f;
            }

            foreach (var e in catalog)
            {
                if (term.Length > 0 && e.name.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                // When the section changes, y first moves past the rows of the section just
                // finished.
                if (e.group != last)
                {
                    if (last != null && inGroup > 0) y += (inGroup + perRow - 1) / perRow * (PickS + 6f) + 6f;
                    last = e.group;
                    inGroup = 0;
                    Head(heads++, e.group, y, cw);
                    y += 30f;
                }
                var cell = PickCell(used++);
                Place((RectTransform)cell.transform, (inGroup % perRow) * (PickS + 6f), y + (inGroup / perRow) * (PickS + 6f), PickS, PickS);
                string prefab = e.prefab, name = e.name;
                var now = Effective(prefab);
                // The tip names the current group when it is not Take, then adds a line when a
                // change is waiting.
                string tip = (now != LootFilter.Group.Take ? $"Now in: {TitleOf(now)}" : "")
                    + (pending.ContainsKey(prefab) ? (now != LootFilter.Group.Take ? "\n" : "") + "Waiting for Confirm." : "");
                // The badge shows the group number for items outside Take; items already in the
                // target group show as selected, except when adding to Take.
                cell.Set(e.icon, null, now != LootFilter.Group.Take ? (int)now : 0,
                    now == pickFor && pickFor != LootFilter.Group.Take, name, tip,
                    () =>
                    {
                        // Cycles through three states. Not yet in pickFor: stage into it. Only
                        // staged there: return to its stored group. Stored in pickFor: send to
                        // Take.
                        var home = LootFilter.OfPrefab(prefab);
                        Stage(prefab, Effective(prefab) != pickFor ? pickFor
                            : home != pickFor ? home : LootFilter.Group.Take);
                    });
                inGroup++;
            }

            // Adds the last section's rows, without a trailing gap.
            if (inGroup > 0)
                y += (inGroup + perRow - 1) / perRow * (PickS + 6f);

            // Whatever the last view had over.
            for (int i = used; i < pickCells.Count; i++)
                if (pickCells[i].gameObject.activeSelf) pickCells[i].gameObject.SetActive(false);
            // Headings and rules left over from a longer view are hidden.
            for (int i = heads; i < pickHeads.Count; i++)
            { pickHeads[i].gameObject.SetActive(false); pickRules[i].gameObject.SetActive(false); }

            // Sets the grid height, so the scroll range covers every row.
            pickerGrid.sizeDelta = new Vector2(0f, y);
        }

        /// <summary>
        /// Grows the pool on demand; tiles are hidden and reused rather than destroyed.
        /// </summary>
        private PovLootCell PickCell(int i)
        {
            while (pickCells.Count <= i)
                pickCells.Add(PovLootCell.Create(pickerGrid, PickS));
            if (!pickCells[i].gameObject.activeSelf) pickCells[i].gameObject.SetActive(true);
            return pickCells[i];
        }

        /// <summary>
        /// Each heading has a one-pixel rule 23 pixels below it; the rule's sprite is sized to the
        /// width at the time it is created.
        /// </summary>
        private void Head(int i, string text, float y, float cw)
        {
            while (pickHeads.Count <= i)
            {
                pickHeads.Add(Label(pickerGrid, "", 2f, 0f, cw, 12, ShapeArt.GoldBottom, true));
                pickHeads[pickHeads.Count - 1].characterSpacing = 10f;
                var rule = UiUtil.NewImage("Rule", pickerGrid, Color.white);
                rule.raycastTarget = false;
                rule.sprite = ShapeArt.HRule(cw, 1f);
                pickRules.Add(rule);
            }
            pickHeads[i].gameObject.SetActive(true);
            pickRules[i].gameObject.SetActive(true);
            pickHeads[i].text = text.ToUpperInvariant();
            Place(pickHeads[i].rectTransform, 2f, y, cw, 20f);
            Place(pickRules[i].rectTransform, 0f, y + 23f, cw, 1f);
        }
    }
}
