/*
 * Draws a backing plate image behind the Label, Percent and Caption texts under the Preview child
 * of an active WorldhallaPanel. This only happens when Enabled and ModWindows are on, there is no
 * local player, and FejdStartup exists. Each LateUpdate first destroys plates whose text is gone
 * or no longer under Preview, then creates, orders, positions and sizes plates for the visible
 * texts. drawnFor records the UiLook value each plate's sprite was built for, so a sprite is
 * rebuilt only when the size or look changes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
    public class WorldhallaTextPlates : MonoBehaviour {
        /// <summary>
        /// Padding added on each side of the text bounds.
        /// </summary>
        const float PadX = 10f, PadY = 4f;

        private readonly Dictionary<TMP_Text, Image> plates = new Dictionary<TMP_Text, Image>();
        private readonly List<TMP_Text> texts = new List<TMP_Text>();
        /// <summary>
        /// Keys are collected here first because the plates dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private readonly List<TMP_Text> gone = new List<TMP_Text>();
        private readonly Dictionary<Image, int> drawnFor = new Dictionary<Image, int>();

        static readonly HashSet<string> Names = new HashSet<string> { "Label", "Percent", "Caption" };

        private void LateUpdate() {
            // If any condition fails, preview is null and every plate is destroyed below.
            GameObject panel = Plugin.Enabled.Value && Pieces.ModWindows.Value && Player.m_localPlayer == null && FejdStartup.instance != null ? UiFind.Active("WorldhallaPanel") : null;
            Transform preview = panel != null ? panel.transform.Find("Preview") : null;
            gone.Clear();
            foreach (KeyValuePair<TMP_Text, Image> pl in plates) {
                if (pl.Key == null || pl.Value == null || preview == null || !pl.Key.transform.IsChildOf(preview)) gone.Add(pl.Key);
            }
            foreach (TMP_Text key in gone) {
                Image img;
                if (plates.TryGetValue(key, out img) && img != null) {
                    drawnFor.Remove(img);
                    Destroy(img.gameObject);
                }
                plates.Remove(key);
            }
            if (preview == null) return;
            texts.Clear();
            preview.GetComponentsInChildren<TMP_Text>(true, texts);
            foreach (TMP_Text t in texts) {
                if (t == null || !Names.Contains(t.name)) continue;
                Image plate;
                plates.TryGetValue(t, out plate);
                // A hidden text only deactivates its plate, so the plate is reused when the text
                // returns.
                bool showing = t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text) && t.alpha > 0.02f && t.color.a > 0.02f;
                if (!showing) {
                    if (plate != null && plate.gameObject.activeSelf) plate.gameObject.SetActive(false);
                    continue;
                }
                Bounds b = t.textBounds;
                // Bounds under one unit in either axis are skipped, leaving any existing plate
                // unchanged.
                if (b.size.x < 1f || b.size.y < 1f) continue;
                if (plate == null) {
                    plate = UiUtil.NewImage("rhui_textplate", t.transform.parent, Color.white);
                    plate.raycastTarget = false;
                    // ignoreLayout stops any layout group on the parent from moving or resizing
                    // the plate.
                    plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                    plates[t] = plate;
                }
                if (!plate.gameObject.activeSelf) plate.gameObject.SetActive(true);
                int tIdx = t.transform.GetSiblingIndex(), pIdx = plate.transform.GetSiblingIndex();
                // Keeps the plate directly before its text so it draws underneath. Example: text
                // at 3 and plate at 0 means SetSiblingIndex(2), and the text shifts back to 3.
                // Plate at 5 means SetSiblingIndex(3), which pushes the text to 4.
                if (pIdx != tIdx - 1) plate.transform.SetSiblingIndex(pIdx < tIdx ? tIdx - 1 : tIdx);
                // Pads and rounds up to a multiple of 4. For bounds of 53×18: 73 rounds up to 76,
                // and 26 rounds up to 28.
                Vector2 size = new Vector2(Mathf.Ceil((b.size.x + PadX * 2f) / 4f) * 4f, Mathf.Ceil((b.size.y + PadY * 2f) / 4f) * 4f);
                RectTransform pr = plate.rectTransform;
                pr.anchorMax = pr.pivot = pr.anchorMin = new Vector2(0.5f, 0.5f);
                RectTransform tr = t.rectTransform;
                // The bounds centre is scaled into parent space and offset from the text's
                // position, because the plate shares the text's parent.
                Vector3 at = tr.localPosition + Vector3.Scale(tr.localScale, (Vector2)b.center);
                pr.localPosition = new Vector3(at.x, at.y, tr.localPosition.z);
                pr.localScale = tr.localScale;
                int look = UiLook.Current;
                // Rebuilds when the size differs by more than about 0.7 units (squared 0.5), when
                // no sprite exists, or when the look has changed.
                if ((pr.sizeDelta - size).sqrMagnitude > 0.5f || plate.sprite == null || !drawnFor.TryGetValue(plate, out int sawLook) || sawLook != look) {
                    pr.sizeDelta = size;
                    plate.sprite = PovTheme.Active ? (PovTheme.TileFill(size.x, size.y) ?? Dark(size)) : (EldenTheme.Active ? EldenTheme.Well(size.x, size.y) : Dark(size));
                    plate.color = PovTheme.Active && plate.sprite != null ? PovTheme.HexColor(new Color(0.07f, 0.09f, 0.10f, 0.9f)) : Color.white;
                    plate.type = Image.Type.Simple;
                    drawnFor[plate] = look;
                }
            }
        }

        /// <summary>
        /// The corner radius is capped at 7 and at half the height. A height of 28 gives 7, and a
        /// height of 10 gives 5.
        /// </summary>
        private static Sprite Dark(Vector2 s) {
            return ShapeArt.RoundRect(s.x, s.y, Mathf.Min(7f, s.y / 2f), new Color(0.024f, 0.024f, 0.028f, 0.72f), new Color(0.024f, 0.024f, 0.028f, 0.72f));
        }
    }
}
