using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Enemies of level 4 and above get one star per level above the first. Vanilla's star row stops at three, so an extra row is copied from the third star and filled with one slot per star. Lower levels are untouched.

    public class HighStars : MonoBehaviour
    {
        /// <summary>
        /// Null if EnemyHud has no m_huds field; LateUpdate then does nothing at all.
        /// </summary>
        private static readonly FieldInfo fHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static FieldInfo fChar, fLevel3;
        private float next;

        // Runs in LateUpdate, ten times a second, so the row is laid out after EnemyHud has drawn its own stars.
        private void LateUpdate()
        {
            // Unscaled time, so the throttle keeps running while the game is paused or slowed.
            if (!Plugin.Enabled.Value || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.1f;
            EnemyHud hud = EnemyHud.instance;
            if (hud == null || fHuds == null || !(fHuds.GetValue(hud) is IDictionary d))
                return;
            foreach (DictionaryEntry e in d)
            {
                // Caught per entry, so one failing enemy does not stop the rest of the bars.
                try { Update(e.Key as Character, e.Value); }
                catch (Exception ex) { RhSafe.Swallowed(ex); }
            }
        }

        // EnemyHud's private entry fields, looked up by reflection once.
        private static void Update(Character c, object data)
        {
            if (data == null) return;
            // Fields are taken from the first entry's runtime type and reused for every later
            // entry.
            if (fChar == null)
            {
                Type t = data.GetType();
                fChar = AccessTools.Field(t, "m_character");
                fLevel3 = AccessTools.Field(t, "m_level3");
            }
            if (PovBridge.Present)
            {
                // PoV draws its own stars: remove any row of ours left behind.
                RectTransform level3 = fLevel3?.GetValue(data) as RectTransform;
                Transform stale = level3 != null && level3.parent != null
                    ? level3.parent.Find("rhui_stars")
                    : null;
                if (stale != null) UnityEngine.Object.Destroy(stale.gameObject);
                return;
            }

            RectTransform three = fLevel3?.GetValue(data) as RectTransform;
            if (three == null || three.parent == null) return;
            RectTransform row = three.parent.Find("rhui_stars") as RectTransform;
            // A missing character counts as level 0, so its row is hidden.
            int level = c != null ? c.GetLevel() : 0;
            if (level < 4)
            {
                // Hidden, not destroyed, so the row is reused if the level rises again.
                if (row != null && row.gameObject.activeSelf) row.gameObject.SetActive(false);
                return;
            }
            // Example: level 5 gives 4 slots.
            int n = level - 1;

            // Copied, not built: the row's size, anchors and art carry over from the third star.

            // A row without children is rebuilt.
            if (row == null || row.childCount == 0)
            {
                if (row != null) UnityEngine.Object.Destroy(row.gameObject);

                // Instantiated beside the third star, on its parent
                row = (RectTransform)UnityEngine.Object.Instantiate(three.gameObject, three.parent).transform;
                row.name = "rhui_stars";
            }
            if (!row.gameObject.activeSelf) row.gameObject.SetActive(true);

            // Extra slots are copies of the first; the step is the spacing of the first two
            RectTransform src = (RectTransform)row.GetChild(0);
            // With a single child, the slot width stands in for the spacing.
            float step = row.childCount > 1 ? ((RectTransform)row.GetChild(1)).anchoredPosition.x - src.anchoredPosition.x : src.rect.width;
            // Slots stacked at the same x would overlap, so the step falls back to at least 8.
            if (Mathf.Abs(step) < 1f) step = Mathf.Max(8f, src.rect.width);
            // Slots are only ever added; surplus ones are hidden below.
            while (row.childCount < n)
                UnityEngine.Object.Instantiate(src.gameObject, row);

            // Slots are spread around the third star's first slot; unused ones are hidden.
            float first = ((RectTransform)three.GetChild(0)).anchoredPosition.x - (n - 2) * step / 2f;
            // Example: n = 4, step 10, third star's first slot at x 0, giving slots at -10, 0, 10
            // and 20.
            for (int i = 0; i < row.childCount; i++)
            {
                RectTransform slot = (RectTransform)row.GetChild(i);
                bool on = i < n;
                if (slot.gameObject.activeSelf != on) slot.gameObject.SetActive(on);

                if (on) slot.anchoredPosition = new Vector2(first + i * step, src.anchoredPosition.y);
            }

            // The row takes the third star's placement
            row.anchorMin = three.anchorMin;
            // Reapplied on every pass, so the row follows any later move of the third star.
            row.anchorMax = three.anchorMax;
            row.pivot = three.pivot;
            row.anchoredPosition = three.anchoredPosition;
            row.sizeDelta = three.sizeDelta;
            row.localScale = three.localScale;
        }
    }
}
