/*
 * Runs the single hover panel, which callers keep alive by calling Show each frame. Show builds
 * the instance lazily under UiRoot and discards it when the tooltip look version changes. It then
 * lays out the panel through one of two paths: Set, a fixed-width title and body, or SetClean.
 * SetClean converts the panel once into a measured layout of heading, quality diamonds, subtitle
 * and Block-separated sections divided by rules. Both paths position the panel through Cursor, at
 * the pointer or beside the controller's selected control. LateUpdate hides the panel once calls
 * stop and fades it in after each re-enable.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace CydaDor
{
    /// <summary>
    /// The one hover panel of the session. It exists only while something keeps asking for it:
    /// a Show call each frame keeps it up, drawn topmost, and it hides itself the frame after
    /// the requests stop.
    /// </summary>
    public class UiTooltip : MonoBehaviour
    {
        /// <summary>
        /// Cleared in OnDestroy only when the destroyed panel is still the current one.
        /// </summary>
        private static UiTooltip instance;
        private static int builtLook = -1;
        /// <summary>
        /// Width of the controller-selected control from the last Cursor call, or 0 when following
        /// the pointer. PlaceAt uses it to jump a flipped panel clear of the control.
        /// </summary>
        private static float chosenW;

        private RectTransform rt;
        private Image bg;
        private TMP_Text title;
        private TMP_Text body;
        private TMP_Text sub;
        private TMP_Text quality;
        private TMP_Text subRightText;
        private RectTransform clean;
        private bool cleanBuilt;
        /// <summary>
        /// Size the frame was last built for; the frame is rebuilt only when the size moves by more
        /// than about 0.7 px.
        /// </summary>
        private Vector2 cleanSize;
        private CanvasGroup fade;
        /// <summary>
        /// Content key from the last measurement. FitWidth runs again only when the key changes, so
        /// identical calls each frame reuse widthNow.
        /// </summary>
        private string widthKey;
        /// <summary>
        /// Example: Show in frame 100 keeps the panel up through LateUpdate of frame 101; frame 102
        /// deactivates it.
        /// </summary>
        private int shownFrame = -1;
        private int themeVersion = -1;
        private float widthNow = 300;
        private float fadeT = 1;
        /// <summary>
        /// blocks[i-1] holds section i, rules[i] sits below section i, and parts is reused each
        /// call to avoid allocation.
        /// </summary>
        private readonly List<TMP_Text> blocks = new List<TMP_Text>();
        private readonly List<Image> rules = new List<Image>();
        private readonly List<string> parts = new List<string>();

        /// <summary>
        /// Plain layout: a 212-wide body plus two 34 margins gives 280. The clean layout uses CP
        /// padding and a width between MinW and CW.
        /// </summary>
        private const float Width = 280;
        private const float Pad = 34;
        public const char Block = '\u000C';
        private const float RuleGap = 7;
        private const float CW = 300;
        private const float CP = 18;
        private const float MinW = 120;

        public static RectTransform Rect => instance == null ? null : instance.rt;

        public static void Show(string heading, string text)
        {
            Show(heading, text, null, 0, 0, null);
        }

        /// <summary>
        /// Shows the panel for this frame. Text sections are separated by <see cref="Block"/>;
        /// q of maxQ draws as filled and empty diamonds beside the heading.
        /// </summary>
        public static void Show(string heading, string text, string subtitle, int q, int maxQ, string subRight = null)
        {
            if (UiRoot.Instance == null) return;
            using (Appearance.Use(UiPart.Tooltips))
            {
                // The instance was built from the look current at the time; once the look moves
                // on it is discarded and rebuilt rather than reshaped.
                if (instance != null && builtLook != Appearance.VersionOf(UiPart.Tooltips))
                {
                    // Destroy takes effect only at the end of the frame, so the old object is
                    // renamed and unparented first to keep it apart from the new one.
                    instance.gameObject.name = "CydaDor_Tooltip (old)";
                    instance.transform.SetParent(null, false);
                    Destroy(instance.gameObject);
                    instance = null;
                }
                if (instance == null)
                {
                    Create();
                    builtLook = Appearance.VersionOf(UiPart.Tooltips);
                }
                // The clean layout needs both CleanHud and the SkinTooltips setting; otherwise
                // section breaks become plain newlines.
                if (UiStyle.CleanHud && Plugin.SkinTooltips.Value)
                {
                    instance.SetClean(heading, text, subtitle, q, maxQ, subRight);
                    return;
                }
                instance.Set(heading, (text ?? "").Replace(Block, '\n'));
            }
        }

        // Section 0 is the body itself; later sections get their own text, made on demand.
        private TMP_Text BlockText(int i)
        {
            // Example: i = 2 creates CBody1 and CBody2 if missing, then returns blocks[1].
            if (i == 0) return body;
            while (blocks.Count < i)
            {
                TMP_Text block = UiUtil.NewText("CBody" + (blocks.Count + 1), clean, 15, UiStyle.Rest, TextAnchor.UpperLeft, Vector2.zero, false);
                block.richText = true;
                RectTransform brt = block.rectTransform;
                brt.pivot = new Vector2(0, 1);
                brt.anchorMin = new Vector2(0, 1);
                brt.anchorMax = new Vector2(0, 1);
                blocks.Add(block);
            }
            return blocks[i - 1];
        }

        private Image Rule(int i)
        {
            while (rules.Count <= i)
            {
                Image rule = UiUtil.NewImage("CRule" + rules.Count, clean, Color.white);
                rule.raycastTarget = false;
                RectTransform rrt = rule.rectTransform;
                rrt.pivot = new Vector2(0, 1);
                rrt.anchorMin = new Vector2(0, 1);
                rrt.anchorMax = new Vector2(0, 1);
                rules.Add(rule);
            }
            return rules[i];
        }

        private void SetClean(string heading, string text, string subtitle, int q, int maxQ, string subRight)
        {
            // One-time conversion: the sliced background and every existing child are hidden. The
            // title and body fields are then repointed at new texts under the Clean container.
            if (!cleanBuilt)
            {
                cleanBuilt = true;
                bg.enabled = false;
                title.gameObject.SetActive(false);
                body.gameObject.SetActive(false);
                foreach (Transform child in rt)
                {
                    child.gameObject.SetActive(false);
                }
                clean = UiUtil.NewRect("Clean", rt);
                UiUtil.Stretch(clean, 0);
                title = UiUtil.NewText("CTitle", clean, 15, UiStyle.Hover, TextAnchor.UpperLeft, Vector2.zero, true);
                title.characterSpacing = 4;
                title.textWrappingMode = TextWrappingModes.NoWrap;
                title.overflowMode = TextOverflowModes.Ellipsis;
                quality = UiUtil.NewText("CQuality", clean, 10, UiStyle.Hover, TextAnchor.UpperRight, Vector2.zero, true);
                sub = UiUtil.NewText("CSub", clean, 13, UiStyle.Muted, TextAnchor.UpperLeft, Vector2.zero, false);
                body = UiUtil.NewText("CBody", clean, 15, UiStyle.Rest, TextAnchor.UpperLeft, Vector2.zero, false);
                body.richText = true;
                foreach (TMP_Text part in new TMP_Text[] { title, quality, sub, body })
                {
                    RectTransform prt = part.rectTransform;
                    prt.pivot = new Vector2(0, 1);
                    prt.anchorMin = new Vector2(0, 1);
                    prt.anchorMax = new Vector2(0, 1);
                }
                quality.rectTransform.sizeDelta = new Vector2(60, 16);
                quality.alignment = TextAlignmentOptions.TopRight;
                quality.characterSpacing = 6;
                sub.rectTransform.anchoredPosition = new Vector2(CP, -39);
            }
            shownFrame = Time.frameCount;
            gameObject.SetActive(true);
            // Last sibling draws above the other children of the UI root.
            rt.SetAsLastSibling();
            // A bare name → one line: body only.
            bool bare = string.IsNullOrEmpty(subtitle) && maxQ <= 1
                && (string.IsNullOrEmpty(heading) || string.IsNullOrEmpty(text)) && (heading + text).Length <= 40 && (heading + text).IndexOf('\n') < 0;
            // Example: heading "Torch" with no text, subtitle or quality becomes body text "Torch"
            // with no heading, padding 10 and a minimum width of 40.
            if (bare) { text = string.IsNullOrEmpty(text) ? heading : text; heading = ""; }
            float pad = bare ? 10 : CP;
            string upper = (heading ?? "").ToUpperInvariant();
            if (title.text != upper) title.text = upper;
            bool hasTitle = upper.Length > 0;
            if (title.gameObject.activeSelf != hasTitle) title.gameObject.SetActive(hasTitle);
            if (Fonts.Ready && Fonts.Heading != null && title.font != Fonts.Heading) title.font = Fonts.Heading;
            // Example: q = 2 and maxQ = 4 gives two filled then two empty diamonds; each run is
            // capped at 8, and maxQ of 1 or less shows none.
            quality.text = maxQ > 1 ? new string('\u25c6', Mathf.Clamp(q, 0, 8)) + new string('\u25c7', Mathf.Clamp(maxQ - q, 0, 8)) : "";
            bool hasSub = !string.IsNullOrEmpty(subtitle);
            sub.gameObject.SetActive(hasSub);
            if (hasSub) sub.text = subtitle;
            // The subtitle-right text is created on the first clean show, outside the one-time
            // block above.
            if (subRightText == null)
            {
                subRightText = UiUtil.NewText("CSubRight", clean, 13, UiStyle.Muted, TextAnchor.UpperRight, Vector2.zero, false);
                RectTransform srt = subRightText.rectTransform;
                srt.pivot = new Vector2(0, 1);
                srt.anchorMin = new Vector2(0, 1);
                srt.anchorMax = new Vector2(0, 1);
                subRightText.alignment = TextAlignmentOptions.TopRight;
            }
            // It shows only alongside a subtitle, on the same row: with pad 18 its y is -39,
            // matching sub.
            bool hasSubRight = hasSub && !string.IsNullOrEmpty(subRight);
            if (subRightText.gameObject.activeSelf != hasSubRight) subRightText.gameObject.SetActive(hasSubRight);
            if (hasSubRight && subRightText.text != subRight) subRightText.text = subRight;
            parts.Clear();
            // Each section is trimmed of edge newlines and formatted by TooltipText.Table; blank
            // results are dropped.
            foreach (string chunk in (text ?? "").Split(Block))
            {
                string table = TooltipText.Table(chunk.Trim('\n'));
                if (table.Trim().Length > 0) parts.Add(table);
            }
            string joined = string.Join("\n", parts);
            string key = upper + "|" + subtitle + "|" + subRight + "|" + joined + "|" + quality.text;
            if (key != widthKey)
            {
                widthKey = key;
                // The subtitle and the right-hand text are measured as one line with a six-space
                // gap.
                widthNow = FitWidth(upper, hasSubRight ? subtitle + "      " + subRight : subtitle, joined,
                    quality.text.Length > 0, pad, bare ? 40 : MinW);
            }
            float width = widthNow;
            float inner = width - pad * 2;
            title.rectTransform.anchoredPosition = new Vector2(pad, -pad);
            title.rectTransform.sizeDelta = new Vector2(inner - (quality.text.Length > 0 ? 56 : 0), 20);
            // Quality sits CP from the right edge whatever pad is, and the title leaves 56 for it.
            quality.rectTransform.anchoredPosition = new Vector2(width - CP - 60, -20);
            sub.rectTransform.sizeDelta = new Vector2(inner, 16);
            if (hasSubRight)
            {
                subRightText.rectTransform.anchoredPosition = new Vector2(pad, -pad - 21);
                subRightText.rectTransform.sizeDelta = new Vector2(inner, 16);
            }
            // Example: pad 18 with a title and a subtitle starts the sections at 18 + 21 + 18 + 8
            // = 65; without a title they start at pad.
            float top = hasTitle ? pad + 21 + (hasSub ? 18 : 0) + 8 : pad;
            float y = top;
            Color ruleColor = PovTheme.Active ? PovTheme.SlotFrame
                : EldenTheme.Active ? new Color(EldenTheme.Pale.r, EldenTheme.Pale.g, EldenTheme.Pale.b, 0.35f)
                : new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.25f);
            // Example: the default rule alpha 0.25 becomes 0.175.
            ruleColor.a *= 0.7f;
            // At least one section is laid out, so an empty text still positions the body at zero
            // height.
            int count = Mathf.Max(1, parts.Count);
            for (int i = 0; i < count; i++)
            {
                string part = i < parts.Count ? parts[i] : "";
                TMP_Text block = BlockText(i);
                if (!block.gameObject.activeSelf) block.gameObject.SetActive(true);
                // Section 0 is the body and keeps its font; only the added sections switch to the
                // body font.
                if (Fonts.Ready && Fonts.Body != null && block.font != Fonts.Body && i > 0) block.font = Fonts.Body;
                float height = part.Length == 0 ? 0 : block.GetPreferredValues(part, inner, 0).y + 2;
                block.rectTransform.anchoredPosition = new Vector2(pad, -y);
                block.rectTransform.sizeDelta = new Vector2(inner, height);
                if (block.text != part) block.text = part;
                y += height;
                if (i < count - 1)
                {
                    // a faint rule between sections, with a gap above and below
                    Image rule = Rule(i);
                    if (!rule.gameObject.activeSelf) rule.gameObject.SetActive(true);
                    rule.color = ruleColor;
                    rule.rectTransform.anchoredPosition = new Vector2(pad + 6, -(y + RuleGap));
                    rule.rectTransform.sizeDelta = new Vector2(inner - 12, 1);
                    // Each rule advances y by 15: a 7 gap, the 1-pixel line, and another 7 gap.
                    y += RuleGap * 2 + 1;
                }
            }
            // Section i lives in blocks[i-1], so index count-1 onward in blocks, and likewise in
            // rules, is unused this call and gets hidden.
            for (int i = count - 1; i < blocks.Count; i++) if (blocks[i].gameObject.activeSelf) blocks[i].gameObject.SetActive(false);
            for (int i = count - 1; i < rules.Count; i++) if (rules[i].gameObject.activeSelf) rules[i].gameObject.SetActive(false);
            Vector2 size = new Vector2(width, y + pad);
            // The frame is placed as the first child of the container, behind the texts. Its
            // images ignore raycasts so the panel never catches the pointer.
            if ((size - cleanSize).sqrMagnitude > 0.5f)
            {
                cleanSize = size;
                rt.sizeDelta = size;
                Transform old = clean.Find("Frame");
                if (old != null) Destroy(old.gameObject);
                RectTransform frame = UiUtil.NewRect("Frame", clean);
                UiUtil.Stretch(frame, 0);
                frame.SetAsFirstSibling();
                WindowB.Build(frame, size, true, hasTitle ? top - 2 : 0);
                foreach (Image img in frame.GetComponentsInChildren<Image>())
                {
                    img.raycastTarget = false;
                }
            }
            PlaceAt(size.x, size.y);
        }

        // Widest of heading, subtitle and body lines, clamped between the minimum and CW.
        // A line split at 62% is measured per column so neither side overflows its share.
        private float FitWidth(string heading, string subtitle, string table, bool hasQuality, float pad, float minW)
        {
            float w = 0;
            // 64 is added to leave room for the quality diamonds beside the heading.
            if (heading.Length > 0) w = title.GetPreferredValues(heading).x + (hasQuality ? 64 : 0);
            if (!string.IsNullOrEmpty(subtitle)) w = Mathf.Max(w, sub.GetPreferredValues(subtitle).x);
            if (!string.IsNullOrEmpty(table))
            {
                foreach (string line in table.Split('\n'))
                {
                    // The "<pos=62%>" tag is 9 characters long. The left part must fit 60% of the
                    // width and the right 36%: a 120 left needs 200, a 54 right needs 150.
                    int split = line.IndexOf("<pos=62%>", StringComparison.Ordinal);
                    if (split < 0)
                    {
                        w = Mathf.Max(w, body.GetPreferredValues(line).x);
                    }
                    else
                    {
                        float left = body.GetPreferredValues(line.Substring(0, split)).x;
                        float right = body.GetPreferredValues(line.Substring(split + 9)).x;
                        w = Mathf.Max(w, left / 0.6f, right / 0.36f);
                    }
                }
            }
            // Example: w = 180.2 with pad 18 gives 181 + 4 + 36 = 221, clamped to 120..300.
            return Mathf.Clamp(Mathf.Ceil(w) + 4 + pad * 2, minW, CW);
        }

        private void PlaceAt(float w, float h)
        {
            RectTransform parent = (RectTransform)rt.parent;
            Vector2 area = parent.rect.size;
            Vector2 pos = Cursor(parent);
            // The pivot is the top-left corner, so pos is the panel's top edge measured from the
            // parent's bottom-left. An overflow flips the panel left by its width plus 32, or past
            // the selected control plus a 24 gap.
            if (pos.x + w > area.x - 8)
            {
                pos.x -= chosenW > 0 ? w + 24 + chosenW : w + 32;
            }
            if (pos.y - h < 8) pos.y = h + 8;
            // Final clamps keep an 8-unit margin on every side.
            pos.x = Mathf.Clamp(pos.x, 8, area.x - w - 8);
            pos.y = Mathf.Clamp(pos.y, h + 8, area.y - 8);
            rt.anchoredPosition = pos;
        }

        // With a controller in use the panel sits beside the selected control; otherwise at the pointer.
        private static Vector2 Cursor(RectTransform parent)
        {
            // The class qualifier is needed because the Pad constant here hides the CydaDor.Pad
            // type.
            GameObject selected = CydaDor.Pad.Using ? CydaDor.Pad.Selected : null;
            if (selected != null && selected.transform is RectTransform srt)
            {
                Vector3[] corners = new Vector3[4];
                srt.GetWorldCorners(corners);
                Canvas cv = srt.GetComponentInParent<Canvas>();
                if (cv != null) cv = cv.rootCanvas;
                // A null camera is what screen-space overlay canvases need for world-to-screen
                // conversion.
                Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
                Canvas pcv = parent.GetComponentInParent<Canvas>();
                if (pcv != null) pcv = pcv.rootCanvas;
                Vector2 ToLocal(Vector3 world)
                {
                    // Across different root canvases the point goes through screen space; within
                    // one canvas a direct inverse transform is enough.
                    if (cv != pcv)
                        return UiUtil.ScreenToLocal(parent, RectTransformUtility.WorldToScreenPoint(cam, world));
                    return parent.InverseTransformPoint(world);
                }
                Vector2 topRight = ToLocal(corners[2]);
                Vector2 bottomLeft = ToLocal(corners[0]);
                chosenW = topRight.x - bottomLeft.x;
                // The top-right corner of the control, shifted 12 right, is measured from the
                // parent's bottom-left to match the anchoring set in Create.
                return topRight - parent.rect.min + new Vector2(12, 0);
            }
            chosenW = 0;
            // The pointer anchor is offset 16 right and 26 down from the cursor.
            return UiUtil.ScreenToLocal(parent, ZInput.pointerPosition) - parent.rect.min + new Vector2(16, -26);
        }

        private static void Create()
        {
            RectTransform r = UiUtil.NewRect("CydaDor_Tooltip", UiRoot.Instance.transform);
            Canvas canvas = r.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // An own canvas with override sorting at 32000 draws the panel above other canvases.
            canvas.sortingOrder = 32000;
            instance = r.gameObject.AddComponent<UiTooltip>();
            instance.rt = r;
            r.anchorMin = r.anchorMax = Vector2.zero;
            r.pivot = new Vector2(0, 1);
            instance.bg = r.gameObject.AddComponent<Image>();
            instance.bg.type = Image.Type.Sliced;
            instance.bg.raycastTarget = false;
            instance.title = UiUtil.NewText("Title", r, 16, Theme.Accent, TextAnchor.UpperLeft, new Vector2(212, 22), true);
            instance.body = UiUtil.NewText("Body", r, 15, Theme.Muted, TextAnchor.UpperLeft, new Vector2(212, 200), false);
            foreach (TMP_Text part in new TMP_Text[] { instance.title, instance.body })
            {
                RectTransform prt = part.rectTransform;
                prt.pivot = new Vector2(0, 1);
                prt.anchorMin = prt.anchorMax = new Vector2(0, 1);
            }
            instance.title.rectTransform.anchoredPosition = new Vector2(Pad, -34);
            instance.body.rectTransform.anchoredPosition = new Vector2(Pad, -58);
        }

        private void Set(string heading, string text)
        {
            // The background and frame are re-skinned only when the theme version changes.
            if (themeVersion != Theme.Version)
            {
                themeVersion = Theme.Version;
                UiUtil.Look(bg, KitDraw.Look.Window, Theme.PanelSprite);
                Theme.AddFrame(rt, false);
            }
            shownFrame = Time.frameCount;
            gameObject.SetActive(true);
            rt.SetAsLastSibling();
            title.text = heading;
            body.text = text;
            // 92 covers the heading and margins; the body is wrapped at 212. Unlike the clean
            // path, this placement is not clamped afterwards.
            float height = 92 + (string.IsNullOrEmpty(text) ? 0 : body.GetPreferredValues(text, 212, 0).y + 2);
            rt.sizeDelta = new Vector2(Width, height);
            body.rectTransform.sizeDelta = new Vector2(212, height);
            RectTransform parent = (RectTransform)rt.parent;
            Vector2 area = parent.rect.size;
            Vector2 pos = Cursor(parent);
            // 312 is the 280 panel width plus a 32 gap.
            if (pos.x + Width > area.x - 8) pos.x -= 312;
            if (pos.y - height < 8) pos.y = height + 8;
            rt.anchoredPosition = pos;
        }

        private void OnEnable()
        {
            if (fade == null)
            {
                // The CanvasGroup is added once; because it blocks no raycasts, the fading panel
                // never takes clicks.
                fade = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
            }
            fade.blocksRaycasts = false;
            // With animation on, every re-enable restarts the fade from invisible.
            fadeT = UiAnim.On ? 0 : 1;
            fade.alpha = fadeT;
        }

        private void LateUpdate()
        {
            if (Time.frameCount > shownFrame + 1)
            {
                gameObject.SetActive(false);
                return;
            }
            if (fadeT < 1 && fade != null)
            {
                // Unscaled time keeps the fade running while the game is paused. Example: Quick =
                // 0.1 completes the fade in 0.13 s.
                fadeT = Mathf.Min(1, fadeT + Time.unscaledDeltaTime / (UiAnim.Quick * 1.3f));
                fade.alpha = UiAnim.EaseOut(fadeT);
            }
        }

        private void OnDestroy()
        {
            // A discarded old panel is destroyed after its replacement is assigned, so it must not
            // clear the new instance.
            if (instance == this) instance = null;
        }
    }
}
