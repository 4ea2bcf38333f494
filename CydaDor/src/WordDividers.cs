using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // The diamond dividers on a frame: every horizontal separator line inside it (the game's braid and
    // separator art, or a line marked with DividerBlock) gets a small gold diamond at its middle, the mark
    // HeaderLine sets between its words. Ensure is cheap to call every frame; Remove takes them away again.
    public class WordDividers : MonoBehaviour
    {
        private readonly Dictionary<Image, Image> marks = new Dictionary<Image, Image>();
        private readonly List<Image> buf = new List<Image>();
        private readonly List<Image> gone = new List<Image>();
        private float next;

        public static void Ensure(RectTransform frame)
        {
            if (frame != null && frame.GetComponent<WordDividers>() == null) frame.gameObject.AddComponent<WordDividers>();
        }

        public static void Remove(RectTransform frame)
        {
            var w = frame != null ? frame.GetComponent<WordDividers>() : null;
            if (w == null) return;
            w.Clear();
            Destroy(w);
        }

        private void OnDisable() => Clear();

        private void Clear()
        {
            foreach (var m in marks.Values) if (m != null) Destroy(m.gameObject);
            marks.Clear();
        }

        // A separator: separator art, a DividerBlock, or a thin wide line named as one.
        private static bool IsLine(Image img)
        {
            if (img == null || img.name.StartsWith("rhui_")) return false;
            if (img.GetComponent<DividerBlock>() != null) return true;
            var part = GameParts.OfSprite(img.sprite != null ? img.sprite.name : null);
            if (part == GamePart.Separator || part == GamePart.Braid) return true;
            Rect r = img.rectTransform.rect;
            return img.name == "Divider" && r.width > 40f && r.height <= 8f;
        }

        private void LateUpdate()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            buf.Clear();
            GetComponentsInChildren(false, buf);
            foreach (var line in buf)
            {
                if (!IsLine(line) || line.rectTransform.rect.width < 40f) continue;
                // A line that already carries a centre mark (a knot or crest beside it) keeps its own.
                var p = line.transform.parent;
                if (p != null && (p.Find("Ygg") != null || p.Find("Knot") != null)) continue;
                if (!marks.TryGetValue(line, out var d) || d == null)
                {
                    d = UiUtil.NewImage("rhui_worddivider", transform, ShapeArt.GoldBottom);
                    d.raycastTarget = false;
                    var drt = d.rectTransform;
                    drt.anchorMin = drt.anchorMax = drt.pivot = new Vector2(0.5f, 0.5f);
                    drt.sizeDelta = new Vector2(7f, 7f);
                    drt.localRotation = Quaternion.Euler(0f, 0f, 45f);
                    marks[line] = d;
                }
                var lr = line.rectTransform;
                d.rectTransform.position = lr.TransformPoint(lr.rect.center);
                d.transform.SetAsLastSibling();
            }
            // Diamonds whose line went away or was hidden go with it.
            gone.Clear();
            foreach (var kv in marks)
                if (kv.Key == null || !kv.Key.isActiveAndEnabled || kv.Value == null) gone.Add(kv.Key);
            foreach (var k in gone)
            {
                if (marks.TryGetValue(k, out var d) && d != null) Destroy(d.gameObject);
                marks.Remove(k);
            }
        }
    }
}
