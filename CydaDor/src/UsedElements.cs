using System;
using System.Collections.Generic;
using System.IO;

namespace CydaDor
{
  // Remembers which framed elements the user has actually seen, per screen. The list is kept
  // in a file in the cache folder on the player's own disk.
  public static class UsedElements
  {
    static HashSet<string> used;
    static string file;

    static void Load()
    {
      // Loads once; used is set before reading, so a failed read leaves an empty set and is not
      // retried.
      if (used != null) return;
      used = new HashSet<string>();
      try
      {
        file = Path.Combine(BepInEx.Paths.CachePath, "CydaDor", "elements.txt");
        if (File.Exists(file))
          foreach (string line in File.ReadAllLines(file))
            if (line.Length > 0) used.Add(line);
      }
      catch (Exception ex) { RhSafe.Swallowed(ex); }
    }

    // Scoped to the screen: entries seen while the main menu exists are kept apart from the rest.
    static string Key(string title) { return (FejdStartup.instance != null ? "menu:" : "") + title; }

    public static bool Has(string title) { Load(); return used.Contains(Key(title)); }

    public static void Note(string title)
    {
      Load();
      // Only a new key rewrites the file; if the path failed, keys stay in memory only.
      if (!used.Add(Key(title)) || file == null) return;
      try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllLines(file, new List<string>(used).ToArray()); }
      catch (Exception ex) { RhSafe.Swallowed(ex); }
    }
  }
}
