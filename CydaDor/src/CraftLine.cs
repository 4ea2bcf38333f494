/*
 * Builds and drives one reusable row of the crafting recipe list, which can be set up either as an
 * uppercase category header with a fading gold rule or as a selectable recipe entry. Create
 * assembles the child images and label once. Header or Recipe then reconfigures that same row for
 * its role and vertical offset, so one row can switch roles without being rebuilt. Paint works out
 * a recipe row's colours from hover, selection and affordability; it runs after every Recipe call
 * and again each frame in LateUpdate. A left click on a recipe row passes its stored index to
 * InvBridge.SetRecipe, while header rows hold index -1 and ignore clicks.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace CydaDor
{
    /// One row of the recipe list: diamond marker, icon, name. Clicking
    /// selects the recipe. Dimmed when unaffordable (we don't color-code
    /// availability - the detail rows already give the reason).
    public class CraftLine : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        Image icon, rule;
        Image dia;
        TMP_Text label;
        /// <summary>
        /// Per-row state read by Paint; isHeader makes Paint return at once, so a header keeps the
        /// colours Header gave it.
        /// </summary>
        bool hover, selected, can, isHeader;

        public static CraftLine Create(RectTransform parent)
        {
            var rt = UiUtil.NewRect("Line", parent);
            // Anchored to the parent's top edge and stretched to its width at 28 units tall;
            // Header and Recipe then place it with a negative y offset.
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1);
            rt.sizeDelta = new Vector2(0, 28);

            var line = rt.gameObject.AddComponent<CraftLine>();
            var bg = rt.gameObject.AddComponent<Image>();   // click target; alpha 0 so
            bg.color = UnityEngine.Color.clear; bg.raycastTarget = true;   // it stays invisible

            line.icon = UiUtil.NewImage("Icon", rt, Color.white);
            line.icon.preserveAspect = true; line.icon.raycastTarget = false;
            var ic = line.icon.rectTransform;
            ic.anchorMin = ic.anchorMax = ic.pivot = new Vector2(0, 0.5f);
            ic.sizeDelta = new Vector2(22, 22);
            // The icon's left-middle pivot sits 24 units from the row's left edge, leaving room
            // for the diamond centred at 13.
            ic.anchoredPosition = new Vector2(24, 0);

            line.dia = UiUtil.NewImage("Selected", rt, UiStyle.Hover);
            line.dia.raycastTarget = false;
            var dr = line.dia.rectTransform;
            dr.anchorMin = dr.anchorMax = new Vector2(0, 0.5f);
            dr.sizeDelta = new Vector2(5.5f, 5.5f);
            dr.anchoredPosition = new Vector2(13, 0);
            // Rotating the 5.5-unit square by 45 degrees turns it into the diamond marker that
            // Paint shows only on the selected recipe.
            dr.localRotation = Quaternion.Euler(0, 0, 45);

            line.label = UiUtil.NewText("Label", rt, 14, UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero, bold: true);
            var lr = line.label.rectTransform;
            lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one;
            // A left inset of 54 clears the diamond and icon on recipe rows; Header changes it to
            // 12 and Recipe sets it back to 54.
            lr.offsetMin = new Vector2(54, 0); lr.offsetMax = new Vector2(-8, 0);
            line.label.alignment = TextAlignmentOptions.Left;
            line.label.textWrappingMode = TextWrappingModes.NoWrap;
            // Long names stay on one line and end in an ellipsis instead of wrapping into the next
            // row.
            line.label.overflowMode = TextOverflowModes.Ellipsis;
            // Rich text is needed for the muted colour tags that Recipe appends to the name.
            line.label.richText = true;

            // category rule: a gold gradient, strongest at the left end
            // and fading out to the right
            line.rule = UiUtil.NewImage("Rule", rt, Color.white);
            line.rule.raycastTarget = false;
            line.rule.sprite = ShapeArt.HGradient(120, 1f,
                new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.5f),
                new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0f));
            return line;
        }

        public void Header(string text, float y)
        {
            // Index -1 makes OnPointerClick ignore this row.
            isHeader = true; index = -1;
            ((RectTransform)transform).anchoredPosition = new Vector2(0, -y);
            icon.enabled = false; dia.enabled = false;
            rule.enabled = true;   // only category headers show the rule
            // No icon or diamond comes before header text, so the label moves left to 12.
            label.rectTransform.offsetMin = new Vector2(12, 0);
            label.fontSize = 10f; label.characterSpacing = 14f;
            label.color = ShapeArt.GoldBottom;
            // The font is swapped only once fonts have loaded and only when it differs, so laying
            // out the same header again does not reassign it.
            if (Fonts.Ready && Fonts.Heading != null && label.font != Fonts.Heading) label.font = Fonts.Heading;
            var up = text.ToUpperInvariant();
            if (label.text != up) label.text = up;
            // the rule trails off to the right of the label
            var rt = rule.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 0.5f);
            rt.pivot = new Vector2(0, 0.5f);
            rt.sizeDelta = new Vector2(120, 1f);
            // The rule starts 20 units past the label's preferred width, capped at 196: a label
            // 100 wide puts it at 120, and one 200 wide puts it at 196.
            rt.anchoredPosition = new Vector2(Mathf.Min(196f, 20f + label.preferredWidth), 0f);
        }

        public void Recipe(InvBridge.RecipeRow d, ItemDrop.ItemData item, int vanillaIndex, bool sel, float y)
        {
            // vanillaIndex is kept for clicks, and CanCraft is copied into can, which Paint uses
            // for dimming.
            isHeader = false; index = vanillaIndex; selected = sel; can = d.CanCraft;
            ((RectTransform)transform).anchoredPosition = new Vector2(0, -y);
            rule.enabled = false;   // recipes carry no category rule
            // With no item, the sprite is null, so the icon is hidden.
            icon.sprite = item != null ? IconClean.Get(item.GetIcon()) : null;
            icon.enabled = icon.sprite != null;
            label.rectTransform.offsetMin = new Vector2(54, 0);
            label.fontSize = 14f; label.characterSpacing = 0f;
            if (Fonts.Ready && Fonts.Body != null && label.font != Fonts.Body) label.font = Fonts.Body;
            // Localize turns the item's name token into display text; with no item the name stays
            // empty.
            var nm = item != null ? Localization.instance.Localize(item.m_shared.m_name) : "";
            var muted = "#" + ColorUtility.ToHtmlStringRGBA(UiStyle.Muted);
            if (d.Item != null)   // upgrade: current quality → next
                nm += string.Format("  <color={0}>{1} → {2}</color>", muted, d.Item.m_quality, d.Item.m_quality + 1);
            else if (d.Recipe != null && d.Recipe.m_amount > 1)
                nm += string.Format(" <color={0}>x{1}</color>", muted, d.Recipe.m_amount);
            if (label.text != nm) label.text = nm;
            Paint();
        }

        void Paint()
        {
            if (isHeader) return;
            dia.enabled = selected;
            // An unaffordable recipe has its alpha multiplied by 0.4.
            float a = can ? 1f : 0.4f;
            // Selection takes priority over hover, and hover uses the colour halfway between rest
            // and hover.
            var c = selected ? UiStyle.Hover : hover ? Color.Lerp(UiStyle.Rest, UiStyle.Hover, 0.5f) : UiStyle.Rest;
            label.color = new Color(c.r, c.g, c.b, c.a * a);
            icon.color = new Color(1, 1, 1, a);
        }

        void LateUpdate() { Paint(); }   // dim tracks can-craft each frame, cheaply

        int index = -1;
        public void OnPointerEnter(PointerEventData e) { hover = true; }
        public void OnPointerExit(PointerEventData e) { hover = false; }
        void OnDisable() { hover = false; }   // rebuilt rows must not inherit hover
        public void OnPointerClick(PointerEventData e)
        {
            // Only left clicks on recipe rows with an index of 0 or more select a recipe.
            if (!isHeader && index >= 0 && e.button == PointerEventData.InputButton.Left)
                InvBridge.SetRecipe(index);
        }
    }
}
