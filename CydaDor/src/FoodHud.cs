/*
 * Draws the local player's active foods in one of two layouts picked by UiStyle.CleanHud. The
 * classic look uses round icon slots with a draining radial ring and a timer text. The clean look
 * uses BannerRow plates, plus snack rows when PovBridge reports PoV. Build or BuildClean must fill
 * the slot and plate arrays before Tick or ApplyTheme read them. On each tick, the code reads
 * Player.m_localPlayer.GetFoods() by index: the first three rows always show (dimmed when empty),
 * and the fourth shows only when filled. In the clean look, CurrentPosition seats the element left
 * of the vitals HUD, and HideVanilla hides or restores the stock food widgets by name.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>Food — three circular icon slots (Food0..2, dimmed-but-kept so the
    /// vanilla 3-slot layout holds) plus one extra, each with a timer below, hover the
    /// detail, charge draining from the top inside a gold ring. The clean look uses
    /// plate rows left of the vitals instead. Vanilla food bar and slots hidden where
    /// present.</summary>
    public class FoodHud : UiElement
    {
        const int Count = 4;    // three vanilla slots plus one extra
        const int VanillaSlots = 3;

        // Slot size and gap; slot pitch is 62 px.
        const float Size = 52f, Gap = 10f, TextH = 16f;
        /// <summary>
        /// Shared by every FoodHud instance and keyed by the value built in TimerText; it never
        /// holds more than a few hundred strings, because TimerText empties it once it passes 256
        /// entries.
        /// </summary>
        static readonly Dictionary<long, string> timerCache = new Dictionary<long, string>();

        /// Cached min:sec text for a buff timer - one string per second per distinct remaining
        /// time, instead of Mathf.CeilToInt(t/60) + "m" allocated every frame per active buff.
        static string TimerText(float secs)
        {
            // whole and ceil differ except at an exact integer, so 120.0 s (whole 120, ceil 120)
            // and 120.4 s (whole 120, ceil 121) get separate entries; the minute text also differs
            // there, 2m against 3m.
            int whole = Mathf.FloorToInt(secs), ceil = Mathf.CeilToInt(secs);
            long key = ((long)whole << 20) ^ ((long)ceil << 4) ^ HudFormats.TimerKey;
            if (timerCache.TryGetValue(key, out string cached)) return cached;
            // Clearing everything rather than evicting one entry keeps the cost flat; the next
            // calls simply rebuild the strings they need.
            if (timerCache.Count > 256) timerCache.Clear();
            // Above a minute the figure rounds up to whole minutes, so 125.3 s gives 3m; below it
            // whole seconds are floored, so 42.7 s gives 42s.
            return timerCache[key] = HudFormats.Timer(secs, secs >= 60f ? Mathf.CeilToInt(secs / 60f).ToString() + "m" : whole.ToString() + "s");
        }

        /// <summary>
        /// In the classic look every field is built; in the clean look only Root is set, which is
        /// why ApplyTheme returns early there.
        /// </summary>
        class Slot
        {
            public Image Bg, Icon, Ring, Disc, Dots; public TMP_Text Time;
            public RectTransform Root;
        }
        readonly Slot[] slots = new Slot[Count];
        /// <summary>
        /// Last m_time seen per plate index, compared on the next tick to spot a food that was
        /// eaten again.
        /// </summary>
        readonly float[] lastTime = new float[8];

        public override string Title => "Food";

        public override bool HasPartner => UiStyle.CleanHud;

        public bool Following => FollowsPartner;

        protected override bool HasCleanLayout => true;

        /// <summary>
        /// Read afresh on every use; BuildClean reads it once for the plate width, gap and element
        /// size.
        /// </summary>
        static bool PovRows => PovTheme.Active;

        protected override bool LayoutByLook => true;

        /// Clean-look stack of food-banner rows: the vanilla slots' own plates
        /// (dimmed when empty), then plates for any food eaten beyond those slots.
        const float CleanSize = 44f, CleanGap = 10f;
        const float PlateW = 230f, PlateH = 32f, PlateGap = 5f;
        /// <summary>
        /// Filled only by BuildClean, so these stay null in the classic look, and TickSnacks checks
        /// plates[0] before use.
        /// </summary>
        readonly BannerRow[] plates = new BannerRow[Count];
        /// <summary>
        /// Stays empty unless PovBridge.Present was true when BuildClean ran.
        /// </summary>
        readonly BannerRow[] snackPlates = new BannerRow[Count];
        const float PovPlateW = 168f, PovSnackRoom = 72f, PovGap = 6f;
        const int MaxSnacks = 4;
        readonly List<PovSnack> snacks = new List<PovSnack>();
        /// <summary>
        /// Static cache of PoV's own snack badge canvas, found by name and shared by all instances.
        /// </summary>
        static Canvas povSnackCanvas;
        /// <summary>
        /// Unscaled time before which no further name lookup for the badge canvas is attempted.
        /// </summary>
        static float povSnackLook;

        void BuildClean()
        {
            // PoV rows are narrower (168 px) but the element gains 72 px on the right for snack
            // room, so the total is 240 px against 230 px.
            float w = PovRows ? PovPlateW : PlateW;
            float gap = PovRows ? PovGap : PlateGap;
            // Height is four plates plus three gaps: 4*32 + 3*5 = 143 px, or 4*32 + 3*6 = 146 px
            // with PoV rows.
            Rect.sizeDelta = new Vector2(w + (PovRows ? PovSnackRoom : 0f), Count * PlateH + (Count - 1) * gap);
            for (int i = 0; i < Count; i++)
            {
                var row = BannerRow.Create(Rect, w, PlateH, BannerRow.Kind.Food);
                var rt = (RectTransform)row.transform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                // Rows hang down from the top-left corner, one pitch apart: with a 5 px gap, row 0
                // sits at y 0 and row 3 at y -111.
                rt.anchoredPosition = new Vector2(0f, -i * (PlateH + gap));
                plates[i] = row;
                slots[i] = new Slot { Root = rt };
            }
            // Snack plates exist only with PoV present; with it absent, snackPlates stays all null
            // and TickSnacks is never called.
            if (!PovBridge.Present) return;
            // Snack plates stack upwards above the food rows
            for (int i = 0; i < MaxSnacks; i++)
            {
                var row = BannerRow.Create(Rect, PlateW, PlateH, BannerRow.Kind.Food);
                var rt = (RectTransform)row.transform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                // Positive y with a top pivot places these above the element: 37, 74, 111 and 148
                // px up. Their width is always PlateW, even when PoV rows are narrower.
                rt.anchoredPosition = new Vector2(0f, (i + 1) * (PlateH + PlateGap));
                snackPlates[i] = row;
            }
        }

        /// Shows or hides PoV's own snack badge canvas; looked up by name at most once a second.
        static void PovSnackBadges(bool show)
        {
            if (povSnackCanvas == null)
            {
                // While the canvas is unknown, a show request has nothing to enable and returns. A
                // hide request searches the scene only once the one-second wait has passed, so a
                // missing canvas costs one lookup a second.
                if (show || Time.unscaledTime < povSnackLook) return;
                povSnackLook = Time.unscaledTime + 1f;
                var go = GameObject.Find("PT_Snacks");
                povSnackCanvas = go != null ? go.GetComponent<Canvas>() : null;
                if (povSnackCanvas == null) return;
            }
            // Writing enabled only when it differs avoids touching the canvas every frame.
            if (povSnackCanvas.enabled != show) povSnackCanvas.enabled = show;
        }

        /// PoV: snack badges keep their own stack above the rows; empty slots stay empty.
        void TickSnacks()
        {
            PovBridge.Snacks(snacks);
            // PoV's badges are hidden as soon as a snack exists or the canvas has been found once,
            // so the snacks appear only in the rows drawn here.
            if (snacks.Count > 0 || povSnackCanvas != null) PovSnackBadges(false);
            // When the first plate can hold a snack, snacks go onto the food plates themselves,
            // and the separate snack plates are turned off.
            if (plates[0] != null && plates[0].TakesSnack)
            {
                // Snacks seat into the food plates themselves
                for (int i = 0; i < MaxSnacks; i++)
                {
                    var p = plates[i]; if (p == null) continue;
                    // An inactive plate, such as an empty fourth slot, gets no snack; its snack
                    // area is cleared like the plates past the snack count.
                    if (i < snacks.Count && p.gameObject.activeSelf)
                    {
                        var snack = snacks[i];
                        p.SetSnack(snack.Item.GetIcon(), snack.Fraction, Short(snack.Left));
                        if (p.SnackArea != null && UiUtil.Hovered(p.SnackArea)) UiTooltip.Show("Snack: " + Localization.instance.Localize(snack.Item.m_shared.m_name),
                            string.Format("<color=#b9473d>Health</color>  +{0}\n<color=#cfae55>Stamina</color>  +{1}", Mathf.RoundToInt(snack.Health), Mathf.RoundToInt(snack.Stamina))
                            + (snack.Eitr > 0f ? string.Format("\n<color=#6493d4>Eitr</color>  +{0}", Mathf.RoundToInt(snack.Eitr)) : "") + "\nLasts  " + Short(snack.Left));
                    }
                    else p.SetSnack(null, 0f, "");
                }
                foreach (var pl in snackPlates)
                    if (pl != null && pl.gameObject.activeSelf) pl.gameObject.SetActive(false);
                return;
            }
            // Fallback path: one snack plate per snack, switched on for indices below snacks.Count
            // and off for the rest.
            for (int i = 0; i < MaxSnacks; i++)
            {
                var p = snackPlates[i]; if (p == null) continue;
                bool on = i < snacks.Count;
                if (p.gameObject.activeSelf != on) p.gameObject.SetActive(on);
                if (!on) continue;
                var snack = snacks[i];
                // Colours and enabled flags are set on every tick, so a plate reused for another
                // snack never keeps a stale look.
                p.Icon.enabled = p.Run.enabled = p.RunTrack.enabled = true;
                p.Icon.sprite = snack.Item.GetIcon();
                string name = "Snack: " + Localization.instance.Localize(snack.Item.m_shared.m_name);
                if (p.Name.text != name) p.Name.text = name;
                p.Name.color = UiStyle.Rest;
                p.Run.color = p.RunRest;
                p.Edge.color = ShapeArt.GoldBottom;
                p.Value.color = UiStyle.Muted;
                p.SetRun(snack.Fraction);
                p.Value.text = Short(snack.Left);
                if (UiUtil.Hovered((RectTransform)p.transform)) UiTooltip.Show(name,
                    string.Format("<color=#b9473d>Health</color>  +{0}\n<color=#cfae55>Stamina</color>  +{1}",
                        Mathf.RoundToInt(snack.Health), Mathf.RoundToInt(snack.Stamina))
                    + (snack.Eitr > 0f ? string.Format("\n<color=#6493d4>Eitr</color>  +{0}", Mathf.RoundToInt(snack.Eitr)) : ""));
            }
        }

        /// <summary>
        /// Both branches round up: 59.2 s gives 60s and 61 s gives 2m. Unlike TimerText, the result
        /// is not cached.
        /// </summary>
        static string Short(float secs) => HudFormats.Timer(secs, secs >= 60f ? Mathf.CeilToInt(secs / 60f) + "m" : Mathf.CeilToInt(secs) + "s");

        void TickClean()
        {
            var foods = Player.m_localPlayer.GetFoods();
            for (int i = 0; i < Count; i++)
            {
                var plate = plates[i];
                // A food entry counts only with a non-null item; a null list, a short list or a
                // null entry all leave the row empty.
                bool filled = foods != null && i < foods.Count && foods[i]?.m_item != null;
                // Non-short-circuit OR, so rows 0..2 show even when empty, and row 3 only when
                // filled.
                bool on = i < VanillaSlots | filled;
                if (plate.gameObject.activeSelf != on) plate.gameObject.SetActive(on);
                if (!on) continue;
                // The CanvasGroup is added on the first tick that reaches a shown plate and is
                // reused afterwards.
                var cg = plate.GetComponent<CanvasGroup>() ?? plate.gameObject.AddComponent<CanvasGroup>();
                cg.alpha = filled ? 1f : 0.45f;      // empty slot kept, dimmed - vanilla form
                // Hover is tested by rectangle with UiUtil.Hovered, so the plates need not block
                // pointer raycasts meant for what lies beneath.
                cg.blocksRaycasts = false;
                plate.Icon.enabled = plate.Run.enabled = plate.RunTrack.enabled = filled;
                if (!filled) { plate.Name.text = "Empty"; plate.Name.color = UiStyle.Muted; plate.Value.text = ""; plate.Edge.color = ShapeArt.GoldBottom; continue; }
                var f = foods[i];
                var sh = f.m_item.m_shared;
                // m_time normally only falls between ticks, so a new icon or a rise of more than
                // one unit since the last tick marks a fresh or repeated meal and replays the
                // appear animation.
                if (plate.Icon.sprite != f.m_item.GetIcon() || f.m_time > lastTime[i] + 1f)
                    Appear.Play(plate.transform, 0.9f, false);
                lastTime[i] = f.m_time;
                plate.Icon.sprite = f.m_item.GetIcon();
                string title = Localization.instance.Localize(sh.m_name);
                string name = PovBridge.Hearty(Player.m_localPlayer, f.m_name) ? title + " <color=#e8c06a>" + PovBridge.HeartyBadge + "</color>" : title;
                if (plate.Name.text != name) plate.Name.text = name;
                plate.Name.color = UiStyle.Rest;
                // The bar shows the share of burn time left, for example 600 of 1200 gives 0.5; a
                // zero burn time gives an empty bar rather than a division.
                plate.SetRun(sh.m_foodBurnTime > 0f ? Mathf.Clamp01(f.m_time / sh.m_foodBurnTime) : 0f);
                bool eatAgain = f.CanEatAgain();
                // Alpha swings between 0.2 and 1.0 at 5 radians per second; it applies only while
                // the food can be eaten again.
                float pulse = 0.6f + Mathf.Sin(Time.time * 5f) * 0.4f;
                plate.Run.color = eatAgain ? new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, pulse) : plate.RunRest;
                plate.Edge.color = eatAgain ? new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, pulse) : ShapeArt.GoldBottom;
                // The remaining seconds: m_time divided by the food rate. The rate is floored at
                // 0.01 to avoid dividing by zero.
                float secs = f.m_time / Mathf.Max(0.01f, Game.m_foodRate);
                // For example, m_time 300 at food rate 1 gives 300 s, shown as 5m.
                plate.Value.text = TimerText(secs);      // live each tick
                plate.Value.color = eatAgain ? UiStyle.Hover : UiStyle.Muted;
                if (UiUtil.Hovered((RectTransform)plate.transform)) UiTooltip.Show(title, Tip(f, sh));
            }
            // Snacks are refreshed after the food rows so they can take over plates that this loop
            // has just set active or inactive.
            if (PovBridge.Present) TickSnacks();
        }

        /// Clean look: left of the vitals stack, placed from its base corner; with PoV rows,
        /// kept clear of PoV's food and arrow cells.
        protected override Vector2 CurrentPosition
        {
            get
            {
                // Outside the clean look, or when not following, the saved position is used as is;
                // the same fallback covers a missing, inactive or cornerless vitals HUD and a
                // missing parent canvas.
                if (!UiStyle.CleanHud || !FollowsPartner) return Position.Value;
                VitalsHud vitals = null;
                foreach (var e in UiRoot.Elements)
                    if (e is VitalsHud v) { vitals = v; break; }
                var canvas = Rect.parent as RectTransform;
                if (vitals == null || canvas == null || !vitals.isActiveAndEnabled || vitals.Rect == null
                    || !vitals.BaseCorner(out var corner, out var cornerScale))
                    return Position.Value;
                // The scale is floored so that a zero scale still gives a finite width instead of
                // collapsing the element to a point.
                float scale = Mathf.Max(0.0001f, Rect.localScale.x);
                float width = Rect.sizeDelta.x * scale;
                // The right edge sits 48 px (scaled) right of the vitals corner, less TextH: with
                // corner x 400, scale 1 and width 240, x = 400 + 48 - 16 - 240 = 192.
                float x = corner.x + 48f * cornerScale - TextH - width;
                if (PovTheme.Active)
                    x = Mathf.Max(x, PovCellsRight(canvas, corner.y, corner.y + Rect.sizeDelta.y * scale) + 12f);
                // Position values are measured from the canvas rect's minimum corner, so the
                // corner point is shifted by it before it is returned.
                return new Vector2(x, corner.y) - canvas.rect.min;
            }
        }

        /// <summary>
        /// Reports the element's box on its canvas at the place CurrentPosition would put it;
        /// without a parent canvas it returns false with both corners at zero.
        /// </summary>
        public bool TargetRect(out Vector2 min, out Vector2 max)
        {
            min = max = Vector2.zero;
            var canvas = Rect != null ? Rect.parent as RectTransform : null;
            if (canvas == null) return false;
            min = UiUtil.LayoutMin(canvas, Rect, CurrentPosition);
            max = min + Rect.sizeDelta * Mathf.Max(0.0001f, Rect.localScale.x);
            return true;
        }

        // PoV's food & arrows cells: the rightmost edge of those overlapping the given
        // vertical band, re-measured every 0.25 s.
        static RectTransform povCells; static float povCellsAt, povLo, povHi;
        static float povCellsRight = float.NegativeInfinity;
        static float PovCellsRight(RectTransform root, float lo, float hi)
        {
            // A changed vertical band remeasures at once - the cache exists to stop the
            // per-frame scan, not to keep an old band for a quarter second.
            if (Time.unscaledTime >= povCellsAt || !Mathf.Approximately(lo, povLo) || !Mathf.Approximately(hi, povHi))
            {
                povCellsAt = Time.unscaledTime + 0.25f; povLo = lo; povHi = hi; povCellsRight = float.NegativeInfinity;
                // The container is looked up once, beside the vanilla health panel, and kept after
                // that; until it is found, every remeasure tries again.
                if (povCells == null && Hud.instance != null && Hud.instance.m_healthPanel != null && Hud.instance.m_healthPanel.parent != null)
                    povCells = Hud.instance.m_healthPanel.parent.Find("Valheiman food and arrows") as RectTransform;
                if (povCells != null && povCells.gameObject.activeInHierarchy)
                    foreach (Transform t in povCells)
                    {
                        var r = t as RectTransform;
                        if (r == null || !r.gameObject.activeInHierarchy
                            || !UiUtil.ScreenCorners(r, out var elemMin, out var elemMax)) continue;
                        var lMin = UiUtil.ScreenToLocal(root, elemMin);
                        var lMax = UiUtil.ScreenToLocal(root, elemMax);
                        // Strict overlap test: a cell that only touches the band's edge does not
                        // push the food element right.
                        if (lMax.y > lo && lMin.y < hi)
                            povCellsRight = Mathf.Max(povCellsRight, lMax.x);
                    }
            }
            return povCellsRight;
        }

        static string Tip(Player.Food f, ItemDrop.ItemData.SharedData sh)
        {
            float secs = f.m_time / Mathf.Max(0.01f, Game.m_foodRate);
            // Unlike Short, seconds here are floored, so 59.6 s reads 59s; minutes still round up.
            string left = secs >= 60f ? Mathf.CeilToInt(secs / 60f) + "m" : Mathf.FloorToInt(secs) + "s";
            // Current values are rounded up and maxima rounded to nearest, so a nearly spent food
            // never shows 0 while it still counts.
            return string.Format("<color=#b9473d>Health</color>  {0} / {1}\n", Mathf.CeilToInt(f.m_health), Mathf.RoundToInt(sh.m_food))
                + string.Format("<color=#cfae55>Stamina</color>  {0} / {1}\n", Mathf.CeilToInt(f.m_stamina), Mathf.RoundToInt(sh.m_foodStamina))
                + (sh.m_foodEitr > 0f ? string.Format("<color=#6493d4>Eitr</color>  {0} / {1}\n", Mathf.CeilToInt(f.m_eitr), Mathf.RoundToInt(sh.m_foodEitr)) : "")
                + string.Format("Healing  {0:0.#} per tick\n", sh.m_foodRegen)
                + "Lasts  " + left + (f.CanEatAgain() ? "  <color=#b8946a>(can eat again)</color>" : "");
        }

        protected override void Build()
        {
            if (UiStyle.CleanHud) { BuildClean(); return; }
            // Four 52 px slots on a 62 px pitch end at 3*62 + 52 = 238 px; the 68 px height is the
            // 52 px slot plus the 16 px timer strip.
            Rect.sizeDelta = new Vector2(238f, 68f);
            for (int i = 0; i < Count; i++)
            {
                var s = new Slot();
                s.Bg = UiUtil.Slot(Rect, "Food" + i, Size, out s.Icon);
                var rt = s.Bg.rectTransform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(i * 62f, 0f);
                s.Ring = UiUtil.NewImage("Ring", rt, Theme.Accent);
                UiUtil.Stretch(s.Ring.rectTransform, -3f);
                // Radial fill from the top, counter-clockwise: fillAmount 1 is a full ring and 0.5
                // is the left half, so the ring drains as the food burns.
                s.Ring.type = Image.Type.Filled;
                s.Ring.fillMethod = Image.FillMethod.Radial360;
                s.Ring.fillOrigin = (int)Image.Origin360.Top;
                s.Ring.fillClockwise = false;
                s.Time = UiUtil.NewText("Time", rt, 12, Theme.Text, TextAnchor.UpperCenter, new Vector2(62f, TextH), true);
                var tr = s.Time.rectTransform;
                // The timer hangs 1 px under the slot's bottom centre and is as wide as the slot
                // pitch.
                tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0f);
                tr.pivot = new Vector2(0.5f, 1f);
                tr.anchoredPosition = new Vector2(0f, -1f);
                slots[i] = s;
            }
        }

        protected override void ApplyTheme()
        {
            // In the clean look the slots have no Bg or Ring, so theming them here would fail on
            // nulls.
            if (UiStyle.CleanHud) return;    // plates put their own look on
            foreach (var s in slots)
            {
                UiUtil.Look(s.Bg, KitDraw.Look.Slot, Theme.SlotSprite);
                s.Ring.sprite = Theme.RingSprite;
            }
        }

        protected override void Tick()
        {
            if (UiStyle.CleanHud) { TickClean(); return; }
            var foods = Player.m_localPlayer.GetFoods();
            for (int i = 0; i < Count; i++)
            {
                var slot = slots[i];
                bool filled = foods != null && i < foods.Count && foods[i]?.m_item != null;
                bool on = i < VanillaSlots | filled;
                if (slot.Bg.gameObject.activeSelf != on) slot.Bg.gameObject.SetActive(on);
                if (!on) continue;

                // An empty slot keeps only its dimmed background; ring, timer and icon are all
                // turned off.
                slot.Ring.enabled = slot.Time.enabled = filled;
                slot.Icon.enabled = filled;
                slot.Bg.color = filled ? Color.white : new Color(1, 1, 1, 0.45f);    // dim = empty slot

                if (!filled) continue;
                var f = foods[i];
                var sh = f.m_item.m_shared;
                slot.Icon.sprite = f.m_item.GetIcon();
                // Full-strength outside the eat-again window
                slot.Icon.color = f.CanEatAgain()
                    ? new Color(1, 1, 1, 0.7f + Mathf.Sin(Time.time * 5f) * 0.3f)
                    : Color.white;
                slot.Ring.fillAmount = sh.m_foodBurnTime > 0f ? Mathf.Clamp01(f.m_time / sh.m_foodBurnTime) : 0f;

                float secs = f.m_time / Mathf.Max(0.01f, Game.m_foodRate);
                if (secs >= 60f)
                {
                    slot.Time.text = TimerText(secs);
                    slot.Time.color = Theme.Text;
                }
                else // under a minute: pulse the gold hard, it's about to run out
                {
                    slot.Time.text = TimerText(secs);
                    // The under-a-minute timer alpha swings between 0.1 and 1.0 at 10 radians per
                    // second, twice the rate of the icon pulse.
                    slot.Time.color = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b,
                        0.55f + Mathf.Sin(Time.time * 10f) * 0.45f);
                }

                if (UiUtil.Hovered(slot.Bg.rectTransform))
                {
                    // Reusing slot.Time.text keeps the Lasts line identical to the timer shown
                    // under the slot.
                    string tip = string.Format("<color=#b9473d>Health</color>  {0} / {1}\n", Mathf.CeilToInt(f.m_health), Mathf.RoundToInt(sh.m_food))
                        + string.Format("<color=#cfae55>Stamina</color>  {0} / {1}\n", Mathf.CeilToInt(f.m_stamina), Mathf.RoundToInt(sh.m_foodStamina))
                        + (sh.m_foodEitr > 0f ? string.Format("<color=#6493d4>Eitr</color>  {0} / {1}\n", Mathf.CeilToInt(f.m_eitr), Mathf.RoundToInt(sh.m_foodEitr)) : "")
                        + string.Format("Healing  {0:0.#} per tick\n", sh.m_foodRegen)
                        + "Lasts  " + slot.Time.text
                        + (f.CanEatAgain() ? "  <color=#b8946a>(can eat again)</color>" : "");
                    UiTooltip.Show(Localization.instance.Localize(sh.m_name), tip);
                }
            }
        }

        protected override void HideVanilla(bool on)
        {
            var hud = Hud.instance;
            if (on && hud != null)
            {
                // Slots 0..2 only - slot 3 has no vanilla icon/bg
                for (int i = 0; i < VanillaSlots; i++)
                {
                    // The loop variable is copied so each lambda captures its own index; a for
                    // variable is shared across iterations.
                    int slot = i;
                    // A lookup is passed rather than the transform itself, so VanillaHider
                    // resolves the target through the lambda.
                    VanillaHider.Hide("Hud food " + slot, () => FoodSlotOf(hud, slot));
                }
                VanillaHider.Hide("Hud food bar", () => hud.m_foodBarRoot);
                VanillaHider.Hide("Hud food icon", () => hud.m_foodIcon != null ? hud.m_foodIcon.rectTransform : null);
                VanillaHider.Hide("Hud food icon 2", () => hud.m_healthPanel != null ? hud.m_healthPanel.Find("foodicon (1)") as RectTransform : null);
                VanillaHider.Hide("Hud food text", () => hud.m_foodText != null ? hud.m_foodText.rectTransform : null);
            }
            else
            {
                // Restore keys must match the strings passed to Hide exactly, or the vanilla
                // widget stays hidden.
                for (int i = 0; i < VanillaSlots; i++) VanillaHider.Restore("Hud food " + i);
                // PoV's badge canvas is shown again only when the plugin or this element is
                // switched off, or when PovLook.StandsDown reports true for this element.
                if (!Plugin.Enabled.Value || !Enabled.Value || PovLook.StandsDown(this)) PovSnackBadges(true);
                VanillaHider.Restore("Hud food bar");
                VanillaHider.Restore("Hud food icon");
                VanillaHider.Restore("Hud food icon 2");
                VanillaHider.Restore("Hud food text");
            }
        }

        // A vanilla food icon may sit in its own "food..." parent - hide that parent when present
        static RectTransform FoodSlotOf(Hud hud, int i) => hud.m_foodIcons == null || i >= hud.m_foodIcons.Length || hud.m_foodIcons[i] == null ? null : FoodSlotOf2(hud, i);
        static RectTransform FoodSlotOf2(Hud hud, int i)
        {
            var icon = hud.m_foodIcons[i].rectTransform;
            var parent = icon.parent as RectTransform;
            // The parent is taken only when its name starts with "food" and it is not the health
            // panel, so hiding a slot never hides the whole health panel.
            return parent != null && parent != hud.m_healthPanel && parent.name.StartsWith("food") ? parent : icon;
        }
    }
}
