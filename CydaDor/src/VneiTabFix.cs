using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

// Keeps VNEI's tab in the crafting tab row: one step right of the rightmost
// other visible tab, with that tab's anchors, pivot and size.

namespace CydaDor
{
    public class VneiTabFix : MonoBehaviour
    {
        RectTransform tab;
        float nextLook;

        void LateUpdate()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_tabUpgrade == null) return;
            if (tab == null)
            {
                // The search runs at most every 0.5 s of unscaled time, so it keeps working while
                // the game is paused.
                if (Time.unscaledTime < nextLook) return;
                nextLook = Time.unscaledTime + 0.5f;
                // The VNEI tab is found by name among the upgrade tab's siblings.
                tab = gui.m_tabUpgrade.transform.parent != null
                    ? gui.m_tabUpgrade.transform.parent.Find("VNEI") as RectTransform : null;
                if (tab == null) return;
            }
            if (!tab.gameObject.activeInHierarchy) return;      // VNEI's tab not up at all

            // Rightmost other tab that is actually there
            Transform holder = tab.parent;
            RectTransform anchor = null, prev = null;
            for (int i = 0; i < holder.childCount; i++)
            {
                RectTransform c = holder.GetChild(i) as RectTransform;
                if (c == null || c == tab || !c.gameObject.activeSelf) continue;
                // Children that are not buttons are not tabs and are skipped.
                if (c.GetComponent<Button>() == null) continue;     // tabs are buttons
                // Keeps the two tabs with the largest x: anchor is the rightmost, prev the next
                // one left.
                if (anchor == null || c.anchoredPosition.x > anchor.anchoredPosition.x)
                { prev = anchor; anchor = c; }
                else if (prev == null || c.anchoredPosition.x > prev.anchoredPosition.x)
                    prev = c;
            }
            if (anchor == null) return;

            // The spacing between the two rightmost tabs, e.g. 210 - 100 = 110. With a single tab,
            // its width plus 6 is used.
            float step = prev != null ? anchor.anchoredPosition.x - prev.anchoredPosition.x
                : anchor.sizeDelta.x + 6f;
            // Tabs closer than half a width apart give too small a step, so the width plus 6 is
            // used instead.
            if (step < anchor.sizeDelta.x * 0.5f) step = anchor.sizeDelta.x + 6f;
            Vector2 want = new Vector2(anchor.anchoredPosition.x + step, anchor.anchoredPosition.y);

            // Only write when something differs, so VNEI's RectTransform is not
            // dirtied every frame.
            if (tab.anchorMin != anchor.anchorMin || tab.anchorMax != anchor.anchorMax
                || tab.pivot != anchor.pivot)
            {
                tab.anchorMin = anchor.anchorMin;
                tab.anchorMax = anchor.anchorMax;
                tab.pivot = anchor.pivot;
            }
            // A squared distance of 0.01 is 0.1 units, so sub-pixel drift isn't rewritten every
            // frame.
            if ((tab.anchoredPosition - want).sqrMagnitude > 0.01f) tab.anchoredPosition = want;
            if ((tab.sizeDelta - anchor.sizeDelta).sqrMagnitude > 0.01f) tab.sizeDelta = anchor.sizeDelta;
        }
    }
}
