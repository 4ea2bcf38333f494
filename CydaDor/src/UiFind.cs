using System.Collections.Generic;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// Looks a game object up by name under any root canvas, inactive ones included.
    /// Names not found yet are searched for a bounded number of transforms per frame,
    /// with a growing wait between searches that a click or a Use press shortens.
    /// </summary>
    public static class UiFind
    {
        public static GameObject Get(string name)
        {
            // The name stays wanted after it is found, so it is searched for again if its object
            // is destroyed.
            wanted.Add(name);
            GameObject go;
            if (found.TryGetValue(name, out go) && go != null) return go;
            // Windows tend to open on a click or an interaction, so such an input
            // brings the next search forward.
            if ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || ZInput.GetButtonDown("Use"))
                && Time.unscaledTime > lastClickScan + 2f)
            {
                lastClickScan = Time.unscaledTime;
                nextScan = Mathf.Min(nextScan, Time.unscaledTime + 0.1f);
            }
            // A search already under way continues every frame, whatever nextScan says.
            if (Time.unscaledTime >= nextScan || scanning) Step();
            // The result can be null for several frames until the walk reaches the name.
            return found.TryGetValue(name, out go) && go != null ? go : null;
        }

        public static GameObject Active(string name)
        {
            var go = Get(name);
            return go != null && go.activeInHierarchy ? go : null;
        }

        /// <summary>
        /// At most one search step per frame, however often <see cref="Get"/> is called.
        /// </summary>
        static int stepFrame = -1;

        static float nextScan;

        const int Budget = 1500;
        /// <summary>
        /// The wait doubles from 2 s to 4, 8, 16, then stays at 30.
        /// </summary>
        const float Back = 30f;
        const float ClickCooldown = 2f;
        readonly static Dictionary<string, GameObject> found = new Dictionary<string, GameObject>();
        readonly static HashSet<string> wanted = new HashSet<string>();
        readonly static HashSet<string> missing = new HashSet<string>();
        readonly static List<Canvas> roots = new List<Canvas>();

        // Transforms still to visit in the current search.
        readonly static List<Transform> stack = new List<Transform>();
        static float gap = 2f;
        static float lastClickScan = -10f;

        static bool scanning;
        static int rootAt;

        static void Step()
        {
            // A step is taken at most once per frame, however many callers ask.
            if (stepFrame == Time.frameCount) return;
            stepFrame = Time.frameCount;
            // A new search doubles the wait until the next one, up to the cap, and
            // collects the names still missing and the root canvases to walk.
            if (!scanning)
            {
            gap = Mathf.Min(Back, gap * 2f);
            nextScan = Time.unscaledTime + gap;

            missing.Clear();
            foreach (var n in wanted)
            {
                GameObject g;
                if (!found.TryGetValue(n, out g) || g == null) missing.Add(n);
            }
            // The wait has already doubled even when nothing is missing.
            if (missing.Count == 0) return;

            roots.Clear();
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (c != null && c.isRootCanvas && c.gameObject.scene.IsValid()) roots.Add(c);
            rootAt = 0;
            stack.Clear();
            scanning = true;
            }

            int left = Budget;
            while (left > 0 && missing.Count > 0)
            {
                if (stack.Count == 0)
                {
                    while (rootAt < roots.Count && roots[rootAt] == null) rootAt++;
                    if (rootAt >= roots.Count) break;
                    // Only root canvases are collected, since the walk reaches their children.
                    stack.Add(roots[rootAt++].transform);
                }
                var t = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                // A transform destroyed since it was pushed costs none of the budget.
                if (t == null) continue;
                left--;
                // The first transform reached with a name wins; later ones with the same name are
                // ignored.
                if (missing.Remove(t.name))
                {
                    found[t.name] = t.gameObject;
                    // After a find the next wait is 4 s, because a new search doubles the gap.
                    gap = ClickCooldown;            // a find restarts the backoff
                }
                for (int i = 0; i < t.childCount; i++) stack.Add(t.GetChild(i));
            }
            // The search ends when every name is found or every root has been walked.
            if (missing.Count == 0 || (stack.Count == 0 && rootAt >= roots.Count)) { scanning = false; stack.Clear(); }
        }
    }
}
