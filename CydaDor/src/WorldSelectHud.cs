using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// The Start Game screen: world list, server toggles and password in a kit panel, the world's note on a
    /// plate below it, and the vanilla action buttons mirrored along the bottom.
    ///
    /// The vanilla screen is never rebuilt: its world rows, toggles and buttons are sampled live (visibility, state,
    /// text) and the originals stay authoritative for input. The password field is a kit input that writes
    /// straight through to vanilla's own field.
    /// </summary>
    public class WorldSelectHud : UiElement
    {
        private const float W = 780f, H = 620f;
        private const float RowH = 40f, BtnH = 40f;

        private readonly List<WorldRow> rows = new List<WorldRow>();
        private readonly List<(Button real, RuneButton kit)> buttons = new List<(Button, RuneButton)>();
        private readonly List<Transform> elems = new List<Transform>();
        private readonly List<Button> scan = new List<Button>();

        private RectTransform frame, listContent, info;   // the info plate sits under the frame, grown to fit
        private TMP_Text infoTitle, infoBody, pwError;
        private RuneButton tabStart, tabJoin;
        private KitToggle tOpen, tPublic, tCross;
        private TMP_InputField password;
        private Button joinTab;

        protected override bool PadScreen => true;
        public override string Title => "World select";

        // ---- the vanilla screen ----

        private static FejdStartup F => FejdStartup.instance;

        /// <summary>
        /// The screen is shown only while vanilla's start panel and world list are both up and no
        /// options, New World or remove dialog is open over them.
        /// </summary>
        protected override bool ShouldShow =>
            F != null && F.m_startGamePanel != null && F.m_startGamePanel.activeInHierarchy &&
            F.m_worldListPanel != null && F.m_worldListPanel.activeInHierarchy &&
            !OptionsOpen && !NewWorldHud.Open && !RemoveDialogOpen;

        /// <summary>Vanilla's remove-dialog is up over this screen.</summary>
        public static bool RemoveDialogOpen => F != null && F.m_removeWorldDialog != null && F.m_removeWorldDialog.activeInHierarchy;

        /// <summary>The advanced-settings screen: while it's up the world select vanishes instead of hiding
        /// behind it.</summary>
        public static ServerOptionsGUI Options => F != null && F.m_startGamePanel != null
            ? F.m_startGamePanel.GetComponentInChildren<ServerOptionsGUI>(true) : null;
        /// <summary>
        /// Options is looked up including inactive children, so the panel is found even while
        /// closed.
        /// </summary>
        public static bool OptionsOpen { get { var o = Options; return o != null && o.gameObject.activeInHierarchy; } }

        // ---- build ----

        protected override void Build()
        {
            Rect.sizeDelta = new Vector2(W, H);
            frame = UiUtil.NewRect("Frame", Rect);
            UiParts.Place(frame, new Vector2(.5f, .5f), Vector2.zero, new Vector2(W, H));
            UiParts.Panel(frame);
            UiParts.Crest(frame);
            RoundBackdrop.Add(frame, 0f);       // big panel gets the round slate shape

            var title = UiParts.Title(frame, "Select World", 32f, 36f);
            PovBand.Add(frame, 64f, title, frame.Find("Divider")?.gameObject, frame.Find("Ygg")?.gameObject);

            // Start Game / Join Game tabs: drive the vanilla tab buttons.
            tabStart = RuneButton.Create(frame, "Start Game", new Vector2(150, 32f), () => PressTab(false), false);
            UiParts.Place(tabStart.transform, new Vector2(0f, 1f), new Vector2(36f, -76f), new Vector2(150f, 32f));
            tabJoin = RuneButton.Create(frame, "Join Game", new Vector2(150, 32f), () => PressTab(true), false);
            UiParts.Place(tabJoin.transform, new Vector2(0f, 1f), new Vector2(196f, -76f), new Vector2(150f, 32f));
            // The Start tab always draws as selected and Join never does, since this screen only
            // shows while the start panel is up.
            tabStart.Selected = () => true;
            tabJoin.Selected = () => false;

            // the world list, plain rows on an inset slate
            var list = UiUtil.NewRect("List", frame);
            list.anchorMin = new Vector2(0, 0); list.anchorMax = new Vector2(1, 1);
            // The list spans 620 - 118 - 206 = 296px, so about seven 40px rows show before
            // scrolling.
            list.offsetMin = new Vector2(36f, 206f);    // above the toggles and buttons
            list.offsetMax = new Vector2(-36f, -118f);  // below tabs + divider
            UiUtil.Look(list.gameObject.AddComponent<Image>(), KitDraw.Look.Well, Theme.SlotSprite);
            list.gameObject.AddComponent<RectMask2D>();
            var scroll = list.gameObject.AddComponent<ScrollRect>();
            listContent = UiUtil.NewRect("Content", list);
            listContent.anchorMin = new Vector2(0, 1); listContent.anchorMax = new Vector2(1, 1);
            listContent.pivot = new Vector2(.5f, 1f);
            listContent.offsetMin = listContent.offsetMax = Vector2.zero;
            scroll.content = listContent; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 30f;

            // server toggles, plus the password field when vanilla shows it
            tOpen = KitToggle.Create(frame, "Start Server", () => F.m_openServerToggle); tOpen.SwitchLeft = true;
            // Toggles sit at y 100, the middle buttons at 148, and back and start at 36, so the
            // rows do not overlap the 40px buttons.
            UiParts.Place(tOpen.transform, new Vector2(0, 0), new Vector2(36f, 100f), new Vector2(160f, 28f));
            tPublic = KitToggle.Create(frame, "Community Server", () => F.m_publicServerToggle); tPublic.SwitchLeft = true;
            UiParts.Place(tPublic.transform, new Vector2(0f, 0f), new Vector2(211f, 100f), new Vector2(200f, 28f));
            tCross = KitToggle.Create(frame, "Crossplay", () => F.m_crossplayServerToggle); tCross.SwitchLeft = true;
            UiParts.Place(tCross.transform, new Vector2(0f, 0f), new Vector2(426f, 100f), new Vector2(130f, 28f));

            password = MakePassword(frame);
            UiParts.Place(password.transform, new Vector2(1f, 0f), new Vector2(-36f, 98f), new Vector2(180f, 32f));
            pwError = UiParts.Label(frame, "", 12, Theme.Hex("#e0574a"), TextAnchor.MiddleRight);
            UiParts.Place(pwError.rectTransform, new Vector2(1f, 0f), new Vector2(-36f, 132f), new Vector2(300f, 16f));

            // below the frame: the info plate, vanilla's note verbatim, grown to fit
            info = UiUtil.NewRect("Info", Rect);
            // The top-left pivot on the bottom-left anchor makes the plate hang down from the
            // frame instead of overlapping it.
            info.anchorMin = info.anchorMax = new Vector2(0, 0); info.pivot = new Vector2(0, 1);
            info.anchoredPosition = new Vector2(0, -20f);       // just under the frame's bottom edge
            info.sizeDelta = new Vector2(W, 200f);
            UiParts.Panel(info);
            RoundBackdrop.Add(info, 0f);
            infoTitle = UiParts.Title(info, "", 32f, 36f);
            infoBody = UiUtil.NewText("Body", info, 15, Theme.Text, TextAnchor.UpperLeft, Vector2.zero, true);
            var b = infoBody.rectTransform;
            b.anchorMin = Vector2.zero; b.anchorMax = Vector2.one;
            b.offsetMin = new Vector2(36f, 36f); b.offsetMax = new Vector2(-36f, -80f);
        }

        protected override void ApplyTheme() { }

        protected override void Tick()
        {
            SyncRows();
            SyncButtons();

            // mirror vanilla's own idea of what's shown
            tOpen.gameObject.SetActive(F.m_openServerToggle != null && F.m_openServerToggle.gameObject.activeInHierarchy);
            tPublic.gameObject.SetActive(F.m_publicServerToggle != null && F.m_publicServerToggle.gameObject.activeInHierarchy);
            tCross.gameObject.SetActive(F.m_crossplayServerToggle != null && F.m_crossplayServerToggle.gameObject.activeInHierarchy);
            var pwReal = F.m_serverPassword;
            password.gameObject.SetActive(pwReal != null && pwReal.gameObject.activeInHierarchy);
            // Skip this while the kit field has focus so typing is not overwritten. Without
            // notify, so the listener does not write the same text back to vanilla.
            if (pwReal != null && !password.isFocused && password.text != pwReal.text) password.SetTextWithoutNotify(pwReal.text);
            pwError.text = F.m_passwordError != null && F.m_passwordError.gameObject.activeInHierarchy ? Strip(F.m_passwordError.text) : "";

            // the info plate shows vanilla's own info text, sampled live, so it's always exactly what vanilla
            // would show, never a guess.
            var src = F.m_worldSourceInfoPanel;
            bool has = src != null && src.activeInHierarchy;
            info.gameObject.SetActive(has);
            if (has && src != null)
            {
                // With two or more non-empty texts, the first is the title and the second the
                // body. With one, it becomes the body under "Note". With none, the body is empty.
                var shown = src.GetComponentsInChildren<TMP_Text>(false).Where(t => !string.IsNullOrEmpty(t.text)).ToList();
                infoTitle.text = shown.Count > 1 ? Strip(shown[0].text) : "Note";
                infoBody.text = Strip(shown.Count > 1 ? shown[1].text : shown.Count == 1 ? shown[0].text : "");
                // grow the plate to what the body needs (wrapped at the body's 708px width)
                float bodyH = infoBody.GetPreferredValues(infoBody.text, 708f, 0f).y;
                // Height is the 80px top inset, plus the body, plus the 36px bottom inset. A 120px
                // body gives a 236px plate.
                info.sizeDelta = new Vector2(W, 80f + bodyH + 36f);
            }
        }

        // ---- the live data ----

        private void SyncRows()
        {
            // Rows are pooled and never destroyed. Spare rows are only deactivated.
            elems.Clear();
            if (F.m_worldListRoot != null)
                foreach (Transform t in F.m_worldListRoot)
                    if (t.gameObject.activeSelf && t.GetComponent<Button>() != null) elems.Add(t);
            while (rows.Count < elems.Count) rows.Add(WorldRow.Create(listContent, rows.Count));
            for (int i = 0; i < rows.Count; i++)
            {
                bool on = i < elems.Count;
                // Toggle only on change, so the pool is not re-activated every tick.
                if (rows[i].gameObject.activeSelf != on) rows[i].gameObject.SetActive(on);
                if (!on) continue;
                var t = elems[i];
                var name = Text(t, "name");
                var seed = Text(t, "seed");
                var sel = t.Find("selected");
                rows[i].Show(t.GetComponent<Button>(), name, seed, sel != null && sel.gameObject.activeSelf);
                ((RectTransform)rows[i].transform).anchoredPosition = new Vector2(0, -8f - i * RowH);
            }
            // Row i sits at -8 - 40i, so this leaves 8px of padding above and below. Three worlds
            // give a 136px content height.
            listContent.sizeDelta = new Vector2(0, elems.Count * RowH + 16f);
        }

        private static string Text(Transform t, string child)
        {
            var c = t.Find(child);
            var tx = c != null ? c.GetComponent<TMP_Text>() : null;
            return tx != null ? Strip(tx.text) : "";
        }

        /// <summary>
        /// The labelled action buttons vanilla shows on the start panel, mirrored as kit buttons: rebuilt whenever
        /// the set changes, relabelled every tick.
        /// </summary>
        private void SyncButtons()
        {
            scan.Clear();
            foreach (var b in F.m_startGamePanel.GetComponentsInChildren<Button>(false))
            {
                if (!b.gameObject.activeInHierarchy) continue;
                if (b.transform.IsChildOf(F.m_worldListRoot)) continue;      // the world tiles are elems
                if (IsTab(b)) continue;                                      // the tabs are ours
                if (b.GetComponentInChildren<TMP_Text>(true) == null) continue;   // unlabelled buttons
                if (F.m_worldSourceInfoPanel != null && b.transform.IsChildOf(F.m_worldSourceInfoPanel.transform)) continue;
                // the advanced-settings panel's buttons stay with it
                var opts = Options;
                if (opts != null && b.transform.IsChildOf(opts.transform)) continue;
                scan.Add(b);
            }
            // Compare by identity and order. Kit buttons are only recreated when vanilla's visible
            // set changes, and are just relabelled otherwise.
            bool same = scan.Count == buttons.Count;
            for (int i = 0; same && i < scan.Count; i++) same = scan[i] == buttons[i].real;
            if (!same) RebuildButtons();

            foreach (var (real, kit) in buttons)
            {
                var txt = real.GetComponentInChildren<TMP_Text>(true);
                if (txt != null) kit.SetText(Strip(txt.text));
            }
        }

        private void RebuildButtons()
        {
            // Kit buttons already destroyed with their parent test false and are skipped.
            foreach (var (_, kit) in buttons) if (kit) Destroy(kit.gameObject);
            buttons.Clear();

            var start = F.m_worldStart;
            // The first button whose name contains "back" becomes the back button. If there is
            // none, every button other than start goes into the middle row.
            var back = scan.FirstOrDefault(b => b.name.ToLowerInvariant().Contains("back"));
            var middle = scan.Where(b => b != start && b != back).ToList();
            float left = 36f, mid = W - 72f;
            // Middle buttons share 708px with 10px gaps, each at most 170px. Three buttons would
            // get 229 each, so they are capped at 170. Five get (708 - 40) / 5 = 133.6.
            float mw = middle.Count > 0 ? Mathf.Min(170f, (mid - (middle.Count - 1) * 10f) / middle.Count) : 0f;
            for (int i = 0; i < middle.Count; i++)
                Add(middle[i], new Vector2(0, 0), new Vector2(left + i * (mw + 10f), 148f), new Vector2(mw, BtnH));
            if (back != null) Add(back, new Vector2(0, 0), new Vector2(36f, 36f), new Vector2(170f, BtnH));
            // Start is placed only if vanilla currently shows it with a label.
            if (start != null && scan.Contains(start))
                Add(start, new Vector2(1, 0), new Vector2(-36f, 36f), new Vector2(230f, BtnH));
        }

        private void Add(Button vb, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var txt = vb.GetComponentInChildren<TMP_Text>(true);
            var kit = RuneButton.Create(frame, Strip(txt != null ? txt.text : vb.name), size,
                () => { if (vb != null && vb.interactable) vb.onClick.Invoke(); }, false);
            kit.Interactable = () => vb != null && vb.interactable;
            UiParts.Place(kit.transform, anchor, pos, size);
            buttons.Add((vb, kit));
        }

        private bool IsTab(Button b)
        {
            // joinTab is cached on the first call, which SyncButtons makes every tick. Until then
            // PressTab does nothing.
            if (joinTab == null)
                joinTab = F.m_startGamePanel.GetComponentsInChildren<Button>(true).FirstOrDefault(x => x.name == "Join");
            // Any button sharing the Join button's parent is a tab, the Start tab included.
            return joinTab != null && b.transform.parent == joinTab.transform.parent;
        }

        private void PressTab(bool join)
        {
            if (joinTab == null) return;
            foreach (var b in joinTab.transform.parent.GetComponentsInChildren<Button>(true))
                if ((b == joinTab) == join && b.interactable) { b.onClick.Invoke(); return; }
        }

        /// <summary>The ruled underline Clean gives every entry field; other styles draw none.</summary>
        public static void CleanUnderline(RectTransform field)
        {
            if (!UiStyle.Clean) return;
            // The underline uses the Rest colour at 45% alpha, 1.5px tall, sitting 1px above the
            // field's bottom edge.
            var u = UiUtil.NewImage("Underline", field, new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.45f)).rectTransform;
            u.anchorMin = new Vector2(0, 0); u.anchorMax = new Vector2(1, 0);
            u.sizeDelta = new Vector2(0, 1.5f);
            u.anchoredPosition = new Vector2(0, 1f);
        }

        /// <summary>A real input over a kit well; what is typed is written through to vanilla's password field.</summary>
        private TMP_InputField MakePassword(RectTransform parent)
        {
            var field = UiUtil.NewRect("Password", parent);
            var img = field.gameObject.AddComponent<Image>();
            UiUtil.Look(img, KitDraw.Look.Slot, Theme.FieldSprite);
            img.raycastTarget = true;
            CleanUnderline(field);

            var area = UiUtil.NewRect("Text Area", field);
            UiUtil.Stretch(area, 0f);
            area.offsetMin = new Vector2(12f, 4f); area.offsetMax = new Vector2(-12f, -4f);
            area.gameObject.AddComponent<RectMask2D>();

            var text = UiUtil.NewText("Text", area, 15, Theme.Text, TextAnchor.MiddleLeft, Vector2.zero, true);
            UiUtil.Stretch(text.rectTransform, 0f);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            var ph = UiUtil.NewText("Placeholder", area, 15, Theme.Muted, TextAnchor.MiddleLeft, Vector2.zero, true);
            UiUtil.Stretch(ph.rectTransform, 0f);
            ph.text = "Server password"; ph.fontStyle = FontStyles.Italic;

            var f = field.gameObject.AddComponent<TMP_InputField>();
            f.textViewport = area; f.textComponent = text; f.placeholder = ph; f.targetGraphic = img;
            if (Fonts.Ready) f.fontAsset = Fonts.Body;
            f.pointSize = 15f; f.caretColor = Theme.Accent;
            f.selectionColor = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.35f);
            f.onValueChanged.AddListener(v =>
            {
                var real = F != null ? F.m_serverPassword : null;
                // The compare stops an echo of the same value from refiring vanilla's change
                // handlers.
                if (real != null && real.text != v) real.text = v;   // the real one stays the source of truth
            });
            UiUtil.ShowCaret(f, f.caretColor);
            return f;
        }

        /// <summary>
        /// The non-greedy match removes each rich-text tag on its own. "&lt;b&gt;Hi&lt;/b&gt; "
        /// becomes "Hi".
        /// </summary>
        private static string Strip(string s) => string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();

        /// <summary>Hides the vanilla start panel while this screen, or a screen opened over it, is up, and
        /// dresses vanilla's create-world panel while our New World screen uses it.</summary>
        protected override void HideVanilla(bool on)
        {
            var f = F;
            // Screens opened over this one keep the vanilla panel hidden even when this screen
            // itself is not shown.
            on = on || (Plugin.Enabled.Value && (OptionsOpen || JoinGameHud.Active || NewWorldHud.Open));
            if (RemoveDialogOpen && f != null)
            {
                // Vanilla's remove-dialog sits over this screen: lift it out of the hidden group so it stays
                // visible and usable.
                on = Plugin.Enabled.Value;
                var dialog = f.m_removeWorldDialog;
                var dcg = dialog.GetComponent<CanvasGroup>() ?? dialog.AddComponent<CanvasGroup>();
                dcg.ignoreParentGroups = true;
                dcg.alpha = 1f; dcg.interactable = true; dcg.blocksRaycasts = true;
            }
            if (on && f != null)
            {
                VanillaHider.Hide("Vanilla world select",
                    () => f.m_startGamePanel != null ? f.m_startGamePanel.transform as RectTransform : null);
                VanillaHider.Hide("Vanilla world info",
                    () => f.m_worldSourceInfoPanel != null ? f.m_worldSourceInfoPanel.transform as RectTransform : null);
            }
            else
            {
                VanillaHider.Restore("Vanilla world select");
                VanillaHider.Restore("Vanilla world info");
            }

            // Vanilla's createworld panel is the New World screen itself: while it's open it escapes the hidden
            // parent groups and, under the Clean style, gets our plate behind it.
            var panel = f != null ? f.m_createWorldPanel : null;
            if (panel != null && NewWorldHud.Worldhalla)
            {
                var own = panel.GetComponent<CanvasGroup>() ?? panel.AddComponent<CanvasGroup>();
                bool dress = on && NewWorldHud.Open;
                // Write only on change, to avoid touching the CanvasGroup every tick.
                if (own.ignoreParentGroups != dress) own.ignoreParentGroups = dress;
                if (dress) { own.alpha = 1f; own.interactable = true; own.blocksRaycasts = true; }
                // The plate goes on only under the Clean style. Otherwise it and any wells are
                // removed.
                DressCreate(panel.transform as RectTransform, dress && UiStyle.Clean);
            }
        }

        // ---- vanilla's createworld panel as our New World screen ----

        private static readonly List<Graphic> graphics = new List<Graphic>();
        private static readonly List<TMP_InputField> inputs = new List<TMP_InputField>();
        private static readonly Vector3[] wc = new Vector3[4];

        /// <summary>
        /// Fits a kit plate behind the painted footprint of the panel (with a 28px margin a side), rebuilt only
        /// when that footprint moves or resizes, and hands the panel's fields and buttons to the skins.
        /// </summary>
        private static void DressCreate(RectTransform panel, bool on)
        {
            if (panel == null) return;
            var plate = panel.Find("rhui_plate") as RectTransform;
            if (!on)
            {
                if (plate != null) Destroy(plate.gameObject);
                // Wells can sit at any depth under the panel, so search the whole tree, inactive
                // parts included.
                foreach (var t in panel.GetComponentsInChildren<Transform>(true))
                    if (t != null && t.name == "rhui_well") Destroy(t.gameObject);
                // Forget runs only when a plate existed, so it fires once per undress and not on
                // every tick.
                if (plate != null) ModWindowSkins.Forget();
                return;
            }

            var canvas = panel.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var root = (RectTransform)canvas.rootCanvas.transform;
            // These are world units, to match GetWorldCorners below.
            float canvasW = root.rect.width * root.lossyScale.x;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            graphics.Clear();
            panel.GetComponentsInChildren(false, graphics);
            foreach (var g in graphics)
            {
                if (!g.enabled || g.color.a < 0.02f) continue;
                // Skip the plate and the wells. If they were measured, each rebuild would fit
                // around the last plate and grow by another 56px a time.
                if (IsOursUnder(g.transform, panel)) continue;
                g.rectTransform.GetWorldCorners(wc);
                // Width is compared in world units, like canvasW. On a 1920-wide canvas, anything
                // wider than 1536 is left out of the footprint.
                if (wc[2].x - wc[0].x > canvasW * 0.8f) continue;   // full-canvas scrims/dims cover the screen
                for (int i = 0; i < 4; i++)
                {
                    Vector2 p = panel.InverseTransformPoint(wc[i]);   // straight to panel space
                    minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                    minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
                }
            }
            // Nothing passed the filters, so there is no footprint. Any existing plate is left as
            // it is.
            if (minX > maxX) return;
            // Adds the 28px margin on each side. A 400x300 footprint gives a 456x356 plate.
            var size = new Vector2(Mathf.Round((maxX - minX) + 56f), Mathf.Round((maxY - minY) + 56f));
            var center = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
            // The plate is centre-anchored, so its anchoredPosition is measured from the panel
            // rect's centre, not from the panel's pivot.
            var pos = center - panel.rect.center;

            // Rebuild only when the size or position has moved by more than 2px, since
            // sqrMagnitude 4 is 2 squared. Recreating the plate every tick would churn objects and
            // restart the skins.
            if (plate == null || (plate.sizeDelta - size).sqrMagnitude > 4f || (plate.anchoredPosition - pos).sqrMagnitude > 4f)
            {
                if (plate != null) Destroy(plate.gameObject);
                plate = UiUtil.NewRect("rhui_plate", panel);
                plate.anchorMin = plate.anchorMax = plate.pivot = new Vector2(.5f, .5f);
                plate.sizeDelta = size;
                plate.anchoredPosition = pos;
                plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;   // stay our rect whatever the vanilla layout does
                WindowB.Build(plate, size, false, 0f);
                foreach (var img in plate.GetComponentsInChildren<Image>()) img.raycastTarget = false;  // the panel's own buttons stay live
            }
            // first sibling, so the vanilla content renders over the plate; only re-indexed when needed
            if (plate.GetSiblingIndex() != 0) plate.SetAsFirstSibling();
            ModWindowSkins.Fields(panel);
            ModWindowSkins.Buttons(panel);
        }

        private static bool IsOursUnder(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
                if (t.name.StartsWith("rhui_")) return true;
            return false;
        }
    }
}
