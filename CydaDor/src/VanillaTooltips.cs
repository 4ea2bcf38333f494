/*
 * Hides the game's own tooltips by setting their CanvasGroup alpha to zero, then shows their
 * localized topic and text through UiTooltip.Show. The tooltips' private static fields are read by
 * reflection. Each LateUpdate first checks the settings-screen tooltip type, which may be absent,
 * and otherwise falls back to UITooltip's current tooltip. Two Harmony postfixes on
 * UITooltip.LateUpdate also run: one hides the tooltip object, and the other places tooltips that
 * PovOwns accepts at the pointer and keeps them invisible until their size stops changing.
 * hiddenGroup is the state that Unhide later restores.
 */
using HarmonyLib;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
    public class VanillaTooltips : MonoBehaviour {
        /// <summary>
        /// Getters for UITooltip's static m_current and m_tooltip. If invoking them throws inside
        /// LateUpdate, that frame is skipped.
        /// </summary>
        static readonly AccessTools.FieldRef<UITooltip> Current =
            RhSafe.StaticFieldRef<UITooltip>(typeof(UITooltip), "m_current");
        static readonly AccessTools.FieldRef<GameObject> Tip =
            RhSafe.StaticFieldRef<GameObject>(typeof(UITooltip), "m_tooltip");

        /// <summary>
        /// Resolved by name. If the type is missing, every St field stays null and SettingsTip
        /// returns false.
        /// </summary>
        static readonly Type StType = AccessTools.TypeByName("Valheim.SettingsGui.SettingsTooltip");
        static readonly FieldInfo StCur = StType != null ? AccessTools.Field(StType, "s_current") : null;
        static readonly FieldInfo StTip = StType != null ? AccessTools.Field(StType, "m_tooltip") : null;
        static readonly FieldInfo StShown = StType != null ? AccessTools.Field(StType, "m_shown") : null;
        static readonly FieldInfo StTopic = StType != null ? AccessTools.Field(StType, "m_topicId") : null;
        static readonly FieldInfo StText = StType != null ? AccessTools.Field(StType, "m_textId") : null;

        /// <summary>
        /// Skinning also needs the mouse to be active, so with any other input the native tooltips
        /// stay as drawn.
        /// </summary>
        static bool On { get { return Plugin.Enabled.Value && Plugin.SkinTooltips.Value && ZInput.IsMouseActive(); } }

        /// <summary>
        /// The CanvasGroup this component most recently set to alpha 0. Unhide restores its alpha
        /// and raycast blocking.
        /// </summary>
        private CanvasGroup hiddenGroup;

        /// <summary>
        /// Returns true while a settings tooltip is visible, which makes LateUpdate skip the
        /// UITooltip path for that frame.
        /// </summary>
        private bool SettingsTip() {
            if (StCur == null || StTip == null || StShown == null) return false;
            Component c = StCur.GetValue(null) as Component;
            if (c == null || !(bool)StShown.GetValue(c)) return false;
            GameObject tip = StTip.GetValue(c) as GameObject;
            if (tip == null || !tip.activeInHierarchy) return false;
            if (!Plugin.Enabled.Value) { Unhide(); return true; }
            // The mod is on but skinning is off or the mouse is inactive. If the tooltip's
            // Background image has been disabled, it is re-enabled with no sprite and a
            // near-opaque dark colour.
            if (!On) {
                Unhide();
                Image bg = tip.transform.Find("Background")?.GetComponent<Image>();
                if (bg != null && !bg.enabled) {
                    bg.sprite = null;
                    bg.color = new Color(0.07f, 0.07f, 0.09f, 0.96f);
                    bg.enabled = true;
                }
                return true;
            }
            // Alpha 0 keeps the tooltip laid out but invisible. Turning off blocksRaycasts stops
            // it from catching the pointer.
            CanvasGroup group = tip.GetComponent<CanvasGroup>() ?? tip.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            hiddenGroup = group;
            string topic = Localization.instance.Localize((StTopic?.GetValue(c) as string) ?? "");
            string text = Localization.instance.Localize((StText?.GetValue(c) as string) ?? "");
            // An empty topic and body still count as handled, so the native tooltip stays hidden
            // and nothing replaces it.
            if (string.IsNullOrEmpty(topic) && string.IsNullOrEmpty(text)) return true;
            UiTooltip.Show(topic, text);
            return true;
        }

        private void LateUpdate() {
            // Errors on the settings path are passed to Swallowed, and the UITooltip path runs
            // instead.
            try { if (SettingsTip()) return; } catch (Exception e) { RhSafe.Swallowed(e); }
            GameObject t = null; UITooltip cur = null;
            try { t = Tip.Invoke(); cur = Current.Invoke(); } catch { return; }
            Transform panel = InventoryGui.instance != null ? InventoryGui.instance.m_infoPanel : null;
            // If the current tooltip sits under InventoryGui's info panel while the shared tooltip
            // object is inactive, the object is switched on so the checks below treat it as
            // showing.
            if (t != null && cur != null && !t.activeSelf && On && panel != null && cur.transform.IsChildOf(panel)) t.SetActive(true);
            // Any failed condition restores the last hidden group. Tooltips that PovOwns accepts
            // are left to SettlePovTip.
            if (t == null || cur == null || !t.activeSelf || !On || PovOwns(cur)) { Unhide(); return; }
            CanvasGroup group = t.GetComponent<CanvasGroup>() ?? t.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            hiddenGroup = group;
            string topicText = Localization.instance.Localize(cur.m_topic ?? "");
            string bodyText = Localization.instance.Localize(cur.m_text ?? "");
            if (string.IsNullOrEmpty(topicText) && string.IsNullOrEmpty(bodyText)) return;
            UiTooltip.Show(topicText, bodyText);
        }

        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        static class HideAtOnce {
            /// <summary>
            /// Acts only for the UITooltip instance that is current. It hides the shared object
            /// under the same conditions LateUpdate uses, but does not record it for Unhide.
            /// </summary>
            static void Postfix(UITooltip __instance) {
                try {
                    if (Current.Invoke() != __instance) return;
                    GameObject tip = Tip.Invoke();
                    if (tip == null || !tip.activeSelf || !On || PovOwns(__instance)) return;
                    CanvasGroup group = tip.GetComponent<CanvasGroup>() ?? tip.AddComponent<CanvasGroup>();
                    group.alpha = 0f;
                    group.blocksRaycasts = false;
                } catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        static class SettlePovTip {
            /// <summary>
            /// Shared across all calls. tipId is the tooltip object being tracked, frames counts
            /// its updates, and steady counts consecutive updates with an unchanged size.
            /// </summary>
            static int tipId, steady, frames;
            static Vector2 lastSize;
            static bool settled;
            [HarmonyPriority(Priority.High)]
            static void Postfix(UITooltip __instance) {
                try {
                    if (Current.Invoke() != __instance) return;
                    GameObject tip = Tip.Invoke();
                    if (tip == null || !tip.activeSelf) return;
                    // Once a tooltip is settled, the same object is no longer moved or re-laid
                    // out.
                    if (settled && tip.GetInstanceID() == tipId) return;
                    if (!Plugin.Enabled.Value || !ZInput.IsMouseActive() || !PovOwns(__instance) || tip.transform.childCount == 0) return;
                    RectTransform box = tip.transform.GetChild(0) as RectTransform;
                    if (box == null) return;
                    // The layout is rebuilt before clamping so the clamp uses the box's current
                    // size.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(box);
                    tip.transform.position = ZInput.pointerPosition;
                    Utils.ClampUIToScreen(box);
                    CanvasGroup group = tip.GetComponent<CanvasGroup>() ?? tip.AddComponent<CanvasGroup>();
                    int id = tip.GetInstanceID();
                    if (id != tipId) {
                        tipId = id;
                        steady = 0; frames = 0; settled = false;
                        lastSize = box.rect.size;
                    }
                    frames++;
                    Vector2 size = box.rect.size;
                    // A size change under 0.5 units in length (squared 0.25) counts as steady. On
                    // a new tooltip's first frame, frames and steady both become 1. If the next
                    // frame is steady, steady reaches 2 and alpha goes to 1. A box that keeps
                    // resizing is shown on frame 8.
                    steady = (size - lastSize).sqrMagnitude < 0.25f ? steady + 1 : 0;
                    lastSize = size;
                    settled = steady >= 2 || frames >= 8;
                    group.alpha = settled ? 1 : 0;
                } catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        /// <summary>
        /// True only when PovItemTip.Takes is set and this UITooltip is an item tooltip. These
        /// tooltips are never hidden by this class.
        /// </summary>
        static bool PovOwns(UITooltip cur) {
            return PovItemTip.Takes && PovItemTip.IsItemTip(cur);
        }

        private void Unhide() {
            if (hiddenGroup != null) { hiddenGroup.alpha = 1f; hiddenGroup.blocksRaycasts = true; }
            hiddenGroup = null;
        }
    }
}
