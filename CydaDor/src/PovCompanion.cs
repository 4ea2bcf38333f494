/*
 * The first Type call tries to load the assembly and logs a warning if the file is absent or
 * loading throws; later calls reuse that result and return null for every name when nothing
 * loaded.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace CydaDor
{
  // Loads the companion assembly CydaDor.Pov.dll from beside ours, once, and hands out
  // its types by name.
  internal static class PovCompanion
  {
    private static Assembly asm;
    private static bool tried;

    public static Type Type(string name)
    {
      if (!tried)
      {
        // Set before the attempt, so a failed or missing load is never retried.
        tried = true;
        try
        {
          var p = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "",
            "CydaDor.Pov.dll");
          if (File.Exists(p)) asm = Assembly.LoadFrom(p);
          else Plugin.Log.LogWarning("CydaDor.Pov.dll is missing: Path of Valheiman's storage and loot filter page are off");
        }
        catch (Exception e) { Plugin.Log.LogWarning("CydaDor.Pov.dll: " + e.Message); }
      }
      return asm == null ? null : asm.GetType(name, false);
    }
  }
}
