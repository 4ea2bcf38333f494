/*
 * Draws one pooled requirement tile for CraftingWindow.ShowRequirements, which creates tiles by
 * index and calls Show on each refresh with values read from the vanilla requirement row. Pointer
 * events only set the hover flag; the tooltip itself is raised from Show, so it keeps updating
 * while the pointer stays over the tile.
 */
using static CydaDor.KitDraw;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// One required material: its icon and amount, with the material's
    /// name on a tooltip and the amount blinking red while you lack it.
    /// </summary>
    public class ReqView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        Image bg, icon;
        TMP_Text amount;
        string itemName;
        bool hover;

        public static ReqView Create(RectTransform parent, int i)
        {
            var r = UiUtil.NewRect("Req " + i, parent);
            // Tiles are laid left to right, 56 pixels apart, so tile 3 sits at x = 168 with a
            // 6-pixel gap between 50-pixel tiles.
            UiParts.Place(r, new Vector2(0f, 0f), new Vector2(i * 56f, 0f), new Vector2(50f, 50f));
            var req = r.gameObject.AddComponent<ReqView>();
            req.bg = r.gameObject.AddComponent<Image>();
            req.bg.type = Image.Type.Sliced;
            req.bg.raycastTarget = true;
            req.bg.pixelsPerUnitMultiplier = 1.25f;
            req.icon = UiUtil.NewImage("Icon", r, Color.white);
            UiUtil.Stretch(req.icon.rectTransform, 6f);
            req.icon.preserveAspect = true;
            req.amount = UiUtil.NewText("Amount", r, 13, Theme.Text, TextAnchor.LowerRight);
            var ar = req.amount.rectTransform;
            UiUtil.Stretch(ar, 0f);
            ar.offsetMin = new Vector2(3f, 2f); ar.offsetMax = new Vector2(-4f, -2f);
            return req;
        }

        public void Show(Sprite s, string amt, string name, bool lacking)
        {
            UiUtil.Look(bg, Look.Slot, Theme.SlotSprite);
            icon.sprite = s;
            amount.text = amt;
            // Blinks while lacking: sin(time*10) flips sign every π/10 ≈ 0.31 seconds, alternating
            // red and the normal text colour. Otherwise it stays the normal text colour.
            amount.color = lacking
                ? (Mathf.Sin(Time.time * 10f) > 0f ? Theme.Hex("#e0574a") : Theme.Text)
                : Theme.Text;
            itemName = name;
            // The tooltip is shown only while hovered and when a name was read, with a "Not
            // enough" line added when lacking.
            if (hover && !string.IsNullOrEmpty(itemName))
                UiTooltip.Show(itemName, lacking ? "<color=#e0574a>Not enough</color>" : "");
        }

        public void OnPointerEnter(PointerEventData e) { hover = true; }
        public void OnPointerExit(PointerEventData e) { hover = false; }
    }
}
