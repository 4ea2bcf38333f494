using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    /// Centres each line of the drawer's icons within the panel. By default the drawer's icons are
    /// packed from the left edge, so a shorter line ends short of the panel's right side.
    /// Purely presentational: only the drawer's children move, never a slot or an anchor.
    internal static class PovDrawerCentre
    {
        // One call per drawer layout rather than per frame: cost is one pass over a dozen icons then.
        public static void Patch(Harmony h)
        {
            try
            {
                // Without that plugin loaded, nothing is patched.
                if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out var pov) ||
                    pov.Instance == null)
                    return;

                Type sheet = null;
                Type[] types;
                // If some types fail to load, the ones that did load are still searched.
                try { types = pov.Instance.GetType().Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                    if (t.Name == "Sheet" && AccessTools.Method(t, "LayoutRows") != null) { sheet = t; break; }
                if (sheet == null) return;

                // The cells and extra fields are required. The arrows key, label and hidden flag
                // are optional and are checked for null before use.
                cellsF = AccessTools.Field(sheet, "cells");
                extraF = AccessTools.Field(sheet, "extra");
                keyF = AccessTools.Field(sheet, "arrowsKey");

                Type cell = sheet.GetNestedType("Cell",
                    BindingFlags.NonPublic | BindingFlags.Public);
                if (cell == null || cellsF == null || extraF == null) return;
                rootF = AccessTools.Field(cell, "Root");
                labelF = AccessTools.Field(cell, "Label");
                hiddenF = AccessTools.Field(cell, "RowHidden");
                if (rootF == null) return;
                // The postfix is idempotent. After a shift the line's left edge sits at the
                // centred spot, so a repeat call computes a push near 0 and skips it.
                h.Patch(AccessTools.Method(sheet, "LayoutRows"), postfix:
                    new HarmonyMethod(typeof(PovDrawerCentre), nameof(Postfix)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("PoV drawer centering: " + e.Message); }
        }

        // Cells and their labels grouped by line, keyed by their rounded anchored y. The lists are
        // reused across calls so nothing allocates per layout.
        static readonly Dictionary<int, List<(RectTransform, RectTransform)>>
            lines = new();

        static void Postfix(object __instance)
        {
            try
            {
                if (!PovLook.On) return;
                RectTransform panel = extraF.GetValue(__instance) as RectTransform;
                if (panel == null || !panel.gameObject.activeInHierarchy) return;
                if (!(cellsF.GetValue(__instance) is IDictionary all)) return;
                // The panel's vertical span: only cells within it are centred.
                float panelTop = panel.anchoredPosition.y, panelBottom = panelTop - panel.sizeDelta.y;
                // Gather the cells per line first, so each line can be centred on its own.
                float panelW = panel.sizeDelta.x;
                // Lists are emptied, not removed, so they can be reused. A y that no longer has
                // cells leaves an empty list, which is skipped below.
                foreach (var list in lines.Values) list.Clear();
                foreach (DictionaryEntry e in all)
                {
                    object c = e.Value;
                    if (!(rootF.GetValue(c) is Component ec)) continue;
                    RectTransform rt = ec.transform as RectTransform;
                    if (rt == null || !rt.gameObject.activeSelf) continue;
                    // Hidden rows are left alone.
                    if (hiddenF != null && (bool)hiddenF.GetValue(c)) continue;
                    Vector2 ap = rt.anchoredPosition;
                    // Panel cells only.
                    if (ap.y > panelTop + 1f || ap.y < panelBottom) continue;
                    // Cells whose y differs by less than half a unit fall on the same line.
                    int row = Mathf.RoundToInt(ap.y);
                    if (!lines.TryGetValue(row, out var line)) lines[row] = line = new List<(RectTransform, RectTransform)>();
                    RectTransform label = (labelF?.GetValue(c) as Component)?.transform as RectTransform;
                    line.Add((rt, label));
                }
                RectTransform key = (keyF?.GetValue(__instance) as Component)?.transform as RectTransform;
                foreach (var line in lines.Values)
                {
                    if (line.Count == 0) continue;
                    float lo = float.MaxValue, hi = float.MinValue;
                    foreach (var (cell, _) in line)
                    {
                        // Width includes the x scale, and the left edge comes from the pivot. For
                        // example, width 40, pivot 0.5, x 100 gives 80 to 120.
                        float w = cell.rect.width * cell.localScale.x;
                        float left = cell.anchoredPosition.x - cell.pivot.x * w;
                        lo = Mathf.Min(lo, left);
                        hi = Mathf.Max(hi, left + w);
                    }
                    // Judged against the panel, not by spreading from the first icon.
                    float push = (panelW - (hi - lo)) / 2f - lo;
                    // Shifts under half a unit are skipped, so a line already centred is not
                    // nudged.
                    if (Mathf.Abs(push) < 0.5f) continue;
                    bool shiftsKey = false;
                    foreach (var (cell, label) in line)
                    {
                        cell.anchoredPosition += new Vector2(push, 0);
                        // The label moves with its cell.
                        if (label != null) label.anchoredPosition += new Vector2(push, 0);
                        // The quiver cell is matched by its GameObject name.
                        if (cell.name == QuiverCellName) shiftsKey = true;
                    }
                    // The arrows key follows the line that holds the quiver.
                    if (shiftsKey && key != null)
                        key.anchoredPosition += new Vector2(push, 0);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("PoV drawer centering: " + e.Message); }
        }

        const string QuiverCellName = "Quiver";

        /// <summary>
        /// These are set once in Patch. The postfix is only installed when cells, extra and Root
        /// were found.
        /// </summary>
        static FieldInfo cellsF, extraF, keyF, rootF, labelF, hiddenF;
    }
}
