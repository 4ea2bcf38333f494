using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    // the look pivot: every swap decision lives here. Pov on: map hidden, stone palette, paths restyled
    // in place (the tree itself is never touched), footer/damage/cooldown recoloured. Anything not pointed
    // at gold here is neutral light (modded UI), taken over only where it already reads stone.
  public partial class PovSkin : MonoBehaviour
  {
    // POV paints only what is ours - trees, compendium, own controls. every other plugin keeps its own
    // look, and lives untouched. fixed property: the strip and its panels own these scenes when Pov is on
    private static readonly HashSet<string> TreeOwn = new HashSet<string>
    { "ClassInfo", "PointsInfo", "BadgeTip", "CraftPointsInfo", "ConfirmWindow", "TreeGeneration", "PT_PathPicker" };

    private static readonly Color Dark = new Color(0.024f, 0.024f, 0.028f, 0.55f);

    // freshly built controls, dressed before the same frame renders
    private static readonly List<Graphic> fresh = new List<Graphic>();

    // the strip's buttons, with and without the skills button, and their art
    private static readonly string[] StripButtons =
      { "Texts", "Trophies", "Achievements", "PVP", "PT_LootFilter" };
    private static readonly string[] StripButtonsSkills =
      { "Skills", "Texts", "Trophies", "Achievements", "PVP", "PT_LootFilter" };
    private static readonly string[] StripArt =
      { "menu_compendium", "menu_trophies", "menu_achievements", "pvp_off", "menu_lootfilter" };
    private static readonly Dictionary<Sprite, Sprite> tight = new Dictionary<Sprite, Sprite>();
    private static readonly List<RectTransform> stripButtons = new List<RectTransform>();
    private static readonly Vector3[] cornersA = new Vector3[4];
    private static readonly Vector3[] cornersB = new Vector3[4];
    private static readonly Dictionary<Sprite, Rect> contentOf = new Dictionary<Sprite, Rect>();
    private static float rowNameSize = 22f;

    private static readonly System.Reflection.FieldInfo SelectedRecipe = AccessTools.Field(
      typeof(InventoryGui), "m_selectedRecipe");

    // what the recipe row settled its number-wrap labels to (read through a frame)
    public static readonly Vector2 NumberInset = new Vector2(3.5f, -4f);
    public static readonly Vector2 QualityInset = new Vector2(-7f, -5f);

    // every reshaped surface, so swapping Pov off restores all of it
    private class ImgOrig { public Image Img; public Sprite Sprite; public Image.Type Type; public Color Color;
      public bool Enabled; public Material Mat; public Kind Kind;
      // what Harmony saw when it dressed this: a reused Image object picks up the next surface
      public Sprite KindFor; public bool On;
      // pressed feedback: the selectable and its states before we made them sink
      public Selectable Sel; public Selectable.Transition Transition; public SpriteState States;
      // the wax added for this style now (shared, so the add runs once)
      public GameObject Added; public Vector2 AddedFor; public float LiftFor;
      // the well pair the plate sinks behind
      public GameObject Sunk; public Vector2 SunkFor;
      // an icon the tile scales for its pop
      public Image Art; public RectTransform Icon; public Vector3 IconScale;
      // its rect before it was moved, and the size it was last settled at
      public bool Moved; public Vector2 AMin, AMax, Piv, Pos, SizeD;
      /// <summary>
      /// -1, -1 marks a size never settled, because no real settled size is negative.
      /// </summary>
      public Vector2 DoneSize = new Vector2(-1f, -1f); }

    private class TxtOrig { public TMP_Text Txt; public TMP_FontAsset Font; public Material Mat; public Color Color;
      public bool Sized; public bool WeSet; public bool Auto;
      public float Min, Max, Size;
      // applied state a rebuild's fresh Text object doesn't carry: the face still being wrong,
      // and the size lock the labels widened
      public string FitFor;
      public Vector2 FitBox;
      public bool MarginSet;
      public Vector4 Margin;
      public bool Widened;
      public Vector2 WAMin, WAMax, WPos, WSize;
      // a multi-line body the girth code opened for wrapping: the mode its cell got (read
      // through the frame, a rebuild also brings a fresh TMP the off knob kept closed)
      public bool Unwrapped;
      public TextWrappingModes Wrap; }

    private enum Kind { AsIs, Panel, Slot, Well, Equipped, Frame, Hide, Button, Tab, TabMark,
      Field, Rule, Scroll, ScrollHandle, RefinedHide, RefinedBody, Painted, Badge, Shrink, ListIcon,
      RowBack, HotbarCursor }

    // freshly created objects: anything Harmony image-paints gets dressed now, before it renders
    [HarmonyPatch]
    private static class PreDraw
    {
      // a graphic turned on has nothing to do with its canvas's rebuild batch, so the postfix
      // catches it directly; the batch entry stays for anything that rebuilds another way
      [HarmonyPostfix, HarmonyPatch(typeof(Graphic), "OnEnable")]
      private static void GraphicOn(Graphic __instance)
      { if (freshOn && __instance != null) fresh.Add(__instance); }

      [HarmonyPostfix, HarmonyPatch(typeof(TextMeshProUGUI), "OnEnable")]
      private static void TextOn(TextMeshProUGUI __instance)
      { if (freshOn && __instance != null) fresh.Add(__instance); }
      [HarmonyPrefix, HarmonyPatch(typeof(CanvasUpdateRegistry), "PerformUpdate")]
      private static void BeforeRebuild()
      {
        // Nothing to dress is the usual case, so return before touching the skin. When the list is
        // non-empty, the finally below always empties it, even if the skin is off or dressing
        // throws. Without that, the list would keep every graphic enabled since the last frame.
        if (fresh.Count == 0) return;
        var s = live;
        // Any failure while dressing is swallowed here so it cannot break Unity's canvas update
        // loop.
        try { if (s != null && s.applied) s.DressFresh(); }
        catch (Exception e) { RhSafe.Swallowed(e); }
        finally { fresh.Clear(); }
      }
    }

    // a Game tab's layout: Host tracks its rect, Icon and Label carry the measured cell.
    // Pure data - no handlers needed.
    private class TabLayout { public RectTransform Host, Icon; public TMP_Text Label;
      public float IconH, IconOffY, Dx; }

    // a recipe row's Game-built home, read before anything moves: what came from the scene
    // (the affinity stars) is re-seated over it
    private class RowHome { public Vector2 NameMin, NameMax, QMin, QMax, QPiv, QPos, QSize;
      public bool Wrap, Auto, HasQ; public float Size, IconDx, Dy;
      public Vector4 Margin; public FontStyles Style; public TextOverflowModes Overflow;
      public TextAlignmentOptions QAlign, NameAlign; }

    // a recipe row's costs rebuilt every UpdateRecipe, and its name repainted from inside the
    // ORIGINAL UpdateRecipeList - after every other patch: a soft seal for another one-frame
    // look, and the first paint. Runs after every reprioritising update patch (ciphers, tree
    // hints, path mana - all PriorityFirst) so they're judged against a stoned row.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    private static class RowsNowHook
    {
      [HarmonyPostfix, HarmonyAfter("treextr.pathofvalheiman"), HarmonyPriority(Priority.Last)]
      private static void Postfix(InventoryGui __instance)
      {
        try
        {
          var s = live;
          if (s == null || !s.applied || __instance == null
              || __instance.m_recipeListRoot == null) return;
          // If reading the look flag throws, it is treated as off.
          bool on; try { on = PovLook.On; } catch { on = false; }
          if (!on) return;
          s.Walk(__instance.m_recipeListRoot, false);
          s.rowsNext = 0f;
          s.RecipeRows(__instance);
        }
        catch (Exception e) { RhSafe.Swallowed(e); }
      }
    }
  }

  // the selected recipe row's name held gold while this is on, handed back as it was on the way off
  public class RowNameGold : MonoBehaviour
  {
    public TMP_Text Name;
    private Color was;
    private bool set;

    private void OnEnable()
    {
      // AddComponent runs OnEnable before Name can be assigned, and Start retries it later. The
      // set flag stops a second run from saving the gold as the colour to restore.
      if (Name == null || set) return;
      was = Name.color;
      Name.color = UiStyle.Hover;
      set = true;
    }

    private void OnDisable()
    {
      // The colour is only handed back if this component set it.
      if (Name != null && set) Name.color = was;
      set = false;
    }

    private void OnDestroy() => OnDisable();

    private void Start() => OnEnable();
  }
}
