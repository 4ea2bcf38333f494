using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CydaDor;

/// <summary>
/// Hover highlight for a chip: while its Selectable is interactable and hovered, the edge
/// and the label take the hover colour; otherwise they return to their rest colours.
/// </summary>
public class ChipHover : MonoBehaviour {
    public Image Edge;
    public Color Rest;
    Selectable sel;
    TMP_Text label;
    Color labelRest;
    bool lit;
    bool labelKnown;

    void LateUpdate() {
        if (Edge == null) return;
        if (sel == null) sel = GetComponent<Selectable>();
        var hot = sel != null && sel.interactable && UiUtil.Hovered((RectTransform)transform);
        // Colours are written only on a state change, so colours set elsewhere between changes are
        // not overwritten every frame.
        if (hot == lit) return;
        lit = hot;
        Edge.color = hot ? new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 0.95f) : Rest;
        if (label == null) label = GetComponentInChildren<TMP_Text>();
        if (label != null) {
            // Captured once, on the first change, which is always into hover because lit starts
            // false, so this is the pre-hover colour.
            if (!labelKnown) {
                labelRest = label.color;
                labelKnown = true;
            }
            label.color = hot ? UiStyle.Hover : labelRest;
        }
    }
}
