using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static CydaDor.Pad;
using static CydaDor.UiStyle;

namespace CydaDor
{
    /// <summary>
    /// Shows Path of Valheiman's item tooltip for an item on request, through a tooltip of our own that is kept above every window.
    /// On gamepad the shown tooltip is placed beside the selected slot.
    /// </summary>
    public class PovItemTip : MonoBehaviour
    {
        /// <summary>
        /// The one shared instance, made on the first Show that finds the player grid's slot
        /// prefab.
        /// </summary>
        static PovItemTip instance;
        UITooltip tip;
        ItemDrop.ItemData shown;
        /// <summary>
        /// Starts far behind any frame, so the tooltip counts as unrequested until Show stamps a
        /// frame.
        /// </summary>
        int lastFrame = -10;

        /// <summary>
        /// Current is the tooltip that owns the game's single shared tooltip object, and TipObject
        /// is that object.
        /// </summary>
        static readonly AccessTools.FieldRef<UITooltip> Current = RhSafe.StaticFieldRef<UITooltip>(typeof(UITooltip), "m_current");
        static readonly AccessTools.FieldRef<GameObject> TipObject = RhSafe.StaticFieldRef<GameObject>(typeof(UITooltip), "m_tooltip");
        /// <summary>
        /// HideTooltip is static and is invoked with a null target. Handles that are not found stay
        /// null, and every use goes through ?.Invoke.
        /// </summary>
        static readonly System.Reflection.MethodInfo Hide = AccessTools.Method(typeof(UITooltip), "HideTooltip");
        static readonly System.Reflection.MethodInfo CreateTip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
        static readonly System.Reflection.MethodInfo HoverStart = AccessTools.Method(typeof(UITooltip), "OnHoverStart");

        /// <summary>The tooltips the inventory grids made for items, and ours.</summary>
        static readonly HashSet<UITooltip> itemTips = new HashSet<UITooltip>();

        /// <summary>Path of Valheiman installed and the mod on.</summary>
        public static bool Takes => PovBridge.Present && Plugin.Enabled.Value;

        /// <summary>Every tooltip an inventory grid makes for an item is recorded.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        static class Note
        {
            static void Postfix(UITooltip tooltip)
            {
                if (tooltip != null)
                {
                    // Past 500 entries, destroyed tooltips are dropped; Unity's == makes a
                    // destroyed object equal null. Without this the set keeps every tooltip that
                    // was ever made.
                    if (itemTips.Count > 500) itemTips.RemoveWhere(t => t == null);
                    itemTips.Add(tooltip);
                }
            }
        }

        /// <summary>On gamepad the shown tooltip sits beside the selected slot and is kept on screen.</summary>
        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        static class OnChosen
        {
            static void Postfix(UITooltip __instance)
            {
                try
                {
                    // The patch runs for every tooltip, but it acts only on the one that owns the
                    // shared object, and only on gamepad.
                    if (Current() != __instance || !Pad.Using) return;
                    var tipGo = TipObject();
                    var selected = Pad.Selected;
                    if (tipGo == null || !tipGo.activeSelf || selected == null) return;
                    var slot = selected.transform as RectTransform;
                    if (slot == null) return;

                    // The corners run bottom-left, top-left, top-right, bottom-right. The tip goes
                    // at the slot's top-right corner plus a 12-unit gap scaled to the canvas.
                    var corners = new Vector3[4];
                    slot.GetWorldCorners(corners);
                    OnTop();
                    tipGo.transform.position = corners[2] + new Vector3(12f * slot.lossyScale.x, 0f, 0f);

                    // The first child is the visible panel, the part measured against the screen
                    // edge.
                    var body = tipGo.transform.childCount > 0 ? tipGo.transform.GetChild(0) as RectTransform : null;
                    if (body == null) return;
                    var bodyCorners = new Vector3[4];
                    body.GetWorldCorners(bodyCorners);
                    // past the right edge: move it to the slot's left side
                    if (bodyCorners[2].x > Screen.width - 8f)
                        tipGo.transform.position += new Vector3(corners[0].x - 12f * slot.lossyScale.x - bodyCorners[2].x, 0f, 0f);
                    // A final clamp catches what the sideways flip cannot, such as a panel too
                    // tall or too low.
                    Utils.ClampUIToScreen(body);
                }
                catch (Exception e)
                {
                    // A failure here is swallowed so the game's own tooltip update goes on.
                    RhSafe.Swallowed(e);
                }
            }
        }

        /// <summary>
        /// Shows the item's tooltip through a tooltip of our own, made from the player grid's slot prefab on first use and kept above
        /// every window. Meant to be called every frame the tooltip is wanted. False when it cannot be shown.
        /// </summary>
        public static bool Show(ItemDrop.ItemData it)
        {
            if (!Takes || it == null) return false;
            try
            {
                var gui = InventoryGui.instance;
                var grid = gui != null ? gui.m_playerGrid : null;
                if (grid == null) return false;
                // Ours reuses the grid's tooltip prefab, so it looks like a slot's tooltip. It is
                // parented to the inventory GUI and stretched over it.
                if (instance == null)
                {
                    var proto = grid.m_elementPrefab != null ? grid.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
                    if (proto == null || proto.m_tooltipPrefab == null) return false;
                    var go = new GameObject("rhui_pov_itemtip", typeof(RectTransform));
                    go.transform.SetParent(gui.transform, false);
                    var rt = (RectTransform)go.transform;
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                    instance = go.AddComponent<PovItemTip>();
                    instance.tip = go.AddComponent<UITooltip>();
                    instance.tip.m_tooltipPrefab = proto.m_tooltipPrefab;
                    // Registered here so IsItemTip also counts ours.
                    itemTips.Add(instance.tip);
                }

                // LateUpdate reads this stamp to shut the tooltip once calls stop.
                instance.lastFrame = Time.frameCount;
                // still what is shown - keep it, never rebuilt each tick
                if (instance.shown == it && Current() == instance.tip && TipObject() != null) { OnTop(); return true; }
                // Path of Valheiman's tooltip is pinned and ours stands: leave it
                if (PovPinned() && Current() == instance.tip && TipObject() != null && TipObject().activeSelf) return true;
                instance.shown = it;
                // ours shows another item: shut it before it is rebuilt
                if (Current() == instance.tip) HideNow();
                // This fills our tooltip's text for the item, and OnHoverStart then opens it as if
                // its own object were hovered.
                CreateTip?.Invoke(grid, new object[] { it, instance.tip });
                HoverStart?.Invoke(instance.tip, new object[] { instance.tip.gameObject });
                if (TipObject() != null) TipObject().SetActive(true);
                OnTop();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("PoV item tooltip: " + e.Message);
                return false;
            }
        }

        /// <summary>The tooltip instance's layer, raised above every window while it stands.</summary>
        static void OnTop()
        {
            var tipGo = TipObject();
            if (tipGo == null) return;
            var canvas = tipGo.GetComponent<Canvas>();
            // A nested Canvas with override sorting lifts the tooltip above other windows. The
            // raycaster lets its graphics still receive pointer events under that canvas.
            if (canvas == null) { canvas = tipGo.AddComponent<Canvas>(); tipGo.AddComponent<GraphicRaycaster>(); }
            // It writes only on a change, so the canvas is not re-sorted every frame.
            if (!canvas.overrideSorting || canvas.sortingOrder != TipLayer) { canvas.overrideSorting = true; canvas.sortingOrder = TipLayer; }
        }

        /// <summary>
        /// Sorting order is a 16-bit signed value with a ceiling of 32767, so this sits near the
        /// top.
        /// </summary>
        const int TipLayer = 32600;

        /// <summary>Path of Valheiman's own pinned setting, looked up once - if the type is missing the pin stays off</summary>
        static System.Reflection.PropertyInfo pinnedProp;
        static bool pinnedLooked;
        static bool PovPinned()
        {
            // The lookup runs once, and a missing type or property stays null for the session.
            if (!pinnedLooked)
            {
                pinnedLooked = true;
                var t = AccessTools.TypeByName("PassiveTree.UI.ItemTooltip");
                pinnedProp = t != null ? AccessTools.Property(t, "Pinned") : null;
            }
            // Any failure reading the property counts as not pinned.
            try { return pinnedProp != null && (bool)pinnedProp.GetValue(null); }
            catch { return false; }
        }

        static void HideNow()
        {
            try { Hide?.Invoke(null, null); } catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>Once Show is no longer called, the item is dropped and our tooltip is shut if it still stands</summary>
        void LateUpdate()
        {
            // A gap of one frame is tolerated. With Show in frame 100, frame 101 keeps the tooltip
            // and frame 102 drops it.
            if (Time.frameCount - lastFrame <= 1 || shown == null) return;
            shown = null;
            // It hides only while the shared object is still ours; a tooltip that has since taken
            // over is left alone.
            if (Current() == tip) HideNow();
        }

        /// <summary>Is the tooltip an item tooltip - one the grids made, ours, or one inside an inventory element</summary>
        public static bool IsItemTip(UITooltip t)
        {
            if (t == null) return false;
            if (itemTips.Contains(t)) return true;
            // Tooltips inside an inventory element count even if they were never recorded.
            return t.GetComponentInParent<InventoryElement>() != null;
        }
    }
}
