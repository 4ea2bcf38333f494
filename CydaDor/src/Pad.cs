/*
 * Forwards controller calls to Runeheim Core's RhPad behind guards, so the menus keep working when
 * Core is absent or lacks a member. Each public entry point checks the shared missing flag, then
 * calls a small NoInlining wrapper inside a try. Failures in setup, queries and the text helper
 * Say set missing, after which those calls return defaults without reaching Core. Failures in the
 * hint, sub-tab, action, highlight and focus calls go to RhSafe.Swallowed and leave the flag
 * alone. Failures in Icon and IconSprites set only noIcons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CydaDor
{
    // All controller navigation lives in Runeheim Core's RhPad. Every call is
    // forwarded to Core; if Core is missing or too old, controller support
    // switches itself off instead of breaking the menus.
    internal static class Pad
    {
        public static void Add(RectTransform root, Func<bool> open, Action back = null,
            Action<int> tab = null, Func<GameObject> first = null)
        {
            // Once missing is set nothing here clears it, so one failed Add turns controller
            // support off for the rest of the session.
            if (missing) return;
            try { AddNow(root, open, back, tab, first); }
            catch (Exception e)
            {
                // Any exception, not only a missing-member one, disables Core for every later Pad
                // call.
                missing = true;
                Plugin.Log.LogInfo("Controller support needs Runeheim Core 1.3.5 or newer: "
                    + e.GetType().Name);
            }
        }

        // Like Add, with further controls supplied as the page asks for them.
        public static void AddGroup(RectTransform root, Func<IEnumerable<RectTransform>> more,
            Func<bool> open, Action back = null, Action<int> tab = null)
        {
            // Same guard as Add: any failure here disables Core for all later Pad calls.
            if (missing) return;
            try { AddGroupNow(root, more, open, back, tab); }
            catch (Exception e)
            {
                missing = true;
                Plugin.Log.LogInfo("Controller support needs Runeheim Core 1.3.5 or newer: "
                    + e.GetType().Name);
            }
        }

        // Never let optional prompt drawing throw inside the UI frame.
        public static string Say(string text)
        {
            // Text with no brace holds no tokens, so it is returned as is without touching Core.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            if (!missing) { try { return SayNow(text); } catch { missing = true; } }
            // Fallback when Core is unavailable: braces are stripped, so "Press {A} to pick"
            // becomes "Press A to pick".
            return text.Replace("{Start}", "Start")
                       .Replace("{View}", "View")
                       .Replace("{", "").Replace("}", "");
        }

        /// <summary>
        /// Read by every public member; set on the first failure that disables Core calls.
        /// </summary>
        static bool missing;
        /// <summary>
        /// Set when icon lookup fails; unlike missing it stops only Icon and IconSprites, leaving
        /// text and navigation on Core.
        /// </summary>
        static bool noIcons;

        // Button icons, falling back to the word.
        public static string Icon(string token)
        {
            // On failure the token goes through Say, which may still reach Core for plain text or
            // else strips its braces.
            if (!noIcons && !missing) { try { return IconNow(token); } catch { noIcons = true; } }
            return Say(token);
        }

        public static TMP_SpriteAsset IconSprites()
        {
            // Null tells the caller there is no sprite sheet to assign.
            if (noIcons || missing) return null;
            try { return SpritesNow(); }
            catch { noIcons = true; return null; }
        }

        // A short word CydaDor can show without knowing Runeheim Core exists.
        public static string KindName
        {
            get
            {
                // Xbox is the name given whenever Core cannot answer.
                if (missing) return "Xbox";
                try { return KindNow(); }
                catch { missing = true; return "Xbox"; }
            }
        }
        /// <summary>
        /// NoInlining keeps each RhPad reference in its own method, so the runtime resolves it only
        /// when that wrapper is compiled on first call, inside the caller's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] static string SayNow(string t) { return RhPad.Say(t); }
        [MethodImpl(MethodImplOptions.NoInlining)] static string IconNow(string t) { return RhPad.SayIcons(t); }
        [MethodImpl(MethodImplOptions.NoInlining)] static TMP_SpriteAsset SpritesNow() { return RhPad.IconSprites(); }
        [MethodImpl(MethodImplOptions.NoInlining)] static string KindNow() { return RhPad.CurrentKind.ToString(); }

        public static void SubTabs(RectTransform root, Action<int> step, string name = null)
        {
            if (missing) return;
            // Failures here are reported and swallowed without setting missing, so later calls
            // still try Core.
            try { SubTabsNow(root, step, name); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Core\\Pad.cs", 76, "SubTabs"); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void SubTabsNow(RectTransform root, Action<int> step, string name)
        { RhPad.SubTabs(root, step, name); }

        public static void Act(RectTransform root, RhPad.Button b, string label,
            Action run, Func<bool> when = null)
        {
            if (missing) return;
            try { ActNow(root, b, label, run, when); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Core\\Pad.cs", 85, "Act"); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ActNow(RectTransform root, RhPad.Button b, string label,
            Action run, Func<bool> when)
        { RhPad.Act(root, b, label, run, when); }

        public static void Hints(RectTransform root, string tabName, string extra = null)
        {
            if (missing) return;
            try { HintsNow(root, tabName, extra); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Core\\Pad.cs", 94, "Hints"); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void HintsNow(RectTransform root, string tabName, string extra)
        { RhPad.Hints(root, tabName, extra); }

        public static void HintsBox(RectTransform root, Func<RectTransform> box)
        {
            if (missing) return;
            try { HintsBoxNow(root, box); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Core\\Pad.cs", 104, "HintsBox"); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void HintsBoxNow(RectTransform root, Func<RectTransform> box)
        { RhPad.HintsBox(root, box); }

        public static void HintsAbove(RectTransform root)
        {
            if (missing) return;
            try { HintsAboveNow(root); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Core\\Pad.cs", 114, "HintsAbove"); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void HintsAboveNow(RectTransform root)
        { RhPad.HintsAbove(root); }

        public static void OwnHighlight(string typeName)
        {
            if (missing) return;
            try { OwnHighlightNow(typeName); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Core\\Pad.cs", 124, "OwnHighlight"); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void OwnHighlightNow(string typeName)
        { RhPad.OwnHighlight(typeName); }

        public static GameObject Selected
        {
            // Null means nothing is selected while Core is unavailable.
            get { if (missing) return null; try { return SelectedNow(); } catch { missing = true; return null; } }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddGroupNow(RectTransform root, Func<IEnumerable<RectTransform>> more,
            Func<bool> open, Action back, Action<int> tab)
        { RhPad.AddGroup(root, more, open, back, tab, null); }

        public static void RefreshHints()
        {
            if (missing) return;
            try { RefreshNow(); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Core\\Pad.cs", 144, "RefreshHints"); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RefreshNow() { RhPad.RefreshHints(); }

        public static void Focus(GameObject go)
        {
            // A null target is ignored before Core is reached.
            if (missing || go == null) return;
            try { FocusNow(go); }
            catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Core\\Pad.cs", 152, "Focus"); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void FocusNow(GameObject go) { RhPad.Focus(go); }
        [MethodImpl(MethodImplOptions.NoInlining)] static GameObject SelectedNow() { return RhPad.Selected; }

        public static bool Using
        {
            get { if (missing) return false; try { return UsingNow(); } catch { missing = true; return false; } }
        }

        // A raw button check.
        public static bool Down(RhPad.Button b)
        {
            // Reports no press while Core is unavailable, so input checks simply stay false.
            if (missing) return false;
            try { return DownNow(b); } catch { missing = true; return false; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] static bool DownNow(RhPad.Button b) { return RhPad.Down(b); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddNow(RectTransform root, Func<bool> open, Action back, Action<int> tab,
            Func<GameObject> first) { RhPad.Add(root, open, back, tab, first); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool UsingNow() { return RhPad.Using; }
    }
}
