using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // A one-shot expanding ring around a slot - the confirmation ripple when a click
    // used or equipped something. Geometry lives on persistent child objects; LateUpdate()
    // only moves the scale for 0.5s, so the steady per-frame cost is zero.
    public class Ripple : MonoBehaviour
    {
        /// <summary>
        /// A value of 1 means idle, and LateUpdate does nothing until Restart sets it back to 0.
        /// </summary>
        private float t = 1f;
        private Image ring;
        private Vector2 size;

        public static void Play(RectTransform slot)
        {
            // An inactive slot is skipped, because its LateUpdate would not run to finish and hide
            // the ring.
            if (slot == null || !UiAnim.On || !Appearance.Ripples || !slot.gameObject.activeInHierarchy) return;
            Ripple r = slot.GetComponent<Ripple>();
            if (r == null) r = slot.gameObject.AddComponent<Ripple>();
            r.Restart();
        }

        private void Restart()
        {
            RectTransform rt = (RectTransform)transform;
            Vector2 s = rt.rect.size;
            // The ring sprite is baked at the slot's size, so it is rebuilt only when the size
            // moves by more than a unit.
            if (ring == null || (s - size).sqrMagnitude > 1f)
            {
                // Size changed: rebuild once
                if (ring != null) Destroy(ring.gameObject);
                size = s;
                ring = UiUtil.NewImage("rhui_ripple", rt, UiStyle.Hover);
                ring.raycastTarget = false;
                ring.sprite = ShapeArt.RoundRectLine(s.x, s.y, 7f, 2f);
                UiUtil.Stretch(ring.rectTransform, 0f);
            }
            // Keeps the ring drawn over the slot's other children.
            ring.transform.SetAsLastSibling();
            ring.gameObject.SetActive(true);
            t = 0f;
            Apply();
        }

        private void LateUpdate()
        {
            if (ring == null || t >= 1f) return;
            // Unscaled time keeps the half-second ripple running while the game's time scale is
            // zero.
            t = Mathf.Min(1f, t + Time.unscaledDeltaTime / 0.5f);
            Apply();
            if (t >= 1f) ring.gameObject.SetActive(false);
        }

        private void Apply()
        {
            float e = UiAnim.EaseOut(t);
            // The ring grows from 1x to 1.35x while its alpha fades from 0.9 to 0.
            ring.transform.localScale = Vector3.one * Mathf.Lerp(1f, 1.35f, e);
            Color c = UiStyle.Hover;
            c.a = 0.9f * (1f - e);
            ring.color = c;
        }

        /// <summary>
        /// Clears any half-finished ripple, so a re-enabled slot never shows a stale ring.
        /// </summary>
        private void OnDisable()
        {
            if (ring != null) ring.gameObject.SetActive(false);
            t = 1f;
        }
    }

    // A soft alpha breathe on a selected element - slow and restrained. Only moving
    // while On; toggling Off restores the base color once.
    public class Breathe : MonoBehaviour
    {
        public bool On;
        public float Low = 0.45f, High = 1f, Speed = 2.2f;
        private Image img;
        private Color baseColor;
        private bool had;

        private void LateUpdate()
        {
            // The base color is captured only on the first frame the Image is found.
            if (img == null) { img = GetComponent<Image>(); if (img == null) return; baseColor = img.color; }
            if (!On || !UiAnim.On || !Appearance.Ripples)
            {
                // Restores the color once on switching off, then leaves it alone for other code.
                if (had) { img.color = baseColor; had = false; }
                return;
            }
            had = true;
            // The multiplier swings between Low and High, which at Speed 2.2 is one cycle every
            // 2.86s.
            float mult = Mathf.Lerp(Low, High, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Speed));
            Color c = baseColor;
            c.a = baseColor.a * mult;
            img.color = c;
        }
    }
}
