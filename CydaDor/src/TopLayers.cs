using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Some things Valheim and other mods build have no sorting layer of their own, so they draw
    /// in arrival order instead — and since those canvases are made after ours, a tooltip could
    /// come out behind part of our UI. One rule instead of patching every window: tooltips and
    /// the dragged item are raised above the canvas they draw in.
    /// </summary>
    internal static class TopLayers
    {
        /// <summary>
        /// The tooltip sorts above the dragged item (32600 &gt; 32550), so a tooltip shown during a
        /// drag stays on top. Both fit within Unity's sorting-order maximum of 32767.
        /// </summary>
        public const int TipLayer = 32600;
        const int DragLayer = 32550;

        static readonly AccessTools.FieldRef<GameObject> TipObject =
            RhSafe.StaticFieldRef<GameObject>(typeof(UITooltip), "m_tooltip");
        static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo =
            RhSafe.FieldRef<InventoryGui, GameObject>("m_dragGo");

        /// <summary>
        /// Put <paramref name="go"/> on the sorting layer of the canvas it draws in, at
        /// <paramref name="order"/>, so it draws above it.
        /// </summary>
        static void Lift(GameObject go, int order, bool raycasts)
        {
            if (go == null) return;
            // The search starts at the parent because Lift may give go a canvas of its own, and
            // that canvas must not be mistaken for the one it draws in.
            var sharing = go.transform.parent != null
                ? go.transform.parent.GetComponentInParent<Canvas>() : null;
            var rootCanvas = sharing != null ? sharing.rootCanvas : null;
            // Without an enclosing canvas there is no layer to copy, and a root that already sorts
            // at or above the order has nothing to be lifted over.
            if (rootCanvas == null || rootCanvas.sortingOrder >= order) return;

            var canvas = go.GetComponent<Canvas>();
            if (canvas == null)
            {
                // No canvas of its own yet: give it one, and a raycaster when asked for
                canvas = go.AddComponent<Canvas>();
                // A nested canvas is raycast only by a raycaster on itself, so the dragged item,
                // asked with false, gets none.
                if (raycasts) go.AddComponent<GraphicRaycaster>();
            }
            // A canvas that already sorts at or above the order is never rewritten.
            if (canvas.overrideSorting && canvas.sortingOrder >= order) return;
            canvas.overrideSorting = true;
            // The layer is copied from the root so the order is compared within the same sorting
            // layer.
            canvas.sortingLayerID = rootCanvas.sortingLayerID;
            canvas.sortingOrder = order;
        }

        /// <summary>
        /// Vanilla item tooltips are lifted as soon as hovering starts.
        /// </summary>
        [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
        static class Tip
        {
            static void Postfix(UITooltip __instance)
            {
                // Errors are swallowed so a failure here never breaks the game's own hover
                // handling.
                try { if (Plugin.Enabled.Value) Lift(TipObject(), TipLayer, true); }
                catch (System.Exception ex) { RhSafe.Swallowed(ex); }
            }
        }

        // The tooltip object outlives the UITooltip component (destroying the
        // scripted tooltip does not destroy the game object it created), and it is
        // re-shown without passing through OnHoverStart again. So it is checked
        // every frame while shown, and lifted again unless the canvas it was last
        // given still sorts at the tooltip's order.
        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        static class TipShown
        {
            static void Postfix()
            {
                try
                {
                    var go = TipObject();
                    if (go == null || !go.activeInHierarchy) return;
                    // The same tooltip is skipped while its canvas still holds the order. A null
                    // canvas means Lift left it without one, so there is nothing to redo.
                    if (go == liftedTip && (liftedCanvas == null
                        || (liftedCanvas.overrideSorting && liftedCanvas.sortingOrder >= TipLayer))) return;
                    if (!Plugin.Enabled.Value) return;
                    Lift(go, TipLayer, true);
                    liftedTip = go;
                    liftedCanvas = go.GetComponent<Canvas>();
                }
                catch (System.Exception ex) { RhSafe.Swallowed(ex); }
            }
        }

        /// <summary>
        /// These are only written by TipShown and are compared by Unity equality, so a destroyed
        /// tooltip no longer matches.
        /// </summary>
        static GameObject liftedTip; static Canvas liftedCanvas;

        /// <summary>
        /// The item carried by the mouse goes to the end of the parent's children when it is made,
        /// i.e. over the panel it is dropped on. Raise it so it stays above the panels too.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
        static class Drag
        {
            static void Postfix(InventoryGui __instance)
            {
                try { if (Plugin.Enabled.Value) Lift(DragGo(__instance), DragLayer, false); }
                catch (System.Exception ex) { RhSafe.Swallowed(ex); }
            }
        }
    }
}
