using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// Dresses ImmersiveTrader's quest window, training window, quest tracker and dungeon clock in the
/// theme: themed panels and slots, rule art, and text mirrored into the theme's fonts.
public class ImmersiveTraderSkin : MonoBehaviour
{
    private static ImmersiveTraderSkin instance;

    /// <summary>
    /// Per-window state, dropped whole by Restore. Done maps an instance id to the rect size it was
    /// dressed at, or zero where size does not matter. Mirrors maps a hidden Text's id to its TMP
    /// mirror. Kept holds the ids whose originals are already recorded in Undo.
    /// </summary>
    private class Win
    {
        public Transform Root;
        public Kind Kind;
        public ThemeUndo Undo;
        public bool Ahead;
        public readonly Dictionary<int, Vector2> Done = new Dictionary<int, Vector2>();
        public readonly Dictionary<int, TMP_Text> Mirrors = new Dictionary<int, TMP_Text>();
        public readonly List<Text> Hidden = new List<Text>();
        public readonly List<(Image img, Material mat)> Mats = new List<(Image, Material)>();
        public readonly HashSet<int> Kept = new HashSet<int>();
    }
    private Win quest, training, tracker, clock;
    private enum Kind { Quest, Training, Hud }

    /// <summary>
    /// Shared scratch lists, cleared before each fill, so a pass must finish with one list before
    /// the next fill of the same list.
    /// </summary>
    private static readonly List<Image> buf = new List<Image>();
    private static readonly List<Text> tbuf = new List<Text>();
    private static readonly List<TMP_Text> mbuf = new List<TMP_Text>();
    private static readonly List<ScrollRect> srbuf = new List<ScrollRect>();
    private static readonly HashSet<string> failedOnce = new HashSet<string>();
    private int stamp = int.MinValue;
    private const float ScrollSpeed = 90f;
    private const float LvlSide = 4f;
    private const float LvlRim = 6f;
    private const float NameRight = 18f;
    private const float FrameTop = 20f;

    /// <summary>
    /// Keyed by instance id and shared by all windows. Undo actions remove their own entries, but a
    /// Text found with no fitter or layout group keeps its empty entry and is never looked at
    /// again.
    /// </summary>
    private static readonly Dictionary<int, (LayoutElement le, string text, float width)> measured = new Dictionary<int, (LayoutElement, string, float)>();
    private static readonly Dictionary<int, Vector2> lvlHome = new Dictionary<int, Vector2>();
    /// <summary>
    /// Every GetWorldCorners call overwrites this array, so copy out the corners you need before
    /// the next call.
    /// </summary>
    private static readonly Vector3[] fc = new Vector3[4];
    private static readonly Dictionary<int, Vector2> textHome = new Dictionary<int, Vector2>();
    private static readonly Dictionary<int, string> fitFor = new Dictionary<int, string>();

    /// <summary>
    /// There is only one store title, so its home position and size are static; titleKept is
    /// cleared by the undo that puts them back.
    /// </summary>
    private static Vector2 titleHome;
    private static float titleSize;
    private static bool titleKept;

    private static bool On => Plugin.Enabled.Value && PovTheme.Active && Pieces.ModWindows.Value
                              && CydaDor.ItMod.Loaded;
    public static bool HoldsQuest => instance != null && instance.quest != null;
    /// <summary>
    /// True as soon as the quest field is found while the skin is on, even before any window has
    /// been dressed.
    /// </summary>
    public static bool TakesQuest => HoldsQuest
        || (instance != null && On && looked && fQuest != null);
    private static bool looked;
    private static FieldInfo fQuest, fTraining, fHud, fClockCanvas;
    private static float nextLook;
    private static Transform clockCanvas;

    private void Awake() { instance = this; }

    private static void Look()
    {
        // Polls at most once a second until the trader is loaded. After that the lookup and the
        // clock patch happen exactly once.
        if (looked || Time.unscaledTime < nextLook) return;
        nextLook = Time.unscaledTime + 1f;
        if (!CydaDor.ItMod.Loaded) { return; }  // keep polling until the trader is loaded
        looked = true;
        fQuest = Field("ImmersiveTrader.Quests.QuestWindow", "root");
        fTraining = Field("HypnoCode.Dummy.TrainingWindow", "root");
        fHud = Field("ImmersiveTrader.Quests.QuestHud", "root");
        var tDng = ItMod.Type("HypnoCode.Dungeons.DungeonClock");
        fClockCanvas = tDng != null ? AccessTools.Field(tDng, "canvas") : null;
        var mBuild = tDng != null ? AccessTools.Method(tDng, "Build") : null;
        if (mBuild != null && fClockCanvas != null)
        {
            try
            {   // the clock builds its canvas on its own; catch it right then
                new Harmony("example.cydador.itclock").Patch(mBuild, postfix:
                    new HarmonyMethod(typeof(ImmersiveTraderSkin), nameof(AfterClockBuild)));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"ImmersiveTrader dungeon timer: {e.Message}"); }
        }
        if (fQuest == null)
            Plugin.Log.LogWarning("ImmersiveTrader: this version keeps its trader window elsewhere; it keeps its own look in the Path of Valheiman theme.");
    }

    private static FieldInfo Field(string type, string name)
    {
        var t = ItMod.Type(type);
        return t != null ? AccessTools.Field(t, name) : null;
    }

    private static GameObject Get(FieldInfo f)
    {
        if (f == null) return null;
        try { return f.GetValue(null) as GameObject; } catch (System.Exception e) { RhSafe.Swallowed(e); return null; }
    }

    /// Runs after the dungeon clock builds its canvas, so its text can be dressed like the tracker's.
    private static void AfterClockBuild(Component __instance, bool __result)
    {
        // The canvas is taken only when Build reports success; a failed build leaves the previous
        // canvas in place.
        try { if (__result && __instance != null) clockCanvas = (fClockCanvas.GetValue(__instance) as GameObject)?.transform; }
        catch (System.Exception e) { RhSafe.Swallowed(e); }
    }

    // ------------------------------------------------------------------ tracking

    private void LateUpdate()
    {
        // While off, every window is put back on every frame. Restore returns at once on a null
        // window, so an idle frame costs little.
        if (!On)
        {
            Restore(ref quest); Restore(ref training); Restore(ref tracker); Restore(ref clock);
            return;
        }
        Look();
        if (!looked) return;

        // new theme art: put everything back and dress it again
        if (stamp != PovTheme.ArtStamp)
        {
            // int.MinValue marks the first frame, when nothing has been dressed yet and there is
            // nothing to put back.
            if (stamp != int.MinValue) { Restore(ref quest); Restore(ref training); Restore(ref tracker); Restore(ref clock); }
            stamp = PovTheme.ArtStamp;
        }

        // Each window has its own try, so one throwing does not stop the others. Failed logs only
        // the first failure per window for the whole session.
        try { Track(ref quest, Get(fQuest), Kind.Quest, "it quest"); }
        catch (System.Exception e) { Failed("quest", e); }
        try { Track(ref training, Get(fTraining), Kind.Training, "it training"); }
        catch (System.Exception e) { Failed("training", e); }
        try { Track(ref tracker, Get(fHud), Kind.Hud, "it tracker"); }
        catch (System.Exception e) { Failed("tracker", e); }
        try { Track(ref clock, clockCanvas != null ? clockCanvas.gameObject : null, Kind.Hud, "it clock"); }
        catch (System.Exception e) { Failed("clock", e); }
    }

    private static void Failed(string what, System.Exception e)
    {
        if (failedOnce.Add(what)) Plugin.Log.LogWarning($"ImmersiveTrader skin ({what}): {e}");
    }

    private void Track(ref Win w, GameObject go, Kind kind, string perfName)
    {
        // A window whose root was destroyed or swapped is put back before anything else, so no
        // state carries over to a new root.
        if (w != null && (w.Root == null || go == null || w.Root != go.transform)) Restore(ref w);
        if (go == null) return;
        if (w == null)
        {
            if (kind == Kind.Quest) ModWindowSkins.Release(go.transform);  // the framework book may have it first
            w = new Win { Root = go.transform, Kind = kind, Undo = new ThemeUndo { Root = go.transform as RectTransform } };
        }
        // The first pass also walks inactive children, so pages not yet shown are dressed ahead.
        // After that only an active window is revisited, and only through its active children.
        if (!w.Ahead)
        {
            w.Ahead = true;
            using (Perf.Time(perfName + " ahead")) Pass(w, true);
        }
        else if (w.Root.gameObject.activeInHierarchy)
        {
            using (Perf.Time(perfName)) Pass(w, false);
        }
    }

    private void Pass(Win w, bool hidden)
    {
        if (w.Kind != Kind.Hud)
        {
            buf.Clear();
            w.Root.GetComponentsInChildren(hidden, buf);
            foreach (var img in buf)
            {
                if (img == null || img.name.StartsWith("rhui_")) continue;
                int id = img.GetInstanceID();
                var r = img.rectTransform.rect.size;
                // Skipped while the rect size moves by less than 1 unit. A resize re-dresses the
                // image so its size-fitted art is rebuilt.
                if (w.Done.TryGetValue(id, out var was) && (was - r).sqrMagnitude < 1f) continue;
                // A false result is not recorded, so the image is tried again next pass. A throw
                // is recorded, so a failing image is not retried every frame.
                try { if (Dress(w, img)) w.Done[id] = r; }
                catch (System.Exception e) { Plugin.Log.LogDebug($"ImmersiveTrader skin {img.name}: {e.Message}"); w.Done[id] = r; }
            }
        }

        if (w.Kind != Kind.Hud)
        {
            srbuf.Clear();
            w.Root.GetComponentsInChildren(hidden, srbuf);
            foreach (var sr in srbuf)
            {
                if (sr == null || w.Done.ContainsKey(sr.GetInstanceID())) continue;
                w.Done[sr.GetInstanceID()] = Vector2.zero;     // mouse-wheel step alone crawls in a list this long
                float was = sr.scrollSensitivity;
                // Raises the wheel step to three times its value, capped at ScrollSpeed, and never
                // lowers it. For example, 1 becomes 3, 35 becomes 90, and 100 stays 100.
                float now = Mathf.Max(was, Mathf.Min(was * 3f, ScrollSpeed));
                if (!Mathf.Approximately(was, now))
                {
                    var keep = sr;
                    w.Undo.Then(() => { if (keep != null) keep.scrollSensitivity = was; });
                    sr.scrollSensitivity = now;
                }
            }
        }

        if (w.Kind == Kind.Quest)
        {   // the store, when it sits inside this window: its list and its title
            try { ShopScroll(w); ShopTitle(w); } catch (System.Exception e) { RhSafe.Swallowed(e); }
        }

        // Until the fonts are ready, images and scrolling are still dressed, but text is left
        // alone.
        if (!Fonts.Ready) return;

        if (w.Kind == Kind.Training)
        {   // the training window's own TMP text: heading or body face, orange turns to the hover gold
            mbuf.Clear();
            w.Root.GetComponentsInChildren(hidden, mbuf);
            foreach (var t in mbuf)
            {
                if (t == null || t.name.StartsWith("rhui_")) continue;
                int id = t.GetInstanceID();
                if (w.Done.ContainsKey(id)) continue;
                w.Undo.Keep(t);
                var face = t.fontSize >= 40f || t.name == "title" || t.GetComponentInParent<Selectable>() != null
                    ? Fonts.Heading : Fonts.Body;
                if (face != null) t.font = face;
                if (Orange(t.color)) t.color = UiStyle.Hover;
                w.Done[id] = Vector2.zero;
            }
        }

        tbuf.Clear();
        w.Root.GetComponentsInChildren(hidden, tbuf);
        foreach (var t in tbuf)
        {
            if (t == null || t.name.StartsWith("rhui_")) continue;
            int id = t.GetInstanceID();
            // A mirror is made once per Text. It is made again only if it was destroyed.
            if (!w.Mirrors.TryGetValue(id, out var m) || m == null)
            {
                bool rune = (t.font != null && t.font.name.IndexOf("Norse", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            || t.GetComponentInParent<Selectable>() != null || t.fontSize >= 28;
                m = UiUtil.NewText("rhui_text", t.transform, t.fontSize, t.color, t.alignment,
                    Vector2.zero, rune);
                UiUtil.Stretch(m.rectTransform);
                m.raycastTarget = false;
                m.richText = t.supportRichText;
                w.Mirrors[id] = m;
                w.Hidden.Add(t);
            }
            // The 0.19 check stops the outline being set again on every pass. It waits until the
            // mirror has a shared material.
            if (w.Kind == Kind.Hud && m.outlineWidth < 0.19f && m.fontSharedMaterial != null)
            {
                try { m.outlineWidth = 0.2f; m.outlineColor = new Color32(0, 0, 0, 0xE6); }
                catch (System.Exception e) { RhSafe.Swallowed(e); }
            }
            Follow(t, m);             // size/wrap first, so the measure below is against the live text
            Measured(w, t, m);
        }
    }

    /// Where a fitter or a layout group sizes the hidden Text, a LayoutElement on it carries the
    /// mirror's preferred size instead, remeasured whenever the text or the width changes.
    private static void Measured(Win w, Text t, TMP_Text m)
    {
        int id = t.GetInstanceID();
        // Only a Text sized by its own ContentSizeFitter or by a parent LayoutGroup needs a
        // LayoutElement to carry the mirror's size.
        if (!measured.TryGetValue(id, out var d))
        {
            if (t.GetComponent<ContentSizeFitter>() == null
                && (t.transform.parent == null || t.transform.parent.GetComponent<LayoutGroup>() == null))
            { measured[id] = (null, null, 0); return; }
            var le = t.GetComponent<LayoutElement>();
            if (le == null)
            {
                le = t.gameObject.AddComponent<LayoutElement>();
                var made = le;
                w.Undo.Then(() => { if (made != null) Object.Destroy(made); measured.Remove(id); });
            }
            else
            {
                float pw = le.preferredWidth, ph = le.preferredHeight;
                var keepLe = le;
                w.Undo.Then(() => { if (keepLe != null) { keepLe.preferredWidth = pw; keepLe.preferredHeight = ph; } measured.Remove(id); });
            }
            // A null text and a -1 width guarantee that the first check below measures.
            d = (le, null, -1);
            measured[id] = d;
        }
        if (d.le == null) return;  // not laid out by anyone: nothing to measure
        float w1 = t.rectTransform.rect.width;
        if (d.text == m.text && Mathf.Abs(d.width - w1) < 0.5f) return;
        bool wrap = m.textWrappingMode != TextWrappingModes.NoWrap && w1 > 1f;
        // The wrap width is the rect less the mirror's left and right margins.
        var p = m.GetPreferredValues(m.text, wrap ? w1 - m.margin.x - m.margin.z : 0f, 0);
        // The result is rounded up to whole units, so 37.2 of text plus 3 of margin gives 41.
        float h = Mathf.Ceil(p.y + m.margin.y + m.margin.w);
        float wd = Mathf.Ceil(p.x + m.margin.x + m.margin.z);
        d.le.preferredHeight = h;
        // Width is set only for unwrapped text. Wrapped text takes its width from the layout and
        // gives back only its height.
        if (!wrap) d.le.preferredWidth = wd;
        measured[id] = (d.le, m.text, w1);
        var par = t.transform.parent as RectTransform;
        // The parent is rebuilt so that siblings reflow around the new size.
        LayoutRebuilder.MarkLayoutForRebuild(par != null ? par : t.rectTransform);
    }

    /// Keeps the mirror in step with its hidden Text: visibility, text, colour, wrapping and size.
    private static void Follow(Text t, TMP_Text m)
    {
        // This is checked on every pass, so a Text enabled again elsewhere is hidden again.
        if (t.enabled) t.enabled = false;
        if (m.gameObject.activeSelf != t.gameObject.activeSelf) m.gameObject.SetActive(t.gameObject.activeSelf);
        string want = t.text ?? "";
        if (m.text != want) m.text = want;
        // Only the hue is swapped for the hover gold; the Text's alpha is kept, so fades still
        // show.
        var c = Orange(t.color) || t.name == "PageName"
            ? new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, t.color.a) : t.color;
        if (m.color != c) m.color = c;

        // a single word (or the page name) is a title: it never wraps
        bool single = want.Trim().IndexOf(' ') < 0 && want.IndexOf('\n') < 0 || t.name == "PageName";
        var wrap = t.horizontalOverflow == HorizontalWrapMode.Wrap && !single
            ? TextWrappingModes.Normal
            : TextWrappingModes.NoWrap;
        if (m.textWrappingMode != wrap) m.textWrappingMode = wrap;
        // A box shorter than 0.9 of a line keeps the exact size. With font 20, a height of 17
        // falls below 18 and stays at 20.
        if (t.rectTransform.rect.height < t.fontSize * 0.9f)       // one line: size to fit the box
        {
            if (m.enableAutoSizing) m.enableAutoSizing = false;
            if (!Mathf.Approximately(m.fontSize, t.fontSize)) m.fontSize = t.fontSize;
        }
        else
        {
            if (!m.enableAutoSizing) m.enableAutoSizing = true;
            if (t.resizeTextForBestFit)
            {
                m.fontSizeMax = t.resizeTextMaxSize;
                // The minimum is clamped so it never exceeds the maximum.
                m.fontSizeMin = Mathf.Min(t.resizeTextMinSize, t.resizeTextMaxSize);
            }
            else
            {
                m.fontSizeMax = t.fontSize;
                // With font 24, the autosize floor is 18, or 12 for PageName.
                m.fontSizeMin = t.fontSize * (t.name == "PageName" ? 0.5f : 0.75f);
            }
        }
        if (m.overflowMode != TextOverflowModes.Overflow) m.overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>
    /// Orange means r above 0.9, g between 0.5 and 0.75, and b below 0.4. For example, (1, 0.63,
    /// 0.2) qualifies.
    /// </summary>
    private static bool Orange(Color c) => c.r > 0.9f && c.g > 0.5f && c.g < 0.75f && c.b < 0.4f;

    // ------------------------------------------------------------------ dressing pieces

    /// Dresses one Image of a window: the window panels, the store's pieces, reward slots, buttons,
    /// rules, frames, item backgrounds, page tabs, rows and level buttons.  Returns false where the
    /// piece must be looked at again on the next pass.
    private static bool Dress(Win w, Image img)
    {
        var r = img.rectTransform.rect;
        // A rect with no size yet has no layout, so the image is retried on a later pass.
        if (r.width < 2 || r.height < 2) return false;

        var undo = w.Undo;
        string sprite = img.sprite != null ? img.sprite.name : "";

        bool panel = img.transform == w.Root || img.name == "IT_QuestWindow"
                     || (w.Kind == Kind.Training && img.name == "panel" && img.transform.parent == w.Root);
        if (panel)
        {
            var bg = PovTheme.Window(r.width, r.height);
            // When there is no art, the image is still recorded as done, and it is retried only
            // after a resize or a new theme stamp.
            if (bg == null) return true;
            undo.Keep(img);
            // A custom material would change how the new sprite draws. It is set aside in Mats and
            // given back by Restore.
            if (img.material != null && img.material != Graphic.defaultGraphicMaterial)
            { w.Mats.Add((img, img.material)); img.material = null; }
            img.sprite = bg;
            img.type = Image.Type.Simple;
            img.color = Color.white;
            return true;
        }

        if (w.Kind == Kind.Quest)
        {
            // the store's pieces: row plaques, the chosen band, the coin badge
            if (ShopPiece(w, img, r)) return false;

            // a reward cell: the slot art, then the icon and labels set inside it
            if (img.name == "Slot" && img.transform.Find("res_icon") != null)
            {
                // The slot art is applied once, but the reward cell's contents are fitted on every
                // pass.
                if (img.transform.Find("rhui_inset") == null) Slot(img, r, w.Undo);
                RewardSlot(w, img, r);
                return false;
            }
        }

        var sel = img.GetComponent<Selectable>();
        // Only a button whose own target graphic is this sprited image becomes a chip.
        if (sel is Button && sel.targetGraphic == img && img.sprite != null)
        {
            ThemeRules.Chip(img, sel, r, undo);
            foreach (Transform child in img.transform)
            {   // the button's own edge and its shadows stand down under the chip
                if (child.name.Equals("Edge", System.StringComparison.OrdinalIgnoreCase))
                {
                    var e = child.GetComponent<Image>();
                    if (e != null) { undo.Keep(e); e.enabled = false; }
                    foreach (var sh in child.GetComponents<Shadow>()) { undo.Keep(sh); sh.enabled = false; }
                }
            }
            return true;
        }

        if (sprite.StartsWith("BraidLine"))         // the thin divider art
        {
            var rule = PovTheme.Rule(r.width, 2f);
            if (rule == null) return true;
            undo.Keep(img);
            img.sprite = rule; img.type = Image.Type.Simple;
            img.preserveAspect = true; img.color = Color.white;
            return true;
        }
        if (sprite == "selection_frame")
        {   // a frame around a button that already has a sprite is left alone
            if (img.transform.parent != null
                && img.transform.parent.GetComponent<Button>() is Button host
                && host.targetGraphic is Image hostImg && hostImg.sprite != null)
                return true;
            var fr = PovTheme.TileEdge(r.width, r.height);
            if (fr == null) return true;
            undo.Keep(img);
            img.sprite = fr; img.type = Image.Type.Simple;
            // A second, yellower band (g between 0.7 and 0.85, b below 0.5) also turns gold. The
            // frame's alpha is kept.
            if (Orange(img.color) || (img.color.r > 0.9f && img.color.g > 0.7f && img.color.g < 0.85f && img.color.b < 0.5f))
                img.color = new Color(PovTheme.Gold.r, PovTheme.Gold.g, PovTheme.Gold.b, img.color.a);
            return true;
        }
        if (sprite.StartsWith("item_background"))
        {
            // large backgrounds take a tile, small ones a slot
            if (r.width > 100 || r.height > 100) Tile(img, r, undo); else Slot(img, r, undo);
            return true;
        }

        // Every branch here returns false, so these pieces are set again on each pass and follow
        // hover, open page and interactable changes.
        if (w.Kind == Kind.Quest && img.sprite == null)
        {
            // each page pick is a tab: a themed plate along its top
            if (sel is Button tab && img.name.StartsWith("Page") && img.GetComponent("BookTab") != null)
            { PageTab(w, img, tab, r); return false; }

            // the page bar's own fill goes clear
            if (sel == null && img.name == "PageBar")
            { Keep(w, img); if (img.color.a > 0) img.color = Color.clear; return false; }

            // list rows: the orange "chosen" colours become a dark wash
            if (sel is Button row && (img.name == "Row" || img.name == "Dungeon" || img.name == "Contract" || img.name == "Cargo"))
            { ChosenRow(w, img, row); return false; }

            // a cargo row's picture stands square and centred in its column
            if (img.name == "Icon" && img.transform.parent != null && img.transform.parent.name == "Cargo"
                && img.transform.parent.Find("Frame") != null)
            { RowPicture(w, img.rectTransform); return false; }

            // the dungeon's level buttons
            if (sel is Button lvl && img.name.StartsWith("Level") && img.transform.parent != null
                && img.transform.parent.name == "DungeonInfo")
            { LevelButton(w, img, lvl, r); return false; }
        }

        // Any other sprited or interactive image is left as the trader drew it.
        if (img.sprite != null || sel != null) return true;

        if (w.Kind == Kind.Training)
        {
            if (img.name == "slot") { Slot(img, r, undo); return true; }
            if (img.name.StartsWith("item") && r.width >= 80 && r.height >= 40)
            { Tile(img, r, undo); return true; }   // list rows: wood parquet
        }
        return true;
    }

    /// <summary>
    /// Pieces revisited every pass record their originals only once. Recording again would save the
    /// already dressed state as the original.
    /// </summary>
    private static void Keep(Win w, Graphic g) { if (w.Kept.Add(g.GetInstanceID())) w.Undo.Keep(g); }

    /// The tab height BookTab keeps in its Height field, or the fallback when there is none.
    private static float BookHeight(Component tab, float fallback)
    {
        var book = tab.GetComponent("BookTab");
        var f = book != null ? book.GetType().GetField("Height", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
        // Only a float above 4 counts as a real height.
        if (f != null && f.GetValue(book) is float h && h > 4) return h;
        return fallback;
    }

    /// A page tab: its face goes clear and a themed plate runs along its top, hover art on the open page.
    private static void PageTab(Win w, Image face, Button tab, Rect r)
    {
        var was = tab.colors.normalColor;
        // BookTab recolours the tab by open/hover; the open one is left bright
        var chosen = was.r > 0.9f && was.g > 0.5f && was.a > 0.5f;
        Keep(w, face);
        if (face.color.a > 0) face.color = Color.clear;
        float h = BookHeight(tab, r.height);
        var plate = face.transform.Find("rhui_tab")?.GetComponent<Image>();
        if (plate == null)
        {
            plate = UiUtil.NewImage("rhui_tab", face.transform, Color.white);
            plate.raycastTarget = false;
            var pr = plate.rectTransform;
            pr.anchorMin = new Vector2(0, 1); pr.anchorMax = new Vector2(1, 1); pr.pivot = new Vector2(0.5f, 1);
            // The plate is placed first so it draws beneath the tab's label.
            plate.transform.SetAsFirstSibling();
        }
        var rect = plate.rectTransform;
        if (Mathf.Abs(rect.sizeDelta.y - h) > 0.5f || rect.anchoredPosition != Vector2.zero)
        { rect.sizeDelta = new Vector2(0, h); rect.anchoredPosition = Vector2.zero; }
        var s = PovTheme.Button(r.width, h, chosen ? "hover" : "normal");
        if (s != null && plate.sprite != s)
        {
            plate.sprite = s;
        }
    }

    /// A dungeon level button: its face and "Frame" mark stand down for a themed plate, hover art
    /// while the mark is showing, washed out while the button is not interactable.
    private static void LevelButton(Win w, Image face, Button btn, Rect r)
    {
        var claim = face.transform.Find("Frame")?.GetComponent<Image>();
        bool done = claim != null && claim.gameObject.activeSelf;
        Keep(w, face);
        if (face.color.a > 0) face.color = Color.clear;
        if (claim != null) { Keep(w, claim); if (claim.enabled) claim.enabled = false; }
        var tab = face.transform.Find("rhui_tab")?.GetComponent<Image>();
        if (tab == null)
        {
            tab = UiUtil.NewImage("rhui_tab", face.transform, Color.white);
            tab.raycastTarget = false;
            UiUtil.Stretch(tab.rectTransform);
            tab.transform.SetAsFirstSibling();
            // The plate is inset 4 on each side, which matches the r.width - 8 used for its art.
            tab.rectTransform.offsetMin = new Vector2(4, 0); tab.rectTransform.offsetMax = new Vector2(-4, 0);
        }
        var s = PovTheme.Button(r.width - 8, r.height, done ? "hover" : "normal");
        LevelInside(w, face.rectTransform, r);
        if (s != null && tab.sprite != s) tab.sprite = s;
        // A button that cannot be pressed shows its plate at 0.55 alpha.
        var want = btn.interactable ? Color.white : new Color(1, 1, 1, 0.55f);
        if (tab.color != want) tab.color = want;
    }

    /// Keeps a level button's skull and name inside its plate: the skull clear of the top edge,
    /// the name clear of the bottom edge, the name's mirror given side margins.
    private static void LevelInside(Win w, RectTransform btn, Rect r)
    {
        btn.GetWorldCorners(fc);
        float top = fc[1].y, bot = fc[0].y;
        // k converts world units to the widget's local units, so world gaps divide by k.
        float k = Mathf.Max(0.0001f, btn.lossyScale.y);
        const float step = 6f, drop = 7f;   // pixels of GUI, at the widget's own scale
        foreach (Transform ch in btn)
        {
            if (ch.name.StartsWith("rhui_")) continue;
            if (ch is RectTransform rt && (ch.name.StartsWith("Skull") || ch.name == "Name"))
            {
                int id = rt.GetInstanceID();
                if (!lvlHome.ContainsKey(id))
                {   // moved once, from its own position
                    var home = rt.anchoredPosition;
                    lvlHome[id] = home;
                    var keep = rt;
                    w.Undo.Then(() => { if (keep != null) keep.anchoredPosition = home; lvlHome.Remove(id); });
                    rt.GetWorldCorners(fc);
                    // The skull only ever moves down and the name only ever moves up. For example,
                    // with the top at 500, k at 1 and the skull's top at 497, need is min(0, 494 -
                    // 497) = -3, so the skull drops 3.
                    float need = ch.name.StartsWith("Skull")
                        ? Mathf.Min(0, top - step * k - fc[1].y)     // 6 clear of the top edge
                        : Mathf.Max(0, bot + drop * k - fc[0].y);    // 7 off the bottom edge
                    if (Mathf.Abs(need) > 0.01f) rt.anchoredPosition = home + new Vector2(0, need / k);
                }
                if (ch.name == "Name")
                {
                    var lab = ch.Find("rhui_text")?.GetComponent<TMP_Text>();
                    if (lab != null)
                    {
                        var mg = lab.margin;
                        const float margin = 13f, under = 3f;
                        if (Mathf.Abs(mg.x - margin) > 0.01f || Mathf.Abs(mg.z - margin) > 0.01f || Mathf.Abs(mg.y - under) > 0.01f)
                        { mg.x = margin; mg.z = margin; mg.y = under; lab.margin = mg; }
                    }
                }
            }
        }
    }

    /// A row's picture is made square to its column's height, less an inset, and centred on the
    /// column's left part.
    private static void RowPicture(Win w, RectTransform pic)
    {
        var col = pic.parent as RectTransform;
        if (col == null) return;
        if (w.Kept.Add(pic.GetInstanceID()))
        {
            var sd = pic.sizeDelta; var ap = pic.anchoredPosition;
            var keep = pic;
            w.Undo.Then(() => { if (keep != null) { keep.sizeDelta = sd; keep.anchoredPosition = ap; } });
        }
        // Stretched anchors are left alone, though the original is still recorded.
        if (pic.anchorMin != pic.anchorMax) return;  // anchored rather than sized: not ours to square up
        const float inset = 7f;
        // A column 50 high gives a 36x36 picture. It is never smaller than 8.
        float s = Mathf.Max(8f, col.rect.height - inset * 2);
        if ((pic.sizeDelta - new Vector2(s, s)).sqrMagnitude > 0.01f) pic.sizeDelta = new Vector2(s, s);
        var want = col.TransformPoint(new Vector3(col.rect.xMin + inset + s / 2, col.rect.center.y, 0));
        pic.GetWorldCorners(fc);
        var mine = (fc[0] + fc[2]) * 0.5f;
        // The picture is moved in world space by the gap between the two centres.
        if ((want - mine).sqrMagnitude > 0.0001f) pic.position += new Vector3(want.x - mine.x, want.y - mine.y, 0);
    }

    /// A row button whose normal colour is the trader's orange: its colours become a dark wash.
    private static void ChosenRow(Win w, Image img, Button row)
    {
        var cb = row.colors;
        var n = cb.normalColor;
        // Only the orange chosen colour is replaced. Once washed, normalColor is dark and this
        // test fails, so a row is changed once until it is put back.
        if (!(n.r > 0.9f && n.g > 0.5f && n.b < 0.4f && n.a > 0.3f)) return;
        if (w.Kept.Add(row.GetInstanceID()))
        {
            var was = row.colors;
            var keep = row;
            w.Undo.Then(() => { if (keep != null) keep.colors = was; });
        }
        var dark = new Color(0, 0, 0, 0.47f);
        cb.normalColor = cb.selectedColor = cb.disabledColor = dark;
        // Hover is a little darker (0.58) than the resting wash (0.47).
        cb.highlightedColor = new Color(0, 0, 0, 0.58f);
        row.colors = cb;
    }

    // ------------------------------------------------------------------ the shop

    /// The vanilla store window's root panel, when there is one.
    private static Transform StoreRoot =>
        StoreGui.instance != null && StoreGui.instance.m_rootPanel != null
            ? StoreGui.instance.m_rootPanel.transform : null;

    /// The store's own pieces inside its ItemElement rows: the row panel is a plain plate that
    /// darkens under the mouse, the chosen row takes the selected band, the coin badge's
    /// background goes clear and the coin icon is fitted into its box.
    private static bool ShopPiece(Win w, Image img, Rect r)
    {
        var store = StoreRoot;
        // Images outside the store return false, so Dress goes on to test them.
        if (store == null || !img.transform.IsChildOf(store)) return false;
        var row = img.transform.parent;
        bool inRow = row != null && row.name.StartsWith("ItemElement");
        if (inRow && img.name == "bkg")
        {
            Keep(w, img);
            var ed = img.transform.Find("rhui_edge");
            if (ed != null) ed.gameObject.SetActive(false);
            bool hot = UiUtil.Hovered(row as RectTransform);
            // This is a plain square-cornered plate tinted by colour: clear at rest and a dark
            // wash under the mouse. It is never smaller than 4 on a side.
            var mark = ShapeArt.RoundRect(Mathf.Max(4, r.width), Mathf.Max(4, r.height),
                0f, Color.white, Color.white);
            if (img.sprite != mark) { img.sprite = mark; img.type = Image.Type.Simple; }
            var want = hot
                ? new Color(0f, 0f, 0f, 0.28f)
                : Color.clear;
            if (img.color != want) img.color = want;
            RowName(w, row);
            return true;
        }
        if (inRow && img.name == "selected")
        {
            Keep(w, img);
            var edge = img.transform.Find("rhui_edge");
            if (edge != null) edge.gameObject.SetActive(false);
            var band = PovSkin.SelectedBand(Mathf.Max(4, r.width), Mathf.Max(4, r.height));
            if (img.sprite != band) { img.sprite = band; img.type = Image.Type.Simple; }
            if (img.color != Color.white) img.color = Color.white;
            // The gold-name component is added once per chosen band and destroyed by the undo.
            if (img.GetComponent<RowNameGold>() == null
                && row.Find("name")?.GetComponent<TMP_Text>() is TMP_Text label)
            { var rg = img.gameObject.AddComponent<RowNameGold>(); rg.Name = label; var keepG = rg; w.Undo.Then(() => { if (keepG != null) Object.Destroy(keepG); }); }
            return true;
        }
        if (inRow && img.name == "coin_bkg")
        {
            Keep(w, img);
            var inset = img.transform.Find("rhui_inset");
            if (inset != null) inset.gameObject.SetActive(false);
            if (img.color.a > 0) img.color = Color.clear;
            return true;
        }
        // The badge is the icon's parent named "coins"; the text beside it is the badge's child of
        // the same name.
        if (img.name == "coin icon" && row != null && row.name == "coins" && row is RectTransform badge)
        {
            FitInBox(w, img.rectTransform, badge, 7, row.Find("coins")?.GetComponent<TMP_Text>());
            return true;
        }
        return false;
    }

    /// The store's item list slides in from its smooth scroll's OutX; it is set to ScrollIn and
    /// put back with the window.
    private const float ScrollIn = -13f;
    private static void ShopScroll(Win w)
    {
        var store = StoreRoot;
        if (store == null || !store.IsChildOf(w.Root)) return;
        var list = store.Find("ItemList");
        var smooth = list != null ? list.GetComponentInChildren<SmoothScroll>(true) : null;
        // If OutX already equals ScrollIn, no undo is recorded and nothing changes.
        if (smooth == null || Mathf.Approximately(smooth.OutX, ScrollIn)) return;  // none there, or already set
        float was = smooth.OutX;
        var keep = smooth;
        w.Undo.Then(() => { if (keep != null) keep.OutX = was; });
        smooth.OutX = ScrollIn;
    }

    /// The store's title sits between the frame's top and the item list: it shrinks when it does
    /// not fit there, grows back when it does, and is centred in the gap.
    private static void ShopTitle(Win w)
    {
        var store = StoreRoot;
        if (store == null || !store.IsChildOf(w.Root)) return;
        var title = store.Find("topic")?.GetComponent<TMP_Text>();
        var list = store.Find("ItemList") as RectTransform;
        var frame = (store.Find("rhui_plate/Plate") ?? store) as RectTransform;
        if (title == null || list == null || frame == null || !title.gameObject.activeInHierarchy) return;
        var rt = title.rectTransform;
        if (!titleKept)
        {
            titleKept = true;
            titleHome = rt.anchoredPosition;
            titleSize = title.fontSize;
            bool auto = title.enableAutoSizing;
            var keep = title;
            w.Undo.Then(() =>
            {
                if (keep != null)
                {
                    keep.rectTransform.anchoredPosition = titleHome;
                    keep.fontSize = titleSize;
                    keep.enableAutoSizing = auto;
                }
                titleKept = false;
            });
            title.enableAutoSizing = false;
        }
        float k = Mathf.Max(0.0001f, rt.lossyScale.y);
        frame.GetWorldCorners(fc);
        float top = fc[1].y - FrameTop * k;
        list.GetWorldCorners(fc);
        float bottom = fc[1].y;
        // A gap under 8 units leaves the title untouched.
        if (top - bottom < 8f * k) return;
        var b = title.textBounds;
        if (b.size.y <= 0) return;
        float room = top - bottom - 4f * k;
        float tall = b.size.y * k;
        // It shrinks when taller than the room and grows only when 2 units shorter. The gap
        // between the two limits keeps it from flickering between sizes.
        if (tall > room + 0.5f * k || (title.fontSize < titleSize && tall < room - 2f * k))
        {
            // k cancels out of room / tall. With a size of 40, room 30 and tall 36, floor(40 * 30
            // / 36) = 33, clamped to between 24 (0.6 of the original) and 40.
            title.fontSize = Mathf.Clamp(Mathf.Floor(title.fontSize * room / tall), titleSize * 0.6f, titleSize);
            // The mesh is rebuilt so the bounds used for centring match the new size.
            title.ForceMeshUpdate();
            b = title.textBounds;
        }
        // textBounds are local, so the centre is taken to world space before it is compared.
        float mid = rt.TransformPoint(b.center).y;
        float want = (top + bottom) * 0.5f;
        if (Mathf.Abs(want - mid) > 0.5f * k) rt.anchoredPosition += new Vector2(0, (want - mid) / k);
    }

    /// A row's name keeps clear of the right edge and shrinks to fit, with an ellipsis past that.
    private static void RowName(Win w, Transform row)
    {
        var name = row.Find("name")?.GetComponent<TMP_Text>();
        // Each name is set up once; later passes skip it through Kept.
        if (name == null || !w.Kept.Add(name.GetInstanceID())) return;
        w.Undo.Keep(name);
        bool auto = name.enableAutoSizing;
        float mn = name.fontSizeMin, mx = name.fontSizeMax;
        var of = name.overflowMode;
        var keepN = name;
        w.Undo.Then(() => { if (keepN != null) { keepN.enableAutoSizing = auto; keepN.fontSizeMin = mn; keepN.fontSizeMax = mx; keepN.overflowMode = of; } });
        var mg = name.margin;
        // An existing right margin wider than NameRight is kept.
        mg.z = Mathf.Max(mg.z, NameRight);
        name.margin = mg;
        name.fontSizeMax = name.fontSize;
        name.fontSizeMin = Mathf.Round(name.fontSize * 0.75f);
        name.enableAutoSizing = true;
        name.overflowMode = TextOverflowModes.Ellipsis;
    }

    /// Fits an icon square into its box's height, less an inset, on the box's left; the text
    /// beside it gets enough left margin to keep 8 pixels clear of the icon.
    private static void FitInBox(Win w, RectTransform pic, RectTransform box, float inset, TMP_Text beside)
    {
        if (w.Kept.Add(pic.GetInstanceID()))
        {
            var sd = pic.sizeDelta; var ap = pic.anchoredPosition;
            var keepP = pic;
            w.Undo.Then(() => { if (keepP != null) { keepP.sizeDelta = sd; keepP.anchoredPosition = ap; } });
            if (beside != null) w.Undo.Keep(beside);
        }
        var r = box.rect;
        float side = Mathf.Max(8, r.height - inset * 2);
        if (pic.anchorMin == pic.anchorMax)
            if ((pic.sizeDelta - new Vector2(side, side)).sqrMagnitude > 0.01f) pic.sizeDelta = new Vector2(side, side);
        var want = box.TransformPoint(new Vector3(r.xMin + inset + side / 2, r.center.y, 0));
        pic.GetWorldCorners(fc);
        var mine = (fc[0] + fc[2]) * 0.5f;
        if ((want - mine).sqrMagnitude > 0.0001f) pic.position += new Vector3(want.x - mine.x, want.y - mine.y, 0);
        if (beside != null)
        {
            pic.GetWorldCorners(fc);
            float edge = fc[2].x;                           // icon's right edge, GUI space
            var b = beside.textBounds;
            if (b.size.x > 0)
            {
                var rt = beside.rectTransform;
                float k = Mathf.Max(0.0001f, rt.lossyScale.x);
                float left = rt.TransformPoint(new Vector3(b.min.x, 0, 0)).x;
                // need is in local units and can be negative, which moves the text back toward the
                // icon.
                float need = (edge + 8 * k - left) / k;     // 8px of air
                if (Mathf.Abs(need) > 0.5f)
                {
                    var m = beside.margin;
                    bool centred = (beside.horizontalAlignment & HorizontalAlignmentOptions.Center) != 0;
                    // Centred text moves by half of any left margin, so it takes double. For
                    // example, need 5 adds 10. The margin never goes below 0.
                    m.x = Mathf.Max(0, m.x + (centred ? need * 2 : need));
                    beside.margin = m;
                }
            }
        }
    }

    /// A reward cell: the icon sits inside the slot with a 12-unit inset, the name stays 8 clear
    /// of the top edge and the amount 8 clear of the bottom edge.
    private static void RewardSlot(Win w, Image slot, Rect r)
    {
        if (slot.transform.Find("res_icon") is RectTransform ri)
        {
            if (w.Kept.Add(ri.GetInstanceID()))
            {
                var sd = ri.sizeDelta; var omin = ri.offsetMin; var omax = ri.offsetMax;
                var keepI = ri;
                w.Undo.Then(() => { if (keepI != null) { keepI.offsetMin = omin; keepI.offsetMax = omax; keepI.sizeDelta = sd; } });
            }
            const float inset = 12f;
            if (ri.anchorMin == ri.anchorMax)
            {
                // A 64x64 cell gives a 40x40 icon, never smaller than 8. Stretched icons take 12
                // off each edge instead.
                float s = Mathf.Max(8, Mathf.Min(r.width, r.height) - inset * 2);
                if ((ri.sizeDelta - new Vector2(s, s)).sqrMagnitude > 0.01f) ri.sizeDelta = new Vector2(s, s);
            }
            else
            { ri.offsetMin = new Vector2(inset, inset); ri.offsetMax = new Vector2(-inset, -inset); }
        }
        foreach (var (name, seat) in new[] { ("res_name", true), ("res_amount", false) })
        {
            var t = slot.transform.Find(name)?.GetComponent<TMP_Text>();
            if (t == null) continue;
            var rt = t.rectTransform;
            int id = rt.GetInstanceID();
            if (w.Kept.Add(id))
            {   // the Text's own position is its home
                var home = rt.anchoredPosition;
                textHome[id] = home;
                var keepT = rt;
                w.Undo.Then(() => { if (keepT != null) keepT.anchoredPosition = home; textHome.Remove(id); fitFor.Remove(id); });
            }
            if (!textHome.TryGetValue(id, out var home0)) continue;
            // Placement is redone only when the text or the cell size changes.
            var key = t.text + "|" + r.width.ToString() + "x" + r.height.ToString();
            if (fitFor.TryGetValue(id, out var prior) && prior == key) continue;  // settled for this text and cell
            fitFor[id] = key;
            // The Text goes back home before measuring, so shifts never stack.
            if (rt.anchoredPosition != home0) rt.anchoredPosition = home0;
            // The mesh is rebuilt so textBounds reflect the current text.
            t.ForceMeshUpdate();
            var b = t.textBounds;
            if (b.size.y <= 0) continue;
            slot.rectTransform.GetWorldCorners(fc);
            float top = fc[1].y, bot = fc[0].y;
            float k = Mathf.Max(0.0001f, rt.lossyScale.y);
            float ink = rt.TransformPoint(new Vector3(0, b.max.y, 0)).y;
            float ink0 = rt.TransformPoint(new Vector3(0, b.min.y, 0)).y;
            // The name only moves down and the amount only moves up, each to 8 units inside the
            // cell.
            float need = seat ? Mathf.Min(0, top - 8 * k - ink) : Mathf.Max(0, bot + 8 * k - ink0);
            if (Mathf.Abs(need) > 0.01f) rt.anchoredPosition = home0 + new Vector2(0, need / k);
        }
    }

    private static void Tile(Image img, Rect r, ThemeUndo undo)
    {
        var s = PovTheme.TileFill(r.width, r.height);
        if (s == null) return;
        undo.Keep(img);
        img.sprite = s; img.type = Image.Type.Simple;
        img.color = PovTheme.HexColor(PovTheme.SlotFill);

        var edge = PovTheme.TileEdge(r.width, r.height);
        var ring = img.transform.Find("rhui_edge")?.GetComponent<Image>();
        // When there is no edge art, a ring left from an earlier dressing is hidden rather than
        // destroyed.
        if (edge == null) { if (ring != null) ring.enabled = false; return; }
        if (ring == null)
        {
            ring = UiUtil.NewImage("rhui_edge", img.transform, PovTheme.SlotFrame);
            // It draws a ring, so it must not take clicks meant for its centre.
            ring.raycastTarget = false;   // it draws a ring, so its centre must stay clickable
            UiUtil.Stretch(ring.rectTransform);
        }
        ring.enabled = true; ring.sprite = edge;
        // under a mask the edge draws over the content, anywhere else beneath it
        if (img.GetComponent<Mask>() != null || img.GetComponent<RectMask2D>() != null)
            ring.transform.SetAsLastSibling();
        else
            ring.transform.SetAsFirstSibling();
    }

    private static void Slot(Image img, Rect r, ThemeUndo undo)
    {
        var s = PovTheme.Fit("rarity-slot.background", r.width, r.height);
        if (s == null) { Tile(img, r, undo); return; }  // no slot art: the plain tile still applies
        undo.Keep(img);
        img.sprite = s; img.type = Image.Type.Simple; img.preserveAspect = false;
        img.color = PovTheme.SlotFill;
        var frame = PovTheme.Fit("rarity-slot.frame", r.width, r.height);
        var extra = img.transform.Find("rhui_inset")?.GetComponent<Image>();
        if (frame == null) { if (extra != null) extra.enabled = false; return; }
        if (extra == null)
        {
            extra = UiUtil.NewImage("rhui_inset", img.transform, PovTheme.CellFrame);
            extra.raycastTarget = false;
            UiUtil.Stretch(extra.rectTransform);
        }
        extra.enabled = true; extra.sprite = frame;
        // The frame is placed first so it draws beneath the icon and labels.
        extra.transform.SetAsFirstSibling();
    }

    // ------------------------------------------------------------------ put back

    private void Restore(ref Win w)
    {
        if (w == null) return;
        // Texts come back and materials return before the mirrors go and the undo runs. Setting w
        // to null makes the next Track dress the window from scratch, hidden pages included.
        foreach (var t in w.Hidden) if (t != null) t.enabled = true;
        foreach (var (img, mat) in w.Mats) if (img != null) img.material = mat;
        foreach (var m in w.Mirrors.Values) if (m != null) Object.Destroy(m.gameObject);
        try { w.Undo?.Restore(); } catch (System.Exception e) { RhSafe.Swallowed(e); }
        w = null;
    }

    private void OnDestroy()
    {
        Restore(ref quest); Restore(ref training); Restore(ref tracker); Restore(ref clock);
        if (instance == this) instance = null;
    }
}
