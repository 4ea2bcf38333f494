/*
 * Builds a gamepad picker that lists the player's tools and equips the one chosen. Init binds Open
 * to RhPad.ToolPicker. Open takes tools from the PoV tool bar when PoV is present, or else from
 * the hotbar row. It builds a centred panel of ToolCell slots, blocks game input and registers the
 * panel with Pad. Choosing a cell runs Take, which closes the panel and then equips the item. Tick
 * closes the panel when the player is gone or dead, or when a menu, the inventory or the map
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Skills;

namespace CydaDor {

/// <summary>
///  Gamepad picker for the tools on the PoV tool bar or the hotbar. Picking one equips it.
/// </summary>
internal static class ToolPicker {
    static RectTransform root;
    static bool open;
    static float closedAt = -10;
    /// <summary>
    /// True while the panel is open and for 0.3 s of unscaled time after it closes. closedAt starts
    /// at -10, so Quiet is false at startup. For example, a close at 100.0 keeps Quiet true until
    /// 100.3.
    /// </summary>
    public static bool Quiet => open || Time.unscaledTime < closedAt + 0.3f;
    /// <summary>
    /// Records whether this picker turned input blocking on, so that each BlockInput(true) is
    /// matched by exactly one BlockInput(false).
    /// </summary>
    static bool blocked;

    public static void Init () {
        try { Hook(); } catch (Exception e) { RhSafe.Swallowed(e); }
    }

    // This is kept in its own frame, so a failure to bind here is swallowed by Init.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Hook () {
        RhPad.ToolPicker = Open;
    }

    static bool IsTool (ItemDrop.ItemData i) {
        if (i == null) return false;
        var st = i.m_shared.m_skillType;
        // Axes and pickaxes count as tools by skill alone. Other items count only if their drop
        // prefab name matches one of the name patterns below. An item without a drop prefab gets
        // an empty name and matches none of them.
        if (st == SkillType.Axes || st == SkillType.Pickaxes) return true;
        string n = i.m_dropPrefab != null ? i.m_dropPrefab.name : "";
        return n.Contains("Chisel") || n.StartsWith("Cultivator") || n.StartsWith("Hoe") || n == "Hammer"
            || n.StartsWith("FishingRod") || n.Contains("Scythe");
    }

    static void Open () {
        var p = Player.m_localPlayer;
        if (p == null || UiRoot.Instance == null) return;
        // The PoV tool bar comes first when PoV is present. Otherwise the tools on the hotbar row are used.
        List<ItemDrop.ItemData> list = null;
        bool pov = PovBridge.Present;
        if (pov) {
            // An exception from the PoV lookup, or an empty result, falls through to the hotbar.
            try { list = PovToolsNow(p).Where(IsTool).ToList(); } catch { list = null; }
            if (list != null && list.Count == 0) list = null;
        }
        if (list == null) {
            // Clearing pov makes the empty-list message name the hotbar.
            pov = false;
            // The hotbar is grid row 0, sorted left to right by column.
            list = p.GetInventory().GetAllItems()
                .Where(i => i.m_gridPos.y == 0 && IsTool(i))
                .OrderBy(i => i.m_gridPos.x).ToList();
        }
        if (list.Count == 0) {
            p.Message(MessageHud.MessageType.Center, pov ? "No tools on your tool bar" : "No tools on your hotbar");
            return;
        }
        // Removes any earlier panel and releases its input block before the new one is built.
        Close();
        const float cell = 68, gap = 8;
        // Fits every cell plus 16 of padding on each side, with a minimum width of 160. Three
        // tools give 3*76-8+32 = 252. One tool gives 100, which is raised to 160.
        var size = new Vector2(Mathf.Max(160, list.Count * (cell + gap) - gap + 32), 150);
        root = UiUtil.NewRect("rhui_ToolPicker", UiRoot.Instance.transform);
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
        root.anchoredPosition = new Vector2(0, -170);
        root.sizeDelta = size;
        var cv = root.gameObject.AddComponent<Canvas>();
        // The panel gets its own canvas with a high sort order, so it draws above the rest of the
        // HUD.
        cv.overrideSorting = true; cv.sortingOrder = 32300;
        root.gameObject.AddComponent<GraphicRaycaster>();
        root.gameObject.AddComponent<AppearancePart>().Part = UiPart.Hotbar;
        using (Appearance.Use(UiPart.Hotbar)) {
        WindowB.Build(root, size, false, 0);
        var title = UiParts.Label(root, "TOOLS", 12, UiStyle.Hover, TextAnchor.MiddleCenter);
        title.characterSpacing = 6f;
        UiParts.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -12), new Vector2(size.x - 32, 24));

        float rowWidth = list.Count * (cell + gap) - gap;
        // Centres the row of cells. With three tools: (252-220)/2 = 16.
        float x0 = (size.x - rowWidth) / 2;
        for (int i = 0; i < list.Count; i++) {
            var it = list[i];
            // it is declared inside the loop, so each click callback captures its own item.
            var toolCell = ToolCell.Create(root, it, cell, () => Take(it));
            UiParts.Place((RectTransform)toolCell.transform, new Vector2(0, 1), new Vector2(x0 + i * (cell + gap), -46), new Vector2(cell, cell));
            // Name under the icon: the thumbstick pick has no hover to show it on.
            UiParts.Place(UiParts.Label(root,
                    Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name,
                    10, UiStyle.Rest, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0, 1), new Vector2(x0 + i * (cell + gap) - 4, -cell - 48), new Vector2(cell + 8, 18));
        }
        }
        open = true;
        if (!blocked) { GUIManager.BlockInput(true); blocked = true; }
        // Pad keeps the panel while this check holds and uses Close to dismiss it.
        Pad.Add(root, () => open && root != null && root.gameObject.activeInHierarchy, Close);
    }

    // The PoV type is named only in this frame, so the caller does not have to resolve it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static List<ItemDrop.ItemData> PovToolsNow (Player p) {
        return PovTools.Tools(p);
    }

    static void Take (ItemDrop.ItemData it) {
        var p = Player.m_localPlayer;
        Close();
        // The item may have left the inventory between opening and picking. An item that is
        // already equipped is left as it is.
        if (p == null || it == null || !p.GetInventory().ContainsItem(it)) return;
        if (!p.IsItemEquiped(it)) p.EquipItem(it, true);
    }

    static void Close () {
        // Only closing a panel that was open restarts the Quiet window.
        if (open) closedAt = Time.unscaledTime;
        open = false;
        if (root != null) UnityEngine.Object.Destroy(root.gameObject);
        root = null;
        if (blocked) { GUIManager.BlockInput(false); blocked = false; }
    }

    public static void Tick () {
        if (!open) return;
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()) Close();
    }
}

/// <summary>One slot of the tool picker: a themed background with the item's icon.</summary>
public class ToolCell : MonoBehaviour, IPointerClickHandler {
    Action click;

    public static ToolCell Create (RectTransform parent, ItemDrop.ItemData it, float size, Action onClick) {
        var rt = UiUtil.NewRect("ToolCell", parent);
        rt.sizeDelta = new Vector2(size, size);
        var bg = rt.gameObject.AddComponent<Image>();
        bg.raycastTarget = true;
        int look = UiLook.Current;
        // The slot background follows the current UI look. The PoV branch is used only when its
        // tile fill is available; every other case uses the shared slot sprite.
        if (look == UiLook.Elden) {
            // Slot floor with an edge laid over it.
            bg.sprite = EldenTheme.SlotFloor(size);
            bg.color = Color.white;
            var hi = UiUtil.NewImage("Edge", rt, Color.white);
            hi.raycastTarget = false;
            hi.sprite = EldenTheme.SlotEdge(size);
            UiUtil.Stretch(hi.rectTransform, 0);
        } else if (look == UiLook.Pov && PovTheme.TileFill(size, size) is var fill && fill != null) {
            // PoV tile fill with its slot frame.
            bg.sprite = fill;
            bg.color = PovTheme.HexColor(PovTheme.SlotFill);
            var rim = UiUtil.NewImage("Edge", rt, PovTheme.SlotFrame);
            rim.raycastTarget = false;
            rim.sprite = PovTheme.TileEdge(size, size);
            UiUtil.Stretch(rim.rectTransform, 0);
        } else {
            // The shared slot sprite.
            UiUtil.Look(bg, KitDraw.Look.Slot, Theme.SlotSprite);
        }
        var icon = UiUtil.NewImage("Icon", rt, Color.white);
        icon.raycastTarget = false;
        icon.sprite = it.GetIcon();
        icon.preserveAspect = true;
        var irect = icon.rectTransform;
        irect.anchorMin = irect.anchorMax = new Vector2(0.5f, 0.5f);
        // The icon takes 62% of the cell, about 42 for a 68 cell, and keeps its aspect ratio.
        irect.sizeDelta = new Vector2(size * 0.62f, size * 0.62f);
        irect.anchoredPosition = Vector2.zero;
        var c = rt.gameObject.AddComponent<ToolCell>();
        c.click = onClick;
        return c;
    }

    public void OnPointerClick (PointerEventData e) {
        // Only the left button runs the pick.
        if (e.button == PointerEventData.InputButton.Left) click?.Invoke();
    }
}
}
