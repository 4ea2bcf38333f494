/*
 * Each frame, adds a "Runeheim" tab just right of the last visible tab in the game's settings tab
 * row and keeps its size, position, font and gamepad badge in line with that tab. The same loop
 * hides the vanilla settings and pause menu while the Runeheim page is open, and hides the HUD and
 * minimap while the style asks for it. MakeRoom narrows the tab row to make space and saves the
 * values it changed, restoring them when the row or the PoV theme changes and on destroy. The
 * Harmony prefix runs before TabHandler.Update and turns bumper presses past either end of the row
 * into opening or closing the embedded panel. Both classes coordinate through the static
 * open/controller flags on SettingsWindow.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    public class RuneheimSettingsTab : MonoBehaviour
    {
        /// <summary>
        /// Our tab button, rebuilt whenever the parent it should sit under changes.
        /// </summary>
        private RuneButton tab;
        /// <summary>
        /// The vanilla label whose style the tab last copied, so the copy runs once per label
        /// rather than every frame.
        /// </summary>
        private TMP_Text matched;
        /// <summary>
        /// The vanilla KeyHint badge on the last tab, hidden while rbCopy stands in for it on our
        /// tab.
        /// </summary>
        private Transform rbHint;
        private GameObject rbCopy;
        /// <summary>
        /// Reused corner buffer for GetWorldCorners, so LateUpdate allocates no array each frame.
        /// </summary>
        private readonly Vector3[] c = new Vector3[4];

        /// <summary>
        /// Width taken off the row's sizeDelta.x to leave space for our tab.
        /// </summary>
        private const float Room = 176f;
        /// <summary>
        /// The row currently narrowed, and the size, position, spacing and theme flag it had
        /// before, used to restore it.
        /// </summary>
        private RectTransform row;
        private Vector2 rowSize, rowPos;
        private HorizontalOrVerticalLayoutGroup rowLayout;
        private float rowSpacing;
        private bool rowPov;

        // What the PoV theme does to the row, and is undone when the theme turns off: wider tab
        // margins, a wider gap between the tabs, and the row lifted.
        private const float ThemeTabMargin = 18f, ThemeTabGap = 10f, ThemeTabLift = 7f;
        /// <summary>
        /// Title lifted under the PoV theme, with its position before the lift.
        /// </summary>
        private RectTransform title;
        private Vector2 titlePos;
        private const float TitleLift = 14f;

        /// <summary>
        /// Takes room for ours off the row's width, or gives it back. Under the PoV theme it also
        /// widens the gaps between the tabs and the labels' margins, and lifts the row and the title.
        /// </summary>
        private void MakeRoom(RectTransform want)
        {
            bool pov = PovTheme.Active;

            // A different row, or the theme toggled since the snapshot, restores the old row
            // first, so the next steps snapshot unmodified values.
            if (row != null && (row != want || rowPov != pov))
            {
                row.sizeDelta = rowSize;
                row.anchoredPosition = rowPos;
                if (rowLayout != null) rowLayout.spacing = rowSpacing;
                if (title != null) title.anchoredPosition = titlePos;
                row = null;
                title = null;
            }
            // The same row with the same theme was already adjusted, so repeated frames are a
            // no-op.
            if (want == null || row == want) return;

            row = want;
            rowSize = want.sizeDelta;
            rowPos = want.anchoredPosition;
            rowPov = pov;
            // Shrinking and shifting by Room times pivot.x keeps the left edge fixed: with pivot
            // 0.5 and Room 176, the width drops by 176 and the centre moves 88 left, so only the
            // right end frees 176.
            want.sizeDelta = rowSize - new Vector2(Room, 0f);
            want.anchoredPosition = rowPos + new Vector2(-Room * want.pivot.x, pov ? ThemeTabLift : 0f);

            rowLayout = want.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (rowLayout != null)
            {
                rowSpacing = rowLayout.spacing;
                // Max only ever widens the gap: spacing 4 becomes 10, spacing 15 stays 15.
                if (pov) rowLayout.spacing = Mathf.Max(rowSpacing, ThemeTabGap);
            }
            else if (pov)
            {
                Plugin.Log.LogWarning("Settings tabs: no layout group on " + want.name
                    + ", the gaps between them can't be widened");
            }

            // Labels don't wrap, shrink to fit, and fill the button they sit directly under.
            foreach (TMP_Text t in want.GetComponentsInChildren<TMP_Text>(true))
            {
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.enableAutoSizing = true;
                // Auto-size may shrink a label to 60% of its current size, e.g. 24 down to 14.4,
                // but never grow it.
                t.fontSizeMax = t.fontSize;
                t.fontSizeMin = t.fontSize * 0.6f;
                t.margin = pov ? new Vector4(ThemeTabMargin, 0, ThemeTabMargin, 0) : Vector4.zero;
                RectTransform l = t.rectTransform;
                Button btn = t.GetComponentInParent<Button>();
                // Only labels whose direct parent is the button are stretched across it; deeper
                // labels keep their own rects.
                if (btn != null && l.parent == btn.transform)
                {
                    l.anchorMin = Vector2.zero;
                    l.anchorMax = Vector2.one;
                    l.offsetMin = l.offsetMax = Vector2.zero;
                }
            }

            // The title: the row's sibling with the largest text.
            if (pov && want.parent != null) foreach (Transform ch in want.parent)
            {
                TMP_Text tt = ch.GetComponent<TMP_Text>();
                // Keeps the sibling with the largest font size; because of <=, a tie keeps the
                // earlier sibling.
                if (tt == null || ch == want || title != null && tt.fontSize <= title.GetComponent<TMP_Text>().fontSize) continue;
                title = (RectTransform)ch;
            }
            // The title is only found under the theme, since the restore above nulls it and the
            // search runs only when pov is set.
            if (title != null)
            {
                titlePos = title.anchoredPosition;
                title.anchoredPosition = titlePos + new Vector2(0f, TitleLift);
            }
        }

        private void Start()
        {
            // Fills the parent so the tab can sit anywhere in it when no in-game settings panel is
            // the parent.
            UiUtil.Stretch((RectTransform)transform, 0f);
        }

        private void LateUpdate()
        {
            Settings s = Settings.instance;
            // The settings count as shown only while the plugin is enabled and the Settings object
            // is active.
            bool settingsShown = Plugin.Enabled.Value && s != null && s.gameObject.activeInHierarchy;
            bool ours = settingsShown && SettingsWindow.IsOpen;
            // An embedded panel cannot stay open once the settings are gone.
            if (!settingsShown && SettingsWindow.EmbeddedOpen) SettingsWindow.CloseEmbedded();
            // No FejdStartup instance means we are past the start menu.
            bool inGame = FejdStartup.instance == null;

            if (ours)
            {
                // The lambda supplies the rect to hide, resolved by VanillaHider.
                VanillaHider.Hide("Vanilla settings (Runeheim page open)", () => s.transform as RectTransform);
                if (inGame && Menu.instance != null)
                    VanillaHider.Hide("Vanilla pause menu (Runeheim page open)",
                        () => Menu.instance.m_menuDialog as RectTransform);
            }
            else
            {
                VanillaHider.Restore("Vanilla settings (Runeheim page open)");
                VanillaHider.Restore("Vanilla pause menu (Runeheim page open)");
            }

            // The vanilla HUD and minimap are hidden while the style asks for it, and restored otherwise.
            if (Plugin.Enabled.Value && UiStyle.HudAway)
            {
                VanillaHider.Hide("Vanilla HUD (settings open)",
                    () => Hud.instance != null && Hud.instance.m_rootObject != null
                        ? Hud.instance.m_rootObject.transform as RectTransform : null);
                VanillaHider.Hide("Vanilla minimap (settings open)",
                    () => Minimap.instance != null && Minimap.instance.m_smallRoot != null
                        ? Minimap.instance.m_smallRoot.transform as RectTransform : null);
            }
            else
            {
                VanillaHider.Restore("Vanilla HUD (settings open)");
                VanillaHider.Restore("Vanilla minimap (settings open)");
            }

            // The PoV HUD piece steps aside while the in-game settings or map cover style is on.
            if (PovBridge.Present) PovHudPiece.StepAside(Plugin.Enabled.Value && (UiStyle.InGameSettings || UiStyle.MapCovers));

            // Checked before placing the tab, so a switch to or from the controller tab takes
            // effect in this frame.
            TabHandler th = settingsShown ? s.GetComponentInChildren<TabHandler>() : null;
            ControllerTab(s, th);

            // The last visible tab, which ours sits beside.
            Button last = null;
            if (th != null)
                foreach (TabHandler.Tab t in th.m_tabs)
                    if (t.m_button != null && t.m_button.gameObject.activeInHierarchy) last = t.m_button;

            // Our tab shows only beside a visible vanilla tab and not while our own page covers
            // the settings.
            bool wanted = settingsShown && !ours && last != null && last.gameObject.activeInHierarchy;
            // The row is narrowed only under CleanHud; otherwise null restores any row taken
            // earlier.
            MakeRoom(wanted && UiStyle.CleanHud ? last.transform.parent as RectTransform : null);
            // In game the tab goes under the settings "Panel" child, or the settings root if there
            // is none; on the start screen it goes under this object.
            RectTransform parent = inGame && s != null
                ? (s.transform.Find("Panel") as RectTransform ?? (RectTransform)s.transform)
                : (RectTransform)transform;
            if (tab == null || tab.transform.parent != parent)
            {
                // With nothing to show, an existing tab under another parent is just hidden, and
                // no new one is made.
                if (!wanted)
                {
                    if (tab != null) tab.gameObject.SetActive(false);
                    PutRbHintBack();
                    return;
                }
                if (tab != null) Destroy(tab.gameObject);
                // The size given here is overwritten below from the last tab's rect.
                tab = RuneButton.Create(parent, "Runeheim", new Vector2(160f, 40f), () => SettingsWindow.OpenEmbedded(Settings.instance), false);
                tab.ForceClean = Plugin.CleanMenus.Value;
                // Highlighted only for a panel opened normally, not one opened in controller mode.
                tab.Selected = () => SettingsWindow.EmbeddedOpen && !SettingsWindow.EmbeddedController;
                matched = null; // the new tab hasn't matched any label yet
            }
            if (tab.gameObject.activeSelf != wanted) tab.gameObject.SetActive(wanted);
            if (!wanted)
            {
                PutRbHintBack();
                return;
            }

            // Just right of the last tab, as tall as it and at least 140 wide.
            ((RectTransform)last.transform).GetWorldCorners(c);
            // Corners 0 and 2 are bottom-left and top-right, converted into the parent's local
            // space.
            Vector2 lo = parent.InverseTransformPoint(c[0]), hi = parent.InverseTransformPoint(c[2]);
            float height = Mathf.Abs(hi.y - lo.y);
            // The gap is 40% of the height but at least 12: height 40 gives 16, height 20 gives
            // 12.
            float gap = Mathf.Max(12f, height * 0.4f);
            RectTransform rt = (RectTransform)tab.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(Mathf.Max(140f, Mathf.Abs(hi.x - lo.x)), height);
            // With a centre anchor and a left-middle pivot, subtracting rect.center turns a local
            // point into an anchor offset: a last tab spanning x 100 to 260 puts our left edge at
            // 276, width 160.
            rt.anchoredPosition = new Vector2(Mathf.Max(lo.x, hi.x) + gap, (lo.y + hi.y) * 0.5f) - parent.rect.center;

            TMP_Text mt = last.GetComponentInChildren<TMP_Text>();
            if (mt != null && mt != matched)
            {
                tab.MatchText(mt);
                // Compensates for differing world scales: a 20pt label at scale 1 becomes 40pt on
                // a tab at scale 0.5.
                tab.SetFontSize(mt.fontSize * (mt.transform.lossyScale.y
                    / Mathf.Max(0.00001f, tab.transform.lossyScale.y)));
                matched = mt;
            }
            // Last sibling so it draws above the other children.
            tab.transform.SetAsLastSibling();
            MoveRbHint(s, th, last, rt);
        }

        /// <summary>
        /// Puts a copy of the last tab's KeyHint badge on ours, at the same offset from the top right
        /// corner, and hides the original.
        /// </summary>
        private void MoveRbHint(Settings s, TabHandler th, Button last, RectTransform ours)
        {
            try
            {
                // The last tab changed, so the old badge is restored before looking on the new
                // one.
                if (rbHint != null && rbHint.parent != last.transform) PutRbHintBack();
                if (rbHint == null) rbHint = last.transform.Find("KeyHint");
                if (rbHint == null) return;

                if (rbCopy == null || rbCopy.transform.parent != ours)
                {
                    if (rbCopy != null) Destroy(rbCopy);
                    // worldPositionStays keeps the copy's world size while it is reparented onto
                    // our tab.
                    rbCopy = Instantiate(rbHint.gameObject, ours, true);
                    rbCopy.name = "rhui_RbHint";
                }
                VanillaHider.Hide("Settings RB badge", () => rbHint as RectTransform);
                // The copy follows the original's active state, which the game may toggle.
                if (rbCopy.activeSelf != rbHint.gameObject.activeSelf)
                    rbCopy.SetActive(rbHint.gameObject.activeSelf);

                Vector3[] a = new Vector3[4], b = new Vector3[4];
                ((RectTransform)last.transform).GetWorldCorners(a);
                ours.GetWorldCorners(b);
                // Moves the copy by the shift between the two tabs' top-right corners, so it keeps
                // the original's offset from that corner.
                rbCopy.transform.position = rbHint.position + (b[2] - a[2]);
                rbCopy.transform.SetAsLastSibling();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settings RB badge: " + e.Message);
                // Dropping the reference makes the next frame look the badge up again.
                rbHint = null;
            }
        }

        /// <summary>Shows the vanilla badge again and hides our copy.</summary>
        private void PutRbHintBack()
        {
            // Restore is only asked for when a badge was hidden.
            if (rbHint != null) VanillaHider.Restore("Settings RB badge");
            rbHint = null;
            if (rbCopy != null) rbCopy.SetActive(false);
        }

        private void OnDestroy()
        {
            // null makes MakeRoom restore the row and title without taking a new one.
            MakeRoom(null); // gives the row and the title back
            VanillaHider.Restore("Vanilla settings (Runeheim page open)");
            VanillaHider.Restore("Vanilla pause menu (Runeheim page open)");
            VanillaHider.Restore("Vanilla HUD (settings open)");
            VanillaHider.Restore("Vanilla minimap (settings open)");
            if (PovBridge.Present) PovHudPiece.StepAside(false);
            // A tab under this object goes with it; one under the settings panel must be destroyed
            // explicitly.
            if (tab != null && tab.transform.parent != transform)
                Destroy(tab.gameObject);
        }

        /// <summary>
        /// On the controller tab, opens the embedded panel in controller mode; off it, closes an
        /// embedded panel that was opened that way.
        /// </summary>
        private static void ControllerTab(Settings s, TabHandler th)
        {
            if (s == null || th == null || !Plugin.Enabled.Value) return;
            // An active index outside the tab list is ignored.
            int i = th.GetActiveTab();
            if (i < 0 || i >= th.m_tabs.Count) return;
            bool mine = IsControllerTab(th.m_tabs[i]);
            // Opening in controller mode here is what lets the off-tab branch close only panels
            // opened this way.
            if (mine && !SettingsWindow.EmbeddedOpen) SettingsWindow.OpenEmbedded(s, true);
            else if (!mine && SettingsWindow.EmbeddedController) SettingsWindow.CloseEmbedded();
        }

        /// <summary>A controller tab, by its page's name or its label.</summary>
        private static bool IsControllerTab(TabHandler.Tab t)
        {
            if (t == null || t.m_button == null) return false;
            // Missing page or label become empty strings, and matching is case-insensitive on
            // "gamepad" or "controller".
            string page = t.m_page != null ? t.m_page.name.ToLowerInvariant() : "";
            TMP_Text mt = t.m_button.GetComponentInChildren<TMP_Text>(true);
            string lbl = mt != null ? mt.text.ToLowerInvariant() : "";
            return page.Contains("gamepad") || page.Contains("controller")
                || lbl.Contains("controller") || lbl.Contains("gamepad");
        }
    }

    /// <summary>Pad navigation past the ends of the settings tab row: RB off the last tab or LB off the
    /// first opens the embedded panel; either bumper while it is open closes it and lands on the last
    /// or first tab.</summary>
    [HarmonyPatch(typeof(TabHandler), "Update")]
    internal static class RuneheimSettingsTabPad
    {
        /// <summary>Reused, and emptied in place.</summary>
        private static readonly List<int> shown = new List<int>();

        /// <summary>
        /// Runs before TabHandler.Update, so a consumed bumper press never reaches the vanilla tab
        /// switching.
        /// </summary>
        private static void Prefix(TabHandler __instance)
        {
            try
            {
                if (!Plugin.Enabled.Value || __instance == null || !__instance.m_gamepadInput) return;
                Settings s = Settings.instance;
                if (s == null || !s.gameObject.activeInHierarchy
                    || __instance.GetComponentInParent<Settings>() != s) return;
                if (UnifiedPopup.IsVisible()) return;
                bool left = !string.IsNullOrEmpty(__instance.m_gamepadNavigateLeft)
                    && ZInput.GetButtonDown(__instance.m_gamepadNavigateLeft);
                // If both bumpers are pressed, left wins.
                bool right = !left && !string.IsNullOrEmpty(__instance.m_gamepadNavigateRight)
                    && ZInput.GetButtonDown(__instance.m_gamepadNavigateRight);
                if (!left && !right) return;

                // Indices of visible tabs only, so hidden tabs don't count as ends of the row.
                shown.Clear();
                for (int i = 0; i < __instance.m_tabs.Count; i++)
                {
                    Button b = __instance.m_tabs[i].m_button;
                    if (b != null && b.gameObject.activeInHierarchy) shown.Add(i);
                }
                if (shown.Count == 0) return;
                int first = shown[0], last = shown[shown.Count - 1];
                int active = __instance.GetActiveTab();

                // While our page is open, LB lands on the last tab (the one beside ours) and RB
                // wraps to the first.
                if (SettingsWindow.EmbeddedOpen && !SettingsWindow.EmbeddedController)
                {
                    Use(__instance, left);
                    SettingsWindow.CloseEmbedded();
                    __instance.SetActiveTab(left ? last : first, false, true);
                    return;
                }

                if ((right && active == last) || (left && active == first))
                {
                    // Only a press past the end of the row opens our page; others go on to vanilla
                    // handling.
                    Use(__instance, left);
                    SettingsWindow.OpenEmbedded(s);
                    EventSystem es = EventSystem.current;
                    // Clearing the selection keeps a vanilla control from staying focused under
                    // our panel.
                    if (es != null) es.SetSelectedGameObject(null);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settings tabs (controller): " + e.Message);
            }
        }

        /// <summary>Clears the bumper's state once it has been acted on.</summary>
        private static void Use(TabHandler th, bool left)
        {
            // Resetting the status makes TabHandler.Update, which runs after this prefix, not see
            // the same press.
            ZInput.ResetButtonStatus(left ? th.m_gamepadNavigateLeft : th.m_gamepadNavigateRight);
        }
    }
}
