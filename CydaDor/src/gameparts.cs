using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
// --- Classify existing game parts by their sprite / image name -------------
// Targets are matched by NAME so this works no matter whose UI is being
// restyled (vanilla, BravilorCrafter, BravilorForge...). Unknown = untouched.
public enum GamePart { Unknown, SunkenSlot, SlotEquipped, SlotQueued, SelectedMark, Panel, PanelMask, Slot, ButtonGlow, TabButton, Button, Field, Braid, Knot, Separator, Darken }
public static class GameParts {
  // Match the object's name first, then fall back to the sprite's name.
  public static GamePart Of(Image img, Sprite sprite) {
    // Missing image or sprite becomes an empty name so the checks below never dereference null; an
    // unnamed image falls through to the sprite name.
    string n = img != null ? img.name : "";
    string s = sprite != null ? sprite.name : "";
    // Object names are tested before sprite names. The sunken slot also has to be tested before
    // OfSprite's plain "item_background" prefix, which would otherwise claim it.
    if (n == "sunken" || s.StartsWith("item_background_sunken")) return GamePart.SunkenSlot;
    if (n == "equiped") return GamePart.SlotEquipped;
    if (n == "queued" || s == "selection_frame") return GamePart.SlotQueued;
    if (n == "selected") return GamePart.SelectedMark;
    return OfSprite(s);
  }

  public static GamePart OfSprite(string sp) {
    if (string.IsNullOrEmpty(sp)) return GamePart.Unknown;
    if (sp.StartsWith("item_background_sunken")) return GamePart.SunkenSlot;
    if (sp == "selection_frame") return GamePart.SlotQueued;
    if (sp.StartsWith("woodpanel") || sp.StartsWith("panel_bkg") || sp.Contains("crafting_panel_bkg"))
      return sp.EndsWith("_mask") ? GamePart.PanelMask : GamePart.Panel;
    if (sp.StartsWith("item_background")) return GamePart.Slot;
    // The glow and tab names are tested before the "button_" prefix below, which would otherwise
    // turn them into Button.
    if (sp == "button_glow") return GamePart.ButtonGlow;
    if (sp.StartsWith("button_tab")) return GamePart.TabButton;
    if (sp == "button" || sp.StartsWith("button_")) return GamePart.Button;
    if (sp == "text_field") return GamePart.Field;
    if (sp.StartsWith("BraidLine")) return GamePart.Braid;
    if (sp.StartsWith("BraidKnot")) return GamePart.Knot;
    if (sp.StartsWith("panel_separator")) return GamePart.Separator;
    if (sp.StartsWith("darken")) return GamePart.Darken;
    return GamePart.Unknown;
  }
}
}
