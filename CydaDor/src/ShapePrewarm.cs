using BepInEx;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Debug = System.Diagnostics.Debug;

namespace CydaDor
{
  // Remembers which style+size recipes the user has seen so the NEXT start can build them
  // on a background thread. The GPU upload is spread over frames.
  public static class ShapePrewarm
  {
    const int MaxRecipes = 600;
    static readonly List<string> recipes = new List<string>();
    static readonly HashSet<string> known = new HashSet<string>();

    public static void Start()
    {
      try
      {
        file = Path.Combine(Paths.CachePath, "CydaDor", "shapes.txt");
        if (File.Exists(file))
          foreach (string recipe in File.ReadAllLines(file))
            if (recipe.Length > 0 && known.Add(recipe)) recipes.Add(recipe);
        // touch the gold shape now so it is ready even on a fresh install
        _ = ShapeArt.GoldTop;
        // Nothing to draw, so report done at once.
        if (recipes.Count == 0) { PreDrawDone = true; return; }
        // Snapshot for the worker, since Note keeps changing recipes meanwhile.
        string[] list = recipes.ToArray();
        new Thread(() => {
            Stopwatch sw = Stopwatch.StartNew();
            int done = 0;
            foreach (string recipe in list)
            {
                // A failing recipe is logged and skipped; done counts only successes.
                try { ShapeArt.PreDraw(recipe); done++; }
                catch (Exception ex) { Plugin.Log.LogWarning($"Shape pre-draw: {recipe}: {ex.Message}"); }
            }
            Plugin.Log.LogInfo($"Shapes pre-drawn in the background: {done} in {sw.ElapsedMilliseconds} ms");
            PreDrawDone = true;
        })
        { IsBackground = true, Name = "CydaDor shapes", Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
      }
      catch (Exception ex) { Plugin.Log.LogWarning($"Shape pre-draw: {ex.Message}"); PreDrawDone = true; }
    }

    // set once the background pre-draw has finished (or had nothing to do)
    public static volatile bool PreDrawDone;

    static bool dirty; static float nextSave;
    static string file;

    public static void Note(string recipe)
    {
      if (!known.Add(recipe)) return;
      recipes.Add(recipe);
      // Over 600 the oldest is dropped, also from known so it can be noted again.
      if (recipes.Count > MaxRecipes) { known.Remove(recipes[0]); recipes.RemoveAt(0); }
      dirty = true;
    }

    // Uploads pre-drawn shapes for up to 4 ms per call and saves the recipe list now and then
    public static void Pump()
    {
      Stopwatch sw = Stopwatch.StartNew();
      using (Perf.Time("shapeupload"))
      {
      // Stops after 4 ms or once UploadOne reports nothing left.
      while (sw.Elapsed.TotalMilliseconds < 4 && ShapeArt.UploadOne()) { }
      }
      // Skipped while file is null, as when Start failed before setting it.
      if (dirty && Time.unscaledTime > nextSave && file != null)
      {
        // At most one save per 5 seconds of unscaled time, so pausing does not stop saves.
        nextSave = Time.unscaledTime + 5;
        dirty = false;
        try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllLines(file, recipes.ToArray()); }
        catch (Exception ex) { Plugin.Log.LogWarning($"Shape list save: {ex.Message}"); }
      }
    }
  }
}
