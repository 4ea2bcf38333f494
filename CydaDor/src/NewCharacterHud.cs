/*
 * Replaces the game's new-character appearance panel with a themed 400×600 panel, shown while that
 * panel is active. Build lays out sections from the top with a falling y value. The toggles,
 * sliders and picker arrows are bound through lambdas to the PlayerCustomizaton found inside the
 * game's panel, so they drive its controls. Each Tick copies the hair and beard names, hides the
 * beard row when Female is on, and shifts the rows below it and the panel height to close the gap.
 * HideVanilla hides and restores the game's panel under one key.
 */
using System;
using System.Text.RegularExpressions;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

public class NewCharacterHud : UiElement
{
    const float W = 400, H = 600;

    static FejdStartup F => FejdStartup.instance;
    protected override bool ShouldShow =>
        F != null && F.m_newCharacterPanel != null && F.m_newCharacterPanel.activeInHierarchy;

    protected override bool PadScreen => true;
    /// <summary>
    /// Returns the name HUD's Rect when a NewCharacterNameHud with a built Rect exists, otherwise
    /// an empty sequence; the object search runs on every call.
    /// </summary>
    protected override Func<System.Collections.Generic.IEnumerable<RectTransform>> PadMore => () =>
    {
        var nm = UnityEngine.Object.FindObjectOfType<NewCharacterNameHud>();
        return nm != null && nm.Rect != null ? new RectTransform[] { nm.Rect } : Array.Empty<RectTransform>();
    };

    /// <summary>
    /// Clicks the game's cancel button only when it exists and is interactable.
    /// </summary>
    protected override Action PadBack => () =>
    {
        var b = F != null ? F.m_csNewCharacterCancel : null;
        if (b != null && b.interactable) b.onClick.Invoke();
    };

    PlayerCustomizaton pc;
    /// <summary>
    /// The lookup includes inactive children and is cached once found. While the result is null, or
    /// the cached object has been destroyed (Unity's == treats that as null), each access searches
    /// again.
    /// </summary>
    PlayerCustomizaton PC => pc != null ? pc :
        pc = F != null && F.m_newCharacterPanel != null
            ? F.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true) : null;

    KitToggle male, female;
    KitSlider skin, hairTone, blond;
    TMP_Text hairName, beardName;
    RectTransform beardRow;
    /// <summary>
    /// Equals the vertical space the beard block takes, 30 from label to picker plus the 64 step
    /// used after the hair picker. The panel shrinks by this amount when the beard row is hidden.
    /// </summary>
    const float BeardH = 94;

    public override string Title => "New character - appearance";

    protected override void Build()
    {
        Rect.sizeDelta = new Vector2(W, H);
        var frame = UiUtil.NewRect("Frame", Rect);
        UiUtil.Stretch(frame, 0);
        UiParts.Panel(frame);
        UiParts.Crest(frame);
        RoundBackdrop.Add(frame, 0);
        UiParts.Title(frame, "New Character", 32, 36);

        // The 36 margin on each side of the 400-wide panel leaves 328 for content.
        const float x = 36, w = 328;
        // Children are top-anchored, so y is negative and falls as rows are added downward.
        float y = -86;
        Section(frame, "Sex", y);
        y -= 30;
        male = KitToggle.Create(frame, "Male", () => PC != null ? PC.m_maleToggle : null);
        UiParts.Place(male.transform as RectTransform, new Vector2(0, 1), new Vector2(x, y), new Vector2(150, 28));
        female = KitToggle.Create(frame, "Female", () => PC != null ? PC.m_femaleToggle : null);
        UiParts.Place(female.transform as RectTransform, new Vector2(0, 1), new Vector2(x + 170, y), new Vector2(150, 28));
        male.RadioOnly = female.RadioOnly = true;

        y -= 52;
        Section(frame, "Skin tone", y);
        y -= 30;
        skin = KitSlider.Create(frame, () => PC != null ? PC.m_skinHue : null);
        UiParts.Place(skin.transform as RectTransform, new Vector2(0, 1), new Vector2(x, y), new Vector2(w, 24));

        y -= 50;
        Section(frame, "Hair", y);
        y -= 30;
        // The hair row is never hidden, so its RectTransform is discarded.
        hairName = Picker(frame, y, () => PC?.OnHairLeft(), () => PC?.OnHairRight(), out var _);
        y -= 64;

        Section(frame, "Beard", y, out var beardLabel);
        beardName = Picker(frame, y - 30, () => PC?.OnBeardLeft(), () => PC?.OnBeardRight(), out beardRow);
        // The beard label is reparented into the row, keeping its world position, so hiding the
        // row also hides the label.
        beardLabel.SetParent(beardRow, true);
        y -= BeardH;

        Section(frame, "Hair tone", y, out var toneLabel);
        // Each element below the beard row is recorded with its built y value so Tick can move it.
        below.Add((toneLabel, y));
        y -= 30;
        hairTone = KitSlider.Create(frame, () => PC != null ? PC.m_hairTone : null);
        UiParts.Place(hairTone.transform as RectTransform, new Vector2(0, 1), new Vector2(x, y), new Vector2(w, 24));
        below.Add((hairTone.transform as RectTransform, y));

        y -= 50;
        Section(frame, "Blondness", y, out var blondLabel);
        below.Add((blondLabel, y));
        y -= 30;
        blond = KitSlider.Create(frame, () => PC != null ? PC.m_hairLevel : null);
        UiParts.Place(blond.transform as RectTransform, new Vector2(0, 1), new Vector2(x, y), new Vector2(w, 24));
        // The layout trace runs from y=-86 to the blond slider at -546. The hair-tone label sits
        // at -436, so with the 94 offset it moves to -342, where the beard label was.
        below.Add((blond.transform as RectTransform, y));
    }

    /// <summary>
    /// Tick sets each y to its stored value plus the offset, so moves are absolute and never add up
    /// across frames.
    /// </summary>
    readonly System.Collections.Generic.List<(RectTransform rt, float y)> below = new();

    static void Section(RectTransform parent, string text, float y) => Section(parent, text, y, out _);

    /// <summary>
    /// Draws an uppercase, letter-spaced accent label 328 wide at x 36, and hands back its rect for
    /// reparenting or shifting.
    /// </summary>
    static void Section(RectTransform parent, string text, float y, out RectTransform rt)
    {
        var t = UiParts.Label(parent, text.ToUpperInvariant(), 13, Theme.Accent, TextAnchor.MiddleLeft);
        t.characterSpacing = 6;
        UiParts.Place(t.rectTransform, new Vector2(0, 1), new Vector2(36, y), new Vector2(328, 20));
        rt = t.rectTransform;
    }

    /// <summary>
    /// Builds a 328×40 row with 40×40 arrow buttons at its two ends and a centred name label
    /// stretched between them. The label is inset 52 (40+12) on each side, and Tick writes the
    /// current selection into it.
    /// </summary>
    TMP_Text Picker(RectTransform parent, float y, Action left, Action right, out RectTransform row)
    {
        const float x = 36, w = 328, h = 40;
        row = UiUtil.NewRect("Picker", parent);
        UiParts.Place(row, new Vector2(0, 1), new Vector2(x, y), new Vector2(w, h));
        var l = RuneButton.Create(row, "‹", new Vector2(h, h), () => left());
        l.SetFontSize(30);
        UiParts.Place(l.transform as RectTransform, new Vector2(0, .5f), Vector2.zero, new Vector2(h, h));
        var r = RuneButton.Create(row, "›", new Vector2(h, h), () => right());
        r.SetFontSize(30);
        UiParts.Place(r.transform as RectTransform, new Vector2(1, .5f), Vector2.zero, new Vector2(h, h));

        var name = UiParts.Label(row, "", 17, Theme.Text, TextAnchor.MiddleCenter);
        var nt = name.rectTransform;
        nt.anchorMin = Vector2.zero; nt.anchorMax = Vector2.one;
        nt.offsetMin = new Vector2(h + 12, 0); nt.offsetMax = new Vector2(-(h + 12), 0);
        name.alignment = TextAlignmentOptions.Center;
        return name;
    }

    /// <summary>
    /// Left empty, so colours are only those set in Build.
    /// </summary>
    protected override void ApplyTheme() { }

    protected override void Tick()
    {
        var p = PC;
        if (p == null) return;
        hairName.text = p.m_selectedHair != null ? Strip(p.m_selectedHair.text) : "";
        beardName.text = p.m_selectedBeard != null ? Strip(p.m_selectedBeard.text) : "";

        // The beard row shows when there is no female toggle or the toggle is off.
        bool showBeard = p.m_femaleToggle == null || !p.m_femaleToggle.isOn;
        beardRow.gameObject.SetActive(showBeard);
        // With Female on, the offset is 94, and the panel height becomes 600 - 94 = 506.
        float off = showBeard ? 0 : BeardH;
        foreach (var (rt, by) in below)
        {
            var a = rt.anchoredPosition;
            rt.anchoredPosition = new Vector2(a.x, by + off);
        }
        Rect.sizeDelta = new Vector2(W, H - off);
    }

    /// <summary>
    /// Removes rich-text tags with a non-greedy match, then trims, so "&lt;b&gt;Long&lt;/b&gt; "
    /// becomes "Long". Null or empty input returns "".
    /// </summary>
    static string Strip(string s) =>
        string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();

    /// <summary>
    /// Hides the panel only when turning on with a FejdStartup instance present; any other call
    /// restores by the same key. The panel itself is looked up lazily through the lambda.
    /// </summary>
    protected override void HideVanilla(bool on)
    {
        var fejd = F;
        if (on && fejd != null)
            VanillaHider.Hide("Vanilla new character",
                () => fejd.m_newCharacterPanel != null ? fejd.m_newCharacterPanel.transform as RectTransform : null);
        else
            VanillaHider.Restore("Vanilla new character");
    }
}
