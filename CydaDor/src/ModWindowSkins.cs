using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Themes the windows of other mods to the current RH theme. Each root is registered with
    // ForeignUi; what was added to a window is removed again when the theme changes or the
    // window is released. The rules live in ThemeRules.
    public class ModWindowSkins : MonoBehaviour
    {
        // root object name, plus the child panel to theme (empty: the root itself)
        private static readonly (string root, string panel)[] Windows =
        {
            ("IT_QuestWindow", ""),
            ("COAH_PortalWindow", "panel"),
            ("WardIsLove_ControlWindow", ""),
            ("WorldhallaSettings", ""),
            ("WorldhallaPreviewDetails", ""),
            ("WorldhallaPanel", ""),
            ("XPortal_MainPanel", ""),
            ("VNEI(Clone)", ""),
        };

        // panels whose title strip gets no plate
        private static readonly HashSet<string> NoPlate = new HashSet<string> { "WorldhallaPanel" };

        // restore a window we dressed
        public static void Release(Transform panel)
        {
            // Does nothing when no skin component exists or the panel was never dressed here.
            if (instance == null || panel == null) return;
            if (instance.undos.TryGetValue(panel.GetInstanceID(), out var u))
            {
                try { u.Restore(); } catch (Exception e) { RhSafe.Swallowed(e); }
                instance.undos.Remove(panel.GetInstanceID());
                // Clearing done lets the next pass dress any remaining windows again from scratch.
                instance.done.Clear();
                ThemeRules.Forget();
            }
        }

        static ModWindowSkins()
        {
            // Registers every root with ForeignUi once, before the first instance or Release call.
            foreach (var w in Windows) ForeignUi.AddSupportedRoot(w.root);
        }

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        private readonly HashSet<int> done = new HashSet<int>();
        private readonly HashSet<int> failed = new HashSet<int>();
        private readonly Dictionary<int, ThemeUndo> undos = new Dictionary<int, ThemeUndo>();
        private int stamp = int.MinValue;
        private float next;
        private static ModWindowSkins instance;
        private static readonly Dictionary<string, bool> there = new Dictionary<string, bool>();

        private void Update()
        {
            // Unscaled time keeps the 0.3 second poll running while the game is paused.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.3f;
            if (!Plugin.Enabled.Value || !Pieces.ModWindows.Value || !Fonts.Ready) return;
            // MinValue means no theme stamp has been seen, so the first stamp is only recorded and
            // nothing is restored.
            if (stamp != PovTheme.ArtStamp)
            {
                if (stamp != int.MinValue)
                {
                    // the theme changed: put the windows back the way the mod made them, then
                    // let them be themed afresh in the new theme
                    foreach (var u in undos.Values) { try { u.Restore(); } catch (Exception e) { RhSafe.Swallowed(e); } }
                    undos.Clear(); done.Clear(); ThemeRules.Forget();
                }
                stamp = PovTheme.ArtStamp;
            }
            QuestLogPage.EnsurePatched();
            QuestLogPage.HideButton();
            CoahDock.HideLeftovers();
            foreach (var (root, panelName) in Windows)
            {
                // Worldhalla windows are only themed while no local player exists.
                if (root.StartsWith("Worldhalla") && Player.m_localPlayer != null) continue;
                if (!ModThere(root)) continue;
                if (root == "IT_QuestWindow" && ImmersiveTraderSkin.TakesQuest) continue;  // their own skin owns that window
                var go = UiFind.Active(root);
                if (go == null) continue;
                // A panel that is not a RectTransform becomes null here and is skipped.
                var panel = (string.IsNullOrEmpty(panelName) ? go.transform : go.transform.Find(panelName)) as RectTransform;
                // A panel that threw once is never retried while its instance ID stays in failed.
                if (panel == null || failed.Contains(panel.GetInstanceID())) continue;
                // A fresh undo is made when the stored one's root has been destroyed.
                if (!undos.TryGetValue(panel.GetInstanceID(), out var u) || u.Root == null) undos[panel.GetInstanceID()] = u = new ThemeUndo { Root = panel };
                // On failure, what was already added is restored so the window is left as its mod
                // made it.
                try { ThemeRules.Dress(panel, done, u, NoPlate.Contains(panel.name)); }
                catch (Exception e) { Plugin.Log.LogWarning($"Skin {root}: {e.Message} - left unthemed"); try { u.Restore(); } catch (Exception r) { RhSafe.Swallowed(r); } failed.Add(panel.GetInstanceID()); }
            }
        }

        // whether the mod that owns a root is loaded, looked up once per root
        private static bool ModThere(string root)
        {
            if (there.TryGetValue(root, out var r)) return r;
            var tag = root.StartsWith("IT_") ? "ImmersiveTrader" : root.StartsWith("COAH_") ? "Ancient"
                : root.StartsWith("WardIsLove") ? "WardIsLove" : root.StartsWith("Worldhalla") ? "Worldhalla"
                : root.StartsWith("XPortal") ? "XPortal" : root.StartsWith("VNEI") ? "VNEI" : null;
            // A root with no known prefix counts as present.
            r = tag == null;
            // Any loaded assembly whose name contains the tag, ignoring case, counts. The answer
            // is cached per root, including false.
            if (!r) foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name.IndexOf(tag, StringComparison.OrdinalIgnoreCase) >= 0) { r = true; break; }
            return there[root] = r;
        }

        public static void Forget() { ThemeRules.Forget(); }

        // -- helpers used by other skins
        public static void Fields(RectTransform panel) => ThemeRules.Fields(panel);

        public static void Buttons(RectTransform panel) => ThemeRules.Buttons(panel);

        public static void Chip(Image img, Selectable sel, Rect r) => ThemeRules.Chip(img, sel, r);
    }
}
