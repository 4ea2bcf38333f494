/*
 * Draws a player arrow with a dark shadow on the large map, copying the anchored position and
 * rotation of the game's own large-map marker every frame. Ensure builds one instance as a sibling
 * of that marker. LateUpdate keeps it in step, hides it with the marker or the plugin switch, and
 * destroys it once the marker is gone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    internal class LargeArrow : MonoBehaviour
    {
        /// <summary>
        /// Unity's null check treats a destroyed instance as null, so after LateUpdate destroys the
        /// object the next Ensure call builds a new one.
        /// </summary>
        static LargeArrow instance;

        public static void Ensure()
        {
            if (instance != null) return;
            var minimap = Minimap.instance;
            if (minimap == null || minimap.m_largeMarker == null || minimap.m_largeMarker.parent == null) return;
            var go = new GameObject("CydaDor_LargeMapArrow", typeof(RectTransform));
            go.transform.SetParent(minimap.m_largeMarker.parent, worldPositionStays: false);
            instance = go.AddComponent<LargeArrow>();
            instance.Build(minimap.m_largeMarker);
        }

        RectTransform marker;
        Image arrow, shadow;

        void Build(RectTransform m)
        {
            marker = m;
            var rt = (RectTransform)transform;
            // Copying the marker's anchors lets LateUpdate reuse the marker's anchoredPosition
            // unchanged.
            rt.anchorMin = m.anchorMin;
            rt.anchorMax = m.anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;

            // The shadow is created first, so the arrow, as a later sibling, draws over it; at 30
            // against 24 units the shadow shows a 3-unit rim on each side.
            shadow = UiUtil.NewImage("PlayerArrowShadow", rt, new Color(0f, 0f, 0f, 0.75f));
            shadow.sprite = ShapeArt.Arrow(30f);
            arrow = UiUtil.NewImage("PlayerArrow", rt, UiStyle.Hover);
            arrow.sprite = ShapeArt.Arrow(24f);

            foreach (var (img, size) in new[] { (shadow, 30f), (arrow, 24f) })
            {
                var ir = img.rectTransform;
                ir.pivot = ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 0.5f);
                ir.sizeDelta = new Vector2(size, size);
                ir.anchoredPosition = Vector2.zero;
            }
        }

        void LateUpdate()
        {
            if (marker == null) { Destroy(gameObject); return; }
            bool show = marker.gameObject.activeInHierarchy && Plugin.Enabled.Value;
            arrow.enabled = shadow.enabled = show;
            if (!show) return;

            var rt = (RectTransform)transform;
            rt.anchoredPosition = marker.anchoredPosition;
            rt.rotation = marker.rotation;
            rt.SetAsLastSibling();
        }
    }
}
