using System;
using System.Collections.Generic;
using RuneheimCore;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // Keeps pieces of vanilla UI off the screen: Hide draws a piece invisible through a
    // CanvasGroup, Park switches it off, and both hand the piece back afterwards.
    public static class VanillaHider
    {
        /// <summary>
        /// Per key, the group state to hand back on Restore.
        /// </summary>
        private static readonly Dictionary<string, Hidden> hidden = new Dictionary<string, Hidden>();
        // Groups this hider made itself. Finding one again must not read it as a native piece
        // to "restore".
        private static readonly Dictionary<CanvasGroup, bool> spare = new Dictionary<CanvasGroup, bool>();
        // Pieces this hider switched off.
        private static readonly Dictionary<string, GameObject> parked = new Dictionary<string, GameObject>();
        // How often a piece has been switched back on behind our back, per key - past the limit
        // it is left to the game.
        private static readonly Dictionary<string, int> fights = new Dictionary<string, int>();
        // The objects currently parked.
        private static readonly HashSet<GameObject> parkedSet = new HashSet<GameObject>();

        // The pieces of the crafting screen switched off while a built panel stands in for it.
        private static readonly string[] craftingParts = { "Decription", "TabsButtons", "topic",
                                                           "Bkg", "Darken" };
        // Who has asked for the crafting pieces parked. They come back only when every voter lets go.
        private static readonly HashSet<string> craftingVotes = new HashSet<string>();

        // Keys already warned about missing, so one panel does not warn repeatedly.
        private static readonly HashSet<string> warned = new HashSet<string>();

        private class Hidden
        {
            public CanvasGroup Group;
            public bool AddedGroup;
            public float Alpha;
            public bool Raycasts;
            public bool Interactable;
        }

        public static void Hide(string key, Func<RectTransform> find)
        {
            Hide(key, find, false);
        }

        // `keepInput` leaves blocksRaycasts and interactable alone - only the drawing goes.
        public static void Hide(string key, Func<RectTransform> find, bool keepInput)
        {
            RectTransform rt = null;
            // A finder that throws is treated as finding nothing.
            try { rt = find(); } catch (Exception e) { RhSafe.Swallowed(e); }
            if (rt == null)
            {
                // The warning is given once per key for the whole session; `warned` is never
                // cleared.
                if (!warned.Contains(key))
                {
                    warned.Add(key);
                    CydaDor.Plugin.Log.LogWarning("Vanilla UI piece '" + key + "' not found; it stays visible.");
                }
                return;
            }
            // Recording again here would save the zeroed values as the originals, so only the
            // alpha is reasserted.
            if (hidden.TryGetValue(key, out var h) && h.Group != null && h.Group.gameObject == rt.gameObject)
            {
                // Already hidden; if the alpha was raised again, drop it back to zero.
                if (h.Group.alpha != 0f) h.Group.alpha = 0f;
                return;
            }

            var group = rt.GetComponent<CanvasGroup>();
            // A group made here before and kept by Restore must not be read as one of the game's own.
            bool wasSpare = group != null && spare.ContainsKey(group);
            // A spare group counts as added here, so Restore resets it to full values rather than
            // to what it showed while spare.
            h = new Hidden { AddedGroup = group == null || wasSpare };
            if (group == null) group = rt.gameObject.AddComponent<CanvasGroup>();
            h.Group = group;
            // Recorded before zeroing, so Restore gets the values the piece had before hiding.
            h.Alpha = group.alpha;
            h.Raycasts = group.blocksRaycasts;
            h.Interactable = group.interactable;

            group.alpha = 0f;
            // With keepInput the invisible piece still takes clicks and focus.
            if (!keepInput)
            {
                group.blocksRaycasts = false;
                group.interactable = false;
            }

            hidden[key] = h;
        }

        public static void Restore(string key) { Restore(key, false); }

        private static void Restore(string key, bool remove)
        {
            if (!hidden.TryGetValue(key, out var h)) return;
            // The key is dropped even when its group is gone, so a destroyed group leaves no
            // record behind.
            hidden.Remove(key);
            if (h.Group == null) return;
            try
            {
                // Only RestoreAll passes remove; groups added here are then destroyed and leave
                // the spare set.
                if (h.AddedGroup && remove) { spare.Remove(h.Group); UnityEngine.Object.Destroy(h.Group); }
                else if (h.AddedGroup)           // keep it for the next panel of this kind
                {
                    h.Group.alpha = 1f;
                    h.Group.blocksRaycasts = true;
                    h.Group.interactable = true;
                    // The next Hide on this object finds the group in `spare` and reuses it
                    // instead of adding another.
                    spare[h.Group] = true;
                }
                else
                {
                    h.Group.alpha = h.Alpha;
                    h.Group.blocksRaycasts = h.Raycasts;
                    h.Group.interactable = h.Interactable;
                }
            }
            catch (Exception e) { CydaDor.Plugin.Log.LogWarning("Could not restore '" + key + "': " + e.Message); }
        }

        // Switch a piece off without touching its CanvasGroup, for pieces whose alpha the game
        // animates itself. It is switched back on by Unpark.
        public static void Park(string key, Func<GameObject> find)
        {
            // A piece switched back on more than three times is being driven by the game itself;
            // it is left to it.
            if (fights.TryGetValue(key, out var tried) && tried > 3) return;
            GameObject go = null;
            try { go = find(); } catch (Exception e) { RhSafe.Swallowed(e); }
            // Unlike Hide, a missing piece is skipped without a warning.
            if (go == null) return;
            // If a different object now claims this key, the game re-created the piece while we
            // still hold the old one parked: switch the old one back on and start over.
            if (parked.TryGetValue(key, out var had) && had != go)
            {
                if (had != null) { parkedSet.Remove(had); had.SetActive(true); }
                parked.Remove(key);
            }
            if (!parked.ContainsKey(key))
            {
                // A piece already off is not recorded, so Unpark never switches it on.
                if (!go.activeSelf) return;            // already off on its own: untouched
                parked[key] = go;
                parkedSet.Add(go);
                go.SetActive(false);
                return;
            }
            // Found on again while parked: the game switched it back on.
            if (go.activeSelf)
            {
                fights[key] = (fights.TryGetValue(key, out tried) ? tried : 0) + 1;
                // The fourth re-enable releases the key. The count is never reset, so the check at
                // the top of Park keeps skipping this key from then on.
                if (fights[key] > 3)
                {
                    CydaDor.Plugin.Log.LogInfo("'" + key + "' is switched on by the game; left on");
                    parked.Remove(key);
                    parkedSet.Remove(go);
                    return;
                }
                go.SetActive(false);
            }
        }

        // The crafting screen's built panel supplies the body and the action row.
        // One vote per caller; the pieces themselves come back only when nobody asks for them off.
        public static void ParkCrafting(InventoryGui gui, bool on, string who)
        {
            // Votes form a set: the same caller voting twice counts once, and withdrawing an
            // absent vote does nothing.
            if (on) craftingVotes.Add(who); else craftingVotes.Remove(who);
            // Every call with a vote held re-runs Park, which is what switches re-enabled pieces
            // off again and counts the re-enables.
            if (craftingVotes.Count > 0 && gui != null)
            {
                // The whole recipe section is the list's own scroll box.
                Park("Vanilla recipe list", () =>
                {
                    if (gui.m_recipeListRoot == null) return null;
                    // Inactive ancestors are searched too, so the scroll box is found even while
                    // it is parked.
                    var box = gui.m_recipeListRoot.GetComponentInParent<ScrollRect>(true);
                    return box != null ? box.gameObject : null;
                });

                foreach (var part in craftingParts)
                {
                    var n = part;
                    Park("Vanilla crafting " + n, () => { return gui.m_crafting != null ? gui.m_crafting.transform.Find(n)?.gameObject : null; });
                }
            }
            else
            {
                Unpark("Vanilla recipe list");
                // Everything comes back at once when the last vote goes, whoever cast it.
                foreach (var part in craftingParts) Unpark("Vanilla crafting " + part);
            }
        }

        // Is every level of this object switched on (ours doesn't count as off)?
        public static bool On(GameObject go)
        {
            if (go == null) return false;
            for (Transform t = go.transform; t != null; t = t.parent)
                if (!t.gameObject.activeSelf && !parkedSet.Contains(t.gameObject)) return false;
            return true;
        }

        public static void Unpark(string key)
        {
            if (!parked.TryGetValue(key, out var go)) return;
            parked.Remove(key);
            if (go != null) parkedSet.Remove(go);
            try { if (go != null && !go.activeSelf) go.SetActive(true); }
            catch (Exception e) { CydaDor.Plugin.Log.LogWarning("Could not restore '" + key + "': " + e.Message); }
        }

        // The alpha a hidden piece had before it was hidden (1 for groups made here).
        public static float OriginalAlpha(string key)
        {
            // Groups added here report 1, the value they are given back on Restore.
            return hidden.TryGetValue(key, out var h) ? (h.AddedGroup ? 1f : h.Alpha) : 1f;
        }

        // Hand every piece back and remove the groups made here.
        public static void RestoreAll()
        {
            // Keys are copied first because Restore and Unpark remove entries while the loop runs.
            foreach (var key in new List<string>(hidden.Keys)) Restore(key, true);
            foreach (var key in new List<string>(parked.Keys)) Unpark(key);
            // Spare groups still attached are destroyed; those that were in use went in the
            // Restore pass above.
            foreach (var g in new List<CanvasGroup>(spare.Keys)) if (g != null) UnityEngine.Object.Destroy(g);
            spare.Clear();
        }
    }
}
