/*
 * Adds a quality number to each vanilla hotbar slot as a Harmony postfix that runs after
 * HotkeyBar.UpdateIcons, while the plugin and the PoV theme are both on. Slot children named
 * HotKeyElement are matched in order to inventory cells (i, 0). A slot's label is built only once
 * it has a quality to show, then reused through the labels map. Turning the feature off destroys
 * all labels, and entries for destroyed objects are pruned once the map outgrows the slot count.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace CydaDor
{
    /// Hotbar tier badge: the item's quality, styled like the inventory's quality label, in the slot's top-right corner.

    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    internal static class HotbarTier
    {
        /// <summary>
        /// One label per slot transform; entries outlive their objects until Prune runs.
        /// </summary>
        private static readonly Dictionary<Transform, TMP_Text> labels = new Dictionary<Transform, TMP_Text>();
        /// <summary>
        /// Scratch list reused and refilled on every call.
        /// </summary>
        private static readonly List<Transform> slots = new List<Transform>();

        private static bool On { get { return Plugin.Enabled.Value && PovTheme.Active; } }

        [HarmonyPostfix]
        static void Postfix(HotkeyBar __instance, Player player)
        {
            try
            {
                if (__instance == null) return;
                // Going off destroys every label so none stay on screen.
                if (!On) { if (labels.Count > 0) Clear(); return; }
                Inventory inv = player != null ? player.GetInventory() : null;
                if (inv == null) return;

                // Slot children of the bar, in order, picked by name.
                slots.Clear();
                foreach (Transform el in __instance.transform)
                    if (el.name.StartsWith("HotKeyElement")) slots.Add(el);

                for (int i = 0; i < slots.Count; i++)
                {
                    Transform el = slots[i];
                    ItemDrop.ItemData it = inv.GetItemAt(i, 0);
                    // Only items whose max quality exceeds 1 get a number, so quality 3 of 4 shows
                    // "3" and an item that cannot be upgraded gets an empty string.
                    string q = it != null && it.m_shared.m_maxQuality > 1 ? it.m_quality.ToString() : "";

                    TMP_Text label;
                    labels.TryGetValue(el, out label);
                    if (label == null)
                    {
                        if (q.Length == 0) continue;          // nothing to show, don't build one
                        label = Make(el);
                        if (label == null) continue;
                        labels[el] = label;
                    }
                    // Text is set only when it changes, and an empty string hides the label rather
                    // than destroying it.
                    if (label.text != q) label.text = q;
                    bool on = q.Length > 0;
                    if (label.gameObject.activeSelf != on) label.gameObject.SetActive(on);
                }

                // Drop labels whose slot or label was destroyed.
                if (labels.Count > slots.Count + 4) Prune();
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        private static TMP_Text Make(Transform el)
        {
            TMP_Text template = Template();
            GameObject go = new GameObject("rhui_tier", typeof(RectTransform));
            go.transform.SetParent(el, false);
            RectTransform r = (RectTransform)go.transform;
            // Pivot and anchors sit at the slot's top-right corner; PovSkin.QualityInset offsets
            // the 22 by 15 box from there.
            r.pivot = r.anchorMax = r.anchorMin = new Vector2(1f, 1f);
            r.anchoredPosition = PovSkin.QualityInset; r.sizeDelta = new Vector2(22, 15);

            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            // Font, material and colour follow the inventory's quality label when one is found;
            // otherwise a fixed warm tint is used.
            if (template != null)
            {
                tmp.font = template.font;
                tmp.fontSharedMaterial = template.fontSharedMaterial;
                tmp.color = template.color;
            }
            else tmp.color = new Color(1f, 0.85f, 0.55f, 1f);
            tmp.fontSize = 13; tmp.enableAutoSizing = false;
            tmp.alignment = TextAlignmentOptions.TopRight;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// An inventory slot's quality label, used as the style template.
        private static TMP_Text Template()
        {
            // Prefers a grid element, inactive ones included, then the prefab's child named
            // quality; returns null before the inventory UI exists.
            InventoryGui gui = InventoryGui.instance;
            InventoryGrid grid = gui != null ? gui.m_playerGrid : null;
            if (grid == null) return null;
            foreach (InventoryElement ie in grid.GetComponentsInChildren<InventoryElement>(true))
                if (ie.m_quality != null) return ie.m_quality;
            if (grid.m_elementPrefab == null) return null;
            return grid.m_elementPrefab.transform.Find("quality")?.GetComponent<TMP_Text>();
        }

        private static void Prune()
        {
            List<Transform> dead = null;
            foreach (KeyValuePair<Transform, TMP_Text> kv in labels)
                if (kv.Key == null || kv.Value == null) (dead ?? (dead = new List<Transform>())).Add(kv.Key);
            if (dead != null) foreach (Transform t in dead) labels.Remove(t);
        }

        private static void Clear()
        {
            foreach (KeyValuePair<Transform, TMP_Text> kv in labels)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
            labels.Clear();
        }
    }
}
