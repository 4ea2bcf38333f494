/*
 * Draws one pooled recipe row for CraftingWindow. Create builds it once under the list content,
 * and the window calls Show on each Tick with that row's data and whether it is selected. Pointer
 * events only record hover state or pass a left click on as a selection by index, so the row order
 * must match the data order the window uses.
 */
using static CydaDor.KitDraw;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// One recipe in the list: its item's icon, name and quality step.
    /// Colour dims while you lack the materials and lights up when it is
    /// the selected one.
    /// </summary>
    public class RecipeRowView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Fixed when the row is created; a click selects InvBridge recipe number index.
        /// </summary>
        int index;
        Image bg, icon;
        TMP_Text label;
        bool hover;

        public static RecipeRowView Create(RectTransform parent, int index)
        {
            var r = UiUtil.NewRect("Row " + index, parent);
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            // Anchored to the top and inset 10 pixels on each side, 34 pixels tall. The window
            // moves it down with anchoredPosition.
            r.offsetMin = new Vector2(10f, -34f);
            r.offsetMax = new Vector2(-10f, 0f);
            var row = r.gameObject.AddComponent<RecipeRowView>();
            row.index = index;
            row.bg = r.gameObject.AddComponent<Image>();
            row.bg.type = Image.Type.Sliced;
            row.bg.raycastTarget = true;
            row.icon = UiUtil.NewImage("Icon", r, Color.white);
            row.icon.preserveAspect = true;
            UiParts.Place(row.icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(26f, 26f));
            row.label = UiParts.Label(r, "", 15, Theme.Text, TextAnchor.MiddleLeft);
            var lr = row.label.rectTransform;
            lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one;
            lr.offsetMin = new Vector2(40f, 0f); lr.offsetMax = new Vector2(-6f, 0f);
            return row;
        }

        public void Show(InvBridge.RecipeRow d, bool selected)
        {
            // Upgrade rows carry their own Item. Otherwise the item comes from the recipe's prefab
            // item data, or is null when either is missing, which leaves no icon and no name.
            ItemDrop.ItemData item = d.Item ?? (d.Recipe != null && d.Recipe.m_item != null ? d.Recipe.m_item.m_itemData : null);
            icon.sprite = item != null ? item.GetIcon() : null;
            icon.enabled = icon.sprite != null;

            string name = item != null ? Localization.instance.Localize(item.m_shared.m_name) : "";
            // Upgrade rows show the quality step, e.g. quality 2 gives "2 → 3". Craft rows that
            // make more than one item show the count, e.g. "x5".
            if (d.Item != null)
                name += string.Format("  <color=#969ca2>{0} → {1}</color>", d.Item.m_quality, d.Item.m_quality + 1);
            else if (d.Recipe != null && d.Recipe.m_amount > 1)
                name += " <color=#969ca2>x" + d.Recipe.m_amount + "</color>";
            // Text is assigned only when it differs, so unchanged text isn't reset on every call.
            if (label.text != name) label.text = name;
            // Uncraftable rows fade: label alpha 0.5, icon alpha 0.55.
            float alpha = d.CanCraft ? 1f : 0.5f;
            label.color = new Color(Theme.Text.r, Theme.Text.g, Theme.Text.b, alpha);
            icon.color = new Color(1f, 1f, 1f, d.CanCraft ? 1f : 0.55f);

            bg.sprite = Theme.RowSprite;
            // Selected beats hover, and hover beats clear. A hover change shows at the next Show
            // call, not at the pointer event.
            bg.color = selected ? new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.45f)
                     : hover ? new Color(1f, 1f, 1f, 0.07f) : Color.clear;
        }

        public void OnPointerEnter(PointerEventData e) { hover = true; }
        public void OnPointerExit(PointerEventData e) { hover = false; }
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) InvBridge.SetRecipe(index);
        }
    }
}
