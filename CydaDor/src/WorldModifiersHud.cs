/*
 * Mirrors the options panel reached through WorldSelectHud.Options as a themed board with preset
 * buttons, a centred default button, labelled sliders with value readouts, a three-column toggle
 * grid, a tip line and bottom Cancel and Done buttons. Build lays down the frame once. Tick
 * rebuilds the rows whenever the counts of the panel's KeyUI and KeyButton components change, then
 * refreshes every readout and the tip. Each kit control reaches its vanilla Slider, Toggle or
 * Button through a closure, and HoverForward passes pointer enter on to the vanilla key so that
 * its tooltip still fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using RuneheimCore;
using Object = UnityEngine.Object;

namespace CydaDor
{
    public class WorldModifiersHud : UiElement
    {
        private const float W = 780f;            // body column width; the frame sizes itself to it
        /// <summary>
        /// Height of a slider row's label and readout; rows step 40 apart, which leaves a 6-unit
        /// gap.
        /// </summary>
        private const float RowH = 34f;

        /// <summary>
        /// body holds every generated row and is emptied on each rebuild; tip only exists after
        /// BuildRows has run.
        /// </summary>
        private RectTransform frame, body; private TMP_Text tip;
        /// <summary>
        /// Starts at -1, which a fingerprint built from component counts can never equal, so the
        /// first Tick with a panel always builds and tip is set before Tick writes to it.
        /// </summary>
        private int builtFor = -1;
        /// <summary>
        /// Pairs each vanilla KeySlider with the readout label that Tick rewrites every frame.
        /// </summary>
        private readonly List<(KeySlider key, TMP_Text value)> sliderRows = new List<(KeySlider, TMP_Text)>();

        protected override bool PadScreen { get { return true; } }
        public override string Title { get { return "World modifiers"; } }

        private static ServerOptionsGUI O { get { return WorldSelectHud.Options; } }
        protected override bool ShouldShow { get { return WorldSelectHud.OptionsOpen; } }

        protected override void Build()
        {
            // The 700 height is provisional; BuildRows resizes the board to fit its content.
            Rect.sizeDelta = new Vector2(W, 700f);

            frame = UiUtil.NewRect("Frame", Rect); UiUtil.Stretch(frame);
            UiParts.Panel(frame);
            UiParts.Crest(frame);
            RoundBackdrop.Add(frame);
            UiParts.Title(frame, "World Modifiers", 32, 36);

            body = UiUtil.NewRect("Body", frame); UiUtil.Stretch(body);
        }

        protected override void ApplyTheme() { }

        // Keep the value readouts in step with their sliders and the tip in
        // step with the vanilla tooltip, so the board never shows stale text.
        protected override void Tick()
        {
            var o = O; if (o == null) return;

            // Only the two counts are compared, for example 5 KeyUI and 4 KeyButton give 5*31+4 =
            // 159, so a change that leaves both counts the same does not trigger a rebuild.
            int fingerprint = o.GetComponentsInChildren<KeyUI>(true).Length * 31
                     + o.GetComponentsInChildren<KeyButton>(true).Length;
            if (fingerprint != builtFor) { BuildRows(o); builtFor = fingerprint; }

            foreach (var (key, value) in sliderRows)
            {
                var slider = key.GetComponentInParent<Slider>();
                // The slider value, rounded, is used as an index into m_settings; with no slider
                // it falls back to 0.
                int i = slider != null ? Mathf.RoundToInt(slider.value) : 0;
                // The key's own name label wins, with markup stripped; otherwise the setting at
                // that index is localized, and an out-of-range index shows nothing.
                value.text = key.m_nameLabel != null ? Strip(key.m_nameLabel.text)
                           : key.m_settings != null && i >= 0 && i < key.m_settings.Count
                                 ? Localization.instance.Localize(key.m_settings[i].m_name) : "";
            }

            // The first KeySlider that has a tooltip label supplies the tip, and the tip is
            // blanked while that label is hidden.
            var tipKey = o.GetComponentsInChildren<KeySlider>(true)
                          .Select(k => k.m_toolTipLabel).FirstOrDefault(t => t != null);
            tip.text = tipKey != null && tipKey.gameObject.activeInHierarchy ? Strip(tipKey.text) : "";
        }

        // ---- board rows ---------------------------------------------------

        private void BuildRows(ServerOptionsGUI o)
        {
            // Clearing sliderRows too keeps Tick from writing to labels that are being destroyed.
            foreach (Transform c in body) Object.Destroy(c.gameObject);
            sliderRows.Clear();

            // A 36-unit margin on each side gives W2 = 708; y counts downward, starting below the
            // title.
            const float x = 36, W2 = W - 72;
            float y = -82;

            Section("Presets", y); y -= 30;
            var presets = o.GetComponentsInChildren<KeyButton>(true).Select(k => k.GetComponent<Button>())
                           .Where(b => b != null && b.name != "Default").ToList();
            // Three columns with 10-unit gaps: (708 - 20) / 3 ≈ 229.3 each.
            float pw = (W2 - 20) / 3;
            for (int i = 0; i < presets.Count; i++)
                Btn(presets[i], new Vector2(x + (i % 3) * (pw + 10), y - (i / 3) * 50), new Vector2(pw, 40));
            // For example, 4 presets take ceil(4/3) = 2 rows, so y drops by 100.
            y -= Mathf.CeilToInt(presets.Count / 3f) * 50;
            var defaults = o.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "Default");
            // Default is kept out of the grid and centred alone at an offset of (708 - 240) / 2 =
            // 234.
            if (defaults != null) { Btn(defaults, new Vector2(x + (W2 - 240) / 2, y), new Vector2(240, 40)); y -= 58; }

            Section("Customize", y); y -= 32;
            foreach (var key in o.GetComponentsInChildren<KeySlider>(true))
            {
                var slider = key.GetComponentInParent<Slider>();
                if (slider == null) continue;

                // The row name is the first non-empty text near the slider that is neither the
                // key's name or tooltip label nor inside the slider itself; key.name is the
                // fallback.
                var name = (slider.transform.parent != null ? slider.transform.parent : slider.transform).GetComponentsInChildren<TMP_Text>(true)
                    .FirstOrDefault(t => t != key.m_nameLabel && t != key.m_toolTipLabel
                    && !t.transform.IsChildOf(slider.transform) && !string.IsNullOrEmpty(t.text));
                UiParts.Place(UiParts.Label(body, name != null ? Strip(name.text) : key.name, 15, Theme.Text).rectTransform,
                    new Vector2(0, 1), new Vector2(x, y), new Vector2(190, RowH));

                var box = KitSlider.Create(body, () => slider);
                // A width of 708 - 350 = 358 fills the space between the 190-wide name, which
                // starts at x+200, and the 140-wide readout at x+568.
                UiParts.Place((RectTransform)box.transform, new Vector2(0, 1), new Vector2(x + 200, y - 5), new Vector2(W2 - 200 - 150, 24));
                Hover(box.gameObject, key);

                var value = UiParts.Label(body, "", 15, Theme.Accent, TextAnchor.MiddleRight);
                UiParts.Place(value.rectTransform, new Vector2(0, 1), new Vector2(x + W2 - 140, y), new Vector2(140, RowH));
                sliderRows.Add((key, value));

                y -= 40;
            }
            y -= 8;

            // Only toggles that are active at build time are shown.
            var toggles = o.GetComponentsInChildren<KeyToggle>(true)
                           .Where(k => k.GetComponentInParent<Toggle>() != null && k.gameObject.activeInHierarchy).ToList();
            float cw = W2 / 3f;
            for (int i = 0; i < toggles.Count; i++)
            {
                var key = toggles[i]; var vt = key.GetComponentInParent<Toggle>();
                if (vt == null) continue;
                var labelled = key.GetComponentInChildren<TMP_Text>(true);
                var row = KitToggle.Create(body,
                    labelled != null ? Strip(labelled.text) : key.name, () => vt);
                row.SwitchLeft = true;
                // Three columns of cw = 236, with each row 36 lower than the last.
                UiParts.Place((RectTransform)row.transform, new Vector2(0, 1), new Vector2(x + (i % 3) * cw, y - (i / 3) * 36), new Vector2(cw - 10, 28));
                Hover(row.gameObject, key);
            }
            y -= Mathf.CeilToInt(toggles.Count / 3f) * 36 + 10;

            tip = UiUtil.NewText("Tip", body, 13, Theme.Muted, TextAnchor.UpperLeft, Vector2.zero, true);
            UiParts.Place(tip.rectTransform, new Vector2(0, 1), new Vector2(x, y), new Vector2(W2, 40));
            tip.textWrappingMode = TextWrappingModes.Normal;
            y -= 52;

            var cancel = o.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "Cancel");
            var done = o.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "Done");
            // -y is the depth used by the rows, and the extra 76 holds the 40-high bottom buttons,
            // which sit 32 up from the bottom edge; for example, y = -600 gives a height of 676.
            float height = -y + 40 + 36;
            Rect.sizeDelta = new Vector2(W, height);

            // Cancel is anchored to the bottom-left corner and Done to the bottom-right, each 36
            // in from its side.
            if (cancel != null) BtnBottom(cancel, new Vector2(0, 0), new Vector2(36, 32));
            if (done != null) BtnBottom(done, new Vector2(1, 0), new Vector2(-36, 32));
        }

        private void Section(string text, float y)
        {
            var l = UiParts.Label(body, text.ToUpperInvariant(), 13, Theme.Accent);
            l.characterSpacing = 6;
            UiParts.Place(l.rectTransform, new Vector2(0, 1), new Vector2(36, y), new Vector2(W - 72, 20));
        }

        private void Btn(Button vb, Vector2 pos, Vector2 size)
        {
            var label = vb.GetComponentInChildren<TMP_Text>(true);
            // A click only reaches the vanilla onClick while that button is interactable, and the
            // Interactable closure also tests vb against null in Unity's sense.
            var rb = RuneButton.Create(body, Strip(label != null ? label.text : vb.name), size, () => { if (vb.interactable) vb.onClick.Invoke(); });
            rb.Interactable = () => vb != null && vb.interactable;
            UiParts.Place((RectTransform)rb.transform, new Vector2(0, 1), pos, size);
            var key = vb.GetComponent<KeyButton>();
            // Only buttons that carry a KeyButton get their hover forwarded.
            if (key != null) Hover(rb.gameObject, key);
        }

        private void BtnBottom(Button vb, Vector2 anchor, Vector2 pos)
        {
            var label = vb.GetComponentInChildren<TMP_Text>(true);
            // Bottom buttons have a fixed 200x40 size and forward no hover.
            var rb = RuneButton.Create(body, Strip(label != null ? label.text : vb.name), new Vector2(200, 40), () => { if (vb.interactable) vb.onClick.Invoke(); });
            rb.Interactable = () => vb != null && vb.interactable;
            UiParts.Place((RectTransform)rb.transform, anchor, pos, new Vector2(200, 40));
        }

        // The vanilla key owns the tooltip for its row; the kit control is our
        // own rendering of it, so it passes the pointer enter through to it.
        private static void Hover(GameObject ours, MonoBehaviour vanillaKey)
        {
            // If the key is not an IPointerEnterHandler, the cast gives null and the forwarder
            // does nothing.
            ours.AddComponent<HoverForward>().Target = vanillaKey as IPointerEnterHandler;
        }

        private static string Strip(string s)
        {
            // The lazy pattern removes each rich-text tag separately, for example "<b>Hard</b> "
            // becomes "Hard".
            return string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();
        }

        protected override void HideVanilla(bool on) { }
    }

    public class HoverForward : MonoBehaviour, IPointerEnterHandler
    {
        public IPointerEnterHandler Target;
        /// <summary>
        /// Exceptions thrown by the vanilla handler go to RhSafe.Swallowed instead of escaping the
        /// pointer event.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { try { if (Target != null) Target.OnPointerEnter(e); } catch (Exception ex) { RhSafe.Swallowed(ex); } }
    }
}
