// The host's part: the console program that plays BepInEx's chainloader and the game's main loop.
using System;
using System.Collections.Generic;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool pov = false; string root = null, script = null; var mods = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--pov") pov = true;
                else if (args[i] == "--mods" && i + 1 < args.Length) mods.AddRange(args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else script = args[i];
            }
            if (script == null) { System.Console.Error.WriteLine("usage: Host [--pov] [--mods LIST] [--root DIR] SCRIPT"); return 2; }
            if (!File.Exists(script)) { System.Console.Error.WriteLine("no script " + script); return 2; }
            var r = new Runner(pov, mods, root);
            r.Printed += System.Console.WriteLine;
            foreach (var line in File.ReadAllLines(script)) r.Exec(line);
            return 0;
        }
    }
}
