using System;
using System.Collections.Generic;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
  // Puts the new-world panel and the panels beside it on the command pad, and keeps the game's Done button looking like its Cancel button.
  internal static class WorldhallaPad
  {
    private static readonly string[] Beside = { "WorldhallaSettings", "WorldhallaPreviewDetails" };
    private static readonly List<RectTransform> more = new List<RectTransform>();
    private static bool added;

    // The Done size last chipped, so each size is chipped once.
    private static Vector2 chipSize;

    private static bool IsOpen
    {
      get { return NewWorldHud.Worldhalla && Player.m_localPlayer == null && NewWorldHud.Open; }
    }

    // Matches Done to Cancel on every tick while the panel is open, and adds the panel's pad group once per visit.
    public static void Tick()
    {
      if (FejdStartup.instance == null) { added = false; return; }
      bool open;
      // If the check throws, the panel is treated as closed.
      try { open = IsOpen; }
      catch { open = false; }
      if (!open)
      {
        // Resetting both here means the next visit adds the pad group again and chips Done afresh.
        added = false;
        chipSize = Vector2.zero;
        return;
      }
      try { MatchDone(); }
      catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Menus\\WorldhallaPad.cs", 28, "Tick"); }
      if (added) return;
      GameObject panel = UiFind.Active("WorldhallaPanel");
      if (panel == null || !(panel.transform is RectTransform rt)) return;
      // added is set only once the panel is active. Until then, each tick tries again.
      added = true;
      // The group stays live while IsOpen holds, and its back action leaves the new-world panel.
      Pad.AddGroup(rt, Others, () => IsOpen, () => { FejdStartup f = FejdStartup.instance; if (f != null) f.OnNewWorldBack(); }, null);
    }

    // Done takes Cancel's sprite and colour when the two are the same size, and otherwise a chipped sprite for its own size. Its tint and
    // label colour follow Cancel's.
    private static void MatchDone()
    {
      Button doneButton = FejdStartup.instance.m_newWorldDone;
      if (doneButton == null || !(doneButton.targetGraphic is Image doneImage)) return;
      Button cancelButton = doneButton.transform.parent != null ? doneButton.transform.parent.Find("Cancel")?.GetComponent<Button>() : null;
      if (cancelButton == null || !(cancelButton.targetGraphic is Image cancelImage)) return;
      Vector2 doneSize = ((RectTransform)doneButton.transform).rect.size, cancelSize = ((RectTransform)cancelButton.transform).rect.size;

      // Up to 2 px of difference still counts as the same size. For example, 160×40 and 161.5×40
      // match.
      if (Mathf.Abs(doneSize.x - cancelSize.x) <= 2f && Mathf.Abs(doneSize.y - cancelSize.y) <= 2f)
      {
        // Each value is written only when it differs, because this runs on every tick while the
        // panel is open.
        if (doneImage.overrideSprite != cancelImage.overrideSprite) doneImage.overrideSprite = cancelImage.overrideSprite;
        if (doneImage.sprite != cancelImage.sprite)
        {
          doneImage.sprite = cancelImage.sprite;
          doneImage.type = cancelImage.type;
        }
        if (doneImage.color != cancelImage.color) doneImage.color = cancelImage.color;
      }
      else if (doneSize != chipSize)
      {
        // chipSize is recorded even when the chip is skipped below, so that size is not tried
        // again until it changes or the panel closes.
        chipSize = doneSize;

        // An overrideSprite is shown before any sprite, so it has to go before the chipped sprite does any good.
        doneImage.overrideSprite = null;

        // Sizes of 10 px or less, such as a rect not yet laid out, get no chipped sprite.
        if (doneSize.x > 10f && doneSize.y > 10f) ThemeRules.Chip(doneImage, doneButton, new Rect(Vector2.zero, doneSize), null);
      }

      // Cancel's colour tint, with a greyed disabled colour.
      if (doneButton.transition != Selectable.Transition.ColorTint)
      {
        // Once the transition is ColorTint, this block never runs again. Later changes to Cancel's
        // colours are therefore not copied.
        ColorBlock mirrored = cancelButton.colors;
        mirrored.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);
        doneButton.colors = mirrored;
        doneButton.transition = Selectable.Transition.ColorTint;
      }

      TMP_Text doneText = doneButton.GetComponentInChildren<TMP_Text>(), cancelText = cancelButton.GetComponentInChildren<TMP_Text>();
      if (doneText != null && cancelText != null && doneText.color != cancelText.color)
      {
        // The game's own label colouring would undo this, so it is switched off before the label takes Cancel's colour.
        Behaviour textColour = doneButton.GetComponent("ButtonTextColor") as Behaviour;
        if (textColour != null && textColour.enabled) textColour.enabled = false;
        doneText.color = cancelText.color;
      }
    }

    // The panels beside the new-world panel, left out when they sit inside the create-world panel.
    private static IEnumerable<RectTransform> Others()
    {
      // The same list is refilled on every call, so an earlier result changes with it.
      more.Clear();

      GameObject menu = FejdStartup.instance != null ? FejdStartup.instance.m_createWorldPanel : null;
      foreach (string name in Beside)
      {
        GameObject s = UiFind.Active(name);
        if (s == null || !(s.transform is RectTransform rt)) continue;
        // With no create-world panel, every active panel beside is included.
        if (menu == null || !rt.IsChildOf(menu.transform)) more.Add(rt);
      }
      return more;
    }
  }
}
