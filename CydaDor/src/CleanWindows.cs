using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // The clean window's name band: one line of muted heading parts with diamond dividers.
    // When the room runs out the parts shrink together, and only the last part ellipsizes if
    // even that can't fit. Set() relayouts only when the text actually changed.
    public class HeaderLine : MonoBehaviour
    {
        private readonly List<TMP_Text> parts = new List<TMP_Text>();
        private readonly List<Image> dias = new List<Image>();
        private RectTransform rt;
        private string[] last;
        private float size = 12f;
        private float room = float.MaxValue;
        private bool laid;

        public static HeaderLine Create(RectTransform parent, float width, float fontSize = 12f,
            float bar = -1f, float barH = 30f)
        {
            RectTransform strip = UiUtil.NewRect("Header", parent);
            strip.sizeDelta = new Vector2(width, 20f);
            // A negative bar spans the whole strip width, and zero adds no bar at all.
            if (bar != 0) PovTheme.AddHeaderBar(strip, bar < 0f ? width : bar, barH);
            var h = strip.gameObject.AddComponent<HeaderLine>();
            h.rt = strip;
            h.size = fontSize;
            // Text width, measured on the row the bar frames (its inset ends are never text).
            h.room = bar > 0f ? bar - 56f : width - (bar < 0f ? 56f : 0f);
            return h;
        }

        private void OnEnable()
        {
            // A reopened window keeps its text: re-lay once, after which the equal-string
            // compare returns early again.
            if (last != null)
            {
                laid = false;
                Set(last);
            }
        }

        public void Set(params string[] texts)
        {
            // The early return needs an earlier laid pass with the same count and the same
            // strings; anything else relays.
            if (laid && last != null && last.Length == texts.Length)
            {
                bool same = true;
                for (int i = 0; i < texts.Length && same; i++) same = last[i] == texts[i];
                if (same) return;
            }
            last = (string[])texts.Clone();
            // A Set made while inactive stays unlaid, so OnEnable lays it again.
            laid = isActiveAndEnabled;
            // Parts and diamonds grow in pairs and are never removed; spare parts are only hidden
            // below.
            while (parts.Count < texts.Length)
            {
                var t = UiUtil.NewText("Part", rt, Mathf.RoundToInt(size), UiStyle.Rest,
                    TextAnchor.MiddleLeft, new Vector2(10f, 20f));
                var prt = t.rectTransform;
                prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
                prt.pivot = new Vector2(0f, 0.5f);
                t.characterSpacing = 6f;
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.alignment = TextAlignmentOptions.MidlineLeft;
                parts.Add(t);
                Image d = UiUtil.NewImage("Diamond", rt, ShapeArt.GoldBottom);
                d.raycastTarget = false;
                RectTransform drt = d.rectTransform;
                drt.pivot = new Vector2(0.5f, 0.5f);
                drt.anchorMin = drt.anchorMax = new Vector2(0.5f, 0.5f);
                drt.sizeDelta = new Vector2(5f, 5f);
                drt.localRotation = Quaternion.Euler(0f, 0f, 45f);
                dias.Add(d);
            }
            // Starting at -28 counts one 28-unit gap per divider, not per part. Example: parts 100
            // and 60 wide give 100 + 28 + 60 = 188.
            float total = -28f;
            for (int i = 0; i < parts.Count; i++)
            {
                bool on = i < texts.Length && !string.IsNullOrEmpty(texts[i]);
                parts[i].gameObject.SetActive(on);
                // Every diamond is hidden first; placement turns on only those that fall between
                // two visible parts.
                dias[i].gameObject.SetActive(false);
                if (!on) continue;
                string up = texts[i].ToUpperInvariant();
                if (parts[i].text != up) parts[i].text = up;
                if (Fonts.Ready && Fonts.Heading != null && parts[i].font != Fonts.Heading)
                    parts[i].font = Fonts.Heading;
                if (!Mathf.Approximately(parts[i].fontSize, size)) parts[i].fontSize = size;
                // Too wide a band first shrinks the font of every part; only when even that
                // can't reach does the last part ellipsize.
                parts[i].overflowMode = TextOverflowModes.Overflow;
                total += Width(parts[i]) + 28f;
            }
            float overflow = 0f;
            if (total > room)
            {
                // The floor of 8 / size keeps the font at 8 or above. Example: size 12, room 150,
                // total 300 gives max(0.667, 0.5), so font 8.
                float squeeze = Mathf.Max(8f / size, room / total);
                total = -28f;
                for (int i = 0; i < parts.Count; i++)
                {
                    if (!parts[i].gameObject.activeSelf) continue;
                    // Rounds down to half a point, so 12 × 0.8 = 9.6 becomes 9.5.
                    parts[i].fontSize = Mathf.Floor(size * squeeze * 2f) / 2f;
                    total += Width(parts[i]) + 28f;
                }
                // The 28-unit gaps don't shrink with the font, so the band can still be too wide
                // after squeezing.
                if (total > room)
                {
                    overflow = total - room;
                    total = room;
                }
            }
            // Parts pivot on their left edge, so starting at -total / 2 centres the whole band on
            // the strip's middle.
            float x = -total / 2f;
            bool first = true;
            for (int i = 0; i < parts.Count; i++)
            {
                if (!parts[i].gameObject.activeSelf) continue;
                if (!first)
                {
                    dias[i].gameObject.SetActive(true);
                    // The diamond sits in the middle of the 28-unit gap.
                    dias[i].rectTransform.anchoredPosition = new Vector2(x + 14f, 0f);
                    x += 28f;
                }
                float w = Width(parts[i]);
                // True only when no later part is visible.
                bool last = true;
                for (int j = i + 1; j < parts.Count; j++)
                    if (parts[j].gameObject.activeSelf) last = false;
                // Only the last part gives up the remaining overflow, as an ellipsis.
                if (last && overflow > 0f)
                {
                    // The ellipsized part never drops below 20 wide.
                    w = Mathf.Max(20f, w - overflow);
                    parts[i].overflowMode = TextOverflowModes.Ellipsis;
                }
                RectTransform prt = parts[i].rectTransform;
                prt.sizeDelta = new Vector2(w + 2f, 20f);
                prt.anchoredPosition = new Vector2(x, 0f);
                x += w;
                first = false;
            }
        }

        // The part's preferred width, measured afresh on its current text and font size.
        private static float Width(TMP_Text t)
        {
            try
            {
                // Takes the larger of the two measures; if measuring throws, preferredWidth alone
                // is used.
                return Mathf.Max(t.GetPreferredValues(t.text).x, t.preferredWidth);
            }
            catch { return t.preferredWidth; }
        }

        // The laid parts, by index.
        public TMP_Text Part(int i)
        {
            // Returns null past the end.
            return i < parts.Count ? parts[i] : null;
        }
    }

    // Clean-stone inventory windows: a content-sized plate shown while the inventory is open,
    // and kept through the closing slide.
    public abstract class CleanWindow : UiElement
    {
        protected RectTransform Frame;
        // Once open, the window keeps showing while the inventory slides closed.
        private bool openNow;
        private bool wasOpen;

        protected override bool ShouldShow
        {
            get
            {
                openNow = InventoryOurs && UiStyle.CleanHud && InventoryGui.instance != null
                          && InventoryGui.IsVisible() && Player.m_localPlayer != null
                          && !UiStyle.VanillaPopup && Extra;
                if (openNow) { wasOpen = true; return true; }
                // After the inventory closes, the window stays while the slide runs and a player
                // exists. wasOpen clears once the slide ends.
                if (wasOpen && InvSlide.Closing && Player.m_localPlayer != null) return true;
                wasOpen = false;
                return false;
            }
        }

        // Frozen while closing.
        protected override bool Frozen { get { return !openNow; } }

        // Follows the inventory's slide within the parent.
        protected override Vector2 SlideOffset
        {
            get { return InvSlide.Offset((RectTransform)Rect.parent); }
        }

        protected virtual bool Extra { get { return true; } }
        protected virtual bool InventoryOurs { get { return Plugin.OwnInventory; } }

        protected bool KeepVanillaHidden
        {
            get { return Plugin.Enabled.Value && Enabled.Value && Plugin.OwnInventory && UiStyle.CleanHud; }
        }

        // Clean inventory skins stay plain.
        protected override void ApplyTheme() { }

        // Destroying the whole frame takes every button and label with it, so a rebuilt window
        // never carries two copies of either.
        protected void MakeFrame(Vector2 size)
        {
            // The old frame goes first, so only one frame is ever under Rect.
            if (Frame != null) Destroy(Frame.gameObject);
            Rect.sizeDelta = size;
            Frame = UiUtil.NewRect("Frame", Rect);
            UiUtil.Stretch(Frame, 0f);
            WindowB.Build(Frame, size, false);
            WordDividers.Ensure(Frame);
        }

        // Top-left anchored placement, y growing downward.
        protected static void Place(Transform t, float x, float y, float w, float h)
        {
            var r = (RectTransform)t;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x, -y);
        }

        // Strips inline markup from interface words.
        protected static string Strip(string s)
        {
            // The non-greedy pattern removes each tag on its own, so "<b>Chest</b> " becomes
            // "Chest".
            return string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();
        }

        // The shared clean-stone word button in the heading style.
        protected static RuneButton Word(RectTransform parent, string text, System.Action click,
            float w = 120f, float size = 15f)
        {
            // Force is raised only while the button is created; finally undoes it even when Create
            // throws.
            UiStyle.Force++;
            try
            {
                RuneButton b = RuneButton.Create(parent, text, new Vector2(w, 30f), click, false);
                b.SetHeading();
                b.SetFontSize(size);
                return b;
            }
            finally { UiStyle.Force--; }
        }
    }

    // One chest panel shared by every container the player uses: take-all, stack and sort
    // along the top, the container's grid below.
    public class ChestPanel : CleanWindow
    {
        /// <summary>
        /// S is the slot size, G the column gap and RG the row gap. RG also serves as the header
        /// font size.
        /// </summary>
        private const float S = 52f, G = 6f, RG = 12f;
        /// <summary>
        /// -1 never equals a real width, so Tick's size check rebuilds on the next tick.
        /// </summary>
        private int w = -1, h = -1;
        private bool laidPov;
        // The backpack dock can be folded down to its button row.
        private HeaderLine header;
        private Inventory builtFor;
        private bool builtFolded;
        private const string DockPref = "COAH_BackpackDockHidden";
        // A vault panel hosted inside this plate instead of the grid.
        private RectTransform vaultBuilt;
        private RectTransform vaultArea;
        private float vaultScale;
        // Clip line in vault-panel coordinates.
        private float vaultClip;

        public override bool HasPartner { get { return true; } }
        public override string Title { get { return "Chest panel"; } }
        protected override bool Extra { get { return InvBridge.ContainerOpen; } }
        private float P { get { return laidPov ? 34f : 24f; } }
        private float Top { get { return laidPov ? 100f : 62f; } }
        private float BottomPad { get { return laidPov ? 36f : 26f; } }
        private float MinW { get { return laidPov ? 460f : 420f; } }
        private float ButtonY { get { return laidPov ? 54f : 34f; } }
        private float ButtonH { get { return laidPov ? 32f : 26f; } }

        private void AddHeader(float W)
        {
            header = HeaderLine.Create(Frame, W - 2f * P, RG, -1f, laidPov ? 30f : 22f);
            var hrt = (RectTransform)header.transform;
            hrt.pivot = new Vector2(0.5f, 1f);
            hrt.anchorMin = hrt.anchorMax = new Vector2(0.5f, 1f);
            hrt.anchoredPosition = new Vector2(0f, laidPov ? -22f : -16f);
        }

        private void AddTake()
        {
            float tw = laidPov ? 124f : 100f;
            Place(CleanWindow.Word(Frame, "Take all", InvBridge.TakeAll, tw, laidPov ? 14f : 13f).transform,
                laidPov ? P : P - 10f, ButtonY, tw, ButtonH);
        }

        // The right-hand corner button.
        private void AddRight(string text, System.Action click, float W)
        {
            float rw = laidPov ? 108f : 80f;
            Place(CleanWindow.Word(Frame, text, click, rw, laidPov ? 14f : 13f).transform,
                laidPov ? W - P - rw : W - P - 70f, ButtonY, rw, ButtonH);
        }

        protected override void Build()
        {
            // Nothing to show until the first container arrives; Tick's size check rebuilds.
            w = h = -1;
        }

        private static bool IsCoahDock()
        {
            var c = InvBridge.CurrentContainer;
            // The backpack dock is recognised only by its container's name prefix.
            return c != null && c.name.StartsWith("COAH_BackpackProxy");
        }

        // PlayerPrefs persists the folded state across restarts.
        private static bool DockFolded
        {
            get
            {
                // A failed read counts as unfolded.
                try { return PlayerPrefs.GetInt(DockPref, 0) == 1; }
                catch { return false; }
            }
            set
            {
                try { PlayerPrefs.SetInt(DockPref, value ? 1 : 0); PlayerPrefs.Save(); }
                catch (Exception x) { RhSafe.Swallowed(x, "CydaDor\\Inventory\\CleanWindows.cs", 210, "DockFolded"); }
            }
        }

        // Every geometry change rebuilds the frame and grid from scratch. Only called from Tick
        // when the container or its size changed.
        private void Rebuild(Inventory inv)
        {
            w = inv.GetWidth();
            h = inv.GetHeight();
            builtFor = inv;
            // The theme is captured at build time; Tick rebuilds when PovTheme.Active no longer
            // matches.
            laidPov = PovTheme.Active;
            bool dock = IsCoahDock();
            builtFolded = dock && DockFolded;
            // Example: an 8 × 4 container gives gridW 8·52 + 7·6 = 458 and gridH 4·52 + 3·12 =
            // 244. The plain plate is then max(458 + 48, 420) = 506 wide and 62 + 244 + 26 = 332
            // tall.
            float gridW = w * S + (w - 1) * G;
            float gridH = h * S + (h - 1) * RG;
            float W = Mathf.Max(gridW + 2f * P, MinW);
            // A folded dock keeps only the button row: 34 + 26 + 6 = 66 tall plain, 54 + 32 + 22 =
            // 108 themed.
            float H = builtFolded ? ButtonY + ButtonH + (laidPov ? 22f : 6f) : Top + gridH + BottomPad;
            MakeFrame(new Vector2(W, H));
            AddHeader(W);
            if (dock)
            {
                AddRight(builtFolded ? "Show" : "Hide", delegate
                {
                    DockFolded = !DockFolded;
                    w = -1;   // force the size-check rebuild
                }, W);
                // Folded, the plate holds just the header and the toggle.
                if (builtFolded) return;
                AddTake();
                BuildGrid(W, gridW);
                return;
            }
            AddTake();
            AddRight("Stack", InvBridge.StackAll, W);
            AddSort(W);
            BuildGrid(W, gridW);
        }

        // The middle of the top action row, shown only when a chest sort is available.
        private void AddSort(float W)
        {
            if (!InvActions.ChestSortAvailable) return;
            float sw = laidPov ? 92f : 74f;
            Place(CleanWindow.Word(Frame, "Sort", InvActions.SortChest, sw, laidPov ? 14f : 13f).transform,
                (W - sw) / 2f, ButtonY, sw, ButtonH);
        }

        private void BuildGrid(float W, float gridW)
        {
            float startX = (W - gridW) / 2f;
            // Slots read the container grid through this delegate each time they ask, not once at
            // build.
            Func<InventoryGrid> grid = delegate { return InvBridge.ContainerGrid; };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    Place(RuneSlot.Create(Frame, grid, new Vector2i(x, y),
                        w == 1 ? 2 : (x == 0 ? -1 : (x == w - 1 ? 1 : 0))).transform,
                        startX + x * (S + G), Top + y * (S + RG), S, S);
        }

        // Hosts a vault panel inside the clean-stone plate: the plate is sized from the vault's
        // laid children, and the vault itself is scaled and clipped into the area below the
        // button row.
        private void ShowVault(RectTransform vault, InventoryGui gui)
        {
            if (vault != vaultBuilt || laidPov != PovTheme.Active)
            {
                vaultBuilt = vault;
                laidPov = PovTheme.Active;
                // One scale for the whole vault, matched to the grid's cell step.
                vaultScale = 58f / Mathf.Max(1f, gui.ContainerGrid.m_elementSpace);
                // Bounds of the vault's active children in its own space.
                float top = float.MinValue, bottom = float.MaxValue, left = float.MaxValue, right = float.MinValue;
                var corners = new Vector3[4];
                foreach (Transform t in vault)
                {
                    var c = t as RectTransform;
                    // Inactive children don't count toward the bounds.
                    if (c == null || !t.gameObject.activeSelf) continue;
                    c.GetWorldCorners(corners);
                    Vector3 bl = vault.InverseTransformPoint(corners[0]);
                    Vector3 tr = vault.InverseTransformPoint(corners[2]);
                    top = Mathf.Max(top, tr.y);
                    bottom = Mathf.Min(bottom, bl.y);
                    left = Mathf.Min(left, bl.x);
                    right = Mathf.Max(right, tr.x);
                }
                // The gap from the vault's top edge down to its topmost active child; the hosting
                // cuts above it.
                vaultClip = vault.rect.yMax - top;
                float vaultW = (right - left) * vaultScale;
                float vaultH = (top - bottom) * vaultScale;
                float W = Mathf.Max(vaultW + 2f * P, MinW);
                float H = Top + vaultH + BottomPad;
                MakeFrame(new Vector2(W, H));
                AddHeader(W);
                AddTake();
                AddRight("Stack", InvBridge.StackAll, W);
                vaultArea = UiUtil.NewRect("PoV runic chest", Frame);
                Place(vaultArea, 0f, Top, W, vaultH);
                w = -1;   // chest mode laid the grid: re-lay on return
            }
            // Hosting runs every tick, not only after a relayout.
            PovHosted.Host(vault, vaultArea, vaultScale, vaultClip);
            header.Set(gui.m_containerName != null && !string.IsNullOrEmpty(gui.m_containerName.text)
                ? Strip(gui.m_containerName.text) : "Chest", "");
        }

        protected override void Tick()
        {
            // A vault takes precedence over the grid.
            RectTransform vault = PovHosted.RuneVault(InventoryGui.instance);
            if (vault != null) { ShowVault(vault, InventoryGui.instance); return; }
            // Clearing vaultBuilt makes the next vault relay its plate.
            vaultBuilt = null;
            var grid = InvBridge.ContainerGrid;
            var inv = grid != null ? grid.GetInventory() : null;
            // With no container inventory the previous layout stays as it is.
            if (inv == null) return;
            if (inv != builtFor || inv.GetWidth() != w || inv.GetHeight() != h || laidPov != PovTheme.Active ||
                (IsCoahDock() && builtFolded != DockFolded))
                Rebuild(inv);
            CoahDock.HideLeftovers();
            InventoryGui gi = InventoryGui.instance;
            string container = gi.m_containerName != null && !string.IsNullOrEmpty(gi.m_containerName.text)
                ? Strip(gi.m_containerName.text) : "Chest";
            // Weight rounds up, so 12.1 shows as 13.
            header.Set(container, "Weight " + Mathf.CeilToInt(inv.GetTotalWeight()));
        }

        // Following its partner, the panel sits just below the first active player window's
        // bottom-left corner; otherwise it uses its configured position.
        protected override Vector2 CurrentPosition
        {
            get
            {
                // Only the configured position here gets MenuRoom added; the fallback below
                // returns Position.Value alone.
                if (!FollowsPartner) return Position.Value + MenuRoom;
                foreach (UiElement e in UiRoot.Elements)
                {
                    var win = e as PlayerWindow;
                    if (win == null || win.Rect == null || !win.isActiveAndEnabled) continue;
                    var parent = (RectTransform)Rect.parent;
                    Rect hr = win.Rect.rect;
                    Vector2 p = parent.InverseTransformPoint(win.Rect.TransformPoint(new Vector2(hr.xMin, hr.yMin)));
                    // Places the panel 16 below the partner's bottom-left corner, measured from
                    // the parent's top-left. The partner's applied slide is taken out.
                    return new Vector2(p.x, p.y - 16f) - new Vector2(parent.rect.xMin, parent.rect.yMax) - win.AppliedSlide;
                }
                return Position.Value;
            }
        }

        protected override void HideVanilla(bool on)
        {
            var gi = InventoryGui.instance;
            if ((on || KeepVanillaHidden) && gi != null)
            {
                // The lambdas read gi's fields when called, not when registered.
                VanillaHider.Hide("Vanilla chest panel", () => gi.m_container);
                VanillaHider.Park("Vanilla chest grid", () => gi.ContainerGrid != null ? gi.ContainerGrid.gameObject : null);
            }
            else
            {
                VanillaHider.Restore("Vanilla chest panel");
                VanillaHider.Unpark("Vanilla chest grid");
            }
            // The hosted vault is released only when the hiding is switched off, even if
            // KeepVanillaHidden keeps the game's panel hidden.
            if (!on && gi != null) PovHosted.Release(gi.m_container);
        }
    }
}
