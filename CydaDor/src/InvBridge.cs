/*
 * Wraps the stock InventoryGui for the panel. Its private fields and methods are reached through
 * reflection handles that are looked up once and kept in static fields. Most members first check
 * that InventoryGui.instance exists and otherwise return null, 0, false or a default row. Grid
 * clicks are passed into the grid's own callbacks, with the modifier read from the keyboard, so
 * the game's handlers do the actual work. Recipe rows are read from the game's recipe list by
 * property name, and crafting state comes from the craft timer and the progress bar.
 */
using HarmonyLib;
using UnityEngine;

namespace CydaDor;

/// <summary>
/// Everything the panel needs from the vanilla inventory, behind one small interface. Pointer
/// events go through the grid the same way the game's own clicks do, so split (shift), move,
/// replace, trash and drag picking up all do exactly what they do on the stock screen.
/// </summary>
public static class InvBridge
{
    private static readonly System.Reflection.FieldInfo fDragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly System.Reflection.FieldInfo fDragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    private static readonly System.Reflection.FieldInfo fRecipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly System.Reflection.FieldInfo fSelected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly System.Reflection.FieldInfo fCraftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
    private static readonly System.Reflection.FieldInfo fContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly System.Reflection.MethodInfo mTakeAll = AccessTools.Method(typeof(InventoryGui), "OnTakeAll");
    private static readonly System.Reflection.MethodInfo mStackAll = AccessTools.Method(typeof(InventoryGui), "OnStackAll");
    private static readonly System.Reflection.MethodInfo mDropOutside = AccessTools.Method(typeof(InventoryGui), "OnDropOutside");
    private static readonly System.Reflection.MethodInfo mCraft = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
    private static readonly System.Reflection.MethodInfo mCancel = AccessTools.Method(typeof(InventoryGui), "OnCraftCancelPressed");
    private static readonly System.Reflection.MethodInfo mRepair = AccessTools.Method(typeof(InventoryGui), "OnRepairPressed");
    private static readonly System.Reflection.MethodInfo mSetRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe");
    private static readonly System.Reflection.FieldInfo fBarValue = AccessTools.Field(typeof(GuiBar), "m_value");
    private static readonly System.Reflection.FieldInfo fBarMax = AccessTools.Field(typeof(GuiBar), "m_maxValue");

    public static InventoryGui Gui => InventoryGui.instance;

    public static InventoryGrid PlayerGrid => Gui != null ? Gui.m_playerGrid : null;

    public static InventoryGrid ContainerGrid => Gui != null ? Gui.ContainerGrid : null;

    public static bool ContainerOpen => Gui != null && Gui.IsContainerOpen();

    public static Container CurrentContainer
        => Gui != null ? fContainer?.GetValue(Gui) as Container : null;

    public static InventoryGrid.Modifier CurrentModifier()
    {
        // Shift is checked before Control, so holding both keys gives Split.
        if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)) return InventoryGrid.Modifier.Split;
        if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)) return InventoryGrid.Modifier.Move;
        return InventoryGrid.Modifier.Select;
    }

    public static void Select(InventoryGrid grid, Vector2i pos)
    {
        var inv = grid?.GetInventory();
        if (inv == null) return;
        // The item at pos is null for an empty cell and is passed on unchanged, just as the grid's
        // own click would pass it.
        grid.m_onSelected?.Invoke(grid, inv.GetItemAt(pos.x, pos.y), pos, CurrentModifier());
    }

    public static void Release(InventoryGrid grid, Vector2i pos)
    {
        var inv = grid?.GetInventory();
        if (inv == null) return;
        grid.m_onReleased?.Invoke(grid, inv.GetItemAt(pos.x, pos.y), pos);
    }

    public static void RightClick(InventoryGrid grid, Vector2i pos)
    {
        var inv = grid?.GetInventory();
        if (inv == null) return;
        grid.m_onRightClick?.Invoke(grid, inv.GetItemAt(pos.x, pos.y), pos);
    }

    public static ItemDrop.ItemData DragItem => Gui != null ? fDragItem?.GetValue(Gui) as ItemDrop.ItemData : null;

    public static int DragAmount => Gui != null && fDragAmount != null ? (int)fDragAmount.GetValue(Gui) : 0;

    public static void DropOutside() => Call(mDropOutside);

    public static void TakeAll() => Call(mTakeAll);

    public static void StackAll() => Call(mStackAll);

    /// <summary>One row of the recipe list the game computed for the open crafting station.</summary>
    public struct RecipeRow
    {
        public Recipe Recipe;
        public ItemDrop.ItemData Item;
        public bool CanCraft;
    }

    public static System.Collections.Generic.List<RecipeRow> Recipes(System.Collections.Generic.List<RecipeRow> into)
    {
        into.Clear();
        // When the field is missing or is not an IList, the caller's list is returned cleared, so
        // callers always get an empty list rather than null.
        if (Gui == null || !(fRecipes?.GetValue(Gui) is System.Collections.IList list)) return into;
        foreach (var o in list) into.Add(ToRow(o));
        return into;
    }

    /// <summary>
    /// Returns the default row, whose Recipe is null, when there is no GUI or no selection; callers
    /// test Recipe for null before using the row.
    /// </summary>
    public static RecipeRow Selected
        => Gui != null && fSelected != null ? ToRow(fSelected.GetValue(Gui)) : default;

    private static System.Reflection.PropertyInfo pRecipe, pItem, pCan;

    private static RecipeRow ToRow(object o)
    {
        if (o == null) return default;
        var t = o.GetType();
        // The property handles are taken from the first non-null row's type and reused for every
        // later row, so all rows are read through that one type.
        pRecipe ??= t.GetProperty("Recipe");
        pItem ??= t.GetProperty("ItemData");
        pCan ??= t.GetProperty("CanCraft");
        // A missing CanCraft property reads as false, and a missing Recipe or ItemData property
        // reads as null.
        return new RecipeRow
        {
            Recipe = pRecipe?.GetValue(o) as Recipe,
            Item = pItem?.GetValue(o) as ItemDrop.ItemData,
            CanCraft = pCan != null && (bool)pCan.GetValue(o)
        };
    }

    /// <summary>
    /// The index is a position in the list that Recipes returns, so it must come from a fresh read
    /// of that list.
    /// </summary>
    public static void SetRecipe(int index)
    {
        if (Gui != null) mSetRecipe?.Invoke(Gui, new object[] { index, false });
    }

    public static void Craft() => Call(mCraft);

    public static void CancelCraft() => Call(mCancel);

    public static void Repair() => Call(mRepair);

    /// <summary>
    /// The timer is read as a float, and any value at or above 0 counts as a craft in progress; a
    /// negative timer means idle.
    /// </summary>
    public static bool Crafting
        => Gui != null && fCraftTimer != null && (float)fCraftTimer.GetValue(Gui) >= 0f;

    /// <summary>0..1 progress of the craft currently running (the game's own bar); 0 when none.</summary>
    public static float CraftProgress
    {
        get
        {
            var bar = Gui != null ? Gui.m_craftProgressBar : null;
            if (bar == null || fBarValue == null || fBarMax == null) return 0;
            float max = (float)fBarMax.GetValue(bar);
            // For example, a value of 3 with a max of 4 gives 0.75. A max of 0 gives 0 instead of
            // dividing by zero, and a value above max clamps to 1.
            return max > 0 ? Mathf.Clamp01((float)fBarValue.GetValue(bar) / max) : 0;
        }
    }

    /// <summary>Called via reflection so the method's access modifiers don't matter.</summary>
    private static void Call(System.Reflection.MethodInfo m)
    {
        if (Gui == null || m == null) return;
        // Invoke wraps the callee's exception in a TargetInvocationException, so the inner message
        // is logged when there is one; the failure is logged as a warning and never rethrown.
        try { m.Invoke(Gui, null); } catch (System.Exception e) { Plugin.Log.LogWarning($"{m.Name}: {e.InnerException?.Message ?? e.Message}"); }
    }
}
