using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// A menu button. Drawn from the theme's art states (normal, hover, pressed, disabled) when that
/// theme is active, from the kit's bar sprites when the kit is loaded, and otherwise from the
/// built-in button sprites, with a rune above it on hover.
///
/// Pressed is held by the caller through its own <see cref="Selected"/> predicate; there is
/// no separate state for it.
/// </summary>
public class RuneButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Fires only on a left click while Interactable allows it. Exceptions are logged as warnings
    /// and not rethrown.
    /// </summary>
    public Action OnClick;

    /// <summary>true = enabled. null = always on.</summary>
    public Func<bool> Interactable;

    /// <summary>true = held down ("selected"). null = none.</summary>
    public Func<bool> Selected;

    /// <summary>Slightly larger text -- only where the call site asks (the menu's main actions).</summary>
    public bool Primary;

    TMP_Text label;
    RuneChip chip;
    Image line, rune;
    /// <summary>
    /// artOn records that theme art drew last, so leaving the theme can restore the sliced plate.
    /// </summary>
    bool hover, headingSet, artOn;
    bool forceClean, textOnly;

    /// <summary>
    /// Pin this button to the Clean style, whatever <see cref="UiStyle"/> would otherwise say.
    /// </summary>
    public bool ForceClean
    {
        get => forceClean;
        set { forceClean = value; Refresh(); }
    }

    bool Clean => UiStyle.Clean || ForceClean;

    /// <summary>
    /// Paint the label only, without the theme's button art. Off by default.
    /// </summary>
    public bool TextOnly
    {
        get => textOnly;
        // Setting the same value again skips the refresh; ForceClean always refreshes.
        set { if (textOnly == value) return; textOnly = value; Refresh(); }
    }

    public static RuneButton Create(RectTransform parent, string text, Vector2 size,
                                    Action onClick, bool primary = false)
    {
        RectTransform rt = UiUtil.NewRect("Button_" + text, parent);
        rt.sizeDelta = size;

        Image hit = rt.gameObject.AddComponent<Image>();
        // The clear image gives the whole rect a hit area, even when Clean or a tab hides every
        // drawn piece.
        hit.color = Color.clear;                 // all drawing is the pieces below
        hit.raycastTarget = true;

        RuneButton b = rt.gameObject.AddComponent<RuneButton>();
        b.OnClick = onClick;
        b.Primary = primary;

        // The drawn pieces, in order: the bordered plate, then the text.
        b.line = UiUtil.NewImage("Line", rt, Color.white);
        UiUtil.Stretch(b.line.rectTransform, 0f);
        // Sliced keeps the plate's border from stretching with the button size.
        b.line.type = Image.Type.Sliced;

        b.label = UiUtil.NewText("Text", rt, primary ? 17 : 15,
                                 Theme.Muted, TextAnchor.MiddleCenter, size, primary);
        UiUtil.Stretch(b.label.rectTransform, 0f);
        b.label.text = text;
        b.label.alignment = TextAlignmentOptions.Midline;
        b.label.textWrappingMode = TextWrappingModes.NoWrap;

        // Rune above the button, shown on hover.
        b.rune = UiUtil.NewImage("Rune", rt, Theme.Accent);
        RectTransform rr = b.rune.rectTransform;
        rr.anchorMin = rr.anchorMax = new Vector2(0.5f, 1f);
        rr.sizeDelta = new Vector2(15f, 15f);
        rr.anchoredPosition = new Vector2(0f, 1f);
        b.rune.preserveAspect = true;

        // The field is set directly because Refresh runs just below anyway.
        if (UiStyle.Force > 0) b.forceClean = true;

        b.Refresh();
        return b;
    }

    /// <summary>Change the label in place.</summary>
    public void SetText(string t) { if (label != null && label.text != t) label.text = t; }

    /// <summary>Point the label at a sprite asset so its sprite tags render as glyphs.
    /// No-op without an asset.</summary>
    public void SetSprites(TMP_SpriteAsset s)
    {
        if (label != null && s != null && label.spriteAsset != s) label.spriteAsset = s;
    }

    /// <summary>Set the label's font size at runtime.</summary>
    public void SetFontSize(float s) { if (label != null) label.fontSize = s; }

    /// <summary>
    /// Switch the label to the heading font, once the fonts are loaded.
    /// </summary>
    public void SetHeading()
    {
        if (label != null && Fonts.Ready && Fonts.Heading != null)
            label.font = Fonts.Heading;
    }

    /// <summary>
    /// Take the label's font, size, style and spacing from an existing text instead of
    /// hard-coding them.
    /// </summary>
    public void MatchText(TMP_Text other)
    {
        if (label == null || other == null) return;
        label.font = other.font;
        label.fontSize = other.fontSize;
        label.fontStyle = other.fontStyle;
        label.characterSpacing = other.characterSpacing;
        // The copied font wins: don't replace it with the heading face later.
        headingSet = true;
    }

    /// <summary>
    /// Runs every frame, so Selected and Interactable are called each frame and need to stay cheap.
    /// </summary>
    void LateUpdate() => Refresh();

    void Refresh()
    {
        // Selected wins over every interactivity state.
        bool held = Selected != null && Selected.Invoke();
        bool on = held || Interactable == null || Interactable.Invoke();
        // Hover is ignored while disabled or held.
        bool hov = on && hover && !held;
        // Primary buttons always draw in the active accent, held or not.
        bool act = Primary || held;

        // The theme path switches the plate to Simple, so put Sliced back once the theme is gone.
        if (artOn && !PovTheme.Active) { artOn = false; line.type = Image.Type.Sliced; }

        if (PovTheme.Active)
        {
            // The theme's own button art, one sprite per state, drawn at the panel alpha.
            artOn = true;
            if (!headingSet) { SetHeading(); headingSet = true; }
            Rect btn = ((RectTransform)transform).rect;
            // State priority is disabled, then pressed, then hover, then normal. TextOnly yields
            // no art, which hides the plate.
            Sprite art = TextOnly ? null : PovTheme.Button(btn.width, btn.height,
                !on ? "disabled" : held ? "pressed" : hov ? "hover" : "normal");
            line.enabled = art != null;
            rune.enabled = false;
            if (art != null)
            {
                line.type = Image.Type.Simple;
                line.sprite = art;
                line.color = new Color(1f, 1f, 1f, UiStyle.PanelAlpha);
            }
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.color = !on ? new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.35f)
                        : held || hov ? UiStyle.Hover : UiStyle.Rest;
            UiStyle.Grow(label.transform, hov);
            // Returning here skips the kit and Clean paths, so ForceClean has no effect while the
            // theme is active.
            return;
        }

        // Kit bars carry their own normal/hover plate pair; otherwise the built-in sprites.
        if (Kit.Loaded)
        {
            UiUtil.Look(line, (hov || act) ? KitDraw.Look.BarHover : KitDraw.Look.Bar, null);
            line.color = on ? Color.white : new Color(1, 1, 1, 0.5f);
        }
        else line.sprite = !on ? Theme.ButtonDisabledSprite
                          : (hov || act) ? Theme.ButtonHoverSprite : Theme.ButtonSprite;

        // Text follows the button's state; the rune shows only on hover and never with the kit.
        label.color = !on        ? new Color(Theme.Muted.r, Theme.Muted.g, Theme.Muted.b, 0.45f)
                    : act        ? (hov ? Color.Lerp(Theme.Accent, Color.white, 0.3f) : Theme.Accent)
                    :              (hov ? Theme.Text : Theme.Muted);

        rune.sprite = Theme.AlgizSprite;
        rune.enabled = hov && !Kit.Loaded;

        // Wide kit bars get a larger inset so the text clears the border.
        float width = ((RectTransform)transform).rect.width;
        // A 200 px kit button without Selected gets a 30 px inset; a narrower one, or a tab, gets
        // 6 px.
        float inset = Kit.Loaded && Selected == null && width >= 170f ? 30f : 6f;
        RectTransform lrt = label.rectTransform;
        // Offsets are written only when the inset really changes, not every frame.
        if (Mathf.Abs(lrt.offsetMin.x - inset) > 0.1f)
        {
            lrt.offsetMin = new Vector2(inset, 0f);
            lrt.offsetMax = new Vector2(-inset, 0f);
        }

        // Keep text that does not fit inside the button.
        label.overflowMode = TextOverflowModes.Ellipsis;

        // Clean repaints the label, overriding the colour chosen above.
        if (Clean)
        {
            if (!headingSet) { SetHeading(); headingSet = true; }

            // Clean draws the text only, tinted by state.
            line.enabled = false;
            rune.enabled = false;
            label.color = !on ? new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.35f)
                        : held ? UiStyle.Selected
                        : hover ? UiStyle.Hover : UiStyle.Rest;
        }

        // A button with Selected is treated as a tab. The tab sprite replaces the bar look set
        // earlier.
        if (Kit.Loaded && Selected != null)
        {
            // The kit's tab sprite: shown on the active tab and on hover of an inactive one.
            UiUtil.Look(line, KitDraw.Look.Tab);
            line.enabled = held || hov; line.color = held ? Color.white : new Color(1, 1, 1, 0.5f);
        }
        else line.enabled = true;
        // Clean hides the plate again after the tab branch may have shown it.
        if (Clean) line.enabled = false;

        // In Clean, attach a state chip to the button once, if the theme wants one.
        if (Clean && chip == null && RuneChip.ThemeWants)
            chip = RuneChip.On((RectTransform)transform, () => Selected != null && Selected.Invoke(), () => Interactable == null || Interactable.Invoke(), false);

        // The chip is live only in Clean and while a local player exists.
        if (chip != null && chip.When == null) chip.When = () => Clean && Player.m_localPlayer != null;

        // Outside Clean the label is never grown on hover.
        UiStyle.Grow(label.transform, Clean && hov);
    }

    public void OnPointerEnter(PointerEventData e) => hover = true;
    public void OnPointerExit(PointerEventData e) => hover = false;

    // Clear a hover left over when the button is hidden, and reset the label's swell.
    void OnDisable()
    {
        hover = false;
        if (label != null) label.transform.localScale = Vector3.one;
    }

    public void OnPointerClick(PointerEventData e)
    {
        // Right and middle clicks do nothing.
        if (e.button != PointerEventData.InputButton.Left) return;
        if (Interactable != null && !Interactable.Invoke()) return;
        try { OnClick?.Invoke(); } catch (Exception ex) { Plugin.Log.LogWarning("Button: " + ex.Message); }
    }
}
