/*
 * Replaces the pause menu and its logout and quit confirmations with themed text buttons, and each
 * one forwards its click to the vanilla button it copies. Each Tick shows either the entry list
 * (while vanilla's menu dialog is active) or the confirmation box, and hides both while the
 * options screen exists. Entries are rescanned every frame but rebuilt only when the set of
 * buttons, the save line or the theme changes. Answer buttons are rebuilt only when a different
 * dialog is shown. A focus sink keeps keyboard or pad selection off the hidden vanilla buttons,
 * and HideVanilla hides or restores the vanilla pieces by key.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RuneheimCore;

namespace CydaDor
{
    // The pause menu and its confirmation dialogs. The menu is a list of the same buttons vanilla
    // built, in the same order, with whatever the user has added or removed riding along, so mod
    // entries are kept.
    public class PauseMenuHud : UiElement
    {
        const float BtnW = 360f;
        const float BtnH = 50f;

        /// <summary>
        /// Each vanilla entry paired with its copy, in display order. SyncEntries compares the
        /// sources index by index to detect changes.
        /// </summary>
        readonly List<(Button src, RuneButton dst)> entries = new List<(Button, RuneButton)>();
        /// <summary>
        /// Same pairing for the buttons of the confirmation dialog currently shown.
        /// </summary>
        readonly List<(Button src, RuneButton dst)> answers = new List<(Button, RuneButton)>();
        /// <summary>
        /// Reused each frame to hold the vanilla entries that qualify, without allocating a new
        /// list.
        /// </summary>
        readonly List<Button> scan = new List<Button>();
        /// <summary>
        /// PovTheme.Active as it was at the last rebuild, so switching theme forces a rebuild.
        /// </summary>
        bool builtPov;

        RectTransform list;
        RectTransform confirm;
        TMP_Text lastSave;
        TMP_Text question;
        /// <summary>
        /// The dialog whose answers are built. It is cleared while the list shows, so reopening the
        /// same confirmation builds fresh answers.
        /// </summary>
        Transform openDialog;

        // Holds the selection while the menu is up, so the vanilla buttons behind it do not take focus.
        GameObject sink;

        public override string Title => "Pause menu";
        static float Gap => 2f;
        static Menu M => Menu.instance;

        protected override bool ShouldShow
        {
            get
            {
                var m = M;
                // Needs the menu root active and at least one of the three dialogs active.
                if (m == null || m.m_root == null || !m.m_root.gameObject.activeInHierarchy) return false;
                return Active(m.m_menuDialog) || Active(m.m_logoutDialog) || Active(m.m_quitDialog);
            }
        }

        static bool Active(Transform t) => t != null && t.gameObject.activeInHierarchy;

        protected override void Build()
        {
            // The height here is a starting value. RebuildEntries sets the list's real height.
            Rect.sizeDelta = new Vector2(BtnW, 400f);
            list = UiUtil.NewRect("Entries", Rect);
            list.anchorMin = list.anchorMax = list.pivot = new Vector2(0.5f, 0.5f);

            // Sits inside the list; RebuildEntries places it under the save button.
            lastSave = UiParts.Label(list, "", 15, UiStyle.Rest, TextAnchor.MiddleCenter);
            lastSave.alignment = TextAlignmentOptions.Midline;

            confirm = UiUtil.NewRect("Confirm", Rect);
            confirm.anchorMin = confirm.anchorMax = confirm.pivot = new Vector2(0.5f, 0.5f);
            // The question fills the upper half (anchors y 0.5 to 1), and the answers are placed
            // along the bottom edge.
            confirm.sizeDelta = new Vector2(520f, 140f);
            question = UiUtil.NewText("Question", confirm, 30, UiStyle.Rest, TextAnchor.MiddleCenter);
            var qt = question.rectTransform;
            qt.anchorMin = new Vector2(0f, 0.5f);
            qt.anchorMax = Vector2.one;
            qt.offsetMax = qt.offsetMin = Vector2.zero;
            question.alignment = TextAlignmentOptions.Midline;

            // Back works while focus is inside the menu, which is where it sits once it opens.
            Pad.Add(list, () => Menu.IsVisible() && list != null && list.gameObject.activeInHierarchy,
                () => { if (Menu.instance != null && Menu.IsVisible()) Menu.instance.Hide(); });
            // Registered with no back action, so Back does nothing special on the confirmation
            // box.
            Pad.Add(confirm, () => Menu.IsVisible() && confirm != null && confirm.gameObject.activeInHierarchy, null);
            Pad.HintsAbove(list);
            Pad.HintsAbove(confirm);
        }

        protected override void ApplyTheme() { }

        void HoldFocus()
        {
            var es = EventSystem.current;
            if (es == null) return;
            // Creates the sink once, as an empty child of this element, so it is active only while
            // the element is.
            if (sink == null)
            {
                sink = new GameObject("rhui_PauseFocusSink", typeof(RectTransform));
                sink.transform.SetParent(Rect, false);
            }
            if (!sink.activeInHierarchy) return;
            if (es.currentSelectedGameObject == sink) return;

            // Leave focus alone while it is already on one of this menu's own controls.
            var sel = es.currentSelectedGameObject;
            // IsChildOf is also true for Rect itself, so selection on any part of this menu is
            // left in place.
            if (sel != null && sel.transform.IsChildOf(Rect)) return;

            // Otherwise selection moves onto the empty sink, taking it away from vanilla's hidden
            // buttons.
            es.SetSelectedGameObject(sink);
        }

        void ReleaseFocus()
        {
            var es = EventSystem.current;
            // Clears selection only if the sink still holds it, leaving any selection made
            // elsewhere alone.
            if (es != null && sink != null && es.currentSelectedGameObject == sink) es.SetSelectedGameObject(null);
        }

        protected override void Tick()
        {
            var m = M;
            bool dlg = Active(m.m_menuDialog);
            // The options screen is up above this menu, so hide rather than float over it and take
            // input that belongs to the options. The next refresh brings it back.
            bool overOptions = Settings.instance != null;
            // Skipped while options are up, so the options screen keeps its selection.
            if (!overOptions) HoldFocus();
            list.gameObject.SetActive(dlg && !overOptions);
            confirm.gameObject.SetActive(!dlg && !overOptions);
            if (overOptions) return;

            if (dlg)
            {
                // Reset so that the next confirmation shown, even the same one, rebuilds its
                // answers.
                openDialog = null;
                SyncEntries(m);
                PovMenuFrame.Ensure(list, "Menu");
            }
            else
            {
                // Uses the logout dialog when it is active and the quit dialog otherwise.
                SyncConfirm(Active(m.m_logoutDialog) ? m.m_logoutDialog : m.m_quitDialog);
                PovMenuFrame.Ensure(confirm, "");
            }
        }

        void SyncEntries(Menu m)
        {
            scan.Clear();
            if (m.menuEntriesParent != null)
                foreach (Transform t in m.menuEntriesParent)
                {
                    var b = t.GetComponent<Button>();
                    // Only buttons whose own GameObject is activeSelf and that carry a TMP text,
                    // even an inactive one, are copied.
                    if (b == null || !t.gameObject.activeSelf) continue;
                    if (b.GetComponentInChildren<TMP_Text>(true) == null) continue;
                    scan.Add(b);
                }

            // Vanilla's last-save line, shown only while it is active and has text.
            var ls = m.lastSaveText;
            bool showSave = ls != null && ls.gameObject.activeSelf && !string.IsNullOrEmpty(ls.text);

            // The entries are rebuilt whenever the buttons, the save line or the theme change.
            bool same = scan.Count == entries.Count && showSave == lastSave.gameObject.activeSelf && builtPov == PovTheme.Active;
            // Rebuilds if any index holds a different button, so reordering counts as a change
            // even when the count is the same.
            for (int i = 0; same && i < scan.Count; i++) same = scan[i] == entries[i].src;
            lastSave.gameObject.SetActive(showSave);
            if (!same) RebuildEntries(m, showSave);

            // Labels are refreshed every frame, so text that vanilla changes later shows without a
            // rebuild.
            foreach (var (src, dst) in entries)
            {
                var t = src.GetComponentInChildren<TMP_Text>(true);
                if (t != null) dst.SetText(Strip(t.text));
            }
            if (showSave) lastSave.text = Strip(ls.text);
        }

        void RebuildEntries(Menu m, bool showSave)
        {
            // Unity's null check skips copies that are already destroyed.
            foreach (var e in entries) if (e.dst) UnityEngine.Object.Destroy(e.dst.gameObject);
            entries.Clear();
            builtPov = PovTheme.Active;

            // Running offset down from the top of the list; each entry adds BtnH + Gap = 52 px.
            float y = 0f;
            foreach (var src in scan)
            {
                var t = src.GetComponentInChildren<TMP_Text>(true);
                string label = Strip(t != null ? t.text : src.name);
                var btn = RuneButton.Create(list, label, new Vector2(BtnW, BtnH), () =>
                {
                    // src is a fresh variable on each loop pass, so each copy clicks its own
                    // vanilla button, and only while it is interactable.
                    if (src != null && src.interactable) src.onClick.Invoke();
                });
                btn.Interactable = () => src != null && src.interactable;
                btn.TextOnly = true;
                btn.ForceClean = true;
                btn.SetHeading();
                btn.SetFontSize(28f);
                UiParts.Place((RectTransform)btn.transform, new Vector2(0.5f, 1f), new Vector2(0f, -y), new Vector2(BtnW, BtnH));
                entries.Add((src, btn));
                y += BtnH + Gap;
                // Under the save button, where vanilla prints it.
                if (src == m.m_saveButton && showSave)
                {
                    // Placed 4 px up into the gap below the save button, with 22 px added to the
                    // running offset.
                    UiParts.Place(lastSave.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -y + 4f), new Vector2(BtnW, 20f));
                    y += 22f;
                }
            }
            // Drops the last trailing gap. For example, three entries give y = 156 and a height of
            // 154. No entries gives y = 0, which is clamped to 50.
            list.sizeDelta = new Vector2(BtnW, Mathf.Max(BtnH, y - Gap));
        }

        void SyncConfirm(Transform dialog)
        {
            if (dialog != openDialog)
            {
                openDialog = dialog;
                foreach (var e in answers) if (e.dst) UnityEngine.Object.Destroy(e.dst.gameObject);
                answers.Clear();

                var srcs = new List<Button>();
                // Only active buttons with a text are taken, in hierarchy order.
                foreach (var b in dialog.GetComponentsInChildren<Button>(false))
                {
                    if (b.GetComponentInChildren<TMP_Text>(true) == null) continue;
                    srcs.Add(b);
                }
                // x0 is the centre of the first button in a row n*160 + (n-1)*40 wide, stepping
                // 200 px. For two buttons: -(320+40)/2 + 80 = -100, so they sit at -100 and 100. A
                // single button sits at 0.
                float x0 = -(srcs.Count * 160f + (srcs.Count - 1) * 40f) / 2f + 80f;
                for (int i = 0; i < srcs.Count; i++)
                {
                    var src = srcs[i];
                    var t = src.GetComponentInChildren<TMP_Text>(true);
                    var btn = RuneButton.Create(confirm, Strip(t != null ? t.text : src.name), new Vector2(160f, BtnH), () =>
                    {
                        if (src != null && src.interactable) src.onClick.Invoke();
                    });
                    btn.Interactable = () => src != null && src.interactable;
                    btn.TextOnly = true;
                    btn.ForceClean = true;
                    btn.SetHeading();
                    btn.SetFontSize(28f);
                    UiParts.Place((RectTransform)btn.transform, new Vector2(0.5f, 0f), new Vector2(x0 + i * 200f, 0f), new Vector2(160f, BtnH));
                    answers.Add((src, btn));
                }
            }

            // Runs every frame: the question is the first active, non-empty text that is not
            // inside a button.
            foreach (var tx in dialog.GetComponentsInChildren<TMP_Text>(false))
            {
                if (tx.GetComponentInParent<Button>() != null) continue;
                if (string.IsNullOrEmpty(tx.text)) continue;
                question.text = Strip(tx.text);
                break;
            }
            // Sets the heading font once fonts are loaded, and only if it is not already set.
            if (Fonts.Ready && Fonts.Heading != null && question.font != Fonts.Heading) question.font = Fonts.Heading;
        }

        /// <summary>
        /// Removes rich-text tags with a lazy match and trims the result. For example,
        /// "&lt;b&gt;Save&lt;/b&gt; " becomes "Save". Null or empty input gives "".
        /// </summary>
        static string Strip(string s) => string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();

        protected override void HideVanilla(bool on)
        {
            var m = M;
            // Hides the pieces only when turning on and the menu exists. Every other case takes
            // the restore branch.
            if (on && m != null)
            {
                VanillaHider.Hide("Vanilla pause entries", () => m.menuEntriesParent);
                VanillaHider.Hide("Vanilla pause ornament", () => m.m_menuDialog != null
                    ? m.m_menuDialog.Find("ornament") as RectTransform : null);
                VanillaHider.Hide("Vanilla logout box", () => m.m_logoutDialog != null
                    ? m.m_logoutDialog.Find("dialog") as RectTransform : null);
                VanillaHider.Hide("Vanilla quit box", () => m.m_quitDialog != null
                    ? m.m_quitDialog.Find("dialog") as RectTransform : null);
            }
            else
            {
                // Lets go of the sink first, so selection is not left on an object that is about
                // to hide.
                ReleaseFocus();
                // "Vanilla " + k must rebuild exactly the keys passed to Hide above, or those
                // pieces stay hidden.
                foreach (var k in new[] { "pause entries", "pause ornament", "logout box", "quit box" })
                    VanillaHider.Restore("Vanilla " + k);
            }
        }
    }
}
