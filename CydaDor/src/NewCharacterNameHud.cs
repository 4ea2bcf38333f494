/*
 * Shows a 560×176 name panel alongside the appearance panel, under the same visibility rule. Each
 * edit in the input is copied into the game's name field. Tick copies the game's name back when
 * the input is not focused and shows the text of the game's error object while it is active.
 * Cancel and Done press the game's own buttons. Done's interactable state follows the game's Done
 * button, and HideVanilla does nothing here.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

public class NewCharacterNameHud : UiElement
{
    const float W = 560, H = 176;

    static FejdStartup F => FejdStartup.instance;
    protected override bool ShouldShow =>
        F != null && F.m_newCharacterPanel != null && F.m_newCharacterPanel.activeInHierarchy;

    TMP_InputField field;
    TMP_Text error;

    public override string Title => "New character - name";

    protected override void Build()
    {
        Rect.sizeDelta = new Vector2(W, H);
        var frame = UiUtil.NewRect("Frame", Rect);
        UiUtil.Stretch(frame, 0);
        UiParts.Panel(frame);
        RoundBackdrop.Add(frame, 0);

        var lbl = UiParts.Label(frame, "NAME", 13, Theme.Accent, TextAnchor.MiddleLeft);
        lbl.characterSpacing = 6;
        UiParts.Place(lbl.rectTransform, new Vector2(0, 1), new Vector2(36, -40), new Vector2(80, 36));

        // Writes to the game's field only when its text differs, so identical text is not
        // reassigned.
        field = KitInput.Create(frame, "Enter name", v =>
        {
            var real = F != null ? F.m_csNewCharacterName : null;
            if (real != null && real.text != v) real.text = v;
        });
        UiParts.Place(field.transform as RectTransform, new Vector2(0, 1), new Vector2(126, -38), new Vector2(398, 40));

        error = UiParts.Label(frame, "", 13, Theme.Hex("#e0574a"), TextAnchor.MiddleLeft);
        UiParts.Place(error.rectTransform, new Vector2(0, 1), new Vector2(126, -82), new Vector2(398, 18));

        const float bw = 200, bh = 40, by = 32;
        // F is read at click time, and Press ignores a missing or non-interactable button.
        var cancel = RuneButton.Create(frame, "Cancel", new Vector2(bw, bh), () => Press(F.m_csNewCharacterCancel));
        UiParts.Place(cancel.transform as RectTransform, new Vector2(0, 0), new Vector2(36, by), new Vector2(bw, bh));
        var done = RuneButton.Create(frame, "Done", new Vector2(bw, bh), () => Press(F.m_csNewCharacterDone));
        UiParts.Place(done.transform as RectTransform, new Vector2(1, 0), new Vector2(-36, by), new Vector2(bw, bh));
        done.Interactable = () => F.m_csNewCharacterDone != null && F.m_csNewCharacterDone.interactable;
    }

    protected override void ApplyTheme() { }

    /// <summary>
    /// Skips the copy while the user is typing, so their edit is not overwritten.
    /// SetTextWithoutNotify keeps the copy from firing onChange and echoing back.
    /// </summary>
    protected override void Tick()
    {
        var real = F.m_csNewCharacterName;
        if (real != null && !field.isFocused && field.text != real.text)
            field.SetTextWithoutNotify(real.text);

        var err = F.m_newCharacterError;
        // Joins the text of the error object's active TMP_Text children with spaces and removes
        // tags; the result is empty when there is no error object or it is inactive.
        error.text = err != null && err.activeInHierarchy
            ? Strip(string.Join(" ", err.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text))) : "";
    }

    static void Press(Button b) { if (b != null && b.interactable) b.onClick.Invoke(); }

    static string Strip(string s) =>
        string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();

    protected override void HideVanilla(bool on)
    {
    }
}
