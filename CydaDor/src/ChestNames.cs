using HarmonyLib;
using UnityEngine;

namespace CydaDor;
/*
 * Chest renaming.
 *
 * The name lives on the chest as a ZDO string.  It is shown in place of the
 * container's own name in the hover text and in the title of the open container.
 */
public static class ChestNames
{
  /// <summary>
  /// Stored on the ZDO, so every client sees the same name.
  /// </summary>
  private const string Key = "rhui_name";
  private static readonly AccessTools.FieldRef<Container, Piece> CPiece =
    AccessTools.FieldRefAccess<Container, Piece>("m_piece");

  private class Namer : TextReceiver
  {
    private readonly Container c;
    public Namer(Container c) { this.c = c; }
    public string GetText() { return c == null ? "" : ChestNames.Get(c); }
    public void SetText(string text)
    {
      if (c == null) return;
      ZNetView v = Logistics.View(c);
      if (v == null || !v.IsValid()) return;
      text = (text ?? "").Trim();
      // The text is cut at 32 characters, matching the limit given to the input box. An empty
      // result clears the name, and Display falls back to the container's own.
      if (text.Length > 32) text = text.Substring(0, 32);
      // The write is made as owner, taking ownership first when needed.
      if (!v.IsOwner()) v.ClaimOwnership();
      v.GetZDO().Set(Key, text);
    }
  }

  public static string Get(Container c)
  {
    ZNetView v = Logistics.View(c);
    // An invalid or missing view reads as unnamed.
    return (v != null && v.IsValid()) ? v.GetZDO().GetString(Key, "") : "";
  }

  public static string Display(Container c)
  {
    string n = Get(c);
    return n != "" ? n : Localization.instance.Localize(c.m_name);
  }

  //   Ward access first; then a private chest may be renamed only by its builder and
  // a public one by anyone.
  private static bool MayRename(Container c, Player p)
  {
    if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, true, false)) return false;
    if (c.m_privacy == Container.PrivacySetting.Private)
    {
      Piece pc = CPiece(c);
      return pc != null && pc.GetCreator() == p.GetPlayerID();
    }
    // Any setting other than Private or Public refuses.
    return c.m_privacy == Container.PrivacySetting.Public;
  }

  public static bool TryRename(Container c, Player p)
  {
    // Tombstones are never renamed. True means the press was dealt with, including a refusal.
    if (c == null || c.GetComponent<TombStone>() != null || TextInput.instance == null) return false;
    if (!MayRename(c, p)) { p.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
    TextInput.instance.RequestText(new Namer(c), "Name this chest", 32);
    return true;
  }

  //   Suffix, so the chest's own verb stays first.
  [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
  private static class Hover
  {
    private static void Postfix(Container __instance, ref string __result)
    {
      try
      {
        if (!Logistics.RenameOn || __result == null || __result.Length == 0) return;
        if (__instance.GetComponent<TombStone>() != null) return;
        // Hover text for a chest without access is left untouched, so its name is not shown.
        if (__result.Contains(Localization.instance.Localize("$piece_noaccess"))) return;
        string n = Get(__instance);
        if (n != "")
        {
          // The name replaces the container's own on the first line, keeping any
          // part in parentheses after it.
          int nl = __result.IndexOf('\n');
          string head = nl >= 0 ? __result.Substring(0, nl) : __result;
          string tail = nl >= 0 ? __result.Substring(nl) : "";
          int par = head.IndexOf(" (", System.StringComparison.Ordinal);
          // For example, "Chest (empty)\n[E] Open" named "Ores" becomes "Ores (empty)\n[E] Open".
          __result = n + (par >= 0 ? head.Substring(par) : "") + tail;
        }
        // Localised on first hover and reused from then on.
        hint = hint ?? Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Rename");
        __result = __result + hint;
      }
      catch { }
    }
  }
  private static string hint;

  //   Keeps the open container's title showing its name.
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
  private static class Title
  {
    private static void Postfix(InventoryGui __instance)
    {
      try
      {
        if (!Logistics.RenameOn || __instance.m_containerName == null) return;
        Container c = InvBridge.CurrentContainer;
        if (c == null) return;
        string n = Get(c);
        // Comparing first avoids reassigning the text every frame.
        if (n != "" && __instance.m_containerName.text != n)
          __instance.m_containerName.text = n;
      }
      catch { }
    }
  }
}
