/*
 * Shows a small panel listing what the chest or crafting station under the local player's
 * crosshair holds. ShouldShow picks the target each time it is evaluated, and Tick, at most four
 * times a second, turns that target into a title and a list of Sections through Chest or Machine.
 * Draw then lays each section out as an optional label above a grid of icon slots. Rows and slots
 * are created lazily and reused across refreshes, and the background frame is rebuilt only when
 * the panel size changes. Station methods are called through reflection handles that are resolved
 * once, and a failed call falls back to a default value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CydaDor;

// Show what is inside the chest or station under the crosshair.
public class HoverPeek : UiElement
{
    /// <summary>
    /// One block of the panel. A null Label means Draw shows no heading row, and in each cell an
    /// empty string shows no count under the icon.
    /// </summary>
    private struct Section
    {
        public string Label;
        public List<(Sprite, string)> Cells;
    }

    /// <summary>
    /// MaxCols is a float, so it is cast to int wherever it drives index arithmetic. With MaxCells
    /// at 18, the grid holds at most three full rows of six.
    /// </summary>
    private const float Cell = 28f, Gap = 4f, PadX = 10f, MaxCols = 6;
    private const float Corner = 6f;
    private const int MaxCells = 18;

    /// <summary>
    /// Reads the container's m_piece field by name. Chest uses it to learn who built a private
    /// chest.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, Piece> CPiece = RhSafe.FieldRef<Container, Piece>("m_piece");
    /// <summary>
    /// AccessTools.Method gives null when a method is not found. Call and the CsSlot invocation
    /// both check for that.
    /// </summary>
    private static readonly MethodInfo SmFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
    private static readonly MethodInfo SmQueue = AccessTools.Method(typeof(Smelter), "GetQueueSize");
    private static readonly MethodInfo FeStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
    private static readonly MethodInfo FeContent = AccessTools.Method(typeof(Fermenter), "GetContent");
    private static readonly MethodInfo CsSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
    private static readonly MethodInfo CsFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
    private static readonly MethodInfo BhLevel = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
    private static readonly MethodInfo ScLevel = AccessTools.Method(typeof(SapCollector), "GetLevel");

    private RectTransform frame;
    /// <summary>
    /// Size the frame art was last built for, so Draw can skip rebuilding it.
    /// </summary>
    private Vector2 frameFor;
    /// <summary>
    /// Set as a side effect of ShouldShow. Tick reads whatever ShouldShow stored last.
    /// </summary>
    private Object target;
    /// <summary>
    /// One pooled entry per section index. The icons and counts lists grow together, so counts[i]
    /// belongs to icons[i].
    /// </summary>
    private readonly List<(TMP_Text label, List<UnityEngine.UI.Image> icons, List<TMP_Text> counts)> rows = new();
    private TMP_Text head;
    /// <summary>
    /// Time.time before which Tick does nothing.
    /// </summary>
    private float next;

    public override string Title => "Hover contents";

    protected override bool ShouldShow
    {
        get
        {
            if (!Plugin.HoverContents.Value || !base.ShouldShow || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible())
                return false;

            GameObject hit = Player.m_localPlayer.GetHoverObject();
            // Cleared on every check, so an object the crosshair has left is never kept.
            target = null;
            if (hit)
            {
                // Stations are checked before containers, so an object with both in its parents
                // counts as a station.
                MonoBehaviour machine = FindMachine(hit);
                if (machine) target = machine;
                else
                {
                    Container chest = hit.GetComponentInParent<Container>();
                    if (chest) target = chest;
                }
            }
            // The implicit Unity bool conversion is true only for a live object.
            return target;
        }
    }

    protected override Vector2 CurrentPosition
    {
        get
        {
            // Once moved, or while the layout is being edited, the stored position applies.
            // Otherwise the panel's right edge sits 40 units left of the anchor: a width of 132 at
            // scale 1 gives x = -106.
            if (!AtDefaultPosition || LayoutEditor.Editing) return Position.Value;
            Vector2 size = Rect.sizeDelta * Scale.Value;
            return new Vector2(-40f - size.x / 2f, 0f);
        }
    }

    protected override void Build()
    {
        frame = UiUtil.NewRect("Frame", Rect);
        UiUtil.Stretch(frame, 0f);
        // As first sibling, the frame draws behind the header and the rows.
        frame.SetAsFirstSibling();

        head = UiUtil.NewText("Head", Rect, 13, UiStyle.Hover, TextAnchor.UpperLeft, new Vector2(PadX, 18f));
        head.rectTransform.pivot = head.rectTransform.anchorMin = head.rectTransform.anchorMax = new Vector2(0f, 1f);
        head.rectTransform.anchoredPosition = new Vector2(PadX, -9f);
        head.textWrappingMode = TextWrappingModes.NoWrap;
    }

    protected override void ApplyTheme() { }

    protected override void HideVanilla(bool on) { }

    protected override void Tick()
    {
        // The contents barely change between frames; refresh a few times a second.
        if (Time.time < next) return;
        next = Time.time + 0.25f;

        string title;
        List<Section> sections = [];
        // A null target returns here without drawing, so the previous contents stay on screen.
        if (target is Container chest) Chest(chest, out title, sections);
        else if (target is MonoBehaviour machine) Machine(machine, out title, sections);
        else return;

        Draw(title, sections);
    }

    // Which station, if any, owns the object under the crosshair.
    private static MonoBehaviour FindMachine(GameObject go)
    {
        // This order sets priority when a parent chain holds more than one station type.
        MonoBehaviour machine = go.GetComponentInParent<Smelter>();
        if (machine) return machine;
        machine = go.GetComponentInParent<Fermenter>();
        if (machine) return machine;
        machine = go.GetComponentInParent<CookingStation>();
        if (machine) return machine;
        machine = go.GetComponentInParent<Beehive>();
        if (machine) return machine;
        machine = go.GetComponentInParent<SapCollector>();
        if (machine) return machine;
        return null;
    }

    private static string MachineName(MonoBehaviour m)
    {
        // The fallback is the GameObject name, which still goes through Localize.
        string name = m is Smelter s ? s.m_name
                    : m is Fermenter f ? f.m_name
                    : m is CookingStation c ? c.m_name
                    : m is Beehive be ? be.m_name
                    : m is SapCollector sc ? sc.m_name
                    : m.name;
        return Localization.instance.Localize(name);
    }

    // A named chest shows its name above what is stored in it.
    private static string ChestName(Container c)
    {
        var nview = c.GetComponent<ZNetView>();
        // A custom name is read from the chest's network data. An invalid view or a missing name
        // falls back to the localized m_name.
        string named = nview && nview.IsValid() ? nview.GetZDO().GetString("rhui_name", "") : "";
        return named != "" ? named : Localization.instance.Localize(c.m_name);
    }

    private static void Chest(Container c, out string title, List<Section> sections)
    {
        title = ChestName(c);
        // A chest counts as locked when a guard stone denies access, or when its privacy is
        // neither Public nor Private built by the local player. Any other privacy setting is
        // therefore locked, and its items are not listed.
        bool locked = c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false);
        locked = locked || !(c.m_privacy == Container.PrivacySetting.Public ||
            (c.m_privacy == Container.PrivacySetting.Private && CPiece.Invoke(c) != null && Player.m_localPlayer != null &&
             CPiece.Invoke(c).GetCreator() == Player.m_localPlayer.GetPlayerID()));
        if (locked)
        {
            sections.Add(new Section { Label = "Locked", Cells = [] });
            return;
        }

        var items = c.GetInventory().GetAllItems();
        if (items.Count == 0)
        {
            sections.Add(new Section { Label = "Empty", Cells = [] });
            return;
        }

        // Stacks are grouped by shared name and their sizes summed, with the icon taken from the
        // first stack and the largest totals first. For example, wood stacks of 50 and 30 become
        // one cell, "80".
        var cells = items.GroupBy(i => i.m_shared.m_name)
            .Select(g => (icon: g.First().GetIcon(), count: g.Sum(i => i.m_stack)))
            .OrderByDescending(x => x.count).Select(x => (x.icon, Count(x.count))).ToList();
        // With no label, the grid sits right under the title.
        sections.Add(new Section { Cells = cells });
    }

    private static T Call<T>(MethodInfo mi, object o)
    {
        // A missing method, a throwing call or a failed cast all yield default(T), such as 0, 0f
        // or null.
        try { return mi != null ? (T)mi.Invoke(o, null) : default; }
        catch { return default; }
    }

    /// <summary>
    /// Any null along the lookup gives a null sprite, and Draw then disables that icon.
    /// </summary>
    private static Sprite Icon(string prefab) => ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
    private static Sprite Icon(int hash) => ObjectDB.instance?.GetItemPrefab(hash)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();

    /// <summary>
    /// For example, 1 gives "", 250 gives "250", 1500 gives "1.5k" and 12000 gives "12k". Zero and
    /// negatives also give "".
    /// </summary>
    private static string Count(int n) => n <= 1 ? "" : n < 1000 ? n.ToString() : (n / 1000f).ToString("0.#") + "k";

    private static void Machine(MonoBehaviour m, out string title, List<Section> sections)
    {
        title = MachineName(m);
        // Without a valid ZNetView the panel shows only the title.
        ZNetView nview = m.GetComponent<ZNetView>() ?? m.GetComponentInParent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;
        ZDO zdo = nview.GetZDO();

        if (m is Smelter smelter)
        {
            int amount = Call<int>(SmQueue, smelter);
            var cells = new List<(Sprite, string)>();
            // Queued ore names are read from the ZDO keys item0 to item(N-1) and grouped by name.
            // A queue of copper, copper, tin gives cells "2" and "", because Count(1) is empty.
            foreach (var g in Enumerable.Range(0, amount).Select(i => zdo.GetString("item" + i, "")).Where(n => n != "")
                         .GroupBy(n => n))
                cells.Add((Icon(g.Key), Count(g.Count())));

            // The queue section appears only on stations that take ore.
            if (smelter.m_maxOre > 0)
                sections.Add(new Section { Label = cells.Count > 0 ? "Queued" : "Nothing queued", Cells = cells });

            if (smelter.m_fuelItem && smelter.m_maxFuel > 0)
                sections.Add(new Section
                {
                    Label = $"Fuel  {Mathf.CeilToInt(Call<float>(SmFuel, smelter))} / {smelter.m_maxFuel}",
                    Cells = [(smelter.m_fuelItem.m_itemData.GetIcon(), "")]
                });

            // Finished output waits as a count plus the ore name. The name is matched to a
            // conversion to find the product icon, and with no match the count shows with no icon.
            int spawned = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            string ore = zdo.GetString(ZDOVars.s_spawnOre, "");
            if (spawned > 0)
            {
                var conv = smelter.m_conversion.FirstOrDefault(cv => cv.m_from && cv.m_from.gameObject.name == ore);
                sections.Add(new Section { Label = "Ready", Cells = [(conv?.m_to?.m_itemData.GetIcon(), Count(spawned))] });
            }
        }
        else if (m is Fermenter fermenter)
        {
            // The status is compared by its ToString name. Call<object> is used because the
            // method's return comes back boxed.
            string status = Call<object>(FeStatus, fermenter)?.ToString() ?? "";
            int content = Call<int>(FeContent, fermenter);
            // GetContent returns a hash, so it is compared with the stable hash of each input
            // prefab name.
            var conv = fermenter.m_conversion.FirstOrDefault(cv => cv.m_from && cv.m_from.gameObject.name.GetStableHashCode() == content);
            var cells = new List<(Sprite, string)>();
            // When ready, the output icon shows with the produced count. Otherwise the input icon
            // shows with no count.
            if (conv != null)
                cells.Add(status == "Ready"
                    ? (conv.m_to.m_itemData.GetIcon(), Count(conv.m_producedItems))
                    : (conv.m_from.m_itemData.GetIcon(), ""));

            // Any other status, including the empty string from a failed call, reads "Empty".
            string label = status == "Fermenting" ? "Fermenting" : status == "Ready" ? "Ready" : status == "Exposed" ? "Needs a roof" : "Empty";
            sections.Add(new Section { Label = label, Cells = cells });
        }
        else if (m is CookingStation station)
        {
            // Cooking slots are private on the station, so walk them through their own accessor.
            var cooking = new List<(Sprite, string)>();
            var done = new List<(Sprite, string)>();
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                // Slot index first, then four slots that reflection fills from the out parameters.
                // Only the name at args[1] and the status at args[3] are used.
                var args = new object[] { i, null, null, null, null };
                try { CsSlot?.Invoke(station, args); }
                catch { continue; }
                string name = args[1] as string;
                if (string.IsNullOrEmpty(name)) continue;
                string status = args[3]?.ToString() ?? "";
                var conv = station.m_conversion.FirstOrDefault(cv => cv.m_from && cv.m_from.gameObject.name == name);
                // A slot is done when it holds the overcooked item, has no matching conversion, or
                // has any status other than "NotDone".
                bool ready = (station.m_overCookedItem && name == station.m_overCookedItem.name) || conv == null || status != "NotDone";
                (ready ? done : cooking).Add((Icon(name), ""));
            }
            // Unlike the Ready section, this one is always added, even when empty.
            sections.Add(new Section { Label = cooking.Count > 0 ? "Cooking" : "Nothing cooking", Cells = cooking });
            if (done.Count > 0) sections.Add(new Section { Label = "Ready", Cells = done });
            if (station.m_useFuel && station.m_fuelItem)
                sections.Add(new Section
                {
                    Label = $"Fuel  {Mathf.CeilToInt(Call<float>(CsFuel, station))} / {station.m_maxFuel}",
                    Cells = [(station.m_fuelItem.m_itemData.GetIcon(), "")]
                });
        }
        else if (m is Beehive hive)
        {
            // The honey icon appears only when the level is above zero.
            int level = Call<int>(BhLevel, hive);
            sections.Add(new Section
            {
                Label = $"Honey  {level} / {hive.m_maxHoney}",
                Cells = level > 0 ? [(hive.m_honeyItem.m_itemData.GetIcon(), Count(level))] : []
            });
        }
        else if (m is SapCollector sap)
        {
            int level = Call<int>(ScLevel, sap);
            sections.Add(new Section
            {
                Label = $"Sap  {level} / {sap.m_maxLevel}",
                Cells = level > 0 ? [(sap.m_spawnItem.m_itemData.GetIcon(), Count(level))] : []
            });
        }
    }

    private void Draw(string title, List<Section> sections)
    {
        head.text = title;

        // y runs downward from just below the header. Width starts at 132 or the header width plus
        // 20, whichever is larger.
        float y = -30f;
        float width = Mathf.Max(132f, head.preferredWidth + 20f);

        int row = 0;
        foreach (var s in sections)
        {
            while (rows.Count <= row) rows.Add((MakeLabel(), new List<UnityEngine.UI.Image>(), new List<TMP_Text>()));
            var (label, icons, counts) = rows[row++];

            label.gameObject.SetActive(s.Label != null);
            if (s.Label != null)
            {
                label.text = s.Label;
                label.rectTransform.anchoredPosition = new Vector2(PadX, y);
                width = Mathf.Max(width, label.preferredWidth + PadX * 2);
                y -= 17f;
            }

            int shown = Mathf.Min(s.Cells.Count, MaxCells);
            // The loop runs over the larger of needed and existing slots, so slots left over from
            // bigger earlier contents get hidden.
            for (int i = 0; i < Mathf.Max(shown, icons.Count); i++)
            {
                if (i >= icons.Count)
                {
                    icons.Add(MakeIcon());
                    counts.Add(MakeCount(icons[i]));
                }

                bool show = i < shown;
                // The icon's parent is the slot made by MakeIcon. Toggling the slot also hides its
                // count.
                RectTransform slot = (RectTransform)icons[i].transform.parent;
                slot.gameObject.SetActive(show);
                if (!show) continue;

                // For example, i = 7 gives column 1, row 1.
                int col = i % (int)MaxCols, r = i / (int)MaxCols;
                icons[i].sprite = s.Cells[i].Item1;
                icons[i].enabled = s.Cells[i].Item1 != null;
                slot.anchoredPosition = new Vector2(PadX + col * (Cell + Gap), y - r * (Cell + Gap));
                // When there are more than 18 cells, the last visible one stands for itself plus
                // every hidden cell, so 25 cells show "+8".
                counts[i].text = i == 17 && s.Cells.Count > MaxCells ? "+" + (s.Cells.Count - MaxCells + 1) : s.Cells[i].Item2;
            }

            if (shown > 0)
            {
                // Rounds up, so 7 cells take 2 rows.
                int rowCount = (shown + (int)MaxCols - 1) / (int)MaxCols;
                // Six columns give 20 + 6 × 32 − 4 = 208.
                width = Mathf.Max(width, PadX * 2 + Mathf.Min(shown, MaxCols) * (Cell + Gap) - Gap);
                // Two rows move y down by 66.
                y -= rowCount * (Cell + Gap) + 2f;
            }
        }

        // Rows that are not in use this time round go back to sleep.
        for (int i = row; i < rows.Count; i++)
        {
            rows[i].label.gameObject.SetActive(false);
            // Counts live inside the slots, so hiding the slots hides them too.
            foreach (var img in rows[i].icons) ((RectTransform)img.transform.parent).gameObject.SetActive(false);
        }

        // Height is how far y descended plus 7 of bottom padding.
        float height = -y + 7f;
        Vector2 final = new(Mathf.Ceil(width), Mathf.Ceil(height));
        if (Rect.sizeDelta != final) Rect.sizeDelta = final;

        if (frameFor != final)
        {
            frameFor = final;
            // Old frame art is destroyed and rebuilt at the exact size. Raycasts are turned off so
            // the panel does not catch the pointer.
            for (int i = frame.childCount - 1; i >= 0; i--) Object.Destroy(frame.GetChild(i).gameObject);
            WindowB.Build(frame, final, true, 0f);
            foreach (var g in frame.GetComponentsInChildren<UnityEngine.UI.Image>()) g.raycastTarget = false;
        }
    }

    private TMP_Text MakeLabel()
    {
        // Draw sizes the panel from preferredWidth, not from this 240-wide box.
        var t = UiUtil.NewText("Label", Rect, 11, UiStyle.Rest, TextAnchor.UpperLeft, new Vector2(240f, 16f));
        t.rectTransform.pivot = t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0f, 1f);
        t.textWrappingMode = TextWrappingModes.NoWrap;
        return t;
    }

    private UnityEngine.UI.Image MakeIcon()
    {
        // A socket, not a card - sunken recess, icon stepped down into it.
        var slot = UiUtil.NewImage("Slot", Rect, new Color(0.024f, 0.024f, 0.028f, 0.55f));
        slot.raycastTarget = false;
        // White art, tinted by the image's dark translucent colour.
        slot.sprite = ShapeArt.RoundRect(Cell, Cell, Corner, Color.white, Color.white);
        RectTransform rect = slot.rectTransform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(Cell, Cell);

        var shade = UiUtil.NewImage("Inset", rect, Color.white);
        shade.raycastTarget = false;
        shade.sprite = ShapeArt.InsetShadow(Cell, Cell, Corner, 5f);
        UiUtil.Stretch(shade.rectTransform, 0f);

        // Created last, so it draws over the inset shadow. It is stretched with a 3-unit margin.
        var art = UiUtil.NewImage("Icon", rect, Color.white);
        art.raycastTarget = false;
        art.preserveAspect = true;
        UiUtil.Stretch(art.rectTransform, 3f);
        // Returns the icon, not the slot, so callers reach the slot through transform.parent.
        return art;
    }

    private static TMP_Text MakeCount(UnityEngine.UI.Image icon)
    {
        // Parented to the slot, so it is shown and hidden along with it.
        var t = UiUtil.NewText("Count", icon.transform.parent, 10, UiStyle.Rest, TextAnchor.LowerRight);
        UiUtil.Stretch(t.rectTransform, 0f);
        t.rectTransform.offsetMin = new Vector2(2f, 1f);
        t.rectTransform.offsetMax = new Vector2(-3f, -1f);
        t.alignment = TextAlignmentOptions.BottomRight;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.outlineWidth = 0.2f;
        t.outlineColor = Color.black;
        return t;
    }
}
