using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    // Path of Valheiman's skill tree for the tab bar and the controller: whether it can be opened, whether
    // it is up, opening and closing it through its window; once its window exists it is registered with the
    // pad, so Back closes it, as InventoryPad and BuildPad do for theirs.
    public class PovTreePad : MonoBehaviour
    {
        private static Type tree;
        private static FieldInfo fInst, fRoot, fShown;
        private static MethodInfo mEnsure;
        private static bool looked;
        private static RectTransform padded;
        private float next;

        private static bool Look()
        {
            if (!looked && PovBridge.Present)
            {
                looked = true;
                tree = AccessTools.TypeByName("PassiveTree.UI.TreeWindow");
                if (tree != null)
                {
                    fInst = AccessTools.Field(tree, "Instance");
                    fRoot = AccessTools.Field(tree, "root");
                    fShown = AccessTools.Field(tree, "shown");
                    mEnsure = AccessTools.Method(tree, "Ensure");
                }
            }
            return tree != null && fInst != null;
        }

        private static object Window
        {
            get
            {
                if (!Look()) return null;
                try { return fInst.GetValue(null); } catch (Exception e) { RhSafe.Swallowed(e); return null; }
            }
        }

        private static GameObject Root
        {
            get { var w = Window; return w != null && fRoot != null ? fRoot.GetValue(w) as GameObject : null; }
        }

        // The tree can be opened: Path of Valheiman has one and a character is in the world.
        public static bool Available => Player.m_localPlayer != null && Look();

        // The tree is on screen.
        public static bool Open
        {
            get
            {
                try
                {
                    var w = Window;
                    if (w == null) return false;
                    var root = Root;
                    if (root != null) return root.activeInHierarchy;
                    return fShown != null && (bool)fShown.GetValue(w);
                }
                catch (Exception e) { RhSafe.Swallowed(e); return false; }
            }
        }

        public static void OpenTree()
        {
            if (!Available || Open) return;
            try
            {
                if (Window == null) mEnsure?.Invoke(null, null);
                Call(Window, "Show", "Open", "Toggle");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Path of Valheiman skill tree: " + (e.InnerException ?? e).Message); }
        }

        public static void CloseTree()
        {
            if (!Open) return;
            try { Call(Window, "Hide", "Close", "Toggle"); }
            catch (Exception e) { Plugin.Log.LogWarning("Path of Valheiman skill tree: " + (e.InnerException ?? e).Message); }
        }

        // The first of these the window has, without arguments.
        private static void Call(object w, params string[] names)
        {
            if (w == null) return;
            foreach (var n in names)
            {
                var m = AccessTools.Method(tree, n, Type.EmptyTypes);
                if (m == null) continue;
                m.Invoke(m.IsStatic ? null : w, null);
                return;
            }
        }

        private void Update()
        {
            if (Time.unscaledTime < next || !PovBridge.Present) return;
            next = Time.unscaledTime + 0.5f;
            var root = Root;
            var rt = root != null ? root.transform as RectTransform : null;
            if (rt == null || rt == padded) return;
            padded = rt;
            Pad.Add(rt, () => Open, CloseTree, MenuTabs.Step);
        }
    }
}
