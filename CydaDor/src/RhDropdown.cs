/*
 * Builds a self-contained dropdown field from a plate button, a value label, an optional colour
 * swatch and a caret, and reads its value through caller-supplied delegates rather than storing
 * it. Each LateUpdate re-reads the choices and index and redraws the label only when either
 * changes. Clicking toggles a scrolling choice list that Open builds from scratch on an overlay
 * rect, together with a transparent full-screen blocker that closes it. A single static field
 * tracks the one open dropdown, so opening another closes the first. Close destroys the list and
 * blocker, so every opening starts fresh.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IPointerClickHandler = UnityEngine.EventSystems.IPointerClickHandler;
using IPointerEnterHandler = UnityEngine.EventSystems.IPointerEnterHandler;
using PointerEventData = UnityEngine.EventSystems.PointerEventData;

namespace CydaDor;

// Custom dropdown that generates every piece itself.
// The choice list is parented to the overlay layer of the owning panel, so it never clips.
public class RhDropdown : MonoBehaviour
{
    /// <summary>
    /// Called every LateUpdate through Refresh, and again by Open and by the arrow-key cycling.
    /// </summary>
    public Func<string[]> Choices;
    public Func<int> Get;
    public Action<int> Set;
    /// <summary>
    /// Returns null for an index with no colour; a non-null colour shows a dot on the field and on
    /// that row.
    /// </summary>
    public Func<int, Color?> Swatch;
    /// <summary>
    /// When null, Open searches for a canvas and caches what it finds here.
    /// </summary>
    public RectTransform Overlay;

    private PlateButton button;
    private TMP_Text label;
    private Image swatch;
    /// <summary>
    /// Starts at -2 so the first comparison in Refresh is unlikely to match a real index.
    /// </summary>
    private int shown = -2;
    /// <summary>
    /// Compared by reference, so a Choices delegate that returns a new array on every call makes
    /// Refresh redraw the label every frame.
    /// </summary>
    private string[] shownChoices;

    /// <summary>
    /// Shared by all instances, so at most one list is open at any time.
    /// </summary>
    private static RhDropdown open;
    private RectTransform list, blocker;
    /// <summary>
    /// Filled only while the list is open; Paint and Keys rely on its count matching the number of
    /// choices.
    /// </summary>
    private readonly List<(Image bg, TMP_Text text)> rows = new List<(Image, TMP_Text)>();
    private int hilite;

    /// <summary>
    /// With these values a list of 3 choices is 3*32+8 = 104 tall, and any list of 10 or more is
    /// capped at 328 and scrolls.
    /// </summary>
    private const float RowH = 32f, MaxRows = 10f;

    public static bool AnyOpen => open != null;
    public static void CloseAny() { if (open != null) open.Close(); }

    public static RhDropdown Create(RectTransform parent, Vector2 size,
        Func<string[]> choices, Func<int> get, Action<int> set, RectTransform overlay = null,
        Func<int, Color?> swatch = null)
    {
        // Declared before the lambda so the click callback can reach the component that is added
        // on the next lines.
        RhDropdown d = null;
        PlateButton b = PlateButton.Create(parent, null, size, () => d.Toggle(), 12f, null, default, 0f);
        d = b.gameObject.AddComponent<RhDropdown>();
        d.button = b;
        d.Choices = choices;
        d.Get = get;
        d.Set = set;
        d.Overlay = overlay;
        d.Swatch = swatch;

        var row = (RectTransform)b.transform;
        d.label = UiUtil.NewText("Value", row, 16, UiStyle.Rest, TextAnchor.MiddleLeft,
            Vector2.zero, false);
        d.label.raycastTarget = false;
        d.label.textWrappingMode = TextWrappingModes.NoWrap;
        d.label.overflowMode = TextOverflowModes.Ellipsis;
        var lrt = d.label.rectTransform;
        lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
        // The 26-unit right inset keeps the text clear of the caret, which sits 14 units in from
        // the right edge.
        lrt.offsetMin = new Vector2(12f, 0f); lrt.offsetMax = new Vector2(-26f, 0f);

        d.swatch = UiUtil.NewImage("Swatch", row, Color.white);
        d.swatch.raycastTarget = false;
        d.swatch.sprite = ShapeArt.Disc(14f);
        var srt = d.swatch.rectTransform;
        srt.anchorMax = srt.anchorMin = new Vector2(0f, 0.5f);
        srt.pivot = new Vector2(0f, 0.5f);
        srt.sizeDelta = new Vector2(14f, 14f);
        // The dot spans x 11 to 25, which is why Refresh moves the label's left edge to 31 while a
        // swatch shows.
        srt.anchoredPosition = new Vector2(11f, 0f);

        var caret = UiUtil.NewImage("Caret", row, UiStyle.Hover);
        caret.raycastTarget = false;
        caret.sprite = ShapeArt.Arrow(10f);
        caret.preserveAspect = true;
        var crt = caret.rectTransform;
        crt.anchorMax = crt.anchorMin = new Vector2(1f, 0.5f);
        crt.sizeDelta = new Vector2(10f, 10f);
        crt.anchoredPosition = new Vector2(-14f, 0f);
        crt.localRotation = Quaternion.Euler(0f, 0f, 180f);

        // Forced so the label and swatch are filled at once, whatever values shown and
        // shownChoices hold.
        d.Refresh(true);
        return d;
    }

    private void LateUpdate()
    {
        // Runs before the key handling, so the field shows any value the keys set on the previous
        // frame.
        Refresh(false);

        if (open == this)
        {
            Keys();
            return;
        }

        // Arrow keys cycle while hovered and closed - no need to open for a quick pick.
        if (open == null && button != null && button.Hovered)
        {
            int n = Choices().Length;
            // Wraps in both directions, so with 4 choices Right on index 3 gives 0 and Left on 0
            // gives (0+4-1)%4 = 3.
            if (Input.GetKeyDown(KeyCode.RightArrow)) { Set((Get() + 1) % n); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { Set((Get() + n - 1) % n); return; }
        }
    }

    /// <summary>
    /// Keeps a list from staying on the overlay after its field is hidden.
    /// </summary>
    private void OnDisable() { if (open == this) Close(); }

    private void Refresh(bool force)
    {
        string[] ch = Choices();
        int i = Get();
        if (!force && i == shown && ch == shownChoices) return;
        shown = i;
        shownChoices = ch;

        // An index outside the choices shows as blank text instead of throwing.
        string text = i >= 0 && i < ch.Length ? ch[i] : "";
        var sw = Swatch != null ? Swatch(i) : null;
        swatch.enabled = sw.HasValue;
        if (sw.HasValue) swatch.color = sw.Value;
        label.rectTransform.offsetMin = new Vector2(sw.HasValue ? 31f : 12f, 0f);

        if (label.text != text) label.text = text;
        label.color = UiStyle.Rest;
    }

    private void Toggle() { if (open == this) Close(); else Open(); }

    private void Open()
    {
        if (open != null) open.Close();

        if (Overlay == null)
        {
            // Nearest non-root canvas - the panel window when nested in one, else the root.
            Canvas c = GetComponentInParent<Canvas>();
            // Climbs from canvas to canvas and stops at the first one that is a root canvas or
            // overrides sorting.
            while (c != null && !c.isRootCanvas && !c.overrideSorting)
                c = c.transform.parent != null ? c.transform.parent.GetComponentInParent<Canvas>() : null;
            if (c != null) Overlay = c.transform as RectTransform;
        }
        // If no overlay is found, nothing opens and open is left as null.
        if (Overlay == null) return;

        open = this;

        var choices = Choices();
        // Starts keyboard highlighting on the current value; an out-of-range value is clamped to
        // the first or last row.
        hilite = Mathf.Clamp(Get(), 0, choices.Length - 1);

        // Full-screen click catcher that dismisses.
        blocker = UiUtil.NewRect("rhui_dropdown_blocker", Overlay);
        UiUtil.Stretch(blocker, 0f);
        var blockImg = blocker.gameObject.AddComponent<Image>();
        blockImg.color = Color.clear;
        blockImg.raycastTarget = true;
        blocker.gameObject.AddComponent<ClickCatcher>().OnClick = Close;

        var row = (RectTransform)button.transform;
        float width = row.rect.width;
        float height = Mathf.Min(choices.Length, MaxRows) * RowH + 8f;

        list = UiUtil.NewRect("rhui_dropdown_list", Overlay);
        // This local ties the predicate to this particular list. After Close destroys it, Unity's
        // null check makes it compare equal to null.
        var thisList = list;
        Pad.Add(list, () => open == this && thisList != null && thisList.gameObject.activeInHierarchy,
            Close);
        list.anchorMin = list.anchorMax = new Vector2(0.5f, 0.5f);
        list.pivot = new Vector2(0f, 1f);
        list.sizeDelta = new Vector2(width, height);
        // Makes the list match the field's on-screen size; a field scaled 0.5 on an overlay scaled
        // 1 gives a list scaled 0.5.
        float scale = Overlay.lossyScale.x > 0f ? row.lossyScale.x / Overlay.lossyScale.x : 1f;
        list.localScale = new Vector3(scale, scale, 1f);

        // Open below the field, flipping above it when there is not enough room.
        var corners = new Vector3[4];
        row.GetWorldCorners(corners);
        // These corners are in the overlay's local space, while the anchoredPosition set below is
        // measured from the overlay's centre, hence the subtraction of ocenter.
        Vector2 bottomLeft = Overlay.InverseTransformPoint(corners[0]);
        Vector2 topLeft = Overlay.InverseTransformPoint(corners[1]);
        Vector2 ocenter = Overlay.rect.center;
        float below = bottomLeft.y - 4f * scale;
        float above = topLeft.y + (4f + height) * scale;
        // The pivot is the list's top-left, so below places its top 4 units under the field, and
        // above places its bottom 4 units over the field; the flip happens when the list would
        // pass within 8 units of the overlay's bottom edge.
        float y = below - height * scale < Overlay.rect.yMin + 8f ? above : below;
        list.anchoredPosition = new Vector2(bottomLeft.x - ocenter.x, y - ocenter.y);

        var plate = UiUtil.NewImage("Plate", list, new Color(0.04f, 0.04f, 0.047f, 1f));
        UiUtil.Stretch(plate.rectTransform, 0f);
        // Blocks raycasts so clicks in the list's padding do not reach the blocker and close it.
        plate.raycastTarget = true;
        plate.sprite = ShapeArt.RoundRect(width, height, 8f, Color.white, Color.white);
        var edge = UiUtil.NewImage("Edge", list, ShapeArt.GoldBottom);
        UiUtil.Stretch(edge.rectTransform, 0f);
        edge.raycastTarget = false;
        edge.sprite = ShapeArt.RoundRectLine(width, height, 8f, 1f);

        var view = UiUtil.NewRect("View", list);
        view.anchorMin = Vector2.zero; view.anchorMax = Vector2.one;
        view.offsetMin = new Vector2(4f, 4f); view.offsetMax = new Vector2(-4f, -4f);
        var viewImg = view.gameObject.AddComponent<Image>();
        viewImg.color = Color.clear;
        // A clear but raycast-target image lets the scroll wheel and drags reach the ScrollRect in
        // gaps between rows.
        viewImg.raycastTarget = true;
        view.gameObject.AddComponent<RectMask2D>();

        var sr = view.gameObject.AddComponent<ScrollRect>();
        var content = UiUtil.NewRect("Content", view);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = content.offsetMax = Vector2.zero;
        content.sizeDelta = new Vector2(0f, choices.Length * RowH);
        sr.content = content;
        sr.viewport = view;
        sr.horizontal = false;
        sr.movementType = ScrollRect.MovementType.Clamped;
        sr.scrollSensitivity = 30f;
        SmoothScroll.On(sr);

        rows.Clear();
        for (int n = 0; n < choices.Length; n++)
        {
            // A per-iteration copy, so each row's hover and click lambdas capture their own index
            // rather than the loop's final value.
            int k = n;
            var r = UiUtil.NewRect("Choice " + n, content);
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            r.sizeDelta = new Vector2(0f, RowH);
            r.anchoredPosition = new Vector2(0f, -n * RowH);

            var bg = r.gameObject.AddComponent<Image>();
            bg.color = Color.clear;
            bg.raycastTarget = true;
            bg.sprite = ShapeArt.RoundRect(width - 8f, RowH, 5f, Color.white, Color.white);

            // A colour choice leads with its own swatch dot, so the table reads as swatches.
            Color? chip = Swatch != null ? Swatch(n) : null;
            float textLeft = 10f;
            if (chip.HasValue)
            {
                var dot = UiUtil.NewImage("Swatch", r, chip.Value);
                dot.raycastTarget = false;
                dot.sprite = ShapeArt.Disc(14f);
                var drt = dot.rectTransform;
                drt.anchorMax = drt.anchorMin = new Vector2(0f, 0.5f);
                drt.pivot = new Vector2(0f, 0.5f);
                drt.sizeDelta = new Vector2(14f, 14f);
                drt.anchoredPosition = new Vector2(10f, 0f);
                textLeft = 31f;
            }

            var text = UiUtil.NewText("Text", r, 16, UiStyle.Rest, TextAnchor.MiddleLeft,
                Vector2.zero, false);
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.text = choices[n];
            var trt = text.rectTransform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(textLeft, 0f); trt.offsetMax = new Vector2(-24f, 0f);

            r.gameObject.AddComponent<RowHover>().OnEnter = () => { hilite = k; Paint(); };
            r.gameObject.AddComponent<ClickCatcher>().OnClick = () => Pick(k);
            rows.Add((bg, text));
        }

        // Scroll the current choice into view when the list is longer than the viewport.
        float over = choices.Length * RowH - (height - 8f);
        // With 25 choices over is 800-320 = 480, and a highlight on row 12 scrolls to 384-160 =
        // 224, which centres that row.
        if (over > 0f)
            content.anchoredPosition = new Vector2(0f,
                Mathf.Clamp(hilite * RowH - (height - 8f) / 2f, 0f, over));

        Paint();
        // Keeps the list above anything else already on the overlay.
        list.SetAsLastSibling();
    }

    private void Paint()
    {
        int cur = Get();
        for (int i = 0; i < rows.Count; i++)
        {
            var (bg, txt) = rows[i];
            // The highlighted row gets a 22%-alpha tint of the selected colour, and the current
            // value is underlined in the hover colour, so the two can be told apart when they
            // differ.
            bg.color = i == hilite
                ? new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, 0.22f)
                : Color.clear;
            txt.color = i == cur ? UiStyle.Hover
                : i == hilite ? Color.Lerp(UiStyle.Rest, UiStyle.Hover, 0.4f) : UiStyle.Rest;
            txt.fontStyle = i == cur ? FontStyles.Underline : FontStyles.Normal;
        }
    }

    private void Keys()
    {
        int n = rows.Count;
        // Each branch returns, so only one key is handled per frame, checked in this order.
        if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        // Moving down from the last row wraps to the first, and moving up from the first wraps to
        // the last.
        if (Input.GetKeyDown(KeyCode.DownArrow)) { hilite = (hilite + 1) % n; Paint(); return; }
        if (Input.GetKeyDown(KeyCode.UpArrow)) { hilite = (hilite + n - 1) % n; Paint(); return; }
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            Pick(hilite);
    }

    private void Pick(int i)
    {
        // The list is already destroyed when Set runs, so the Set callback sees no open dropdown.
        Close();
        // Picking the current value again closes the list without calling Set.
        if (i != Get()) Set(i);
        // Updates the label at once rather than waiting for the next LateUpdate.
        Refresh(true);
    }

    public void Close()
    {
        if (open == this) open = null;
        // Destroy only takes effect at the end of the frame, so the fields are nulled just below
        // to make a repeated Close do nothing.
        if (list != null) Destroy(list.gameObject);
        if (blocker != null) Destroy(blocker.gameObject);
        list = null;
        blocker = null;
        rows.Clear();
    }

    // Clicks on the blocker dismiss; clicks on rows pick.
    public class ClickCatcher : MonoBehaviour, IPointerClickHandler
    {
        public Action OnClick;
        public void OnPointerClick(PointerEventData e)
        {
            // Only the left button counts, so a right or middle click neither picks a row nor
            // closes the list.
            if (e.button == PointerEventData.InputButton.Left) OnClick?.Invoke();
        }
    }

    public class RowHover : MonoBehaviour, IPointerEnterHandler
    {
        public Action OnEnter;
        /// <summary>
        /// Hovering a row moves the keyboard highlight there, so mouse and arrow keys share one
        /// highlight.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) => OnEnter?.Invoke();
    }
}
