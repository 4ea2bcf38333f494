using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// A drop spot for getting rid of items: click it while an item is on the cursor
// to dispose of it (only the dragged part of a split stack). Clicking it with
// nothing on the cursor gives back the last disposed stack.

namespace CydaDor
{
    public class TrashSlot : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        // What you can get back after disposing — only until the next disposal,
        // or until the slot is hidden.
        static ItemDrop.ItemData last;

        static readonly FieldInfo fDragInv = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        static readonly MethodInfo mSetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        static readonly MethodInfo mUpdateCrafting = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

        UnityEngine.UI.Image icon, edge;
        TMPro.TMP_Text label, count;
        bool hover;

        public static TrashSlot Create(RectTransform parent, float size, float corner)
        {
            var go = UiUtil.NewRect("Trash", parent).gameObject;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(size, size);

            TrashSlot t = go.AddComponent<TrashSlot>();

            // Slot look: a recessed roundrect, with a red edge that appears
            // while hovering with something on the cursor.
            var body = go.AddComponent<Image>();
            body.sprite = ShapeArt.RoundRect(size, size, corner, Color.white, Color.white);
            body.color = new Color(0.024f, 0.024f, 0.028f, 0.55f);
            body.raycastTarget = true;

            UnityEngine.UI.Image inset = UiUtil.NewImage("Inset", rt, Color.white);
            inset.sprite = ShapeArt.InsetShadow(size, size, corner, 7f);
            UiUtil.Stretch(inset.rectTransform, 0f);
            inset.raycastTarget = false;

            t.edge = UiUtil.NewImage("Edge", rt, Theme.Hex("#d9564a"));
            t.edge.sprite = ShapeArt.RoundRectLine(size, size, corner, 1f);
            UiUtil.Stretch(t.edge.rectTransform, 0f);
            t.edge.raycastTarget = false;
            t.edge.enabled = false;

            t.icon = UiUtil.NewImage("Icon", rt, new Color(1, 1, 1, 0.45f));
            UiUtil.Stretch(t.icon.rectTransform, 8f);
            t.icon.preserveAspect = true;
            t.icon.raycastTarget = false;
            t.icon.enabled = false;

            t.label = UiUtil.NewText("Label", rt, 8, new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.32f), TextAnchor.MiddleCenter);
            UiUtil.Stretch(t.label.rectTransform, 0f);
            t.label.alignment = TMPro.TextAlignmentOptions.Center;
            t.label.characterSpacing = 8f;
            t.label.text = "TRASH";
            t.label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;

            // Stack count of what you set aside for return — bottom right, like the
            // original panel's stack number on grid slots
            t.count = UiUtil.NewText("Count", rt, 12, UiStyle.Rest, TextAnchor.LowerRight);
            RectTransform cr = t.count.rectTransform;
            UiUtil.Stretch(cr, 0f);
            cr.offsetMin = new Vector2(3, 3);
            cr.offsetMax = new Vector2(-4, -2);
            t.count.alignment = TMPro.TextAlignmentOptions.BottomRight;
            t.count.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            return t;
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Only the left button acts. Other buttons are ignored.
            if (e.button != PointerEventData.InputButton.Left) return;
            try
            {
                InventoryGui gui = InventoryGui.instance; Player player = Player.m_localPlayer;
                if (gui == null || player == null) return;
                ItemDrop.ItemData dragged = InvBridge.DragItem;
                if (dragged != null) Trash(gui, player, dragged, InvBridge.DragAmount);
                else if (last != null) Restore(player);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Trash: " + ex.Message); }
        }

        // Removes the dragged amount from its inventory and keeps a copy as the
        // last disposed item.
        static void Trash(InventoryGui gui, Player player, ItemDrop.ItemData item, int amount)
        {
            Inventory from = fDragInv?.GetValue(gui) as Inventory;
            // The drag source is gone or no longer holds the item: the cursor is cleared and
            // nothing is removed.
            if (from == null || !from.ContainsItem(item)) { mSetupDrag?.Invoke(gui, new object[] { null, null, 1 }); return; }

            // A stack of 20 with a split amount of 0 disposes 1. With 50 it disposes all 20.
            amount = Mathf.Clamp(amount, 1, item.m_stack);
            // Only a whole stack is unequipped. A split part leaves the worn stack in place.
            if (amount >= item.m_stack && player.IsItemEquiped(item)) player.UnequipItem(item, false);

            // Cloned before removal, since the original loses the amount or leaves the inventory.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;

            if (!from.RemoveItem(item, amount)) return;     // unmoved — nothing lost
            // Replaces any earlier disposal, which cannot be got back after this.
            last = copy;
            mSetupDrag?.Invoke(gui, new object[] { null, null, 1 });
            try { mUpdateCrafting?.Invoke(gui, null); } catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Inventory\\TrashSlot.cs", 67, "Trash"); }
        }

        static void Restore(Player player)
        {
            Inventory inv = player.GetInventory();
            // Room is checked for the whole stack. There is no partial return.
            if (!inv.CanAddItem(last, last.m_stack))
            { player.Message(MessageHud.MessageType.Center, "$inventory_full"); return; }
            // If the add fails, last is kept, so another click can retry.
            if (inv.AddItem(last)) last = null;
        }

        public void OnPointerEnter(PointerEventData e) => hover = true;
        public void OnPointerExit(PointerEventData e) => hover = false;

        void LateUpdate()
        {
            bool dragging = InvBridge.DragItem != null;
            edge.enabled = hover && dragging;
            bool showLast = last != null && !dragging;
            // The sprite and enabled flag are written only when they change.
            if (icon.enabled != showLast) icon.enabled = showLast;
            if (showLast && icon.sprite != last.GetIcon()) icon.sprite = last.GetIcon();
            // The count shows only for stacks of 2 or more, like the game's slots.
            count.text = showLast && last.m_stack > 1 ? last.m_stack.ToString() : "";
            label.enabled = !showLast;
        }

        /// <summary>
        /// last is static, so hiding any slot forgets the disposed stack for every slot.
        /// </summary>
        void OnDisable() => last = null;
    }
}
