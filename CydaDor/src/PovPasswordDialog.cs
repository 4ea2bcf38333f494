/*
 * Each frame, LateUpdate checks two watched dialogs, the password prompt under ZNet and the
 * connection-failed panel under FejdStartup, and dresses or undresses each one. Dressing first
 * finds the visible panel. When that panel differs from the one seen before, the old one is
 * restored and Remember records the panel image, input field, texts and buttons, with their
 * original state, in the dialog's Dressed record. Dress then reapplies the theme every frame,
 * checking current values so that steady frames change little, and rebuilds the well and button
 * sprites only when sizes change. Undress reads the same record back, destroys the rhui_menuframe
 * child and the well, and clears the record, so Remember and Undress must stay in step.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Dresses the game's password prompt and its connection-failed panel in the
    /// PoV theme while it is active. The dialog's own panel and field images are
    /// hidden and replaced by a <see cref="PovMenuFrame"/> and a sunken well
    /// behind the input field. Text is inked and buttons get the themed sprites.
    /// Everything is restored as soon as the dialog closes or the theme is off.
    /// </summary>
    public class PovPasswordDialog : MonoBehaviour
    {
        /// <summary>
        /// True only when the theme is active and the Popups setting exists and is on. Once it
        /// turns false, LateUpdate undresses both dialogs on the next frame.
        /// </summary>
        public static bool Own => PovTheme.Active && Pieces.Popups != null && Pieces.Popups.Value;

        /// <summary>Whether the connection-failed panel is currently showing.</summary>
        public static bool FailedOpen
        {
            get
            {
                FejdStartup sup = FejdStartup.instance;
                // Uses activeInHierarchy, so a panel that is switched on but sits under an
                // inactive parent counts as closed.
                return sup != null && sup.m_connectionFailedPanel != null
                    && sup.m_connectionFailedPanel.activeInHierarchy;
            }
        }

        /// <summary>
        /// One record per watched dialog, added once in Awake.
        /// </summary>
        readonly List<Dressed> windows = new List<Dressed>();

        void Awake()
        {
            // The roots are lambdas, so ZNet.instance and FejdStartup.instance are read fresh each
            // frame and may be absent. This dialog sets no Body, so Remember's null-conditional
            // call yields no body text.
            windows.Add(new Dressed {
                Fallback = "Enter Password",
                Root = () => ZNet.instance != null ? ZNet.instance.m_passwordDialog : null,
            });
            // The error text is given as Body so that Remember inks it instead of taking it as the
            // title.
            windows.Add(new Dressed {
                Fallback = "Connection",
                Root = () => FejdStartup.instance != null && FejdStartup.instance.m_connectionFailedPanel != null
                    ? FejdStartup.instance.m_connectionFailedPanel.transform : null,
                Body = () => FejdStartup.instance != null ? FejdStartup.instance.m_connectionFailedError : null,
            });
        }

        void LateUpdate()
        {
            foreach (var d in windows)
            {
                UnityEngine.Transform root = null;
                // A getter that throws is swallowed and treated as a missing root, so the dialog
                // is undressed and the loop goes on.
                try { root = d.Root(); } catch (Exception e) { RhSafe.Swallowed(e); }

                // When the dialog is closed or missing, or the theme is off, it is restored.
                // Undress returns at once if nothing is dressed, so calling it every frame for a
                // closed dialog costs little.
                if (root == null || !root.gameObject.activeInHierarchy || !Own)
                {
                    Undress(d);
                    continue;
                }

                // A failure is logged under the dialog's Fallback name, and the other dialog is
                // still handled. Whatever was already recorded stays in the record for Undress to
                // restore later.
                try { Dress(d, root); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"PoV dialog ({d.Fallback}): {e.Message}");
                }
            }
        }

        void Dress(Dressed d, UnityEngine.Transform root)
        {
            RectTransform panel = FindPanel(root);
            // On first open d.Panel is null, so Undress does nothing and Remember takes the
            // record. If the panel found is a different one, the old panel is restored before the
            // new one is recorded, so a record never mixes two panels.
            if (panel != d.Panel)
            {
                Undress(d);
                d.Panel = panel;
                Remember(d);
            }

            // Each write is guarded by a check of the current value, so steady frames write
            // nothing. This also hides the images again if the game re-enables them.
            if (d.PanelImg != null && d.PanelImg.enabled) { d.PanelImg.enabled = false; }
            if (d.FieldImg != null && d.FieldImg.enabled) { d.FieldImg.enabled = false; }
            foreach (var tl in d.Titles)
            {
                var t = tl.Item1;
                if (t != null && t.enabled) { t.enabled = false; }
            }
            PovMenuFrame.Ensure(d.Panel, d.Title);
            if (d.Field != null)
            {
                // The well is sized to the input field's own rect.
                Well(d, d.Field.transform as RectTransform);
            }

            foreach (var ii in d.Inked)
            {
                var t = ii.Item1;
                // Ink is reapplied every frame, so colours the game sets while the dialog is open
                // are overwritten. The originals are kept in Inked.
                if (t != null && t.color != PovTheme.Ink) { t.color = PovTheme.Ink; }
            }
            foreach (var bb in d.Buttons)
            {
                var b = bb.Item1;
                DressButton(d, b);
            }
        }

        static RectTransform FindPanel(UnityEngine.Transform root)
        {
            // Order of preference: a child named "panel" that has an Image. Otherwise the largest
            // Image, inactive ones included, whose sprite name contains "woodpanel" in any case.
            // Otherwise the "panel" child even without an image, and last the root itself. For
            // example, wood images of 400×300 and 200×100 have areas 120000 and 20000, so the
            // first wins, and a tie keeps the earlier one.
            var conventional = root.Find("panel") as RectTransform;
            if (conventional != null && conventional.GetComponent<Image>() != null) { return conventional; }

            RectTransform wood = null;
            float bestArea = 0f;
            foreach (var img in root.GetComponentsInChildren<Image>(true))
            {
                // An image without a sprite gets an empty name and fails the check below.
                string name = img.sprite != null ? img.sprite.name : "";
                if (name.IndexOf("woodpanel", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                Rect r = img.rectTransform.rect;
                if (r.width * r.height > bestArea)
                {
                    bestArea = r.width * r.height;
                    wood = img.rectTransform;
                }
            }
            return wood ?? conventional ?? root as RectTransform;
        }

        static void Remember(Dressed d)
        {
            var panel = d.Panel;

            // PanelWas and FieldWas keep the enabled state from before Dress hides the images.
            // Field is the first TMP_InputField under the panel, inactive ones included.
            d.PanelImg = panel.GetComponent<Image>();
            d.PanelWas = d.PanelImg != null && d.PanelImg.enabled;
            d.Field = panel.GetComponentInChildren<TMP_InputField>(true);
            d.FieldImg = d.Field != null ? d.Field.GetComponent<Image>() : null;
            d.FieldWas = d.FieldImg != null && d.FieldImg.enabled;
            d.FieldText = d.Field != null ? d.Field.textComponent : null;
            // The field's text colour goes into Inked, so it is inked while dressed and restored
            // by Undress.
            if (d.FieldText != null) { d.Inked.Add((d.FieldText, d.FieldText.color)); }

            TMP_Text body = null;
            // If the body getter throws, body stays null and the body text is sorted like any
            // other text.
            try { body = d.Body?.Invoke(); } catch (Exception e) { RhSafe.Swallowed(e); }

            // Title = the first non-empty free text on the panel; the body,
            // button captions and any other text are inked instead.
            d.Title = null;
            foreach (var txt in panel.GetComponentsInChildren<TMP_Text>(true))
            {
                // The field's own children, such as its placeholder and text component, are
                // skipped. The text component was already inked above.
                if (d.Field != null && txt.transform.IsChildOf(d.Field.transform)) { continue; }
                if (IsOurs(txt.transform, panel)) { continue; }

                // The body and any text inside a Button, such as its caption, are inked and never
                // taken as the title.
                if (txt == body || txt.GetComponentInParent<Button>() != null)
                {
                    d.Inked.Add((txt, txt.color));
                }
                else if (d.Title == null && !string.IsNullOrEmpty(txt.text))
                {
                    // Rich-text tags are removed with a lazy match, so "<b>Enter</b> Password"
                    // becomes "Enter Password". Only this first free text is hidden, with its
                    // enabled state recorded, and later ones are inked.
                    d.Title = System.Text.RegularExpressions.Regex.Replace(txt.text, "<.*?>", "").Trim();
                    d.Titles.Add((txt, txt.enabled));
                }
                else
                {
                    d.Inked.Add((txt, txt.color));
                }
            }
            // A title that is empty after the tags are removed, or no free text at all, falls back
            // to the fixed name.
            if (string.IsNullOrEmpty(d.Title)) { d.Title = d.Fallback; }

            // For a button without an image, the defaults null sprite, Simple and white are
            // recorded. Undress applies them only if the button has an image by then.
            foreach (var b in panel.GetComponentsInChildren<Button>(true))
            {
                if (IsOurs(b.transform, panel)) { continue; }
                Image img = b.image;
                d.Buttons.Add((b,
                    img != null ? img.sprite : null,
                    img != null ? img.type : Image.Type.Simple,
                    img != null ? img.color : Color.white,
                    b.transition,
                    b.spriteState));
            }
        }

        /// <summary>Ours if any object between it and the panel carries the
        /// <c>rhui_</c> prefix of the objects this mod creates.</summary>
        static bool IsOurs(UnityEngine.Transform t, UnityEngine.Transform panel)
        {
            // Walks upward from t, stopping before the panel. If the panel is not an ancestor, the
            // walk goes on up to the scene root.
            for (var cur = t; cur != null && cur != panel; cur = cur.parent)
            {
                if (cur.name.StartsWith("rhui_")) { return true; }
            }
            return false;
        }

        static void DressButton(Dressed d, Button b)
        {
            if (b == null || b.image == null) { return; }
            // Sprites are cut to the button's size; re-cut only when that size changes.
            Vector2 wh = ((RectTransform)b.transform).rect.size;
            // ButtonFor holds the size the sprites were cut for. A change under 1 in squared
            // length counts as no change: 160×40 to 160.5×40 gives 0.25 and is skipped.
            if (d.ButtonFor.TryGetValue(b, out var was) && (was - wh).sqrMagnitude < 1f) { return; }

            Sprite s = PovTheme.Button(wh.x, wh.y, "normal");
            // With no theme sprite, the button is left as it is and not recorded, so it is tried
            // again next frame.
            if (s == null) { return; }
            d.ButtonFor[b] = wh;
            b.image.sprite = s;
            b.image.type = Image.Type.Simple;
            b.image.color = Color.white;
            b.transition = Selectable.Transition.SpriteSwap;
            // The hover sprite serves for both the highlighted and the selected state.
            b.spriteState = new SpriteState {
                highlightedSprite = PovTheme.Button(wh.x, wh.y, "hover"),
                selectedSprite = PovTheme.Button(wh.x, wh.y, "hover"),
                pressedSprite = PovTheme.Button(wh.x, wh.y, "pressed"),
                disabledSprite = PovTheme.Button(wh.x, wh.y, "disabled"),
            };
        }

        /// <summary>A sunken well behind the input field, sized to the box it sits in.</summary>
        static void Well(Dressed d, RectTransform box)
        {
            Vector2 host = box.rect.size;
            // A field smaller than 20×10 gets no well, and a well already there is left as it is.
            if (host.x < 20f || host.y < 10f) { return; }
            if (d.Well != null)
            {
                // At the same size, the well is only moved back to index 0 if the field's children
                // were reordered. A different size destroys the old well and builds a new one.
                if ((d.WellFor - host).sqrMagnitude < 1f)
                {
                    if (d.Well.GetSiblingIndex() != 0) { d.Well.SetAsFirstSibling(); }
                    return;
                }
                UnityEngine.Object.Destroy(d.Well.gameObject);
            }
            // First sibling, so the field's own text draws over it.
            var well = d.Well = UiUtil.NewRect("rhui_pwwell", box);
            UiUtil.Stretch(well, 0f);
            well.SetAsFirstSibling();
            d.WellFor = host;
            // Not a layout child of the box it sits in.
            well.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            // The fill: the theme's tile tinted with the slot fill, or a flat dark
            // round-rect when no tile is available.
            Sprite tile = PovTheme.TileFill(host.x, host.y);
            Image fill = UiUtil.NewImage("Fill", well,
                tile != null ? PovTheme.HexColor(PovTheme.SlotFill) : new Color(0.03f, 0.03f, 0.035f, 0.9f));
            fill.raycastTarget = false;
            UiUtil.Stretch(fill.rectTransform, 0f);
            fill.sprite = tile ?? ShapeArt.RoundRect(host.x, host.y, 4f, Color.white, Color.white);

            // Two inset shadows: a wide soft one and a tighter one.
            Image shadow = UiUtil.NewImage("Shadow", well, Color.white);
            shadow.raycastTarget = false;
            UiUtil.Stretch(shadow.rectTransform, 0f);
            // The last argument grows with height: a 40-high field gives 18 here and 6 for the
            // tighter shadow, with floors of 8 and 4.
            shadow.sprite = ShapeArt.InsetShadow(host.x, host.y, 4f, Mathf.Max(8f, host.y * 0.45f));

            Image shadow2 = UiUtil.NewImage("Shadow2", well, new Color(1f, 1f, 1f, 0.8f));
            shadow2.raycastTarget = false;
            UiUtil.Stretch(shadow2.rectTransform, 0f);
            shadow2.sprite = ShapeArt.InsetShadow(host.x, host.y, 4f, Mathf.Max(4f, host.y * 0.15f));

            // A faint light lip along the bottom edge.
            Image lip = UiUtil.NewImage("Lip", well, new Color(1f, 0.92f, 0.78f, 0.16f));
            lip.raycastTarget = false;
            RectTransform lipRect = lip.rectTransform;
            // The lip spans the middle 80% of the width, is 1.5 high and sits 3 above the bottom
            // edge.
            lipRect.anchorMin = new Vector2(0.1f, 0f);
            lipRect.anchorMax = new Vector2(0.9f, 0f);
            lipRect.pivot = new Vector2(0.5f, 0f);
            lipRect.sizeDelta = new Vector2(0f, 1.5f);
            lipRect.anchoredPosition = new Vector2(0f, 3f);
            lip.sprite = ShapeArt.HRule(host.x * 0.8f, 1f);

            // The rim, on top of the shadows. Not raycast-blocking: the field keeps the clicks.
            var rim = UiUtil.NewImage("Edge", well, PovTheme.SlotFrame);
            rim.raycastTarget = false;
            UiUtil.Stretch(rim.rectTransform, 0f);
            // With no theme edge, a plain round-rect line of width 1.5 is used.
            rim.sprite = PovTheme.TileEdge(host.x, host.y) ?? ShapeArt.RoundRectLine(host.x, host.y, 4f, 1.5f);
        }

        static void Undress(Dressed d)
        {
            // With nothing dressed there is nothing to restore, so repeated calls do no harm.
            if (d.Panel == null) { return; }
            if (d.PanelImg != null) { d.PanelImg.enabled = d.PanelWas; }
            if (d.FieldImg != null) { d.FieldImg.enabled = d.FieldWas; }
            foreach (var tl in d.Titles)
            {
                TMP_Text t = tl.Item1;
                bool was = tl.Item2;
                if (t != null) { t.enabled = was; }
            }

            foreach (var ii in d.Inked)
            {
                TMP_Text t = ii.Item1;
                Color c = ii.Item2;
                if (t != null) { t.color = c; }
            }
            foreach (var bb in d.Buttons)
            {
                var b = bb.Item1;
                Sprite s = bb.Item2;
                Image.Type type = bb.Item3;
                Color col = bb.Item4;
                Selectable.Transition tr = bb.Item5;
                SpriteState ss = bb.Item6;
                if (b != null)
                {
                    if (b.image != null)
                    {
                        b.image.sprite = s;
                        b.image.type = type;
                        b.image.color = col;
                    }
                    b.transition = tr;
                    b.spriteState = ss;
                }
            }

            // The lists are cleared so the next Remember starts empty. Clearing ButtonFor makes
            // the buttons get cut again on the next dress.
            d.Titles.Clear();
            d.Inked.Clear();
            d.Buttons.Clear();
            d.ButtonFor.Clear();

            // Destroy takes effect at the end of the frame.
            var frame = d.Panel.Find("rhui_menuframe");
            if (frame != null) { UnityEngine.Object.Destroy(frame.gameObject); }
            if (d.Well != null) { UnityEngine.Object.Destroy(d.Well.gameObject); }
            d.Well = null;
            // A null Panel marks the record as undressed. Undress checks it at its start, and it
            // makes Dress call Remember again next time.
            d.Panel = null;
            d.PanelImg = d.FieldImg = null;
            d.Field = null;
            d.FieldText = null;
        }

        void OnDisable()
        {
            // Disabling the component restores both dialogs, since LateUpdate stops running while
            // it is disabled.
            foreach (var d in windows) { Undress(d); }
        }

        /// <summary>
        /// Fallback, Root and Body are set once in Awake. The rest is the record that Remember
        /// fills and Undress empties.
        /// </summary>
        class Dressed
        {
            public string Fallback;
            public Func<UnityEngine.Transform> Root;
            public Func<TMP_Text> Body;

            public RectTransform Panel;
            public Image PanelImg; public bool PanelWas;
            public TMP_InputField Field;
            public Image FieldImg; public bool FieldWas;
            public TMP_Text FieldText; public Color FieldTextWas;
            public RectTransform Well; public Vector2 WellFor;
            public string Title;

            /// <summary>
            /// Titles pairs each hidden title with its earlier enabled state, and Inked pairs each
            /// recoloured text with its earlier colour. A Buttons entry holds the sprite, image
            /// type, colour, transition and sprite state, in that order.
            /// </summary>
            public readonly List<(TMP_Text, bool)> Titles = new List<(TMP_Text, bool)>();
            public readonly List<(TMP_Text, Color)> Inked = new List<(TMP_Text, Color)>();
            public readonly List<(Button, Sprite, Image.Type, Color, Selectable.Transition, SpriteState)> Buttons
                = new List<(Button, Sprite, Image.Type, Color, Selectable.Transition, SpriteState)>();
            public readonly Dictionary<Button, Vector2> ButtonFor = new Dictionary<Button, Vector2>();
        }
    }
}
