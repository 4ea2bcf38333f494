/*
 * Restyles the enemy HUD's bar plates from LateUpdate. Each plate found under the HUD root is
 * dressed once: it is grown wider and taller, its fills are themed and bordered, and its level
 * stars become rune sparks; the plate is then remembered in a set. Every quarter second, each
 * active plate is rechecked so that decorations stay off the bars. Every frame, the HUD's private
 * dictionary of creature entries is read by reflection to draw ward and stagger strips (only when
 * PovBridge reports presence) and to turn health drops into damage numbers and a stagger flash,
 * with per-creature state kept by instance ID. When the feature turns off, RestoreAll undoes all
 * of it and empties the set, so plates are dressed again on re-enable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace CydaDor
{
    /// <summary>
    /// In‑world hostile creature health bars:
    ///  - Ward and Stagger strips under each creature's health bar (with Path of Valheiman)
    ///  - themed fills: red health, gold stamina, light lag sweep, green friendly
    ///  - wider and taller bars, double‑bordered, dark bar track
    ///  - rune sparks in place of the level stars
    ///  - damage numbers and a stagger flash on the health bar
    ///  - everything restored when the feature turns off.
    /// </summary>
    public class EnemyBars : MonoBehaviour
    {
        /// <summary>
        /// Plates already dressed. Entries whose objects were destroyed are pruned after each
        /// throttled pass, and RestoreAll empties the set so re-enabling dresses every plate again.
        /// </summary>
        private readonly HashSet<GameObject> done = new HashSet<GameObject>();
        /// <summary>
        /// Unscaled time after which the next throttled pass may run; unscaled time keeps advancing
        /// even when the game's time scale is zero.
        /// </summary>
        private float next;

        /// <summary>
        /// All three switches must be true. If any one goes false, the next LateUpdate restores the
        /// plates.
        /// </summary>
        private static bool On => Plugin.Enabled.Value && Pieces.EnemyBars.Value && UiStyle.CleanHud;

        private void LateUpdate()
        {
            var eh = EnemyHud.instance;
            if (eh == null) return;
            var root = eh.transform.Find("HudRoot");
            if (root == null) return;
            // Restore runs only while something is dressed; RestoreAll empties the set, so it does
            // not repeat every frame while the feature stays off.
            if (!On)
            {
                if (done.Count > 0) RestoreAll(root);
                return;
            }
            // Strips and effects run every frame so fills and the flash fade move smoothly. Each
            // stage has its own try block, so a failure in one still lets the other run.
            if (PovBridge.Present)
            {
                try
                {
                    PovStrips(eh);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Enemy bars: " + e.Message);
                }
            }
            try
            {
                Effects(eh);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Enemy bar effects: " + e.Message);
            }
            // Throttle example: a pass at 10.0 s sets next to 10.25 s, and frames before then
            // return here.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            foreach (Transform child in root)
            {
                if (!done.Contains(child.gameObject))
                {
                    // Dressing grows each bar box, which must happen before KeepClear measures the
                    // plate's world corners below.
                    try { Dress(child); }
                    catch (Exception e) { Plugin.Log.LogWarning("Enemy bars: " + e.Message); }
                    // The plate is marked done even if Dress threw, so a failing plate is not
                    // retried on every pass.
                    done.Add(child.gameObject);
                }
                if (child.gameObject.activeInHierarchy)
                {
                    try
                    {
                        KeepClear(child);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Enemy bars: " + e.Message);
                    }
                }
            }
            // Destroyed GameObjects compare equal to null under Unity's overloaded equality, so
            // this drops plates the HUD has destroyed.
            done.RemoveWhere(g => g == null);
        }

        /// <summary>
        /// Local units; callers multiply by lossyScale to get world units.
        /// </summary>
        private const float ClearGap = 3f;
        /// <summary>
        /// Scratch buffer shared with Nudge. KeepClear copies corners[0] and corners[2] into locals
        /// before calling Nudge, which overwrites the buffer.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Moves the alert icons off the name, and the level and rarity decorations off each bar
        /// together with the strips below it. Centers the rarity row under the health bar and fits
        /// its timer digits. Runs in world space.
        /// </summary>
        private static void KeepClear(Transform hud)
        {
            var nameT = hud.Find("Name")?.GetComponent<TMP_Text>();
            if (nameT != null && nameT.gameObject.activeInHierarchy && !string.IsNullOrEmpty(nameT.text))
            {
                // textBounds is in the text's local space, so its min and max are transformed to
                // world points for comparison with the icons' world corners.
                var t = nameT.textBounds;
                var lo = nameT.transform.TransformPoint(t.min);
                var hi = nameT.transform.TransformPoint(t.max);
                // Example: with lossyScale.y 0.01, the 3-unit gap becomes 0.03 world units.
                var gap = ClearGap * nameT.transform.lossyScale.y;
                foreach (var name in new[] { "Alerted", "Aware" })
                    Nudge(hud.Find(name) as RectTransform, lo.x, lo.y, hi.x, hi.y, gap);
            }
            foreach (var pn in new[] { "Health", "Stamina" })
            {
                var box = hud.Find(pn) as RectTransform;
                if (box == null || !box.gameObject.activeInHierarchy) continue;
                box.GetWorldCorners(corners);
                // Strips hang below the box, so the protected area extends down by 7 units (StripH
                // + StripGap) for each shown strip. With both strips shown, under is 14.
                var under = 0f;
                foreach (var sn in new[] { StaggerStrip, WardStrip })
                {
                    var s = box.Find(sn);
                    // activeSelf matches how Strip hides an empty strip, through SetActive(false).
                    if (s != null && s.gameObject.activeSelf) under += StripH + StripGap;
                }
                var left = corners[0].x;
                var bottom = corners[0].y - under * box.lossyScale.y;
                var right = corners[2].x;
                var top = corners[2].y;
                var gap2 = ClearGap * box.lossyScale.y;
                // Health is handled before Stamina, so a decoration pushed below the health bar is
                // tested again against the stamina bar.
                foreach (var deco in AroundBar)
                    Nudge(hud.Find(deco) as RectTransform, left, bottom, right, top, gap2);
                Nudge(box.Find("PoV_AilmentHud/Statuses") as RectTransform, left, bottom, right, top, gap2);
                if (pn == "Health")
                {
                    var rare = hud.Find("PT_RarityModifiers") as RectTransform;
                    if (rare != null && rare.gameObject.activeInHierarchy)
                    {
                        var c = new Vector3[4];
                        rare.GetWorldCorners(c);
                        // dx is the offset between the bar's centre and the row's centre. Example:
                        // bar from 0 to 10 and row from 2 to 6 gives dx = 5 − 4 = 1.
                        var dx = (left + right) / 2f - (c[0].x + c[2].x) / 2f;
                        // Shifts smaller than half a local unit are ignored, so the row is not
                        // rewritten on every pass for rounding noise.
                        if (Mathf.Abs(dx) > 0.5f * box.lossyScale.x) rare.position += new Vector3(dx, 0, 0);
                        TightenTimes(rare);
                    }
                }
            }
        }

        /// <summary>Ward strip right under the health bar, Stagger under it.</summary>
        private static void PovStrips(EnemyHud eh)
        {
            // m_huds is read as a non-generic IDictionary keyed by Character; a missing field or
            // value ends the call.
            var huds = Huds?.GetValue(eh) as IDictionary;
            if (huds == null) return;
            foreach (DictionaryEntry entry in huds)
            {
                var c = entry.Key as Character;
                if (c == null || entry.Value == null) continue;
                // The entry value's type is not named here, so the m_gui field is resolved from
                // the first runtime value and cached in a static field shared with Effects.
                if (hudGui == null) hudGui = AccessTools.Field(entry.Value.GetType(), "m_gui");
                var gui = hudGui?.GetValue(entry.Value) as GameObject;
                if (gui == null || !gui.activeInHierarchy) continue;
                var health = gui.transform.Find("Health") as RectTransform;
                if (health == null || !health.gameObject.activeInHierarchy) continue;
                var nview = c.GetComponent<ZNetView>();
                var staggering = c.IsStaggering();
                var owner = nview != null && nview.IsValid() && nview.IsOwner();
                // only the owner knows the stagger build-up; a staggering creature shows a full strip
                var stagger = staggering ? 1f : owner ? Mathf.Clamp01(c.GetStaggerPercentage()) : 0f;
                // A ward amount of 0.005 or less hides the ward strip, and later strips then take
                // its place.
                var ward = PovLink.WardOf(c, nview);
                // Ward is placed first, and the Stagger strip goes below it at the offset Strip
                // returns. Example: with ward shown, stagger sits at 3 + 4 + 3 = 10; with ward
                // hidden, it sits at 3.
                var y = StripGap;
                y = Strip(health, WardStrip, ward, WardBlue, y);
                // While the creature is staggering, the full strip takes the hover colour instead
                // of gold.
                Strip(health, StaggerStrip, stagger, staggering ? UiStyle.Hover : Stamina, y);
            }
        }

        /// <summary>
        /// Turns frame-to-frame health readings into an accumulated damage total and starts a flash
        /// when a stagger begins. Players are skipped, and the state lives in the instance
        /// dictionary watched.
        /// </summary>
        private void Effects(EnemyHud eh)
        {
            var huds = Huds?.GetValue(eh) as IDictionary;
            if (huds == null) return;
            var now = Time.time;
            var dt = Time.deltaTime;
            foreach (DictionaryEntry entry in huds)
            {
                var c = entry.Key as Character;
                if (c == null || entry.Value == null || c.IsPlayer()) continue;
                if (hudGui == null) hudGui = AccessTools.Field(entry.Value.GetType(), "m_gui");
                var gui = hudGui?.GetValue(entry.Value) as GameObject;
                var health = gui != null ? gui.transform.Find("Health") as RectTransform : null;
                if (health == null || !health.gameObject.activeInHierarchy) continue;

                var id = c.GetInstanceID();
                // A new Watch starts with Health −1, so the first reading is only recorded and
                // never counts as damage.
                if (!watched.TryGetValue(id, out var w)) watched[id] = w = new Watch();
                var hp = c.GetHealth();
                // Drops under 0.05 and any gains only update the stored health. A hit more than
                // 1.6 s after the last one starts a new total. Example: 100→80 at 5 s gives 20;
                // 80→70 at 6 s gives 30; 70→60 at 8 s gives 10.
                if (w.Health >= 0f && hp < w.Health - 0.05f)
                {
                    if (now - w.Last > NumberHold) w.Total = 0f;
                    w.Total += w.Health - hp;
                    w.Last = now;
                }
                w.Health = hp;
                var staggering = c.IsStaggering();
                // The flash fires only on the transition into staggering, and only when the
                // stagger effect setting is on.
                if (staggering && !w.Staggering && Pieces.FxEnemyStagger.Value) w.Flash = 1f;
                w.Staggering = staggering;
                // Linear decay over 0.4 s. At 60 fps each frame removes about 0.042, so a full
                // flash lasts about 24 frames.
                w.Flash = Mathf.Max(0f, w.Flash - dt / 0.4f);

                Number(health, w, now);
                StaggerFlash(health, w.Flash);
            }
            // Past 300 tracked creatures, all state is dropped. Survivors restart at Health −1, so
            // the reset produces no false damage.
            if (watched.Count > 300) watched.Clear();
        }

        /// <summary>A thin filled strip below the bar at offset <paramref name="y"/>; returns the offset for the next one.</summary>
        private static float Strip(RectTransform box, string name, float amount, Color color, float y)
        {
            // A strip is a child of the box found again by name. It is created only once there is
            // something to show.
            var strip = box.Find(name) as RectTransform;
            var show = amount > 0.005f;
            if (strip == null)
            {
                if (!show) return y;
                var w = Mathf.Max(4f, box.rect.width);
                strip = UiUtil.NewRect(name, box);
                // Anchor and pivot sit at the box's top centre. The anchored position then
                // measures downward from the top edge.
                strip.pivot = strip.anchorMin = strip.anchorMax = new Vector2(0.5f, 1f);
                strip.sizeDelta = new Vector2(w, StripH);
                var track = UiUtil.NewImage("Track", strip, new Color(0f, 0f, 0f, 0.65f));
                track.raycastTarget = false;
                track.sprite = ShapeArt.Pill(w, StripH);
                UiUtil.Stretch(track.rectTransform, 0f);
                var fill = UiUtil.NewImage("Fill", strip, color);
                fill.raycastTarget = false;
                fill.sprite = ShapeArt.Pill(w, StripH);
                UiUtil.Stretch(fill.rectTransform, 0f);
                // Horizontal fill from the left, so fillAmount equals the shown fraction.
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Horizontal;
                fill.fillOrigin = 0;
                ThemedBar.Border(strip, WiderBy);
            }
            if (strip.gameObject.activeSelf != show) strip.gameObject.SetActive(show);
            if (!show) return y;
            // Example: box height 18 and y = 3 put the strip's top 21 units below the box top,
            // which is 3 units under its bottom edge.
            strip.anchoredPosition = new Vector2(0f, -box.rect.height - y);
            var f = strip.Find("Fill").GetComponent<Image>();
            f.fillAmount = amount;
            f.color = color;
            // The next strip starts one strip height and one gap lower.
            return y + StripH + StripGap;
        }

        /// <summary>
        /// The rhui_ prefix keeps these added children out of ScaleAll's rescaling.
        /// </summary>
        private const string StaggerStrip = "rhui_pov_stagger";
        private const string WardStrip = "rhui_pov_ward";
        private const float StripH = 4f;
        private const float StripGap = 3f;
        /// <summary>
        /// Resolved lazily from the first HUD entry and shared by PovStrips and Effects.
        /// </summary>
        private static FieldInfo hudGui;

        private const string NumberName = "rhui_dmg_number";
        private const string FlashName = "rhui_stagger_flash";
        /// <summary>
        /// The label stays fully opaque for NumberHold seconds after the last hit, then fades over
        /// NumberFade, for 2.1 s in all.
        /// </summary>
        private const float NumberHold = 1.6f;
        private const float NumberFade = 0.5f;

        /// <summary>Damage tracker over Character.GetHealth(); accumulates while a stream lasts.</summary>
        private class Watch
        {
            /// <summary>
            /// −1 means no reading yet. Last starts at −10 so the first frame's age is far past
            /// hold and fade.
            /// </summary>
            public float Health = -1f;
            public float Last = -10f;
            public float Total;
            public float Flash;
            public bool Staggering;
        }
        private readonly Dictionary<int, Watch> watched = new Dictionary<int, Watch>();

        /// <summary>Marks a grown bar box with what is needed to undo the growth.</summary>
        private class GrownMark : MonoBehaviour
        {
            /// <summary>
            /// anchoredPosition from before growth and the width factor used (1 for boss plates).
            /// Because it lives on the box, the box counts as grown for as long as this component
            /// exists.
            /// </summary>
            public Vector2 BoxPos;
            public float Wider = 1f;
        }

        private static void Number(RectTransform box, Watch w, float now)
        {
            var label = box.Find(NumberName)?.GetComponent<TMP_Text>();
            var age = now - w.Last;
            // The label shows only with the numbers setting on, a total of at least 0.5, and age
            // inside hold plus fade.
            var show = Pieces.FxEnemyNumbers.Value && w.Total >= 0.5f && age < NumberHold + NumberFade;
            if (label == null)
            {
                if (!show) return;
                label = UiUtil.NewText(NumberName, box, 15, UiStyle.Hover, TextAnchor.MiddleLeft, new Vector2(80f, 20f), true);
                label.raycastTarget = false;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.alignment = TextAlignmentOptions.MidlineLeft;
                if (Fonts.Ready && Fonts.Heading != null) label.font = Fonts.Heading;
                var rt = label.rectTransform;
                // The label's anchor is the box's right-middle and its pivot is its own
                // left-middle, so it starts 8 units right of the plate.
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);  // free spot right of the plate
                rt.pivot = new Vector2(0f, 0.5f);
                rt.anchoredPosition = new Vector2(8f, 0f);
            }
            if (label.gameObject.activeSelf != show) label.gameObject.SetActive(show);
            if (!show) return;
            var text = Mathf.RoundToInt(w.Total).ToString();
            if (label.text != text) label.text = text;
            // Each hit resets Last, so the label pops to 1.25× and shrinks to 1× over 0.15 s.
            // Example: at age 0.075, pop is 0.5 and the scale is 1.125.
            var pop = Mathf.Clamp01(1f - age / 0.15f);
            label.rectTransform.localScale = Vector3.one * (1f + 0.25f * pop);
            var c = UiStyle.Hover;
            // Example: at age 1.85, alpha is 1 − 0.25 / 0.5 = 0.5.
            c.a = age < NumberHold ? 1f : 1f - (age - NumberHold) / NumberFade;
            label.color = c;
        }

        /// <summary>A warm white wash over the plate whose alpha follows the decaying flash.</summary>
        private static void StaggerFlash(RectTransform box, float amount)
        {
            var flash = box.Find(FlashName)?.GetComponent<Image>();
            if (flash == null)
            {
                if (amount <= 0f) return;
                var w = Mathf.Max(4f, box.rect.width);
                var h = Mathf.Max(4f, box.rect.height);
                flash = UiUtil.NewImage(FlashName, box, Color.clear);
                flash.raycastTarget = false;
                // The flash sprite is sized to the plate and its shape follows the current look.
                flash.sprite = UiLook.Current == UiLook.Elden ? EldenTheme.BarFill(w, h, Color.white) : ShapeArt.Pill(w, h);
                var rt = flash.rectTransform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(w, h);
            }
            // Moved last every frame so it draws above all fills, including children added after
            // it.
            flash.transform.SetAsLastSibling();
            // Alpha follows the square of the flash, so the tail fades faster. At 0.5 the alpha is
            // 0.85 × 0.25 ≈ 0.21.
            flash.color = new Color(1f, 0.95f, 0.8f, 0.85f * amount * amount);
            // Disabled at zero so an idle flash is not drawn.
            flash.enabled = amount > 0f;
        }

        /// <summary>
        /// Adaptive overlap rule for a decoration plate: if its drawn ink touches the plate, drop it just
        /// below or just above it (whichever side of the frame it sits on). Runs in world space per plate,
        /// so the level/status runes peel off the health and stamina bars instead of crossing them.
        /// </summary>
        private static void Nudge(RectTransform piece, float left, float bottom,
            float right, float top, float gap)
        {
            if (piece == null || !piece.gameObject.activeInHierarchy) return;
            // Builds the world-space bounds of the piece's visible ink, skipping disabled graphics
            // and those with alpha under 0.01.
            var minx = float.MaxValue;
            var maxx = float.MinValue;
            var miny = float.MaxValue;
            var maxy = float.MinValue;
            foreach (var g in piece.GetComponentsInChildren<Graphic>())
            {
                if (!g.enabled || g.color.a < 0.01f) continue;
                g.rectTransform.GetWorldCorners(corners);
                minx = Mathf.Min(minx, corners[0].x);
                miny = Mathf.Min(miny, corners[0].y);
                maxx = Mathf.Max(maxx, corners[2].x);
                maxy = Mathf.Max(maxy, corners[2].y);
            }
            // minx > maxx means no visible graphic was found. Vertical overlap is padded by the
            // gap; horizontal overlap is not.
            if (minx > maxx || maxx <= left || minx >= right || maxy + gap <= bottom || miny - gap >= top)
                return;
            // The side is chosen by comparing centres. Example: bar 0..10, gap 1, piece 8..12. The
            // piece's centre 10 is above 5, so it moves up by 10 + 1 − 8 = 3 and its bottom lands
            // at 11.
            var below = (miny + maxy) / 2f < (bottom + top) / 2f;
            piece.position += new Vector3(0f, below ? bottom - gap - maxy : top + gap - miny, 0f);
        }

        /// <summary>Scale the bar box and everything in it; the box itself keeps its position.</summary>
        private static void ScaleAll(RectTransform box, float wider, float taller)
        {
            void Scale(RectTransform r, bool isBox)
            {
                var size = r.sizeDelta;
                var pos = r.anchoredPosition;
                // plates anchor to a side (and by outline, to a corner): stretching those axes
                // too would double the growth or push a corner decoration off the edge
                var horizontal = Mathf.Approximately(r.anchorMin.x, r.anchorMax.x);
                var vertical = Mathf.Approximately(r.anchorMin.y, r.anchorMax.y);
                // Only axes whose anchors coincide are scaled; stretched axes already follow the
                // parent's new size. Child offsets scale too, so their spacing grows in
                // proportion, while the box's own position is left to the caller.
                if (horizontal)
                {
                    size.x *= wider;
                    if (!isBox) pos.x *= wider;
                }
                if (vertical)
                {
                    size.y *= taller;
                    if (!isBox) pos.y *= taller;
                }
                r.sizeDelta = size;
                if (!isBox) r.anchoredPosition = pos;
            }
            Scale(box, true);
            // Inactive children are included, so hidden parts stay in proportion when they appear.
            foreach (var child in box.GetComponentsInChildren<RectTransform>(true))
                if (child != box && !child.name.StartsWith("rhui_"))
                    Scale(child, false);
            // GuiBar keeps its own width in m_width (read by reflection), so SetWidth re-applies
            // it scaled. A missing field reads as 0, and that bar is skipped.
            foreach (var g in box.GetComponentsInChildren<GuiBar>(true)) // only our health/stamina rows
                if (g.m_bar != null)
                {
                    var width = BarWidth != null ? (float)BarWidth.GetValue(g) : 0f;
                    if (width > 0.01f) g.SetWidth(width * wider);
                }
        }

        /// <summary>Revert our widen-and-heighten on a bar box, for unpatch.</summary>
        private static void Ungrow(RectTransform box)
        {
            var mark = box.GetComponent<GrownMark>();
            if (mark == null) return;
            // Uses the inverse factors: 1/1.25 = 0.8 for width and 1/1.8 ≈ 0.556 for height.
            ScaleAll(box, 1f / mark.Wider, 1f / TallBy);
            box.anchoredPosition = mark.BoxPos;
            // Destroyed immediately so the box counts as ungrown at once, and a later Dress grows
            // it again.
            UnityEngine.Object.DestroyImmediate(mark);
        }

        /// <summary>
        /// Returns the height added. Dress adds these up as push, so each bar steps below those
        /// already grown above it.
        /// </summary>
        private static float Grow(RectTransform box, float wider, float push)
        {
            var h0 = box.rect.height;
            var mark = box.gameObject.AddComponent<GrownMark>();
            mark.Wider = wider;
            mark.BoxPos = box.anchoredPosition;
            ScaleAll(box, wider, TallBy);
            var added = box.rect.height - h0;
            // keep the top edge in place and step below the bars already grown above
            box.anchoredPosition += new Vector2(0f, -added * (1f - box.pivot.y) - push);
            return added;
        }

        private static void Dress(Transform hud)
        {
            // Boss plates keep their width (factor 1) but still grow taller.
            var boss = hud.name.ToLowerInvariant().Contains("boss");
            float push = 0;
            foreach (var name in new[] { "Health", "Stamina" })
            {
                var box = hud.Find(name) as RectTransform;
                if (box == null) continue;
                // per-bar marker: grow only once, also across reopen
                if (box.GetComponent<GrownMark>() == null) push += Grow(box, boss ? 1f : WiderBy, push);
                ThemedBar.Track(box, false, Img(box, "darken"), Img(box, "bkg"));
                ThemedBar.Border(box, WiderBy);
                ThemedBar.ThemeFrame(box);
                foreach (Transform c in box)
                {
                    if (c.GetComponent<GuiBar>() == null) continue;
                    var fill = c.Find("bar") as RectTransform;
                    var img = fill != null ? fill.GetComponent<Image>() : null;
                    if (fill == null || img == null) continue;
                    // Fill colours by child name: "slow" gets the lag colour, "friendly" gets
                    // green, and any other fill is gold in the Stamina box and red in the Health
                    // box.
                    var col = c.name.Contains("slow") ? Lag : c.name.Contains("friendly") ? Green
                        : name == "Stamina" ? Stamina : Red;
                    var dressed = ThemedBar.Dress(c as RectTransform, col, fill, followAnchor: false, track: false, img);
                    if (c.name.Contains("slow")) // the lag sweep trails the other fills of the box
                    {
                        // The other, non-lag fills of the same box become the targets the lag
                        // sweep trails.
                        var bars = new List<RectTransform>();
                        foreach (Transform o in box)
                            if (o != c && o.GetComponent<GuiBar>() != null && !o.name.Contains("slow"))
                            {
                                var f = o.Find("bar") as RectTransform;
                                if (f != null) bars.Add(f);
                            }
                        dressed.TrailOf(bars.ToArray());
                    }
                }
            }
            var darken = hud.Find("Darken")?.GetComponent<Image>();
            if (darken != null) darken.enabled = false;
            var nameText = hud.Find("Name")?.GetComponent<TMP_Text>();
            if (nameText != null && Fonts.Ready && Fonts.Heading != null) nameText.font = Fonts.Heading;

            // level stars become rune sparks, gold-tinted unless Path of Valheiman colours them
            foreach (var group in new[] { "level_2", "level_3" })
            {
                var g = hud.Find(group);
                if (g == null) continue;
                foreach (var img in g.GetComponentsInChildren<Image>(true))
                {
                    // The group's own Image, if any, is skipped; only images below it are
                    // restyled.
                    if ((object)img.transform == g) continue;
                    // Any sprite that is not one of the sparks is taken as the game's star, so
                    // re-dressing never records a spark as the original.
                    if (img.sprite != null && !sparks.Contains(img.sprite)) gameStar = img.sprite;
                    var r = img.rectTransform.rect;
                    // The spark is square, sized to the image rect's larger side, with a minimum
                    // of 8.
                    var spark = RuneSpark(Mathf.Max(8f, Mathf.Max(r.width, r.height)));
                    if (spark != null)
                    {
                        sparks.Add(spark);
                        img.sprite = spark;
                        img.preserveAspect = true;
                    }
                    // Direct children of the group take the bottom gold and deeper images take the
                    // top gold. When PovBridge is present, the existing colours are left as they
                    // are.
                    if (!PovBridge.Present) img.color = img.transform.parent == g ? ShapeArt.GoldBottom : ShapeArt.GoldTop;
                }
            }
        }

        // sparks gathered for RestoreAll; gameStar for the toggle-off.
        private static readonly HashSet<Sprite> sparks = new HashSet<Sprite>();
        /// <summary>
        /// A single sprite, written back onto every image that still holds a spark.
        /// </summary>
        private static Sprite gameStar;

        /// <summary>
        /// Fit the rarity row's timer digits to the last active modifier plate before them:
        /// font sized from the plate, box sized to the text, placed just right of the plate.
        /// </summary>
        private static void TightenTimes(RectTransform row)
        {
            var times = row.Find("Times")?.GetComponent<TMP_Text>();
            if (times == null || !times.gameObject.activeSelf) return;
            var box = times.rectTransform;
            RectTransform prev = null;
            foreach (Transform child in row)
            {
                // Picks the active Modifier plate with the largest x that still lies left of the
                // Times label.
                if (!child.name.StartsWith("Modifier") || !child.gameObject.activeSelf) continue;
                var plate = child as RectTransform;
                if (plate == null || plate.anchoredPosition.x >= box.anchoredPosition.x) continue;
                if (prev == null || plate.anchoredPosition.x > prev.anchoredPosition.x) prev = plate;
            }
            if (prev == null) return;
            var plateWidth = prev.rect.width;
            // Example: a 20-unit plate gives size 12.4. Narrow plates floor at 8.
            var fontSize = Mathf.Max(8f, plateWidth * 0.62f); // digits sized from the plate width
            if (!Mathf.Approximately(times.fontSize, fontSize)) times.fontSize = fontSize;
            // keep the label as wide as the text it holds
            var need = times.GetPreferredValues(times.text).x + 1f;
            if (Mathf.Abs(box.sizeDelta.x - need) > 0.5f) box.sizeDelta = new Vector2(need, box.sizeDelta.y);
            // Treats the plate's anchored x as its centre, so its right edge plus a 1-unit gap
            // marks the label's left edge, then adds the pivot share. Example: plate at 40, width
            // 20, need 15, pivot 0.5 gives 40 + 10 + 1 + 7.5 = 58.5.
            var x = prev.anchoredPosition.x + plateWidth * 0.5f + 1f + box.pivot.x * need;
            if (Mathf.Abs(box.anchoredPosition.x - x) > 0.25f) box.anchoredPosition = new Vector2(x, box.anchoredPosition.y);
            if (times.alignment != TextAlignmentOptions.MidlineLeft) times.alignment = TextAlignmentOptions.MidlineLeft;
        }

        // A grayscale four-point star: light upper half, a slightly darker lower half and a dark
        // rim, supersampled 4x4 per pixel; tinted by the image colour.
        internal static Sprite RuneSpark(float size)
            => ShapeArt.Custom("rhui_runespark", size, size, (x, y, pw, ph) =>
            {
                // Each pixel is sampled on a 4×4 grid mapped to −1..1. Example: pixel 0 of 16,
                // first sample, gives (0.125 / 16) × 2 − 1 ≈ −0.984.
                const int AA = 4;
                var acc = new Color(0, 0, 0, 0);
                for (var j = 0; j < AA; j++)
                    for (var i = 0; i < AA; i++)
                    {
                        var p = new Vector2((x + (i + 0.5f) / AA) / pw * 2f - 1f, (y + (j + 0.5f) / AA) / ph * 2f - 1f);
                        var c = new Color(0, 0, 0, 0);
                        // Points inside the 0.82-scaled star are the body; points between scale
                        // 0.82 and 1 form the dark rim.
                        if (Inside(p, 1f)) // star, with a dark rim
                        {
                            c = Inside(p, 0.82f) ? (p.y >= 0f ? new Color(1f, 1f, 1f, 1f)
                                : new Color(0.84f, 0.84f, 0.84f, 1f)) : new Color(0.16f, 0.16f, 0.16f, 1f);
                        }
                        acc += c;
                    }
                // The average of the 16 samples gives antialiased edges.
                return acc / (AA * AA);
            }, true);

        /// <summary>
        /// Vertices alternate between tips and inner corners: vertical tips reach 0.95, horizontal
        /// tips 0.75, and inner corners sit at ±0.17.
        /// </summary>
        private static readonly Vector2[] Spark = {
            new Vector2(0f, 0.95f), new Vector2(0.17f, 0.17f), new Vector2(0.75f, 0f),
            new Vector2(0.17f, -0.17f), new Vector2(0f, -0.95f), new Vector2(-0.17f, -0.17f),
            new Vector2(-0.75f, 0f), new Vector2(-0.17f, 0.17f)
        };

        /// <summary>Ray cast: does the point sit inside the star (four points, scaled by k)?</summary>
        private static bool Inside(Vector2 p, float k)
        {
            // Even-odd crossing test: each edge straddling p.y whose crossing lies right of p
            // flips the result. The straddle check guarantees a.y ≠ b.y, so the division is
            // defined.
            var inside = false;
            for (int i = 0, j = Spark.Length - 1; i < Spark.Length; j = i++)
            {
                var a = Spark[i] * k;
                var b = Spark[j] * k;
                if ((a.y > p.y) != (b.y > p.y) &&
                    p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        private static readonly Color Red = Theme.Hex("#c23a2c");
        private static readonly Color Green = Theme.Hex("#5aa646");
        private static readonly Color Lag = new Color(1f, 0.92f, 0.82f, 0.9f);
        private static readonly Color Stamina = Theme.Hex("#d6a63c");   // gold, distinct from the lag-sweep's off-white
        private static readonly string[] AroundBar = { "level_2", "level_3", "PT_RarityModifiers" };
        private static readonly Color WardBlue = Theme.Hex("#7fb8ff");
        /// <summary>
        /// Resolved once. A null result is tolerated by the ?. and null checks at each use.
        /// </summary>
        private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static readonly FieldInfo BarWidth = AccessTools.Field(typeof(GuiBar), "m_width");
        /// <summary>
        /// Example: a 100×10 bar grows to 125×18.
        /// </summary>
        private const float WiderBy = 1.25f;
        private const float TallBy = 1.8f;

        /// <summary>
        /// Null when the child or its Image is missing.
        /// </summary>
        private static Image Img(Transform box, string n) => box.Find(n)?.GetComponent<Image>();

        // Undo everything when the feature turns off: strips, numbers, flashes, themed bars,
        // the growth and the rune stars.
        private void RestoreAll(Transform root)
        {
            // Destroy is deferred to the end of the frame, but the rhui_ prefix keeps those
            // children out of Ungrow's rescaling anyway.
            foreach (Transform hud in root)
            {
                foreach (var bar in new[] { "Health", "Stamina" })
                {
                    var box = hud.Find(bar) as RectTransform;
                    if (box == null) continue;
                    ThemedBar.Untrack(box, Img(box, "darken"), Img(box, "bkg"));
                    foreach (var n in new[] { StaggerStrip, WardStrip, NumberName, FlashName })
                        if (box.Find(n) is Transform f) Destroy(f.gameObject);
                    // ThemedBar components are removed before Ungrow so the growth is undone on
                    // the game's own layout.
                    foreach (var t in box.GetComponentsInChildren<ThemedBar>(true)) t.Remove();
                    Ungrow(box);
                }
            }
            // Sprites are restored by membership in sparks, so only images still holding a spark
            // are changed.
            if (gameStar != null) // restore the game's stars onto whatever still holds ours
                foreach (Transform hud in root)
                    foreach (var group in new[] { "level_2", "level_3" })
                    {
                        var g = hud.Find(group);
                        if (g == null) continue;
                        foreach (var img in g.GetComponentsInChildren<Image>(true))
                            if (img.sprite != null && sparks.Contains(img.sprite)) img.sprite = gameStar;
                    }
            // Emptying the set makes every plate be dressed again once the feature returns.
            done.Clear();
        }
    }
}
