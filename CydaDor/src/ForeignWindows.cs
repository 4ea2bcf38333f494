using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using RuneheimCore;

namespace CydaDor;

/// The look for the other mods' windows. Two sources are searched: the game's
/// custom GUI roots (Jotunn's CustomGUIFront and CustomGUIBack), and the windows
/// other mods declare through RhTheme.Wanted. Windows made by Jotunn's
/// CreateWoodpanel bring a search forward.
///
/// Our own windows, opted-out ones and windows that carry art of their own are
/// left alone. Each dressed window can be restored, and a check box on the menu
/// decides whether any of this happens.
[Tweak("theme-foreign")]
public class ForeignWindows : MonoBehaviour
{
    /// <summary>
    /// Keyed by the root's instance ID. Entries stay while their window is only inactive, and go
    /// once root or panel is destroyed.
    /// </summary>
    private readonly Dictionary<int, Dressed> dressed = new Dictionary<int, Dressed>();
    /// <summary>
    /// Roots found to carry their own art. They are never examined again until RestoreAll clears
    /// this set.
    /// </summary>
    private readonly HashSet<int> refused = new HashSet<int>();
    private class Dressed
    {
        public RectTransform Root, Panel;
        public ThemeUndo Undo;
        public HashSet<int> Done = new HashSet<int>();
        public int Look;
        public bool Asked;
        public bool Failed;    // themeing raised an exception: left unthemed, not repeated
    }
    private float nextScan, nextPass;
    private static bool poked;
    /// <summary>
    /// -1 never equals a real stamp or version, so the first LateUpdate always publishes.
    /// </summary>
    private int published = -1, publishedVer = -1;
    private TMPro.TMP_FontAsset publishedFont;

    private static bool On => Plugin.Enabled.Value && ForeignUi.ThemeOthers != null && ForeignUi.ThemeOthers.Value && Fonts.Ready;

    /// <summary>
    /// Looked up by reflection. If the method is absent this is null, and PublishColors quietly
    /// does nothing.
    /// </summary>
    private static readonly System.Reflection.MethodInfo publishColors =
        typeof(RuneheimCore.RhTheme).GetMethod("PublishColors", new[] { typeof(Color?), typeof(Color?) });

    /// somebody talking to a mod we restyle bumps its window (open, close, patch)
    public static void Poke() { poked = true; }

    private void LateUpdate()
    {
        // Publishing does not depend on the check box, so other mods get the look even when their
        // windows are not restyled here.
        if (Plugin.Enabled.Value && Fonts.Ready && (published != PovTheme.ArtStamp
            || PovTheme.Active && publishedVer != Appearance.Version
            || publishedFont != Fonts.Heading))
            Publish();

        // RestoreAll empties the dictionary, so switching off restores everything once and not on
        // every frame.
        if (!On) { if (dressed.Count > 0) RestoreAll(); return; }

        float now = Time.unscaledTime;
        bool again = poked;
        // A poke forces a scan on this frame. Otherwise roots are searched once a second, and
        // dressed windows are re-dressed every half second.
        if (again || now >= nextScan) { poked = false; nextScan = now + 1f; Scan(); }
        if (now >= nextPass) { nextPass = now + 0.5f; Pass(); }
    }
    private void OnDestroy() => RestoreAll();

    /// Publishes the current look, colours and fonts through RhTheme so other
    /// mods can paint with them. The colours go out only while our theme is active.
    private void Publish()
    {
        published = PovTheme.ArtStamp;
        publishedVer = Appearance.Version;
        publishedFont = Fonts.Heading;
        // The look follows the art stamp just stored: 2 gives Vaulted, unless UiLook.Current is 1,
        // which gives Spirit first.
        var look = UiLook.Current == UiLook.Pov ? RhTheme.Look.Spirit : published == 2 ? RhTheme.Look.Vaulted : RhTheme.Look.Standard;
        if (PovTheme.Active)
            try { PublishColors(); }
            catch (Exception e) { Plugin.Log.LogDebug("Theme colors for other mods: " + e.Message); }
        try { RhTheme.Publish(look, UiStyle.Hover, UiStyle.Rest, UiStyle.Muted, new Color(0.024f, 0.024f, 0.028f, 0.95f), Fonts.Heading, Fonts.Body); }
        catch (Exception e) { Plugin.Log.LogWarning("Theme for other mods: " + e.Message); }
    }

    /// the colours the others read: the chosen frame and the stone colour
    private static void PublishColors() =>
        publishColors?.Invoke(null, new object[] { Appearance.Frame, Appearance.ColorOf("Stone") });

    private void Scan()
    {
        // Game custom GUI: each active child window is a candidate, taken as
        // asked for when it is tagged.
        foreach (var gui in new[] { GUIManager.CustomGUIFront, GUIManager.CustomGUIBack })
        {
            if (gui == null) continue;
            foreach (Transform child in gui.transform)
            {
                if (!child.gameObject.activeInHierarchy) continue;
                if (!(child is RectTransform rt)) continue;
                int pid = rt.GetInstanceID();
                if (dressed.ContainsKey(pid) || refused.Contains(pid)) continue;
                // A tagged child counts as asked for, so it passes the smaller size test and skips
                // the ownership checks.
                var panel = Candidate(rt, RhTheme.IsTagged(rt));
                if (panel != null) Add(pid, rt, panel);
            }
        }
        // Windows other mods declare as wanting the theme.
        foreach (var decl in RhTheme.Wanted)
        {
            if (decl == null || !decl.activeInHierarchy) continue;
            if (!(decl.transform is RectTransform drt)) continue;
            int pid = drt.GetInstanceID();
            if (dressed.ContainsKey(pid) || refused.Contains(pid)) continue;
            var panel = Candidate(drt, true);
            if (panel != null) Add(pid, drt, panel);
        }
    }

    private void Add(int id, RectTransform root, RectTransform panel)
    {
        // Undo is rooted on the panel, not the root. Look records the art stamp so Pass can notice
        // a change.
        var d = new Dressed { Root = root, Panel = panel, Undo = new ThemeUndo { Root = panel },
            Look = PovTheme.ArtStamp };
        dressed[id] = d;
        Dress(d);
    }

    private void Pass()
    {
        List<int> gone = null;
        foreach (var kv in dressed)
        {
            var d = kv.Value;
            // Destroyed Unity objects compare equal to null. Keys are collected and removed after
            // the loop, because the dictionary cannot change while it is enumerated.
            if (d.Root == null || d.Panel == null) { (gone ??= new List<int>()).Add(kv.Key); continue; }
            if (!d.Panel.gameObject.activeInHierarchy || d.Failed) continue;
            if (d.Look != PovTheme.ArtStamp) { // look changed: restore and redress
                // Done is cleared so the new look reaches every element, not only ones added
                // since.
                d.Undo.Restore(); d.Done.Clear(); ThemeRules.Forget(); d.Look = PovTheme.ArtStamp; }
            Dress(d);
        }
        if (gone != null) foreach (var id in gone) dressed.Remove(id);
    }

    private static void Dress(Dressed d)
    {
        try { ThemeRules.Dress(d.Panel, d.Done, d.Undo, false, true); }
        catch (Exception e)
        {
            // A failed window has its partial changes undone and is marked Failed, so Pass never
            // dresses it again. A failing restore is swallowed.
            Plugin.Log.LogWarning("Theme for " + d.Root.name + ": " + e.Message + " - left unthemed");
            try { d.Undo.Restore(); } catch (Exception r) { RhSafe.Swallowed(r); } d.Failed = true;
        }
    }
    /// <summary>
    /// Each restore is guarded so one broken window cannot stop the others. Refused roots are
    /// forgotten, so they are judged afresh once the feature is on again.
    /// </summary>
    private void RestoreAll() { foreach (var d in dressed.Values) try { d.Undo.Restore(); } catch (Exception e) { RhSafe.Swallowed(e); } dressed.Clear(); refused.Clear(); ThemeRules.Forget(); }

    /// Which part of a root to style, or none. An asked-for root takes its wooden
    /// panel, or itself, when it is large enough. Otherwise the ordinary tests:
    /// not one of ours, no opt-out, no widget running our own code, a wooden
    /// panel of fair size, and no large image in it whose art is not the game's.
    private RectTransform Candidate(RectTransform root, bool asked = false)
    {
        string rootName = root.name;
        // Opt-outs win even over roots that asked for the theme.
        if (RhTheme.IsNever(root)) return null;
        // An asked-for window needs only 40×30. An ordinary one needs a panel of at least 120×80.
        if (asked) { var p = WoodenPanel(root, 0) ?? root; if (p.rect.width >= 40 && p.rect.height >= 30) return p; return null; }
        if (rootName.StartsWith("rhui_") || rootName.StartsWith("CydaDor") || rootName.StartsWith("Runeheim")
            || rootName.StartsWith("PT_") || rootName.StartsWith("Valheiman"))
            return null;
        if (ForeignUi.IsSupportedRoot(rootName) || ForeignUi.OnNeverList(root)) return null;
        // Inactive children count too, so a hidden widget of ours still excludes the window.
        foreach (var m in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (m == null) continue;
            var asm = m.GetType().Assembly.GetName().Name;
            if (asm.StartsWith("Rune") || asm.StartsWith("PathOfValheiman")) return null;
        }
        var panel = WoodenPanel(root, 0);
        if (panel == null || panel.rect.width < 120 || panel.rect.height < 80) return null;
        foreach (var img in panel.GetComponentsInChildren<Image>(true))
        {
            // Only images of at least 100×60 with a sprite can veto. Small art never stops the
            // theme.
            if (img.sprite == null || img.name.StartsWith("rhui_")) continue;
            if (img.rectTransform.rect.width < 100 || img.rectTransform.rect.height < 60) continue;
            if (IsGamePart(img.sprite.name)) continue;
            // Only this reason is remembered. Roots turned down for other reasons are looked at
            // again on every scan.
            refused.Add(root.GetInstanceID());
            Plugin.Log.LogInfo("Other mod's window '" + root.name + "' has its own art ('" + img.sprite.name + "'): left as it is");
            return null;
        }
        return panel;
    }

    // the first image showing the game's panel sprite, up to two levels down
    private static RectTransform WoodenPanel(RectTransform t, int depth)
    {
        var img = t.GetComponent<Image>();
        // The root itself is tested first, then active children depth-first, at most two levels
        // down. The first match wins.
        if (img != null && img.sprite != null && Panel(img.sprite.name)) return t;
        if (depth >= 2) return null;
        foreach (Transform c in t)
            if (c is RectTransform cr && c.gameObject.activeSelf)
            { var p = WoodenPanel(cr, depth + 1); if (p != null) return p; }
        return null;
    }

    private static bool Panel(string sprite) =>
        GameParts.OfSprite(sprite) == GamePart.Panel || sprite.StartsWith("panel_interior");

    private static bool IsGamePart(string sprite)
    {
        if (GameParts.OfSprite(sprite) != GamePart.Unknown) return true;
        var s = sprite.ToLowerInvariant();
        // Plain lowercase substring tests, so broad fragments like "tab" or "mask" match many
        // sprite names.
        foreach (var p in Parts) if (s.Contains(p)) return true;
        return false;
    }
    // name fragments of ordinary interface chrome, taken as the game's
    private static readonly string[] Parts =
        { "woodpanel", "panel_", "button", "text_field", "item_background", "braidline", "checkbox", "crafting_panel", "scroll", "background",
          "uisprite", "knob", "inputfield", "checkmark", "dropdown", "bar_", "separator", "border", "frame", "tab", "selection", "darken",
          "gradient", "shadow", "mask", "white", "sunken", "slot", "tooltip", "bkg" };

    /// Patches every CreateWoodpanel overload of Jotunn's GUIManager so that a
    /// newly made panel brings the next search forward.
    public static void PatchJotunn(Harmony h)
    {
        try
        {
            // One exception ends the loop, so overloads after it stay unpatched.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(GUIManager)))
                if (m.Name == "CreateWoodpanel")
                    h.Patch(m, postfix: new HarmonyMethod(typeof(ForeignWindows), nameof(AfterWoodpanel)));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Other mods' windows: " + e.Message); }
    }
    private static void AfterWoodpanel() => Poke();
}
