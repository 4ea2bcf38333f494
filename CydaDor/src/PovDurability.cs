using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// A thin thread along an inventory cell's bottom edge, replacing the stock durability bar
    /// rather than competing with it. The stock bar stays in place but hidden; its value and
    /// colour are still read every frame.
    public class PovDurability : MonoBehaviour
    {
        InventoryElement el;

        public static void On(InventoryElement el)
        {
            if (el == null || el.m_durability == null) return;
            if (el.GetComponent<PovDurability>() != null) return;
            // el is assigned before Start runs, and Start falls back to GetComponent when it is
            // missing.
            el.gameObject.AddComponent<PovDurability>().el = el;
        }

        GuiBar bar;
        Image barImage;

        static readonly Color Healthy = new(0.86f, 0.74f, 0.50f, 1.0f); // above half: a warm thread
        static readonly Color Worn    = new(0.90f, 0.58f, 0.25f, 1.0f); // half down to a fifth, shading into Low
        static readonly Color Low     = new(0.86f, 0.27f, 0.22f, 1.0f); // the last fifth

        /// <summary>
        /// Units in the cell: 9 in from each side, 6 above the bottom edge, 3 tall.
        /// </summary>
        const float Inset = 9f, Bottom = 6f, H = 3f;

        CanvasGroup hide;
        bool addedGroup;
        RectTransform root;
        Image fill;
        /// <summary>
        /// Starting at -1 forces the first fill write, since v always lies between 0 and 1.
        /// </summary>
        float shown = -1;
        Color shownColor = Healthy;

        void Start()
        {
            if (el == null) el = GetComponent<InventoryElement>();
            bar = el != null ? el.m_durability : null;
            // With no stock bar to read, the component removes itself.
            if (bar == null) { Destroy(this); return; }
            barImage = bar.m_bar != null ? bar.m_bar.GetComponent<Image>() : null;

            // Hidden with a CanvasGroup rather than switched off, so the bar keeps being updated
            // and can still be read.
            hide = bar.GetComponent<CanvasGroup>();
            // addedGroup tells Undo whether to remove the group or restore it.
            if (hide == null) { hide = bar.gameObject.AddComponent<CanvasGroup>(); addedGroup = true; }
            // Raycasts are off so the hidden bar does not catch the pointer.
            hide.alpha = 0; hide.blocksRaycasts = false;

            root = UiUtil.NewRect("rhui_durability", transform);
            root.anchorMin = new Vector2(0, 0); root.anchorMax = new Vector2(1, 0);
            root.pivot = new Vector2(0.5f, 0);
            root.offsetMin = new Vector2(Inset, Bottom); root.offsetMax = new Vector2(-Inset, Bottom + H);

            Image track = UiUtil.NewImage("Track", root, Color.white);
            track.raycastTarget = false;
            UiUtil.Stretch(track.rectTransform, 0);
            fill = UiUtil.NewImage("Fill", root, Healthy);
            fill.raycastTarget = false;
            UiUtil.Stretch(fill.rectTransform, 0);
            fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = (int)Image.OriginHorizontal.Left;

            // It starts hidden; LateUpdate decides each frame whether it shows.
            root.gameObject.SetActive(false);
        }

        float laidW = -1;
        void LateUpdate()
        {
            if (bar == null || root == null) return;

            // Show only while the stock bar would show and the cell has a visible icon.
            bool show = bar.gameObject.activeSelf && el.m_icon != null && el.m_icon.enabled;
            if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
            if (!show) return;

            // The alpha is set back to 0 whenever it is not, so the stock bar stays hidden if
            // something raises it after Start.
            if (hide != null && hide.alpha != 0) hide.alpha = 0;

            float w = root.rect.width;
            // Sprites are rebuilt only when the width moves by more than half a unit, and never
            // for widths of 4 or less.
            if (Mathf.Abs(w - laidW) > 0.5f && w > 4f)
            {
                laidW = w;
                // Rounded sprites, rebuilt when the width changes.
                root.Find("Track").GetComponent<Image>().sprite =
                    ShapeArt.RoundRect(w, H, 1.5f, new Color(0, 0, 0, 0.65f), new Color(0.04f, 0.05f, 0.06f, 0.65f));
                fill.sprite = ShapeArt.RoundRect(w, H, 1.5f, Color.white, new Color(0.8f, 0.8f, 0.8f, 1));
            }

            // A pure red or a transparent stock bar shows as a full thread.
            bool red = barImage != null && barImage.color.r > 0.95f && barImage.color.g < 0.05f && barImage.color.b < 0.05f;
            bool invisible = barImage != null && barImage.color.a < 0.05f;

            // A red bar gives a full Low thread. A transparent bar gives a full but transparent
            // one.
            float v = red || invisible ? 1f : Mathf.Clamp01(bar.GetSmoothValue());
            Color c = red ? Low
                : invisible ? new Color(0, 0, 0, 0)
                : v > 0.5f ? Healthy : v > 0.2f ? Color.Lerp(Low, Worn, (v - 0.2f) / 0.3f) : Low;
            // The Image is written only on change, not every frame.
            if (!Mathf.Approximately(v, shown)) { shown = v; fill.fillAmount = v; }
            if (c != shownColor) { shownColor = c; fill.color = c; }
        }

        /// Put the stock bar back exactly as it was.
        public void Undo()
        {
            // A group added here is destroyed. A group that was already there gets alpha 1 and
            // raycasts back.
            if (hide != null)
            {
                if (addedGroup) Destroy(hide);
                else { hide.alpha = 1; hide.blocksRaycasts = true; }
            }
            if (root != null) Destroy(root.gameObject);
            Destroy(this);
        }
    }
}
