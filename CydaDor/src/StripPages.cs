/// The bar strip's pagination: which of its pages owns the strip and its dim sheet. One
/// page at a time. Also reroutes the inventory's controls (texts, trophies, achievements)
/// and PassiveTree's loot filter button onto its pages.
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CydaDor
{
    public enum StripPage { None, Character, Compendium, Trophies, Achievements, LootFilter }
    public static class StripPages
    {
        public static StripPage Current { get; private set; }
        public static bool Is(StripPage p) { return Current == p; }
        public static bool AnyOpen { get { return Current != StripPage.None; } }

        public static void Show(StripPage p)
        {
            // Showing any strip page closes PoV's own page and loot view, so only one page owns
            // the strip.
            Current = p;
            // An open strip page closes PoV's own page.
            if (p != StripPage.None)
            { PovPage.Open = false; PovPage.Loot = false; }
        }

        /// <summary>
        /// Toggling the open page closes it, while toggling another page switches to that page.
        /// </summary>
        public static void Toggle(StripPage p) { Show(Current == p ? StripPage.None : p); }

        public static void Close() { Current = StripPage.None; }

        /// Whether one of our windows takes this page, and whether it can be used.
        public static bool Takes(StripPage p)
        {
            // The first window of that kind decides. With none registered the page isn't taken and
            // the vanilla behaviour stays.
            foreach (UiElement u in UiRoot.Elements)
            {
                StripPageWindow w = u as StripPageWindow;
                if (w != null && w.Kind == p)
                { return w.Usable; }
            }
            return false;
        }

        // PassiveTree's loot-filter button opens its own window: while the loot page is
        // routed to the strip, hide that window and open ours.
        static MethodInfo povLootHide;

        public static void PatchPovLoot(Harmony h)
        {
            try
            {
                Type t = AccessTools.TypeByName("PassiveTree.UI.LootFilterWindow");
                MethodInfo toggle = t == null ? null : AccessTools.Method(t, "Toggle", Type.EmptyTypes);
                povLootHide = t == null ? null : AccessTools.Method(t, "Hide", Type.EmptyTypes);
                // The patch goes in only when both Toggle and Hide exist. Failures are logged and
                // never thrown, so the plugin still loads without PassiveTree.
                if (toggle != null && povLootHide != null)
                {
                    h.Patch(toggle, postfix: new HarmonyMethod(typeof(StripPages), "PovLootToggled"));
                }
                else { Plugin.Log.LogWarning("PoV loot filter page: PoV's loot filter window not found"); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("PoV loot filter page: " + e.Message); }
        }

        static void PovLootToggled()
        {
            try
            {
                // As a postfix, this runs after PassiveTree's Toggle has already opened its
                // window. That window is hidden here and ours is toggled instead.
                if (!PovLook.On || !Takes(StripPage.LootFilter))
                { return; }
                povLootHide.Invoke(null, null);
                Toggle(StripPage.LootFilter);
            }
            catch (Exception e) { Plugin.Log.LogWarning("PoV loot filter page: " + e.Message); }
        }

        static string pendingTopic;

        /// Open the compendium page at a topic through the inventory's texts button, when
        /// that page is ours.
        public static bool OpenCompendium(string topic)
        {
            InventoryGui gui = InventoryGui.instance;
            // Returns false so the caller can fall back when the page isn't ours or no player
            // exists.
            if (gui == null || Player.m_localPlayer == null || !Takes(StripPage.Compendium))
            { return false; }
            if (!InventoryGui.IsVisible())
            { gui.Show(null, 1); }
            // Set before OnOpenTexts so the Texts postfix shows the page at this topic. Otherwise
            // a second press would toggle the page closed.
            pendingTopic = topic;
            gui.OnOpenTexts();
            return true;
        }

        /// The inventory's texts, trophies and achievements buttons open our pages instead
        /// of the vanilla panels while those pages are ours.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnOpenTexts))]
        static class Texts
        {
            static void Postfix(InventoryGui __instance)
            {
                try
                {
                    if (!StripPages.Takes(StripPage.Compendium)) { return; }
                    // The original handler has already opened the vanilla dialog, so it is closed
                    // straight away.
                    if (__instance.m_textsDialog != null) { __instance.m_textsDialog.OnClose(); }
                    if (pendingTopic != null)
                    {
                        CompendiumWindow.Select(pendingTopic);
                        // The topic is used once. Later presses of the texts button go back to
                        // toggling.
                        pendingTopic = null;
                        StripPages.Show(StripPage.Compendium);
                    }
                    else { StripPages.Toggle(StripPage.Compendium); }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Compendium page: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnOpenTrophies))]
        static class Trophies
        {
            static void Postfix(InventoryGui __instance)
            {
                try
                { if (StripPages.Takes(StripPage.Trophies)) { __instance.OnCloseTrophies(); StripPages.Toggle(StripPage.Trophies); } }
                catch (Exception e) { Plugin.Log.LogWarning("Trophies page: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnOpenAchievements))]
        static class Achievements
        {
            static void Postfix(InventoryGui __instance)
            {
                try
                { if (StripPages.Takes(StripPage.Achievements)) { __instance.OnCloseAchievements(); StripPages.Toggle(StripPage.Achievements); } }
                catch (Exception e) { Plugin.Log.LogWarning("Achievements page: " + e.Message); }
            }
        }
    }
}
