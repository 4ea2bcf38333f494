/*
 * Mirrors the game's character-select screen in a custom panel. Each tick it copies the name and
 * source texts from FejdStartup's widgets, strips their rich-text tags, and resizes the plate to
 * fit the wrapped source text. The arrows and the button strip never act on their own: every click
 * is forwarded to the matching vanilla Button through Press. The strip is rebuilt whenever the set
 * or order of active vanilla buttons changes, tracked by pairing each vanilla Button with its
 * RuneButton. HideVanilla hides or restores the vanilla widgets by key, so the key names used by
 * Hide and Restore must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Character select: a plate with the character's name and source, arrows
    // at its sides, and the vanilla buttons in a strip below.
    public class CharacterSelectHud : UiElement
    {
        /// <summary>
        /// Layout sizes in UI units. BtnH also serves as the arrow glyph size and the strip height.
        /// Gap separates strip buttons and, in the POV theme, lifts the name's top edge.
        /// </summary>
        const float PlateW = 460f, PlateH = 96f, BtnW = 150f, BtnH = 40f, Gap = 12f, ArrowW = 56f;

        protected override bool PadScreen => true;

        /// <summary>
        /// Gamepad tab input: a negative direction presses the vanilla left arrow, and any other
        /// value presses the right one. It does nothing while the startup screen is absent.
        /// </summary>
        protected override Action<int> PadTab =>
            d =>
            {
                FejdStartup f = FejdStartup.instance;
                if (f != null)
                    Press(d < 0 ? f.m_csLeftButton : f.m_csRightButton);
            };

        protected override string PadTabName => "Character";

        /// <summary>
        /// Gamepad back goes to the startup screen's own back handler, if that screen exists.
        /// </summary>
        protected override Action PadBack =>
            () =>
            {
                FejdStartup f = FejdStartup.instance;
                if (f != null)
                    f.OnSelelectCharacterBack();
            };

        public override string Title => "Character select";

        RectTransform plate;
        RectTransform row;
        TMP_Text charName;
        TMP_Text source;
        RuneButton left, right;
        RectTransform nameWell;
        /// <summary>
        /// Pairs each mirrored vanilla Button with the RuneButton made for it, in strip order. Tick
        /// compares the Button half of each pair with scan to decide whether to rebuild.
        /// </summary>
        readonly List<(Button, RuneButton)> buttons = new List<(Button, RuneButton)>();
        /// <summary>
        /// Cleared and refilled each tick with the currently active vanilla buttons, rather than
        /// being allocated anew.
        /// </summary>
        readonly List<Button> scan = new List<Button>();

        static FejdStartup F => FejdStartup.instance;

        /// <summary>
        /// Visible only while the vanilla character-select panel is active in the hierarchy.
        /// </summary>
        protected override bool ShouldShow =>
            F != null && F.m_selectCharacterPanel != null && F.m_selectCharacterPanel.activeInHierarchy;

        protected override void Build()
        {
            // Starting size is 600 wide and the plate height plus 58 for the strip and spacing.
            // Tick and Rebuild overwrite it later.
            Rect.sizeDelta = new Vector2(600f, PlateH + 58f);

            plate = UiUtil.NewRect("Plate", Rect);
            UiParts.Place(plate, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(PlateW, PlateH));
            UiParts.Panel(plate);

            // The name starts in the top half of the plate. Tick re-anchors it to the plate's top
            // edge every frame.
            charName = UiUtil.NewText("Name", plate, 24, Theme.Accent, TextAnchor.MiddleCenter,
                Vector2.zero, true);
            var n = charName.rectTransform;
            n.anchorMin = new Vector2(0f, 0.5f);
            n.anchorMax = new Vector2(1f, 1f);
            n.offsetMin = new Vector2(24f, -4f);
            n.offsetMax = new Vector2(-24f, -14f);
            charName.alignment = TextAlignmentOptions.Midline;
            charName.textWrappingMode = TextWrappingModes.NoWrap;
            charName.overflowMode = TMPro.TextOverflowModes.Ellipsis;

            // The source starts in the bottom half. Tick re-anchors it so it grows upward from the
            // plate's bottom by its wrapped height.
            source = UiUtil.NewText("Source", plate, 13, Theme.Muted, TextAnchor.MiddleCenter,
                Vector2.zero, true);
            var s = source.rectTransform;
            s.anchorMin = new Vector2(0f, 0f);
            s.anchorMax = new Vector2(1f, 0.5f);
            s.offsetMin = new Vector2(24f, 14f);
            s.offsetMax = new Vector2(-24f, 0f);
            source.alignment = TextAlignmentOptions.Top;
            source.textWrappingMode = TextWrappingModes.Normal;

            // Arrow clicks go through Press, so a missing or disabled vanilla arrow makes them do
            // nothing. Interactable mirrors both the vanilla button's interactable flag and its
            // visibility.
            left = RuneButton.Create(Rect, "‹", new Vector2(ArrowW, ArrowW),
                () => Press(F.m_csLeftButton), false);
            UiParts.Place((RectTransform)left.transform, new Vector2(0f, 1f), new Vector2(0f, -20f),
                new Vector2(ArrowW, ArrowW));
            left.Interactable = () =>
                F.m_csLeftButton != null && F.m_csLeftButton.interactable
                && F.m_csLeftButton.gameObject.activeInHierarchy;

            right = RuneButton.Create(Rect, "›", new Vector2(ArrowW, ArrowW),
                () => Press(F.m_csRightButton), false);
            UiParts.Place((RectTransform)right.transform, new Vector2(1f, 1f), new Vector2(0f, -20f),
                new Vector2(ArrowW, ArrowW));
            right.Interactable = () =>
                F.m_csRightButton != null && F.m_csRightButton.interactable
                && F.m_csRightButton.gameObject.activeInHierarchy;
            left.SetFontSize(BtnH);
            right.SetFontSize(BtnH);

            // Anchored and pivoted at bottom centre, so the strip stays centred under the plate as
            // Rebuild changes its width.
            row = UiUtil.NewRect("Buttons", Rect);
            row.pivot = row.anchorMin = row.anchorMax = new Vector2(0.5f, 0f);
            row.anchoredPosition = Vector2.zero;

            // The POV band is attached only if a child named rhui_backdrop exists once the
            // backdrop has been added.
            RoundBackdrop.Add(Rect, 24f);
            if (Rect.Find("rhui_backdrop") is RectTransform backdrop)
                PovBand.Add(backdrop, ArrowW).OnTop = true;
        }

        protected override void ApplyTheme() { }

        protected override void Tick()
        {
            FejdStartup f = F;
            // The plate, the name well and both arrows show only while the vanilla name label is
            // active.
            bool plateOn = f.m_csName != null && f.m_csName.gameObject.activeInHierarchy;
            plate.gameObject.SetActive(plateOn);
            if (plateOn)
                charName.text = Strip(f.m_csName.text);
            SinkName(plateOn);

            // The source text wraps to as many lines as it needs.
            float sourceH = string.IsNullOrEmpty(source.text)
                ? 0f : source.GetPreferredValues(source.text, 412f, 0f).y;
            // Plate height is the larger of PlateH and 84 plus the source height. For example, a
            // source 30 tall gives max(96, 114) = 114. The 412 measuring width is the plate's 460
            // less the 24 inset on each side. Source text is assigned further down in Tick, so
            // this measures the text from the previous tick.
            float plateH = Mathf.Max(PlateH, 84f + sourceH);
            plate.sizeDelta = new Vector2(PlateW, plateH);
            var sRect = source.rectTransform;
            // Both source anchors sit on the bottom edge, and the rect spans from 20 to 20 +
            // sourceH above it, so the text grows upward as it wraps.
            sRect.anchorMax = new Vector2(1f, 0f);
            sRect.offsetMin = new Vector2(24f, 20f);
            sRect.offsetMax = new Vector2(-24f, 20f + sourceH);

            var cn = charName.rectTransform;
            cn.anchorMin = new Vector2(0f, 1f);
            cn.anchorMax = new Vector2(1f, 1f);
            // In the POV theme the name sits higher, with wider insets of 70. Otherwise it takes a
            // 32-tall band from 18 to 50 below the top, centred at 34, which is where SinkName
            // centres its well.
            if (PovTheme.Active)
            {
                cn.offsetMin = new Vector2(70f, -20f);
                cn.offsetMax = new Vector2(-70f, Gap);
            }
            else
            {
                cn.offsetMin = new Vector2(24f, -50f);
                cn.offsetMax = new Vector2(-24f, -18f);
            }

            // Root height is the plate, 18 of spacing and one strip row. For example, 114 + 18 +
            // 40 = 172.
            Rect.sizeDelta = new Vector2(Rect.sizeDelta.x, plateH + 18f + BtnH);

            ((RectTransform)left.transform).anchoredPosition = new Vector2(0f, -(plateH - ArrowW) / 2f);
            ((RectTransform)right.transform).anchoredPosition = new Vector2(0f, -(plateH - ArrowW) / 2f);

            // The source info label is preferred, then the file source label, and otherwise the
            // text is empty. Either label is tag-stripped.
            source.text = f.m_csSourceInfo != null && f.m_csSourceInfo.gameObject.activeInHierarchy
                ? Strip(f.m_csSourceInfo.text)
                : f.m_csFileSource != null && f.m_csFileSource.gameObject.activeInHierarchy
                    ? Strip(f.m_csFileSource.text)
                    : "";

            // Each arrow shows only together with the plate, and only while its vanilla
            // counterpart is active.
            left.gameObject.SetActive(plateOn && f.m_csLeftButton != null
                                              && f.m_csLeftButton.gameObject.activeInHierarchy);
            right.gameObject.SetActive(plateOn && f.m_csRightButton != null
                                               && f.m_csRightButton.gameObject.activeInHierarchy);

            // Vanilla lays its own buttons out, so the strip follows them.
            scan.Clear();
            // The vanilla strip is taken to be the start button's parent. Only active buttons that
            // have a text child are mirrored, in hierarchy order.
            Transform bar = f.m_csStartButton != null ? f.m_csStartButton.transform.parent : null;
            if (bar != null)
                foreach (Button b in bar.GetComponentsInChildren<Button>(false))
                    if (b.gameObject.activeInHierarchy && b.GetComponentInChildren<TMP_Text>(true) != null)
                        scan.Add(b);
            // The New button sits apart from the bar: fold it in while active.
            if (f.m_csNewBigButton != null && f.m_csNewBigButton.gameObject.activeInHierarchy
                                           && !scan.Contains(f.m_csNewBigButton))
                scan.Add(f.m_csNewBigButton);
            // A rebuild happens when the count differs or any position holds a different Button,
            // so the same set in a new order also rebuilds. Captions are refreshed every tick
            // below, so a changed vanilla label shows up without a rebuild.
            bool same = scan.Count == buttons.Count;
            for (int i = 0; same && i < scan.Count; i++)
                same = scan[i] == buttons[i].Item1;
            if (!same)
                Rebuild();
            foreach ((Button b, RuneButton r) in buttons)
            {
                TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
                if (t != null)
                    r.SetText(Strip(t.text));
            }
        }

        /// <summary>
        /// Destroys every old RuneButton, then lays out scan left to right from the row's left edge
        /// in steps of BtnW + Gap.
        /// </summary>
        void Rebuild()
        {
            foreach ((Button _, RuneButton r) in buttons)
                if (r) UnityEngine.Object.Destroy(r.gameObject);
            buttons.Clear();
            // Mathf.Max keeps the gap count at zero for an empty scan, which gives a width of 0.
            // Three buttons give 3×150 + 2×12 = 474.
            float w = scan.Count * BtnW + Mathf.Max(0, scan.Count - 1) * Gap;
            row.sizeDelta = new Vector2(w, BtnH);
            for (int i = 0; i < scan.Count; i++)
            {
                Button src = scan[i];
                TMP_Text caption = src.GetComponentInChildren<TMP_Text>(true);
                // Falls back to the GameObject's name when the vanilla button has no text child.
                // Each closure captures its own src, so every RuneButton presses its own vanilla
                // button.
                RuneButton r = RuneButton.Create(row, Strip(caption != null ? caption.text : src.name),
                    new Vector2(BtnW, BtnH), () => Press(src), false);
                // The src != null check makes a destroyed vanilla button read as disabled.
                r.Interactable = () => src != null && src.interactable;
                UiParts.Place((RectTransform)r.transform, new Vector2(0f, 0.5f), new Vector2(i * (BtnW + Gap), 0f),
                    new Vector2(BtnW, BtnH));
                buttons.Add((src, r));
            }
            // Root width is at least 600 and grows with the strip. Height goes back to the
            // starting value until the next Tick sets it.
            Rect.sizeDelta = new Vector2(Mathf.Max(600f, w), PlateH + 58f);
        }

        void SinkName(bool on)
        {
            // The well is created on first use as the plate's first child, so it draws behind the
            // texts.
            if (nameWell == null)
            {
                nameWell = UiUtil.NewRect("rhui_namewell", plate);
                nameWell.SetAsFirstSibling();
            }
            // Hidden when the plate is off or the POV theme is active. Layout is skipped in those
            // cases.
            nameWell.gameObject.SetActive(on && !PovTheme.Active);
            if (!on || PovTheme.Active) return;
            // A well behind the name, sized to its content.
            float maxW = charName.rectTransform.rect.width;
            // Width is the name's preferred width, capped at the name rect, plus 48, then clamped
            // between 140 and the plate width less 24. A name 200 wide gives 248; a name 10 wide
            // gives 140.
            float w = Mathf.Clamp(Mathf.Min(charName.preferredWidth, maxW) + 48f, 140f,
                plate.rect.width - 24f);
            float h = 38f;
            nameWell.anchorMin = nameWell.anchorMax = new Vector2(0.5f, 1f);
            nameWell.pivot = new Vector2(0.5f, 0.5f);
            nameWell.anchoredPosition = new Vector2(0f, -34f);
            nameWell.sizeDelta = new Vector2(w, h);
            PopupSkins.Well(nameWell);
        }

        /// <summary>
        /// Ignores null and non-interactable buttons; otherwise fires the button's onClick
        /// listeners directly.
        /// </summary>
        static void Press(Button b)
        {
            if (b != null && b.interactable)
                b.onClick.Invoke();
        }

        /// <summary>
        /// The lazy pattern removes each bracketed tag separately and keeps the text between tags.
        /// For example, "&lt;b&gt;Name&lt;/b&gt; " becomes "Name". Null or empty input gives "".
        /// </summary>
        static string Strip(string s) => string.IsNullOrEmpty(s)
            ? ""
            : Regex.Replace(s, "<.*?>", "").Trim();

        /// <summary>
        /// When on and the startup screen exists, registers six vanilla widgets under keys, each
        /// with a getter that yields null if its widget is missing. The source entry hides the file
        /// source's parent rather than the label itself. Otherwise all six keys are restored, and
        /// the suffixes in the array must match the Hide names exactly.
        /// </summary>
        protected override void HideVanilla(bool on)
        {
            FejdStartup f = F;
            if (on && f != null)
            {
                VanillaHider.Hide("Vanilla character buttons",
                    () => f.m_csStartButton != null
                        ? f.m_csStartButton.transform.parent as RectTransform
                        : null);
                VanillaHider.Hide("Vanilla character left",
                    () => f.m_csLeftButton != null ? f.m_csLeftButton.transform as RectTransform : null);
                VanillaHider.Hide("Vanilla character right",
                    () => f.m_csRightButton != null ? f.m_csRightButton.transform as RectTransform : null);
                VanillaHider.Hide("Vanilla character name",
                    () => f.m_csName != null ? f.m_csName.rectTransform : null);
                VanillaHider.Hide("Vanilla character source",
                    () => f.m_csFileSource != null
                        ? f.m_csFileSource.transform.parent as RectTransform
                        : null);
                VanillaHider.Hide("Vanilla character new",
                    () => f.m_csNewBigButton != null
                        ? f.m_csNewBigButton.transform as RectTransform
                        : null);
            }
            else
            {
                foreach (string k in new[] { "buttons", "left", "right", "name", "source", "new" })
                    VanillaHider.Restore("Vanilla character " + k);
            }
        }
    }
}
