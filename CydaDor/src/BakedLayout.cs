/*
 * Stores per-element layout defaults as pipe-separated lines of title, x, y and scale in a text
 * file beside the mod. Load reads the file once into a shared map that TryGet answers from. Bake
 * folds every element's present position and scale into that same map and then rewrites the whole
 * file from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// Layout defaults kept beside the mod, one line per element — title|x|y|scale — in
    /// layout_defaults.json. TryGet is consulted before a control's own defaults. Delete the
    /// file and the built-in defaults return.
    /// </summary>
    public static class BakedLayout
    {
        /// <summary>
        /// Invariant culture makes the decimal point '.' on write and on read, so the file parses
        /// under any system locale.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        private static Dictionary<string, (Vector2 p, float s)> map;

        public static string FilePath => Path.Combine(Plugin.ModDir, "layout_defaults.json");

        public static bool TryGet(string title, out Vector2 pos, out float scale)
        {
            Load();
            // On a miss, pos is the zero vector and scale is 1.
            if (map.TryGetValue(title, out var v)) { pos = v.p; scale = v.s; return true; }
            pos = default; scale = 1; return false;
        }

        private static void Load()
        {
            // The map is read only once, so later edits to the file are not seen by Load.
            if (map != null) return;
            // The map is assigned before reading, so a missing or unreadable file leaves it empty
            // and is not retried.
            map = new Dictionary<string, (Vector2, float)>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var fields = line.Split('|');
                    // Lines with too few fields, or with any number that fails to parse, are
                    // skipped. Extra fields are ignored, and for a repeated title the later line
                    // wins.
                    if (fields.Length < 4) continue;
                    if (float.TryParse(fields[1], NumberStyles.Float, Ci, out float x)
                        && float.TryParse(fields[2], NumberStyles.Float, Ci, out float y)
                        && float.TryParse(fields[3], NumberStyles.Float, Ci, out float s))
                        map[fields[0]] = (new Vector2(x, y), s);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read baked layout: " + e.Message); }
        }

        /// <summary>
        /// Writes every element's current place and scale as its default. A partnered element
        /// still at its default drops out of the file. Returns a status line.
        /// </summary>
        public static string Bake()
        {
            var sb = new StringBuilder();
            // Loading first keeps entries for elements that are not in UiRoot.Elements, and they
            // are written out again below.
            Load();
            foreach (UiElement el in UiRoot.Elements)
            {
                if (el == null) continue;
                if (el.HasPartner && el.AtDefault)
                {
                    map.Remove(el.Title);
                    continue;
                }
                // A shown element's rect gives its live place; a hidden or unbuilt one falls back
                // to its stored Position.
                Vector2 pos = el.IsShown && el.Rect != null ? el.Rect.anchoredPosition : el.Position.Value;
                float scale = el.Scale.Value;
                el.Position.Value = pos;
                map[el.Title] = (pos, scale);
                // Setting the element's own defaults means the new values apply this session, not
                // only the next time the file is read.
                el.DefaultPos = pos;
                el.DefaultScale = scale;
            }
            foreach (var kv in map)
            {
                // Example: position (120.46, -40) with scale 1.25 writes "Map|120.5|-40|1.25"; x
                // and y are rounded to one decimal and scale to three.
                sb.Append(kv.Key).Append('|')
                  .Append(kv.Value.p.x.ToString("0.#", Ci)).Append('|')
                  .Append(kv.Value.p.y.ToString("0.#", Ci)).Append('|')
                  .Append(kv.Value.s.ToString("0.###", Ci)).Append('\n');
            }
            try
            {
                File.WriteAllText(FilePath, sb.ToString());
                return "Layout baked as the defaults";
            }
            catch (Exception e)
            {
                // On failure the map and the element defaults have already been updated in memory;
                // only the file is unchanged.
                Plugin.Log.LogWarning("Bake failed: " + e.Message);
                return "Bake failed: " + e.Message;
            }
        }
    }
}
