using System;
using System.Collections.Generic;
using UnityEngine;

namespace CydaDor
{
    // Redresses a piece when the look changes: its callbacks run at once and again on every change of
    // UiLook.Current, for as long as the object lives (an inactive one catches up when it shows again).
    // Each callback keeps the appearance part it was added under, so a part's own look stays its own.
    public class ThemeSwap : MonoBehaviour
    {
        // The looks as UiLook numbers them.
        public enum Look { Runeheim = UiLook.Runeheim, Pov = UiLook.Pov, Elden = UiLook.Elden }

        private class Entry { public Action<int> Call; public UiPart Part; public int Shown; }
        private readonly List<Entry> calls = new List<Entry>();

        public static void AddLook(GameObject go, Action<int> look)
        {
            if (go == null || look == null) return;
            var s = go.GetComponent<ThemeSwap>() ?? go.AddComponent<ThemeSwap>();
            var e = new Entry { Call = look, Part = Appearance.Current, Shown = UiLook.Current };
            s.calls.Add(e);
            Run(e, e.Shown);
        }

        // The same with the Path of Valheiman look as a flag.
        public static void Add(GameObject go, Action<bool> pov)
        {
            if (pov == null) return;
            AddLook(go, look => pov(look == UiLook.Pov));
        }

        private static void Run(Entry e, int look)
        {
            try { e.Call(look); }
            catch (Exception ex) { RhSafe.Swallowed(ex); }
        }

        private void OnEnable() => Check();
        private void LateUpdate() => Check();

        private void Check()
        {
            // By index: a callback may add another.
            for (int i = 0; i < calls.Count; i++)
            {
                var e = calls[i];
                using (Appearance.Use(e.Part))
                {
                    int now = UiLook.Current;
                    if (now == e.Shown) continue;
                    e.Shown = now;
                    Run(e, now);
                }
            }
        }
    }
}
