/*
 * makes the frame and toggle children of the backpack dock under the inventory root invisible and
 * unclickable, leaving the objects themselves in place.
 */
using UnityEngine;

namespace CydaDor
{
    // hides the leftover frame and toggle of the COAH backpack dock
    public static class CoahDock
    {
        public static void HideLeftovers()
        {
            var dock = InventoryGui.instance != null ? InventoryGui.instance.m_inventoryRoot.Find("COAH_BackpackDock") : null;
            if (dock == null) return;
            foreach (var n in new[] { "frame", "toggle" })
            {
                var t = dock.Find(n);
                if (t == null) continue;
                var cg = t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();
                // only writes when alpha isn't already zero, so repeated calls change nothing once
                // hidden.
                if (cg.alpha != 0f) { cg.alpha = 0f; cg.blocksRaycasts = false; cg.interactable = false; }
            }
        }
    }
}
