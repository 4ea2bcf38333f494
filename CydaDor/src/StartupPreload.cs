using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
  // Builds the windows before the player opens any of them, in coroutines sliced so no frame takes long. It runs once at the main menu and
  // again each time a world loads, behind a loading step.
  public sealed class StartupPreload : MonoBehaviour
  {
    const long SliceMs = 40;

    static StartupPreload instance;

    // Adds the preloader to the plugin's object once.
    public static void Ensure()
    {
      if (instance != null || Plugin.Instance == null) return;
      instance = Plugin.Instance.gameObject.AddComponent<StartupPreload>();
    }

    private bool menuDone;
    private bool running;
    private Player worldFor;

    private void Update()
    {
      // While a run is going, no new run starts, so the menu pass and a world pass never overlap.
      if (running || !Plugin.Enabled.Value || UiRoot.Instance == null) return;
      // No local player while the start screen exists means the main menu. menuDone limits this to
      // once per session.
      if (!menuDone && FejdStartup.instance != null && Player.m_localPlayer == null)
      {
        menuDone = true;
        StartCoroutine(Run(false));
        return;
      }
      Player player = Player.m_localPlayer;
      // Each new Player object, meaning each world entered, gets one pass. The same player never
      // triggers a second one.
      if (player != null && player != worldFor)
      {
        worldFor = player;
        StartCoroutine(Run(true));
      }
    }

    // The listener volume from before the muted inventory pass, or -1 while nothing is muted.
    private float savedVolume = -1f;

    private IEnumerator Run(bool world)
    {
      running = true;
      RhLoading.Step step = RhLoading.Begin(world ? "Preparing your menus" : "Preparing the interface", 1f);
      Stopwatch sw = Stopwatch.StartNew();
      int built = 0;
      try
      {
        yield return null;
        if (!world)
        {
          float until = Time.unscaledTime + 20f;
          while (!ShapePrewarm.PreDrawDone && Time.unscaledTime < until)
          {
            step.Set(0.05f, null);
            yield return null;
          }
        }

        // The shape art, uploaded a slice at a time until nothing is left.
        while (true)
        {
          Stopwatch slice = Stopwatch.StartNew();
          bool more = false;
          // The empty body is intended: the condition uploads one item at a time. more stays true
          // if the slice ran out of time with items left, and false once UploadOne reports nothing
          // more.
          while (slice.ElapsedMilliseconds < SliceMs && (more = ShapeArt.UploadOne())) { }
          step.Set(0.2f, null);
          if (!more) break;
          yield return null;
        }

        // Path of Valheiman's prewarm queue, drained a slice at a time.
        int povTotal = Mathf.Max(1, PovPrewarm.Left);
        while (PovPrewarm.Left > 0)
        {
          PovPrewarm.Drain(SliceMs);
          step.Set(0.2f + 0.3f * (1f - (float)PovPrewarm.Left / povTotal), null);
          yield return null;
        }

        // Every element that can build its canvas ahead of time.
        List<UiElement> els = UiRoot.Elements;
        for (int i = 0; i < els.Count; i++)
        {
          Stopwatch slice = Stopwatch.StartNew();
          // Each outer pass handles as many elements as fit in 40 ms, then yields a frame. A
          // throwing element is logged and the loop moves on.
          while (i < els.Count && slice.ElapsedMilliseconds < SliceMs)
          {
            try { if (els[i] != null && els[i].PreBuild()) built++; }
            catch (Exception e) { Plugin.Log.LogWarning("Preload: " + e.Message); }
            i++;
          }
          // The for loop adds one to i, so this step undoes it. Without it, the element after each
          // slice would be skipped.
          i--;
          // i is the last index handled. With 50 elements and i = 24, progress is 0.5 + 0.2 × 24 /
          // 50 = 0.596.
          step.Set(0.5f + 0.2f * i / Mathf.Max(1, els.Count), null);
          yield return null;
        }

        // Every icon, cleaned ahead of time, for up to 30 s.
        IconClean.WarmAll();
        int iconTotal = Mathf.Max(1, IconClean.Busy);
        float iconsUntil = Time.unscaledTime + 30f;
        while (IconClean.Busy > 0 && Time.unscaledTime < iconsUntil)
        {
          IconClean.WarmStep(16, 24);
          step.Set(0.7f + 0.25f * (1f - (float)IconClean.Busy / iconTotal), null);
          yield return null;
        }

        if (world && InventoryGui.instance != null && !InventoryGui.IsVisible())
        {
          // Give the loading overlay up to 20 s to go first.
          float until = Time.unscaledTime + 20f;
          while (UiElement.Loading && Time.unscaledTime < until) yield return null;

          // Open and close the inventory twice with the sound muted, a few frames apart, so its first real open has nothing left to build.
          savedVolume = AudioListener.volume;
          // The old volume is saved before muting, so the finally block can restore it if the run
          // ends before both passes finish.
          AudioListener.volume = 0f;
          for (int pass = 0; pass < 2; pass++)
          {
            bool opened = false;
            try { InventoryGui.instance.Show(null, 1); opened = true; }
            catch (Exception e) { Plugin.Log.LogWarning("Preload inventory: " + e.Message); }
            for (int i = 0; i < 4; i++) yield return null;
            try { if (opened && InventoryGui.IsVisible()) InventoryGui.instance.Hide(); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Menus\\StartupPreload.cs", 143, "Run"); }
            yield return null;
            yield return null;
          }
          AudioListener.volume = savedVolume;
          savedVolume = -1f;
        }

        // Last, Path of Valheiman's skill tree.
        if (world)
        {
          IEnumerator pt = PovTree();
          // The tree coroutine is stepped by hand so each of its frames also refreshes the loading
          // step. Its yields are passed on unchanged.
          while (pt.MoveNext())
          {
            step.Set(0.97f, null);
            yield return pt.Current;
          }
        }

        if (!world)
        {
          bool opened = false, appearanceOpened = false;
          // Only a window this code opened is closed again, so one the player already had open
          // stays open.
          try { if (!SettingsWindow.IsOpen) { SettingsWindow.Toggle(); opened = true; } }
          catch (Exception e) { Plugin.Log.LogWarning("Preload settings: " + e.Message); }
          yield return null;
          yield return null;
          try { if (opened && SettingsWindow.IsOpen) SettingsWindow.Toggle(); }
          catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Menus\\StartupPreload.cs", 158, "Run"); }

          // The appearance window, opened and closed the same way.
          try { if (!AppearanceWindow.IsOpen) { AppearanceWindow.Open(); appearanceOpened = true; } }
          catch (Exception e) { Plugin.Log.LogWarning("Preload appearance: " + e.Message); }
          yield return null;
          yield return null;
          try { if (appearanceOpened && AppearanceWindow.IsOpen) AppearanceWindow.Close(); }
          catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Menus\\StartupPreload.cs", 161, "Run"); }
          yield return null;
        }
        step.Set(1f, null);
        Plugin.Log.LogInfo($"Preload ({(world ? "world" : "startup")}): ready in {sw.Elapsed.TotalSeconds:0.0} s ({built} windows built).");
      }
      finally
      {
        // Runs if the muted pass did not finish. The -1 marker means nothing is left to restore.
        if (savedVolume >= 0f) { AudioListener.volume = savedVolume; savedVolume = -1f; }
        step.End();
        running = false;
      }
    }

    /// <summary>
    /// These are looked up once. All of them are null when the skill tree's type is not loaded.
    /// </summary>
    static readonly Type tTree = AccessTools.TypeByName("PassiveTree.UI.TreeWindow");
    static readonly FieldInfo fTreeInst = tTree != null ? AccessTools.Field(tTree, "Instance") : null;
    static readonly FieldInfo fBuilt = tTree != null ? AccessTools.Field(tTree, "built") : null;
    static readonly FieldInfo fSettled = tTree != null ? AccessTools.Field(tTree, "settledAt") : null;
    static readonly FieldInfo fCraftBuilding = tTree != null ? AccessTools.Field(tTree, "craftBuilding") : null;
    static readonly FieldInfo fRoot = tTree != null ? AccessTools.Field(tTree, "root") : null;
    static readonly FieldInfo fShown = tTree != null ? AccessTools.Field(tTree, "shown") : null;
    static readonly MethodInfo mEnsure = tTree != null ? AccessTools.Method(tTree, "Ensure") : null;
    static readonly MethodInfo mBegin = tTree != null ? AccessTools.Method(tTree, "BeginBuild") : null;
    static readonly MethodInfo mCanvas = tTree != null ? AccessTools.Method(tTree, "BuildCanvas") : null;
    static readonly PropertyInfo pBuilding = tTree != null ? AccessTools.Property(tTree, "Building") : null;

    // Builds Path of Valheiman's passive tree ahead of its first open, through reflection. A member that cannot be found or called is not an
    // error: the tree then simply builds when it is opened, as it always has.
    static IEnumerator PovTree()
    {
      if (tTree == null || mEnsure == null || fTreeInst == null || fBuilt == null) yield break;
      object pov = null;
      try { mEnsure.Invoke(null, null); pov = fTreeInst.GetValue(null); }
      catch (Exception e) { Plugin.Log.LogWarning("Preload PoV tree: " + e.Message); }
      if (pov == null || (bool)fBuilt.GetValue(pov)) yield break;

      Stopwatch sw = Stopwatch.StartNew();
      try
      {
        // A recent close would defer the build, so the settled time is pushed out of reach before the build begins.
        fSettled?.SetValue(pov, Time.unscaledTime - 10f);
        mBegin?.Invoke(pov, null);

        // If that did not build it, the canvas is built directly and left hidden, as a closed window leaves it.
        if (!(bool)fBuilt.GetValue(pov) && mCanvas != null && fRoot != null)
        {
          mCanvas.Invoke(pov, null);
          // The tree is marked built by hand because this path skips BeginBuild's own bookkeeping.
          fBuilt.SetValue(pov, true);
          fShown?.SetValue(pov, false);
          (fRoot.GetValue(pov) as GameObject)?.SetActive(false);
        }
      }
      catch (Exception e) { Plugin.Log.LogWarning("Preload PoV tree: " + (e.InnerException ?? e).Message); yield break; }

      yield return null;

      // Wait up to 30 s while the tree is still building.
      float until = Time.unscaledTime + 30f;
      while (Time.unscaledTime < until)
      {
        bool busy = false;
        // && binds tighter than ||, so the tree is busy if either flag is true. A flag that was
        // not found counts as not busy.
        try { busy = pBuilding != null && (bool)pBuilding.GetValue(pov) || fCraftBuilding != null && (bool)fCraftBuilding.GetValue(pov); }
        catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Menus\\StartupPreload.cs", 51, "PovTree"); }
        // The wait ends once nothing is building or after 30 s, whichever comes first.
        if (busy) { yield return null; continue; }
        break;
      }
      Plugin.Log.LogInfo($"Preload: Path of Valheiman's skill tree built in {sw.Elapsed.TotalSeconds:0.0} s.");
    }
  }
}
