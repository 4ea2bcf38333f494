using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

// dims the maps while the theme is on:
// * the big map gets a translucent black plate placed right after its map
//   image among the image's siblings, centred and sized to the screen;
// * the small minimap gets a stretched plate as the first child of its map
//   image, so it sits over the map but under the markers.
// the sibling order gets reset now and then, so it is re-pinned regularly.
public class MapDarken : MonoBehaviour
{
    /// <summary>
    /// with normal blending, 0.2 keeps 80% of the map's brightness.
    /// </summary>
    const float Strength = 0.2f; // alpha of the black plate over the map

    Image large, small; // lazily built, one per map image found
    float next; // next time the plates are re-pinned

    void Update()
    {
        Minimap m = Minimap.instance;
        if (m == null)
        {
            large = small = null; // rebuilt once a minimap exists again
            return;
        }
        // the plates are still visited while off, so an existing plate can be disabled.
        bool on = Plugin.Enabled.Value && EldenTheme.Active; // rh maps follow the theme switch
        if (Time.unscaledTime >= next) // sibling order gets reset now and then
        {
            // every half second of unscaled time, so the re-pin also runs while game time is
            // stopped.
            next = Time.unscaledTime + 0.5f;
            small = Apply(small, m.m_mapImageSmall, on);
            large = ApplyLarge(large, m.m_mapImageLarge, on);
        }
        // the size check runs every frame while on, not only on the half-second tick.
        if (large != null && on)
        {
            FillScreen(large.rectTransform); // the size is only set when it drifts
        }
    }

    // the big map: plate right after its map image, among the image's siblings
    static Image ApplyLarge(Image dim, RawImage map, bool on)
    {
        if (map == null)
        {
            return dim; // no map image
        }
        if (dim == null)
        {
            if (!on)
            {
                // while off, no plate is built; one is created only once the theme is on.
                return null;
            }
            dim = UiUtil.NewImage("rhui_map_dim", map.transform.parent, new Color(0f, 0f, 0f, Strength));
            dim.raycastTarget = false;
            RectTransform r = dim.rectTransform;
            r.pivot = r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
        }
        // one past the map image, e.g. map at index 3 puts the plate at 4: drawn over the map,
        // under later siblings.
        int want = map.transform.GetSiblingIndex() + 1;
        if (dim.transform.GetSiblingIndex() != want)
        {
            dim.transform.SetSiblingIndex(want);
        }
        if (dim.enabled != on)
        {
            dim.enabled = on; // live toggle
        }
        return dim;
    }

    static Image Apply(Image dim, RawImage map, bool on)
    {
        if (map == null)
        {
            return dim; // no map image
        }
        if (dim == null)
        {
            if (!on)
            {
                return null;
            }
            dim = UiUtil.NewImage("rhui_map_dim", map.transform, new Color(0f, 0f, 0f, Strength));
            dim.raycastTarget = false;
            UiUtil.Stretch(dim.rectTransform, 0f); // stretched over the map image
        }
        if (dim.transform.GetSiblingIndex() != 0)
        {
            dim.transform.SetAsFirstSibling(); // first child: over the map, under the markers
        }
        if (dim.enabled != on)
        {
            dim.enabled = on; // live toggle
        }
        return dim;
    }

    // centres the plate on the root canvas and sizes it to cover the whole
    // screen, converted into the parent's scale; the size is only assigned
    // when it actually drifts.
    static void FillScreen(RectTransform r)
    {
        Canvas canvas = r.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            return;
        }
        RectTransform cr = (RectTransform)canvas.rootCanvas.transform;
        r.position = cr.TransformPoint(cr.rect.center);
        // s turns root-canvas units into the parent's units; the max guards against a zero scale.
        // e.g. root scale 2, parent scale 1 and a 1920x1080 canvas give 3844x2164 with the bleed.
        float s = cr.lossyScale.x / Mathf.Max(0.0001f, r.parent.lossyScale.x);
        Vector2 size = cr.rect.size * s + Vector2.one * 4f; // a small bleed margin
        // reassigned only when the size is off by more than one unit.
        if ((r.sizeDelta - size).sqrMagnitude > 1f)
        {
            r.sizeDelta = size;
        }
    }

    /// <summary>
    /// the plates are children of the map images, not of this object, so they are destroyed here.
    /// </summary>
    void OnDestroy()
    {
        if (large != null)
        {
            Destroy(large.gameObject);
        }
        if (small != null)
        {
            Destroy(small.gameObject);
        }
    }
}
