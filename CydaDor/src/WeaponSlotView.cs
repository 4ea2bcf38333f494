/*
 * Shows one weapon slot in the inventory UI and routes its clicks and drops into another plugin's
 * slot methods, which it finds by reflection. Where those methods are missing, it falls back to
 * the game's hand fields. Create builds the view on a rune slot and caches the slot's child parts.
 * Each LateUpdate reads the current weapon through Current and redraws the icon, glow, label and
 * tooltip from it. A pointer press either accepts the item riding the cursor through TakeDragged,
 * or clears the slot through Empty and may then start a drag of the removed item with
 * InventoryGui's SetupDragItem.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor;

// a weapon slot built on a normal-size rune slot. the primary slot shows souls'
// primary weapon, or else the weapon in the right hand; the secondary slot shows
// souls' off-hand slot. dropping a weapon on it wields it through souls'
// placement rules, a left-click picks it up, and right-click or ctrl-click takes
// it off.
public class WeaponSlotView : MonoBehaviour, IPointerDownHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IItemDropTarget
{
    // reflection onto souls, because cydador stays its own plugin: the
    // shared weapon slot, its placement rule, and the primary weapon
    static Type souls;
    /// <summary>
    /// filled by Available; any of these stays null when the other plugin has no method of that
    /// name, so the optional ones are null-checked before each call.
    /// </summary>
    static MethodInfo mSecondary, mSetSecondary, mCanBeSecondary, mPrimary, mPlace, mSetPrimary, mAsPrimary;
    /// <summary>
    /// set before the lookup, so the reflection runs only once even when the type is not found; a
    /// plugin loaded later is never picked up.
    /// </summary>
    static bool looked;

    /// <summary>
    /// picks which slot this view mirrors and edits; Create sets it and nothing else changes it.
    /// </summary>
    public bool Secondary;
    Image icon, glow, edge, emptyIcon;
    TMP_Text label, count;
    RuneSlot rune;
    RectTransform dur;

    // only the secondary read and write are required; every other lookup is optional
    public static bool Available
    {
        get
        {
            if (!looked)
            {
                looked = true;
                souls = AccessTools.TypeByName("RuneheimSouls.WeaponSlots");
                if (souls != null)
                {
                    mSecondary = AccessTools.Method(souls, "Secondary");
                    mSetSecondary = AccessTools.Method(souls, "SetSecondary");
                    mCanBeSecondary = AccessTools.Method(souls, "CanBeSecondary");
                    mPrimary = AccessTools.Method(souls, "Primary");
                    mPlace = AccessTools.Method(souls, "PlaceSecondary");
                    mSetPrimary = AccessTools.Method(souls, "SetPrimary");
                    mAsPrimary = AccessTools.Method(souls, "EquipAsPrimary");
                }
            }
            // the primary slot works without any of these, since Current falls back to the right
            // hand and Empty null-checks mSetPrimary.
            return souls != null && mSecondary != null && mSetSecondary != null;
        }
    }

    /// <summary>
    /// read the hand slots directly, so the view can tell whether the slot's item is really being
    /// held.
    /// </summary>
    static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
    static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
        RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");

    // sets or clears InventoryGui's drag, same walk the grids use to start a drag
    static readonly MethodInfo SetupDragItem =
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

    /// <summary>
    /// the grid source always returns null and the position is (-1,-1), so the rune slot has
    /// nothing of its own to show; the child parts are looked up by path and may be missing, which
    /// is why every use below null-checks them.
    /// </summary>
    public static WeaponSlotView Create(RectTransform parent, bool secondary)
    {
        RuneSlot slot = RuneSlot.Create(parent, () => null, new Vector2i(-1, -1), 2, secondary ? "2" : "1",
            secondary ? "Secondary" : "Primary");
        slot.enabled = false; // no backing grid
        var view = slot.gameObject.AddComponent<WeaponSlotView>();
        view.Secondary = secondary;
        view.rune = slot;
        Transform t = slot.transform;
        view.icon = t.Find("IconClip/Icon")?.GetComponent<Image>();
        view.glow = t.Find("Glow")?.GetComponent<Image>();
        view.edge = t.Find("Edge")?.GetComponent<Image>();
        view.emptyIcon = t.Find("EmptyIcon")?.GetComponent<Image>();
        view.label = t.Find("Label")?.GetComponent<TMP_Text>();
        view.count = t.Find("Count")?.GetComponent<TMP_Text>();
        view.dur = t.Find("Dur") as RectTransform;
        if (view.count != null)
        {
            view.count.text = "";
        }
        if (view.dur != null)
        {
            view.dur.gameObject.SetActive(false); // no durability bar on a weapon slot
        }
        return view;
    }

    /// <summary>
    /// for the primary slot, souls' answer wins; if it returns null or throws, the right-hand item
    /// is shown, but only when Weapon accepts it, so any other kind of item in the right hand
    /// leaves the slot empty.
    /// </summary>
    ItemDrop.ItemData Current()
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return null;
        }
        if (!Secondary)
        {
            try
            {
                if (mPrimary != null && mPrimary.Invoke(null, new object[] { p }) is ItemDrop.ItemData prime)
                {
                    return prime; // souls' primary weapon slot
                }
            }
            catch (Exception ex)
            {
                RhSafe.Swallowed(ex);
            }
            ItemDrop.ItemData r = RightItem(p);
            return r != null && Weapon(r) ? r : null;
        }
        try
        {
            // no fallback here; any exception, including mSecondary being null when Available was
            // false, gives an empty slot.
            return mSecondary.Invoke(null, new object[] { p }) as ItemDrop.ItemData; // souls' own slot read
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// only these four item types count as weapons; everything else, shields included, is rejected
    /// by TakeDragged and hidden by Current.
    /// </summary>
    static bool Weapon(ItemDrop.ItemData i)
    {
        switch (i.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
                return true;
            default:
                return false;
        }
    }

    void LateUpdate()
    {
        // the rune slot is re-skinned before the parts are updated.
        rune?.Skin();
        ItemDrop.ItemData item = Current();
        bool has = item != null;
        if (icon != null)
        {
            icon.enabled = has;
            if (has)
            {
                Sprite s = item.GetIcon();
                if (icon.sprite != s)
                {
                    icon.sprite = s;
                }
                icon.color = Color.white;
            }
        }
        Player p = Player.m_localPlayer;
        // the glow means the item is actually in hand, the left hand for the secondary slot and
        // the right for the primary, so an item souls keeps in its slot but is not holding shows
        // without glow.
        bool equipped = has && p != null && (Secondary ? LeftItem(p) == item : RightItem(p) == item);
        if (glow != null)
        {
            glow.enabled = equipped;
        }
        // an empty slot shows either the text label or the empty icon, never both, depending on
        // the rune slot's UseLabel; a filled slot hides both.
        bool useLabel = rune != null && rune.UseLabel && label != null;
        if (emptyIcon != null)
        {
            emptyIcon.enabled = !has && !useLabel;
        }
        if (label != null)
        {
            label.enabled = !has && useLabel;
        }
        if (edge != null)
        {
            edge.enabled = hover;
        }
        if (hover)
        {
            if (has)
            {
                ItemTooltip.Show(item);
            }
            else
            {
                // the controller hint is appended only while Pad.Using is true.
                UiTooltip.Show(Secondary ? "Secondary weapon" : "Primary weapon",
                    Secondary
                        ? "Your off-hand weapon, in your left hand beside your primary. Drop a melee weapon here (not a bow or staff) to wield it. Hold Y to draw it for power stance, or to put it away (tap Y to two-hand your weapon); hold the sheathe key (R) to draw both weapons. Click to pick it up and move it; right-click or Ctrl+click to take it off and empty the slot." + (Pad.Using ? " With a controller: D-pad Left draws or stows it." : "")
                        : "Your main weapon, in your right hand. Drop a weapon here to wield it. Hold the sheathe key (R) to always get it out, even from your bag. Click to pick it up and move it; right-click or Ctrl+click to take it off and empty the slot." + (Pad.Using ? " With a controller: D-pad Right swaps to the next weapon in your bag." : ""));
            }
        }
    }

    bool hover;
    public void OnPointerEnter(PointerEventData e) { hover = true; }
    public void OnPointerExit(PointerEventData e) { hover = false; }
    /// <summary>
    /// also cleared on disable, so a slot hidden under the pointer comes back unhovered instead of
    /// with its edge and tooltip still showing.
    /// </summary>
    void OnDisable() { hover = false; }

    public void OnPointerClick(PointerEventData e)
    {
        // every click is handled on pointer down
    }

    /// <summary>
    /// left-click while something rides the cursor is a drop; otherwise, with an item in the slot,
    /// left-click picks it up, and right-click or ctrl+left-click only takes it off; a middle click
    /// does nothing.
    /// </summary>
    public void OnPointerDown(PointerEventData e)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        if (e.button == PointerEventData.InputButton.Left && InvBridge.DragItem != null)
        {
            TakeDragged(); // a weapon dragged from somewhere else rides the cursor
            return;
        }
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        ItemDrop.ItemData item = Current();
        if (item == null)
        {
            return;
        }
        // worked cases: left without ctrl sets grab; right passes the check below with grab false;
        // ctrl+left passes with grab false; middle fails all three and returns.
        bool grab = e.button == PointerEventData.InputButton.Left && !ctrl;
        if (e.button != PointerEventData.InputButton.Right
            && !(e.button == PointerEventData.InputButton.Left && ctrl) && !grab)
        {
            return;
        }
        // the slot is emptied before the pickup, and the drag starts only if the item is still in
        // the player's inventory.
        Empty(p, item);
        if (grab && p.GetInventory().ContainsItem(item))
        {
            try
            {
                // the whole stack is passed, so the entire item rides the cursor.
                SetupDragItem?.Invoke(InventoryGui.instance, new object[] { item, p.GetInventory(), item.m_stack });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Weapon slot drag: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// the secondary case only clears souls' slot; the primary case first takes the item out of the
    /// hand if it is equipped, then clears souls' primary slot when that method exists.
    /// </summary>
    void Empty(Player p, ItemDrop.ItemData it)
    {
        if (Secondary)
        {
            try
            {
                mSetSecondary.Invoke(null, new object[] { p, null });
            }
            catch (Exception ex)
            {
                RhSafe.Swallowed(ex);
            }
            return;
        }
        if (p.IsItemEquiped(it))
        {
            p.UnequipItem(it, true);
        }
        try
        {
            mSetPrimary?.Invoke(null, new object[] { p, null });
        }
        catch (Exception ex2)
        {
            RhSafe.Swallowed(ex2);
        }
    }

    // an item dragged onto this slot - the shared rules apply
    public void TakeDragged()
    {
        // the drag is ended before any check, so even a rejected drop leaves the cursor empty.
        Player p = Player.m_localPlayer;
        ItemDrop.ItemData item = InvBridge.DragItem;
        if (p == null || item == null)
        {
            return;
        }
        ClearDrag(); // end the drag; the item itself stays where it is
        // items dragged from a container or other inventory are refused; only items already in the
        // player's inventory can be wielded.
        if (!p.GetInventory().ContainsItem(item))
        {
            p.Message(MessageHud.MessageType.Center, "Put it in your inventory first");
            return;
        }
        if (Secondary)
        {
            bool ok = false;
            try
            {
                // when CanBeSecondary was not found, ok stays false and every secondary drop is
                // refused.
                ok = mCanBeSecondary != null && (bool)mCanBeSecondary.Invoke(null, new object[] { item });
            }
            catch (Exception e1)
            {
                RhSafe.Swallowed(e1);
            }
            if (!ok)
            {
                p.Message(MessageHud.MessageType.Center, "That can't be a secondary weapon");
                return;
            }
            // PlaceSecondary is preferred; the plain SetSecondary write is used only when
            // PlaceSecondary was not found.
            try
            {
                (mPlace ?? mSetSecondary).Invoke(null, new object[] { p, item });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Secondary slot: " + e.Message);
            }
            return;
        }
        // the primary slot accepts only the four types Weapon allows.
        if (!Weapon(item))
        {
            p.Message(MessageHud.MessageType.Center, "That isn't a weapon");
            return;
        }
        if (mAsPrimary != null) // souls wields it as the primary weapon; on failure it is wielded directly below
        {
            try
            {
                mAsPrimary.Invoke(null, new object[] { p, item });
                return;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Primary slot: " + e.Message);
            }
        }
        item.m_customData.Remove("rh_secondary"); // wield it as the main weapon, out of the souls slot
        if (RightItem(p) != item) // equipping the weapon you already wield would toggle it off (vanilla toggles)
        {
            p.EquipItem(item, true);
        }
    }

    /// <summary>
    /// SetupDragItem with a null item and inventory clears InventoryGui's drag; it is skipped when
    /// no InventoryGui exists, and any exception is swallowed.
    /// </summary>
    static void ClearDrag()
    {
        try
        {
            if (InventoryGui.instance != null)
            {
                SetupDragItem?.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
            }
        }
        catch (Exception e)
        {
            RhSafe.Swallowed(e);
        }
    }
}
