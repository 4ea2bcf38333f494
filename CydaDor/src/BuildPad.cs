using System;
using System.Reflection;
using RuneheimCore;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CydaDor
{
    // The controller reaches the placement window: it is registered with the pad once found,
    // its category tabs are stepped with the sub-tab keys, and its tag buttons get dressed as chips.
    internal static class BuildPad
    {
        private static Transform root;
        // When to look for the window again.
        private static float findAt;

        // Step through the tags the way the game's own keys do.
        private static void StepTag(int d)
        {
            if (root == null) return;
            // Only active buttons are counted, so hidden categories are skipped.
            var chips = new System.Collections.Generic.List<BuildUiTagButton>(root.GetComponentsInChildren<BuildUiTagButton>(false));
            if (chips.Count == 0) return;
            chips.Sort((a, b) =>
            {
                var A = a.transform.position; var B = b.transform.position;
                // Buttons whose heights differ by 2 units or less share a row. Rows run top to
                // bottom (larger y first), then left to right.
                return Mathf.Abs(A.y - B.y) > 2f ? B.y.CompareTo(A.y) : A.x.CompareTo(B.x);
            });
            // The double modulo keeps the index non-negative: tagAt 0, step -1, 5 chips gives 4.
            tagAt = ((tagAt + d) % chips.Count + chips.Count) % chips.Count;
            // A left click is sent so the game selects the tag through its own handler. tagAt only
            // follows steps made here, not tags picked with the mouse.
            var es = EventSystem.current;
            if (es != null)
                ExecuteEvents.Execute(chips[tagAt].gameObject,
                    new PointerEventData(es) { button = PointerEventData.InputButton.Left },
                    ExecuteEvents.pointerClickHandler);
            Pad.Focus(chips[tagAt].gameObject);
        }

        private static bool Open { get { return root != null && root.gameObject.activeInHierarchy && Hud.IsPieceSelectionVisible(); } }

        // When to dress the tag buttons again.
        private static float dressAt;

        // The current tag, in on-screen order (top to bottom, then left to right).
        private static int tagAt;

        public static void Tick()
        {
            try
            {
                // The search runs at most every half second of unscaled time, so it also runs
                // while the game is paused.
                if (root == null && Hud.instance != null && Time.unscaledTime >= findAt)
                {
                    findAt = Time.unscaledTime + 0.5f;
                    root = PopupSkins.BuildWindow();
                    // Register the window with the pad: closing it toggles the piece selection off.
                    if (root is RectTransform built)
                    {
                        // Closing toggles the selection only while it is visible, so it cannot
                        // open it instead.
                        Pad.Add(built, () => { return Open; },
                            () => { if (Hud.instance != null && Hud.IsPieceSelectionVisible()) Hud.instance.TogglePieceSelection(); },
                            null, null);
                        Pad.SubTabs(built, StepTag, "Categories");
                    }
                }

                // Redressing every half second picks up buttons the game adds later; Dress skips
                // those already dressed.
                if (Open && Time.unscaledTime >= dressAt)
                {
                    dressAt = Time.unscaledTime + 0.5f;
                    foreach (var b in root.GetComponentsInChildren<BuildUiTagButton>(false)) BuildTagChip.Dress(b);
                }

                bool raw = Open && Pad.Using;
                var es = EventSystem.current;
                if (es == null) return;
                // While the window is open under the pad, Unity's own navigation is paused.
                // pausedNav ensures only a pause made here is undone, never one made elsewhere.
                if (raw && es.sendNavigationEvents) { es.sendNavigationEvents = false; pausedNav = true; }
                else if (!raw && pausedNav) { es.sendNavigationEvents = true; pausedNav = false; }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
        private static bool pausedNav;
    }

    public class BuildTagChip : MonoBehaviour
    {
        private static BuildUi ui;
        /// <summary>
        /// If the private field is absent this stays null and no chip ever shows as on.
        /// </summary>
        private static readonly FieldInfo CurrentTag = typeof(BuildUi).GetField("m_currentTagId",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        private BuildUiTagButton tag;
        private UnityEngine.UI.Image fill, edge, onPlate;
        private TMPro.TMP_Text label;
        private Sprite pill;
        private Vector2 drawnFor;
        // The game's own plate images, kept hidden under the chip.
        private readonly System.Collections.Generic.List<UnityEngine.UI.Image> theirs =
            new System.Collections.Generic.List<UnityEngine.UI.Image>();

        public static void Dress(BuildUiTagButton b)
        {
            // At most one chip per button.
            if (b == null || b.GetComponent<BuildTagChip>() != null) return;
            b.gameObject.AddComponent<BuildTagChip>().tag = b;
        }

        private void Start()
        {
            var mine = new System.Collections.Generic.List<UnityEngine.UI.Image>(
                GetComponentsInChildren<UnityEngine.UI.Image>(true));
            var chipRect = ((RectTransform)transform).rect;
            foreach (var img in mine)
            {
                if (img.name.StartsWith("rhui_")) continue;
                var b = img.rectTransform.rect;
                // Images covering at least 60% of the width and half the height count as the
                // game's plate; smaller ones such as arrows stay visible.
                if (b.width >= chipRect.width * 0.6f && b.height >= chipRect.height * 0.5f) theirs.Add(img);
            }
            fill = UiUtil.NewImage("rhui_chipfill", transform, Color.white);
            fill.raycastTarget = true;                       // this is the button now - it has to take the click
            UiUtil.Stretch(fill.rectTransform);
            fill.transform.SetAsFirstSibling();              // behind THEIR plate and arrows
            edge = UiUtil.NewImage("rhui_chipedge", transform, Color.white);
            edge.raycastTarget = false;
            UiUtil.Stretch(edge.rectTransform);
            // Order from the back: fill, edge, on plate, then the game's own children.
            edge.transform.SetSiblingIndex(1);
            // The lit underlayer of the on state (only shown while it's on).
            onPlate = UiUtil.NewImage("rhui_chipon", transform, Color.white);
            onPlate.raycastTarget = false;
            onPlate.enabled = false;
            UiUtil.Stretch(onPlate.rectTransform, 3f);
            onPlate.transform.SetSiblingIndex(2);
            label = GetComponentInChildren<TMPro.TMP_Text>(true);
        }

        private void LateUpdate()
        {
            if (fill == null || tag == null) return;
            // Their plate is switched off every frame: the game turns it back on.
            foreach (var img in theirs)
                if (img != null && img.enabled) img.enabled = false;
            // Size only once it is laid out.
            var w = ((RectTransform)transform).rect.width;
            var h = ((RectTransform)transform).rect.height;
            // Until layout the rect is zero, and no sprite is built for it.
            if (w < 8f || h < 8f) return;
            Vector2 size = new Vector2(w, h);
            // Sprites are rebuilt only when the size changes.
            if (size != drawnFor)
            {
                drawnFor = size;
                // Corner radius is at most 12 and at most half the height: a 20-high chip gets 10
                // and fully round ends.
                pill = ShapeArt.RoundRect(size.x, size.y, Mathf.Min(12, size.y / 2), Color.white, Color.white);
                fill.sprite = pill;                          // an Image's COLOR carries the tint alpha
                edge.sprite = ShapeArt.RoundRectLine(size.x, size.y, Mathf.Min(12, size.y / 2), 1f);
            }
            // One BuildUi is found and shared by every chip.
            if (ui == null) ui = FindObjectOfType<BuildUi>();
            bool on = false;
            // A failed read shows the chip as off.
            try { on = ui != null && CurrentTag != null && (int)CurrentTag.GetValue(ui) == tag.m_tagId; }
            catch (Exception e) { RhSafe.Swallowed(e); }
            bool hot = UiUtil.Hovered((RectTransform)transform);
            if (label != null) FilterChip.Paint(fill, edge, onPlate, label, pill, on, hot);
        }

        private void OnDestroy()
        {
            // The game's plates are handed back when the chip goes.
            foreach (var img in theirs)
                if (img != null) img.enabled = true;
        }
    }
}
