using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// Show/hide eyes on the equipment slots: the gear still grants its stats while hidden, it's only
/// a look preference. Helmet, chest, legs and cape are blanked on the body's visuals every time the
/// character is dressed. The quiver is hidden per renderer on every client: the owner shares the
/// setting on the ZDO. The setting lives in the character's custom data so it survives relogs; the
/// mod toggle gates it all.
/// </summary>
public static class GearVisibility
{
    /// <summary>
    /// The member names are part of the saved keys ("rhui_hide_Helmet"…), so renaming one loses
    /// that saved setting.
    /// </summary>
    public enum Piece { Helmet, Chest, Legs, Cape, Quiver }

    // ZDO key that shares the quiver setting with other clients
    public const string QuiverZdo = "rhui_hide_quiver";
    private const string Key = "rhui_hide_";

    /// <summary>
    /// Only the value "1" means hidden. A missing key or a null player means shown.
    /// </summary>
    public static bool Hidden(Player p, Piece k)
        => p != null && p.m_customData.TryGetValue(Key + k, out var v) && v == "1";

    public static void Toggle(Piece k)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        // Showing removes the key rather than storing another value.
        if (Hidden(p, k)) p.m_customData.Remove(Key + k);
        else p.m_customData[Key + k] = "1";
        // The quiver isn't re-dressed. It is only written to the ZDO, and QuiverHider switches its
        // renderers.
        if (k == Piece.Quiver) { QuiverHider.Share(p); return; }
        var vis = p.GetComponent<VisEquipment>();
        // Re-runs the game's dressing so the Dress postfix applies the new state at once. If the
        // method wasn't found, nothing is redrawn until the next dress.
        try { if (vis != null) Setup?.Invoke(p, new object[] { vis, false }); }
        catch (Exception e) { Plugin.Log.LogWarning("Gear visibility: " + e.Message); }
    }

    private static readonly System.Reflection.MethodInfo Setup
        = AccessTools.Method(typeof(Player), "SetupVisEquipment");

    /// <summary>Reapply whenever the body is dressed (startup, equip, model swap); the game
    /// overwrites the visual wholesale, so this has to be a postfix.</summary>
    [HarmonyPatch(typeof(Player), "SetupVisEquipment")]
    private static class Dress
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, VisEquipment visEq)
        {
            try
            {
                // Only the local player's body is blanked here. With the mod off, the game's
                // visuals stand.
                if (!Plugin.Enabled.Value || visEq == null || __instance != Player.m_localPlayer) return;
                // This runs after the game has set the visuals, so the blanks last until the next
                // dress.
                if (Hidden(__instance, Piece.Helmet)) visEq.SetHelmetItem(0);
                if (Hidden(__instance, Piece.Chest)) visEq.SetChestItem(0);
                if (Hidden(__instance, Piece.Legs)) visEq.SetLegItem(0);
                if (Hidden(__instance, Piece.Cape)) visEq.SetShoulderItem(0, 0, 0);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gear visibility: " + e.Message); }
        }
    }
}

/// <summary>
/// Hides the quiver renderers of every player whose quiver is set hidden (the local player from
/// its own setting, everyone else from the shared ZDO value). Re-applied every quarter second from
/// LateUpdate so a re-enabled model gets hidden again. With the mod off nothing is hidden.
/// </summary>
public class QuiverHider : MonoBehaviour
{
    /// <summary>
    /// Only renderers this component turned off; only these are ever turned back on, so renderers
    /// disabled elsewhere stay off.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<Renderer> hidden = new();
    /// <summary>
    /// Reused for every player each pass to avoid allocating a list.
    /// </summary>
    private readonly System.Collections.Generic.List<Renderer> scratch = new();
    private float next;

    /// <summary>Pass the local visibility setting onto the player's ZDO (owner only) so every
    /// client can hide the visual.</summary>
    public static void Share(Player p)
    {
        var zdo = p != null ? p.GetComponent<ZNetView>()?.GetZDO() : null;
        // Only the owner writes. Other clients just read the value.
        if (zdo == null || !p.GetComponent<ZNetView>().IsOwner()) return;
        bool hide = GearVisibility.Hidden(p, GearVisibility.Piece.Quiver);
        // Written only on change, so the ZDO isn't rewritten four times a second.
        if (zdo.GetBool(GearVisibility.QuiverZdo, false) != hide) zdo.Set(GearVisibility.QuiverZdo, hide);
    }

    private void LateUpdate()
    {
        // Unscaled time keeps the quarter-second pass running when game time is slowed or stopped.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.25f;
        try
        {
            // Keeps the ZDO in step even when the custom data changed without Toggle.
            Share(Player.m_localPlayer);
            // Destroyed renderers compare equal to null in Unity, so dead entries are dropped
            // here.
            hidden.RemoveWhere(r => r == null);
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                // With the mod off, hide is false for everyone, so the next pass re-enables every
                // renderer in the set.
                bool hide = Plugin.Enabled.Value
                    && (p == Player.m_localPlayer
                        ? GearVisibility.Hidden(p, GearVisibility.Piece.Quiver)
                        : p.GetComponent<ZNetView>()?.GetZDO()?.GetBool(GearVisibility.QuiverZdo, false) == true);
                scratch.Clear();
                p.GetComponentsInChildren(true, scratch);   // incl. inactive ones
                foreach (var r in scratch)
                {
                    if (!IsQuiver(r.transform)) continue;
                    // A renderer that is already off isn't recorded, so it is never switched on by
                    // this code.
                    if (hide && r.enabled) { r.enabled = false; hidden.Add(r); }
                    else if (!hide && hidden.Remove(r)) r.enabled = true;
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Quiver visibility: " + e.Message); }
    }

    /// <summary>A renderer is the quiver if it or one of its parents (up to four levels) has
    /// "quiver" in the name.</summary>
    private static bool IsQuiver(Transform t)
    {
        // Checks the renderer itself and at most three parents. A quiver name deeper up isn't
        // found.
        for (int i = 0; i < 4 && t != null; i++, t = t.parent)
            if (t.name.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}

/// <summary>
/// A two-state eye drawn in the equipment slot's corner, shown while the slot holds an item or
/// the piece is hidden. Left click flips it: shut eye = hidden, open eye = shown.
/// </summary>
public class EyeToggle : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
    IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// The sprites are built once at this size and shared by every eye.
    /// </summary>
    private const float Size = 16f;
    private GearVisibility.Piece piece;
    private Vector2i cell;
    private System.Func<InventoryGrid> grid;
    private Image img;
    private bool hover;
    private static Sprite open, shut;

    public static EyeToggle Add(RectTransform slot, GearVisibility.Piece piece, Vector2i cell,
        System.Func<InventoryGrid> grid)
    {
        var rt = UiUtil.NewRect("rhui_eye_" + piece, slot);
        // Top-right pivot with a -3 offset puts the 16×16 eye 3 units in from the slot's corner.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1, 1);
        rt.sizeDelta = new Vector2(Size, Size);
        rt.anchoredPosition = new Vector2(-3f, -3f);
        var t = rt.gameObject.AddComponent<EyeToggle>();
        t.piece = piece;
        t.cell = cell;
        t.grid = grid;
        t.img = t.gameObject.AddComponent<Image>();
        t.img.raycastTarget = true;
        if (open == null) { open = ShapeArt.Eye(Size, false); shut = ShapeArt.Eye(Size, true); }
        t.img.sprite = open;
        // LateUpdate decides the real visibility each frame.
        t.img.enabled = false;   // shown only when the slot is filled or the piece hidden
        return t;
    }

    private void LateUpdate()
    {
        // The grid is fetched every frame because the delegate may return a different grid.
        var inv = grid?.Invoke()?.GetInventory();
        bool filled = inv != null && inv.GetItemAt(cell.x, cell.y) != null;
        bool hide = GearVisibility.Hidden(Player.m_localPlayer, piece);
        bool show = filled || hide;
        if (img.enabled != show) img.enabled = show;
        if (!show) return;
        img.sprite = hide ? shut : open;
        // Hover wins. A hidden piece uses the selected colour; otherwise the rest colour at 0.45
        // alpha.
        img.color = hover ? UiStyle.Hover
            : hide ? UiStyle.Selected : new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.45f);
    }

    /// <summary>
    /// These empty handlers keep presses and releases on the eye instead of letting them bubble to
    /// the slot underneath.
    /// </summary>
    public void OnPointerDown(PointerEventData e) { }
    public void OnPointerUp(PointerEventData e) { }
    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left) GearVisibility.Toggle(piece);
    }
    public void OnPointerEnter(PointerEventData e) => hover = true;
    public void OnPointerExit(PointerEventData e) => hover = false;
    /// <summary>
    /// A disabled object gets no exit event, so the hover is cleared here.
    /// </summary>
    private void OnDisable() => hover = false;
}
