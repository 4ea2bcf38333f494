using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// Path of Valheiman theme art that is made on demand is remembered: every
    /// call into the theme that made a piece is written to a list in the cache
    /// folder. The next session replays that list a few milliseconds at a time,
    /// so the pieces are ready before the window asks for them. Replaying a
    /// call never adds to the list, and the list keeps only the newest entries.
    /// </summary>
    public static class PovPrewarm
    {
        /// <summary>
        /// The list holds at most this many entries; the oldest is dropped first.
        /// </summary>
        const int Max = 500;

        static List<string> calls = new List<string>();
        static HashSet<string> known = new HashSet<string>();
        static Queue<string> todo = new Queue<string>();
        static bool loaded, dirty, replaying;
        static float nextSave;
        static string file;
        static int made;

        /// <summary>
        /// Reads the file once per session. A failed read leaves the list empty and the session
        /// writes a fresh one.
        /// </summary>
        static void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                file = Path.Combine(Paths.CachePath, "CydaDor", "povart.txt");
                if (!File.Exists(file)) return;
                // Blank and repeated lines in the file are skipped.
                foreach (var line in File.ReadAllLines(file))
                    if (line.Length > 0 && known.Add(line)) { calls.Add(line); todo.Enqueue(line); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("PoV art pre-make: " + e.Message); }
        }

        /// <summary>records a theme call that made a piece of art: the list
        /// keeps one example of each combination of arguments, so that the
        /// next session can make it ahead of time. Replaying a call never
        /// grows the list (replaying)</summary>
        public static void Note(string method, params object[] args)
        {
            if (replaying) return;
            Load();
            var line = new StringBuilder(method);
            // Invariant culture, so numbers read back the same whatever the player's locale: 1.5
            // is written as "1.5", never "1,5".
            foreach (var a in args) line.Append('|').Append(Convert.ToString(a, CultureInfo.InvariantCulture));
            var s = line.ToString();
            if (!known.Add(s)) return;
            calls.Add(s);
            // A dropped entry also leaves known, so it can be noted again later.
            if (calls.Count > Max) { known.Remove(calls[0]); calls.RemoveAt(0); }
            dirty = true;
        }

        /// <summary>called every frame: while the theme is active and things are
        /// quiet, makes backlog pieces for a few milliseconds, and every twenty
        /// seconds at most writes the list down when it has changed</summary>
        public static void Pump()
        {
            Load();
            if (todo.Count > 0 && PovTheme.Active && Quiet())
            {
                var sw = Stopwatch.StartNew();
                int n = 0;
                replaying = true;
                try
                {
                    // A budget of about 4 ms per frame; one slow piece can overrun it.
                    while (todo.Count > 0 && sw.ElapsedMilliseconds < 4)
                    {
                        Make(todo.Dequeue());
                        n++;
                    }
                }
                finally { replaying = false; }
                made += n;
                // Logged once, on the frame the backlog runs out.
                if (todo.Count == 0) Plugin.Log.LogInfo("Path of Valheiman theme art made ahead: " + made + " pieces");
            }
            if (dirty && Time.unscaledTime > nextSave)
            {
                // dirty is cleared before the write, so a failed write is tried again only after a
                // later Note.
                nextSave = Time.unscaledTime + 20f;
                dirty = false;
                try
                {
                    // The cache subfolder may not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllLines(file, calls);
                }
                catch (Exception e) { Plugin.Log.LogWarning("PoV art list: " + e.Message); }
            }
        }

        /// <summary>there is no local player yet, or the game is loading</summary>
        static bool Quiet() => Player.m_localPlayer == null || UiElement.Loading;

        /// <summary>pieces on the list not yet made; zero while the theme is
        /// not active</summary>
        public static int Left { get { Load(); return PovTheme.Active ? todo.Count : 0; } }

        /// <summary>makes backlog pieces straight away for, at most, the given
        /// number of milliseconds, while the theme is active</summary>
        public static void Drain(long ms)
        {
            // Unlike Pump, no quiet check: the caller chooses the time.
            Load();
            if (!PovTheme.Active) return;
            var sw = Stopwatch.StartNew();
            replaying = true;
            try
            {
                while (todo.Count > 0 && sw.ElapsedMilliseconds < ms) { Make(todo.Dequeue()); made++; }
            }
            finally { replaying = false; }
        }

        /// <summary>calls the theme method a list entry names, with its
        /// arguments converted to the types of that method's parameters</summary>
        static void Make(string call)
        {
            try
            {
                var parts = call.Split('|');
                foreach (var m in typeof(PovTheme).GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (m.Name != parts[0]) continue;
                    var ps = m.GetParameters();
                    // Overloads are told apart only by parameter count; the first public static
                    // match is called.
                    if (ps.Length != parts.Length - 1) continue;
                    var args = new object[ps.Length];
                    var c = CultureInfo.InvariantCulture;
                    for (int i = 0; i < ps.Length; i++)
                        args[i] = ps[i].ParameterType == typeof(string) ? parts[i + 1] : Convert.ChangeType(parts[i + 1], ps[i].ParameterType, c);
                    // replaying is set here, so the theme's own Note call returns at once and the
                    // list does not grow.
                    m.Invoke(null, args);
                    return;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("PoV art pre-make " + call + ": " + e.Message); }
        }
    }
}
