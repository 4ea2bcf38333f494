// The host's part: the console program that plays BepInEx's chainloader and the game's main loop.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0) { Console.Error.WriteLine("usage: Host [--pov] [--mods LIST] [--root DIR] SCRIPT"); return 2; }
            var script = args[args.Length - 1];
            foreach (var line in File.ReadAllLines(script))
            {
                var cmd = line.Trim();
                if (cmd.Length == 0 || cmd.StartsWith("#")) continue;
                Console.WriteLine("? " + cmd);
            }
            return 0;
        }
    }
}
