/*
 * Builds an edit-layout mode for the mod's UI elements. Toggle flips Editing, destroys every box
 * and the banner, and on entry builds a fresh banner and runs Tick. On exit it records the frame
 * and saves the plugin config. Each Tick call groups the enabled, shown elements into named boxes
 * using the Categories table, gives each leftover element its own box, and destroys boxes not
 * drawn on that pass. Every box carries a LayoutBox that refits it to its members each LateUpdate,
 * and LayoutHandle components that write drags, scrolls and right-clicks into the members'
 * Position and Scale settings.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// Edit-layout mode: a gold box around every shown element; drag a box's icon to move it,
    /// scroll over it to resize, right-click it to reset. A box is rebuilt whenever the set of
    /// elements it holds changes.
    public static class LayoutEditor
    {
        private static GameObject banner;
        private static TMP_Text status;
        private const float BannerW = 760f;
        private const float BannerH = 132f;
        private const float Grip = 28f;

        /// <summary>
        /// Starts at -9 and is set to Time.frameCount each time editing is turned off through
        /// Toggle.
        /// </summary>
        public static int ClosedFrame = -9;

        /// <summary>
        /// Keyed by box name, which is either a category title or a lone element's title. Members
        /// is the list Show compares against to decide whether the box must be rebuilt.
        /// </summary>
        private static readonly Dictionary<string, (GameObject Holder, List<UiElement> Members)> boxes =
            new Dictionary<string, (GameObject Holder, List<UiElement> Members)>();

        /// Elements that share one box: the box's name and the element titles it gathers.
        private static readonly (string Title, string[] ElementTitles)[] Categories = {
            ("Health, stamina and eitr",
                new[] { "Vitals bars" }),
            ("Food",
                new[] { "Food" }),
            ("Status effects",
                new[] { "Status effects", "PoV effects" }),
            ("Map",
                new[] { "Minimap ring" }),
            ("Hotbar",
                new[] { "Hotbar", "Tool bar" }),
            ("Compass",
                new[] { "Compass bar" })
        };

        /// <summary>
        /// Read only when the banner is built, so a button added while editing appears the next
        /// time editing opens.
        /// </summary>
        private static readonly List<(string Label, Func<string> Action)> extraButtons =
            new List<(string Label, Func<string> Action)>();

        public static bool Editing { get; private set; }

        public static void Toggle()
        {
            // Boxes and banner are torn down on both entry and exit, so entering always starts
            // from an empty box map.
            Editing = !Editing;
            InputHold.Set("layout", Editing);
            foreach (var b in boxes.Values)
            {
                if (b.Holder != null)
                {
                    UnityEngine.GameObject.Destroy(b.Holder);
                }
            }
            boxes.Clear();
            if (banner != null)
            {
                UnityEngine.Object.Destroy(banner);
            }
            // Nulled explicitly because Destroy takes effect at frame end, and Tick treats a null
            // banner as the signal that editing has ended.
            banner = null;
            if (!Editing)
            {
                // Recorded before saving, so other code can compare this frame number against
                // later frames.
                ClosedFrame = UnityEngine.Time.frameCount;
                Plugin.Instance.Config.Save();
                return;
            }
            banner = Banner();
            // Runs once right away so the boxes appear on the same frame the banner does.
            Tick();
        }

        public static void Tick()
        {
            if (!Editing)
            {
                return;
            }
            // Unity's == reports a destroyed banner as null. If the banner is gone by any route
            // other than Toggle, editing is switched off and the hold released here, without
            // saving the config.
            if (banner == null)
            {
                Editing = false;
                InputHold.Set("layout", false);
                boxes.Clear();
                return;
            }
            // Outside the start screen, and while Settings is not open, a visible in-game menu is
            // hidden so it does not cover the editor.
            if (FejdStartup.instance == null && Menu.instance != null && Settings.instance == null && Menu.IsVisible())
            {
                Menu.instance.Hide();
            }
            var live = new List<UiElement>();
            foreach (UiElement el in UiRoot.Elements)
            {
                if (el != null && el.Enabled.Value && el.IsShown)
                {
                    live.Add(el);
                }
            }
            var drawn = new HashSet<string>();
            foreach (var cat in Categories)
            {
                // Categories are matched in table order by exact title. Matched elements leave
                // live, so no element lands in two boxes. For example, with both "Hotbar" and
                // "Tool bar" shown, one "Hotbar" box holds two members. If only "Hotbar" is shown,
                // the same box name holds one member, which forces a rebuild.
                List<UiElement> found = live.FindAll(
                    (UiElement el) => Array.IndexOf(cat.ElementTitles, el.Title) >= 0);
                if (found.Count == 0)
                {
                    continue;
                }
                live.RemoveAll(found.Contains);
                Show(cat.Title, found, drawn);
            }
            // Anything no category claimed gets a box named by its own title.
            foreach (UiElement el in live)
            {
                Show(el.Title, new List<UiElement> { el }, drawn);
            }
            // Keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            var stale = new List<string>(boxes.Keys);
            foreach (string key in stale)
            {
                if (!drawn.Contains(key))
                {
                    if (!(boxes[key].Holder == null)) UnityEngine.GameObject.Destroy(boxes[key].Holder);
                    boxes.Remove(key);
                }
            }
        }

        /// <summary>
        /// Adds the name to keep before anything else, so an unchanged box still survives the stale
        /// pass in Tick. The box is reused only if its holder is alive and the members match by
        /// count and containment, in any order. When the name is new, existing is the default tuple
        /// with a null Holder, so nothing is destroyed.
        /// </summary>
        private static void Show(string name, List<UiElement> members, HashSet<string> keep)
        {
            keep.Add(name);
            if (boxes.TryGetValue(name, out var existing) && !(existing.Holder == null)
                && existing.Members.Count == members.Count && existing.Members.TrueForAll(members.Contains))
            {
                return;
            }
            if (!(existing.Holder == null))
            {
                UnityEngine.Object.Destroy(existing.Holder);
            }
            boxes[name] = (Box(name, members), members);
            // Keeps the banner drawn above a box that was just created.
            banner.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Makes a centered, non-wrapping 700x22 text anchored to the parent's top center at offset
        /// y. Raycasts are off so drags on the text reach the banner's background.
        /// </summary>
        private static TMP_Text Line(RectTransform parent, int size, Color c, float y, bool heading)
        {
            TMP_Text t = UiUtil.NewText("Text", parent, size, c, TextAnchor.MiddleCenter, Vector2.zero, heading);
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.raycastTarget = false;
            UiParts.Place(t.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(700f, 22f));
            return t;
        }

        private static GameObject Banner()
        {
            RectTransform rect = UiUtil.NewRect("rhui_layout_banner", UiRoot.Instance.transform);
            rect.SetAsLastSibling();
            UiParts.Place(rect, new Vector2(0.5f, 0.5f), new Vector2(0f, 60f), new Vector2(BannerW, BannerH));
            // A fully transparent Image is what receives the pointer events that LayoutBannerDrag
            // needs.
            Image drag = rect.gameObject.AddComponent<Image>();
            drag.color = Color.clear;
            drag.raycastTarget = true;
            rect.gameObject.AddComponent<LayoutBannerDrag>();
            RectTransform frame = UiUtil.NewRect("Frame", rect);
            UiUtil.Stretch(frame, 0f);
            WindowB.Build(frame, new Vector2(BannerW, BannerH), false, 0f);
            // The frame's images stop taking raycasts so they cannot swallow drags meant for the
            // background.
            foreach (Image i in frame.GetComponentsInChildren<Image>(true))
            {
                i.raycastTarget = false;
            }
            Line(rect, 16, UiStyle.Hover, -18f, true).text = "EDIT LAYOUT";
            Line(rect, 13, UiStyle.Rest, -42f, false).text = "Drag a box's icon to move it  ·  scroll over a box to resize  ·  right-click a box to reset it";
            status = Line(rect, 12, UiStyle.Muted, -62f, false);
            status.text = "Open your inventory first to place the inventory, chest and crafting windows.";
            var items = new List<(string Label, float W, Action Action)>();
            foreach ((string Label, Func<string> Action) b in extraButtons)
            {
                string l = b.Label;
                Func<string> a = b.Action;
                items.Add((l, 190f, (Action)delegate
                {
                    try
                    {
                        // The action's returned string becomes the status line; null shows as
                        // empty, and a thrown exception shows its message instead of escaping the
                        // click.
                        status.text = a() ?? "";
                    }
                    catch (Exception ex)
                    {
                        status.text = ex.Message;
                    }
                }));
            }
            // Resets every element in UiRoot.Elements, including ones that are hidden or disabled
            // and have no box.
            items.Add(("Reset all", 130f, (Action)delegate
            {
                foreach (UiElement e in UiRoot.Elements)
                {
                    if (!(e == null))
                    {
                        e.Position.Value = e.DefaultPos;
                        e.Scale.Value = e.DefaultScale;
                    }
                }
                status.text = "Everything is back on its default spot";
            }));
            // Toggle destroys this very banner, ending edit mode.
            items.Add(("Done", 130f, new Action(Toggle)));
            // total is the summed widths plus 20 between neighbours. With no extra buttons it is
            // -20 + 150 + 150 = 280. x starts at -140, giving centres at -75 and 75.
            float total = -20f;
            foreach (var it in items)
            {
                total += it.W + 20f;
            }
            float x = -total / 2f;
            foreach (var it in items)
            {
                // Each button is anchored to the banner's bottom centre, 16 units up.
                UiParts.Place((RectTransform)PlateButton.Create(rect, it.Label, new Vector2(it.W, 32f), it.Action, 13f, null, default(Vector2), 0f).transform, new Vector2(0.5f, 0f), new Vector2(x + it.W / 2f, 16f), new Vector2(it.W, 32f));
                x += it.W + 20f;
            }
            RectTransform root = rect;
            // The condition reports false once editing ends or the banner is destroyed or
            // inactive. The callback turns editing off only if it is still on.
            Pad.Add(root, () => Editing && root != null && root.gameObject.activeInHierarchy, delegate
            {
                if (Editing) Toggle();
            }, null, null);
            return rect.gameObject;
        }

        /// <summary>
        /// Ignores an empty label or a null callback. A label already present is replaced and moved
        /// to the end of the button row.
        /// </summary>
        public static void AddButton(string label, Func<string> click)
        {
            if (string.IsNullOrEmpty(label) || click == null)
            {
                return;
            }
            extraButtons.RemoveAll((b) => b.Label == label);
            extraButtons.Add((label, click));
        }

        /// <summary>
        /// The translucent gold fill takes raycasts, so scrolls and right-clicks anywhere on the
        /// box reach the box's own LayoutHandle. That handle has Grip false, so only the grip's
        /// handle moves elements. The label starts at x 36 to clear the 28-unit grip placed at x 3.
        /// The same members list is shared by the box map, the LayoutBox and both handles.
        /// </summary>
        private static GameObject Box(string name, List<UiElement> members)
        {
            RectTransform rect = UiUtil.NewRect("rhui_layout", UiRoot.Instance.transform);
            rect.SetAsLastSibling();
            Color gold = ShapeArt.GoldBottom;
            Image inside = rect.gameObject.AddComponent<Image>();
            inside.color = new Color(gold.r, gold.g, gold.b, 0.16f);
            inside.raycastTarget = true;
            Color brd = new Color(gold.r, gold.g, gold.b, 0.9f);
            Edge(rect, brd, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1.5f));
            Edge(rect, brd, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1.5f));
            Edge(rect, brd, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1.5f, 0f));
            Edge(rect, brd, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1.5f, 0f));
            TMP_Text lab = UiUtil.NewText("Name", rect, 13, UiStyle.Hover, TextAnchor.MiddleLeft, Vector2.zero, true);
            lab.alignment = TextAlignmentOptions.Left;
            lab.textWrappingMode = TextWrappingModes.NoWrap;
            lab.raycastTarget = false;
            lab.text = name;
            RectTransform lr = lab.rectTransform;
            lr.pivot = (lr.anchorMin = (lr.anchorMax = new Vector2(0f, 1f)));
            lr.sizeDelta = new Vector2(300f, 16f);
            lr.anchoredPosition = new Vector2(36f, -2f);
            Image grip = UiUtil.NewImage("Drag icon", rect, new Color(0.03f, 0.03f, 0.04f, 0.92f));
            grip.sprite = ShapeArt.Disc(Grip);
            grip.raycastTarget = true;
            RectTransform gr = grip.rectTransform;
            gr.pivot = (gr.anchorMin = (gr.anchorMax = new Vector2(0f, 1f)));
            gr.sizeDelta = new Vector2(Grip, Grip);
            gr.anchoredPosition = new Vector2(3f, -3f);
            Arrow(gr, 0f, 7f, 0f);
            Arrow(gr, 7f, 0f, -90f);
            Arrow(gr, 0f, -7f, 180f);
            Arrow(gr, -7f, 0f, 90f);
            rect.gameObject.AddComponent<LayoutBox>().Set(rect, members);
            rect.gameObject.AddComponent<LayoutHandle>().Members = members;
            LayoutHandle handle = grip.gameObject.AddComponent<LayoutHandle>();
            handle.Members = members;
            handle.Grip = true;
            return rect.gameObject;
        }

        /// <summary>
        /// Anchors stretch the line along one side with zero extra length. size gives only its
        /// thickness, centred on the border.
        /// </summary>
        private static void Edge(RectTransform box, Color c, Vector2 min, Vector2 max, Vector2 size)
        {
            Image e = UiUtil.NewImage("Edge", box, c);
            e.raycastTarget = false;
            RectTransform rt = e.rectTransform;
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Places one 8x8 arrow at (x, y) from the grip's centre, rotated turn degrees. The four
        /// calls step a quarter turn each.
        /// </summary>
        private static void Arrow(RectTransform grip, float x, float y, float turn)
        {
            Image a = UiUtil.NewImage("Arrow", grip, UiStyle.Hover);
            a.sprite = ShapeArt.Arrow(8f);
            a.raycastTarget = false;
            RectTransform rt = a.rectTransform;
            rt.pivot = (rt.anchorMin = (rt.anchorMax = new Vector2(0.5f, 0.5f)));
            rt.sizeDelta = new Vector2(8f, 8f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.localRotation = Quaternion.Euler(0f, 0f, turn);
        }
    }

    /// Lets the editor's banner be dragged around by its background.
    public class LayoutBannerDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        /// <summary>
        /// Last pointer position in the parent's local space; each drag adds the change since then.
        /// </summary>
        private Vector2 last;

        private Vector2 Local(PointerEventData e)
        {
            // Uses the press camera, falling back to the enter camera, so the conversion works for
            // overlay and camera canvases alike.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, e.position, e.pressEventCamera ?? e.enterEventCamera, out Vector2 local);
            return local;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            last = Local(e);
        }

        public void OnDrag(PointerEventData e)
        {
            Vector2 now = Local(e);
            ((RectTransform)transform).anchoredPosition += now - last;
            last = now;
        }
    }

    /// Keeps a box fitted around the world corners of its elements, with a margin and a minimum size.
    public class LayoutBox : MonoBehaviour
    {
        private const float Pad = 6f;
        private const float MinW = 180f;
        private const float MinH = 40f;
        private RectTransform box;
        private List<UiElement> members;
        private readonly Vector3[] corners = new Vector3[4];

        public void Set(RectTransform rect, List<UiElement> pieces)
        {
            box = rect;
            members = pieces;
            // Anchors and pivot at the parent's bottom-left make anchoredPosition an offset from
            // that corner, which is why Fit subtracts parent.rect.min.
            box.anchorMin = (box.anchorMax = (box.pivot = Vector2.zero));
            Fit();
        }

        private void LateUpdate()
        {
            Fit();
        }

        /// <summary>
        /// Takes the union of each member's bottom-left (corners[0]) and top-right (corners[2]) in
        /// the parent's local space. If no member has a rect, min.x stays above max.x and the box
        /// is left as it was. A 6-unit margin is added on every side. Undersized boxes grow evenly
        /// about their centre: a 100-wide span becomes 112, then 180, with pos.x moved 34 to the
        /// left.
        /// </summary>
        private void Fit()
        {
            RectTransform parent = (RectTransform)box.parent;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (UiElement el in members)
            {
                if (el == null || el.Rect == null)
                {
                    continue;
                }
                el.Rect.GetWorldCorners(corners);
                Vector2 low = parent.InverseTransformPoint(corners[0]);
                Vector2 high = parent.InverseTransformPoint(corners[2]);
                min = Vector2.Min(min, low);
                max = Vector2.Max(max, high);
            }
            if (min.x > max.x)
            {
                return;
            }
            Vector2 size = max - min + Vector2.one * (Pad * 2f);
            Vector2 pos = min - Vector2.one * Pad;
            if (size.x < MinW)
            {
                pos.x -= (MinW - size.x) / 2f;
                size.x = MinW;
            }
            if (size.y < MinH)
            {
                pos.y -= (MinH - size.y) / 2f;
                size.y = MinH;
            }
            box.sizeDelta = size;
            // Converts from pivot-relative local coordinates to the bottom-left origin. With a
            // centred 1920x1080 parent, rect.min is (-960,-540), so local (-900,-500) becomes
            // (60,40).
            box.anchoredPosition = pos - parent.rect.min;
        }
    }

    /// Moves (grip only), scales and resets the elements of one box.
    public class LayoutHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IScrollHandler, IPointerClickHandler
    {
        public List<UiElement> Members;
        public bool Grip;
        private Vector2 last;

        private Vector2 Local(PointerEventData e)
        {
            // Pointer positions are taken in the first member's parent space.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)Members[0].Rect.parent, e.position, e.pressEventCamera ?? e.enterEventCamera, out Vector2 local);
            return local;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            if (!Grip)
            {
                return;
            }
            last = Local(e);
            // Copies each rect's drawn position into its setting before moving, so deltas start
            // from where the element actually appears.
            foreach (UiElement el in Members)
            {
                if (el.Rect.anchoredPosition != el.Position.Value)
                {
                    el.Position.Value = el.Rect.anchoredPosition;
                }
            }
        }

        public void OnDrag(PointerEventData e)
        {
            if (!Grip)
            {
                return;
            }
            Vector2 now = Local(e);
            foreach (UiElement el in Members)
            {
                // The same delta goes to every member, so a grouped box keeps its elements'
                // relative layout.
                el.Position.Value += now - last;
            }
            last = now;
        }

        public void OnScroll(PointerEventData e)
        {
            foreach (UiElement el in Members)
            {
                // 0.952381 is about 1/1.05, so one notch up then one down returns to roughly the
                // same scale: 1.0 → 1.05 → 1.0. A zero or horizontal scroll counts as down. The
                // result is clamped to 0.3–3.
                el.Scale.Value = Mathf.Clamp(el.Scale.Value * (e.scrollDelta.y > 0f ? 1.05f : 0.952381f), 0.3f, 3f);
            }
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Only the right button resets; left clicks fall through without effect.
            if (e.button != PointerEventData.InputButton.Right)
            {
                return;
            }
            foreach (UiElement el in Members)
            {
                el.Position.Value = el.DefaultPos;
                el.Scale.Value = el.DefaultScale;
            }
        }
    }
}
