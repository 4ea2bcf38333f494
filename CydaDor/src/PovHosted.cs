/*
 * Finds windows that other mods draw on the inventory's crafting page or container area, and
 * re-hosts one inside a given area. Host records the window's scale and position, reuses or adds a
 * Canvas, GraphicRaycaster and CanvasGroup, sorts it above the area's root canvas, scales it to
 * fit, and moves its top centre onto the area's top centre. The held dictionary and the order and
 * layer fields are shared by Host, Release, Unhost and KeepOnTop. From its third Host call on, a
 * window that would end up below 0.25x or above 4x its recorded scale, or that would cover or
 * leave the screen, is restored and refused. InCrafting then skips it, and Host returns false for
 * it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace CydaDor
{
    // Hosts PoV's windows where the game put them.
    internal static class PovHosted
    {
        /// <summary>
        /// Also the first name in CraftWindows. KeepsTabs matches this name.
        /// </summary>
        private const string Enchant = "PT_EnchantWindow";
        /// <summary>
        /// Looked up under the container rather than the crafting page, by RuneVault.
        /// </summary>
        private const string Vault = "PT_RuneVaultWindow";

        // PoV's windows on the crafting page, looked for in this order.
        private static readonly string[] CraftWindows = new string[]
        {
            "PT_EnchantWindow", "PT_HallMapShop", "PT_HallMapBook", "PT_RunicAnvilWindow",
        };

        /// <summary>
        /// An entry lives from a window's first Host until Release or a refusal removes it. Whether
        /// the dictionary is empty also switches KeepOnTop between its two modes.
        /// </summary>
        private static readonly Dictionary<RectTransform, Held> held = new Dictionary<RectTransform, Held>();
        /// <summary>
        /// Sorting order and layer given to hosted windows: the area's root canvas order plus 10,
        /// and that canvas's layer. Host sets them on each call, and they keep their last values
        /// after a release.
        /// </summary>
        private static int order, layer;

        // Shown above the panel a mod drew its window under.
        public static void KeepOnTop(RectTransform r)
        {
            // While nothing is hosted, this only turns off an override on a Canvas that is already
            // there, and adds none.
            var c = r.GetComponent<Canvas>();
            if (held.Count == 0)
            {
                if (c != null && c.overrideSorting) c.overrideSorting = false;
                return;
            }
            if (c == null) c = r.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingLayerID = layer;
            // Five above the hosted window: with a root canvas at order 100, hosted windows sit at
            // 110 and r at 115.
            c.sortingOrder = order + 5;
        }

        /// <summary>
        /// Returns the first CraftWindows child that is activeSelf and not refused. Failing that,
        /// it returns the VNEI window while its tab is the open page. Only the window's own active
        /// flag is tested, not its parents'.
        /// </summary>
        public static RectTransform InCrafting(InventoryGui gui)
        {
            if (gui == null || gui.m_crafting == null) return null;
            foreach (var t in CraftWindows)
            {
                var r = gui.m_crafting.Find(t) as RectTransform;
                if (r != null && r.gameObject.activeSelf && !refused.Contains(r)) return r;
            }
            if (VneiOpen(gui))
            {
                var v = VneiWindow(gui);
                if (v != null && !refused.Contains(v)) return v;
            }
            return null;
        }

        /// <summary>
        /// True only for the window named Enchant or the cached VNEI window. Null gives false.
        /// </summary>
        public static bool KeepsTabs(RectTransform win) =>
            win != null && (win.name == Enchant || win == vneiWin);

        public static Button VneiTab(InventoryGui gui) => Tab(gui, "VNEI");
        /// <summary>
        /// Treats a tab that is shown but cannot be clicked as the open page.
        /// </summary>
        public static bool VneiOpen(InventoryGui gui)
        {
            var b = VneiTab(gui);
            return b != null && b.gameObject.activeSelf && !b.interactable;
        }

        private static RectTransform vneiWin;
        /// <summary>
        /// Only called after InCrafting has checked gui and m_crafting for null.
        /// </summary>
        private static RectTransform VneiWindow(InventoryGui gui)
        {
            // The cache holds only while the window is still a direct child of the crafting page.
            // Otherwise the direct children are scanned, matching the component by its full type
            // name as a string, so this code needs no reference to that type.
            if (vneiWin != null && vneiWin.parent == gui.m_crafting) return vneiWin;
            vneiWin = null;
            foreach (Transform t in gui.m_crafting)
            {
                foreach (var c in t.GetComponents<MonoBehaviour>())
                {
                    if (c != null && c.GetType().FullName == "VNEI.UI.BaseUI")
                    {
                        vneiWin = t as RectTransform;
                        return vneiWin;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the vault window only while it is active.
        /// </summary>
        public static RectTransform RuneVault(InventoryGui gui)
        {
            if (gui == null || gui.m_container == null) return null;
            var r = gui.m_container.Find(Vault) as RectTransform;
            return r != null && r.gameObject.activeSelf ? r : null;
        }

        // A tab button on PoV's first page.
        public static Button Tab(InventoryGui gui, string name)
        {
            // The named button must be a sibling of the upgrade tab. Any missing link, or a
            // missing Button, gives null.
            if (gui == null || gui.m_tabUpgrade == null || gui.m_tabUpgrade.transform.parent == null) return null;
            return gui.m_tabUpgrade.transform.parent.Find(name)?.GetComponent<Button>();
        }

        // Salvage page open.
        public static bool Salvaging(InventoryGui gui)
        {
            // Uses the same open-page test as VneiOpen.
            var b = Tab(gui, "PT_TabSalvage");
            return b != null && b.gameObject.activeSelf && !b.interactable;
        }

        private static readonly Vector3[] cornersA = new Vector3[4], cornersB = new Vector3[4];

        // What a hosted window was before it was hosted, and the parts added to host it.
        private class Held { public Vector3 Scale, Position; public Canvas Canvas; public CanvasGroup Group; public GraphicRaycaster Ray; public bool RayOn; public int Frames; }

        // Refused: it would cover or leave the screen, or come out so far off size.
        // Tried once, stays as its mod drew it.
        private static readonly HashSet<RectTransform> refused = new HashSet<RectTransform>();
        /// <summary>
        /// Picks out windows under parent and also destroyed ones, which Unity compares equal to
        /// null. Destroyed windows are dropped without Unhost. Removal waits until after the loop
        /// because the dictionary cannot change while it is being enumerated.
        /// </summary>
        public static void Release(RectTransform parent)
        {
            if (held.Count == 0 || parent == null) return;
            List<RectTransform> gone = null;
            foreach (var e in held)
            {
                if (e.Key != null && e.Key.parent != parent) continue;
                (gone ?? (gone = new List<RectTransform>())).Add(e.Key);
                if (e.Key != null) Unhost(e.Key, e.Value);
            }
            if (gone != null) foreach (var w in gone) held.Remove(w);
        }

        /// <summary>
        /// Returns false only for a refused window. It returns true even when the window is too
        /// small to measure yet.
        /// </summary>
        public static bool Host(RectTransform win, RectTransform area, float scale, float topClip)
        {
            if (refused.Contains(win)) return false;
            // The first call records the pre-host scale, position and raycaster state, so Unhost
            // can put them back.
            if (!held.TryGetValue(win, out var h))
            {
                h = new Held { Scale = win.localScale, Position = win.localPosition };
                h.Canvas = win.GetComponent<Canvas>() ?? win.gameObject.AddComponent<Canvas>();
                var ray = win.GetComponent<GraphicRaycaster>();
                h.RayOn = ray != null && ray.enabled;
                h.Ray = ray ?? win.gameObject.AddComponent<GraphicRaycaster>();
                h.Group = win.GetComponent<CanvasGroup>() ?? win.gameObject.AddComponent<CanvasGroup>();
                held.Add(win, h);
            }
            // Ten above the area's root canvas, so the window draws over the whole page.
            var top = area.GetComponentInParent<Canvas>().rootCanvas;
            order = top.sortingOrder + 10;
            layer = top.sortingLayerID;
            h.Canvas.overrideSorting = true;
            h.Canvas.sortingLayerID = layer;
            h.Canvas.sortingOrder = order;
            h.Ray.enabled = true;
            // Ignoring parent groups keeps a parent CanvasGroup's fading or blocking from hiding
            // the window or disabling its input.
            h.Group.ignoreParentGroups = true;
            h.Group.alpha = 1f;
            h.Group.blocksRaycasts = true;
            h.Group.interactable = true;

            var body = Body(win);
            // A window collapsed to zero scale gets its recorded scale back first. Otherwise Px
            // would measure an empty rect.
            if (win.localScale.x < 1e-4f) win.localScale = h.Scale;
            var size = Px(body);
            var target = Px(area);
            // Under one screen pixel means it is not laid out yet. This counts as success, and
            // frames are not counted.
            if (size.width < 1f || size.height < 1f || target.width < 1f || target.height < 1f) return true;
            float now = win.localScale.x;
            // Converts topClip from the body's local units to screen pixels. For example, topClip
            // 20 on a body 400 units tall shown 600 px tall gives a clip of 30 px.
            float clip = topClip * size.height / Mathf.Max(1f, body.rect.height);
            // Fitted to the height that stays inside, or to what a mod asked.
            float want = scale > 0f
                ? now * (body.rect.width * scale * target.width / Mathf.Max(1f, area.rect.width)) / size.width
                : now * Mathf.Min(target.width / size.width, target.height / Mathf.Max(1f, size.height - clip));
            // With scale 0 at scale 1, fitting a 1000x600 px body into a 500x400 px area with a
            // 100 px clip gives min(0.5, 400/500) = 0.5. With scale > 0, the body becomes scale
            // times its own unit width, in area units turned into pixels.
            win.localScale = Vector3.one * want;
            // Measured again because the clip depends on the scaled height.
            size = Px(body);
            clip = topClip * size.height / Mathf.Max(1f, body.rect.height);

            var parent = (RectTransform)win.parent;
            var goal = UiUtil.ScreenToLocal(parent, new Vector2(target.center.x, target.yMax + clip));
            var have = UiUtil.ScreenToLocal(parent, new Vector2(size.center.x, size.yMax));
            // Puts the body's top edge clip pixels above the area's top, centred. Both points are
            // taken in the parent's space so the difference applies to localPosition.
            win.localPosition += (Vector3)(goal - have);

            // The first two calls pass unchecked. The third and every later call are checked,
            // because Frames is never reset.
            if (++h.Frames < 3) return true;
            // After a few frames, a window far off its size or covering or leaving
            // the screen is given back to its mod.
            float ended = want / Mathf.Max(1e-4f, h.Scale.x);
            // ended is the fitted scale relative to the scale before hosting.
            string reason = ended < 0.25f || ended > 4f ? $"it would be {ended:0.##}x its size"
                : OffOrFull(Px(body)) ? "it would cover or leave the screen" : null;
            if (reason == null) return true;
            Plugin.Log.LogWarning($"Hosting {win.name}: {reason} (window {Px(body)}, area {Px(area)}, screen {Screen.width}x{Screen.height}, scale {want:0.###})"
                + " - left as its mod draws it");
            // A refusal is permanent: nothing removes windows from refused.
            Unhost(win, h);
            held.Remove(win);
            refused.Add(win);
            return false;
        }

        /// <summary>
        /// Full means at least 95% of both screen sides, e.g. 1824x1026 px or more on 1920x1080.
        /// Off means the centre lies outside the screen.
        /// </summary>
        private static bool OffOrFull(Rect px)
        {
            if (px.width >= Screen.width * 0.95f && px.height >= Screen.height * 0.95f) return true;
            var c = px.center;
            return c.x < 0f || c.y < 0f || c.x > Screen.width || c.y > Screen.height;
        }

        private static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Builds a screen rect from the bottom-left and top-right world corners, using min and max
        /// so the width and height come out positive.
        /// </summary>
        private static Rect Px(RectTransform r)
        {
            r.GetWorldCorners(corners);
            var low = UiUtil.WorldToScreen(r, corners[0]);
            var high = UiUtil.WorldToScreen(r, corners[2]);
            return Rect.MinMaxRect(Mathf.Min(low.x, high.x), Mathf.Min(low.y, high.y), Mathf.Max(low.x, high.x), Mathf.Max(low.y, high.y));
        }

        /// <summary>
        /// Puts back scale, position, parent-group behaviour and the raycaster's earlier enabled
        /// state.
        /// </summary>
        private static void Unhost(RectTransform win, Held h)
        {
            win.localScale = h.Scale;
            win.localPosition = h.Position;
            h.Group.ignoreParentGroups = false;
            h.Ray.enabled = h.RayOn;
            // Its Canvas may already be gone with the window; never add one back.
            if (win.gameObject.activeInHierarchy) h.Canvas.overrideSorting = false;
        }

        /// <summary>
        /// Returns the window itself if it is at least 20x20 units. Otherwise it returns the
        /// largest active direct child by area. For example, a 0x0 root with a 400x300 child
        /// measures the child.
        /// </summary>
        private static RectTransform Body(RectTransform win)
        {
            if (win.rect.width >= 20f && win.rect.height >= 20f) return win;
            RectTransform best = win;
            float bestSize = win.rect.width * win.rect.height;
            foreach (Transform t in win)
            {
                if (!(t is RectTransform r) || !r.gameObject.activeSelf) continue;
                float size = r.rect.width * r.rect.height;
                if (size > bestSize) { best = r; bestSize = size; }
            }
            return best;
        }
    }
}
