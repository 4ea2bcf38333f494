using System.Collections.Generic;
using PathOfValheiman.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // PathOfValheiman skin just changes its ornate art with roundRect corners. those are the
    // same shape the window frame was meant to trace, so when this is active the frame stops
    // building rects and rides those edges instead.
    public partial class PovSkin : MonoBehaviour
    {
        // a corner bit of guardian texture catches the hud panel behind the skin's round
        // one; sit a flat plate under the skin to cover it
        private void GuardianFrame()
        {
            Hud h = Hud.instance;
            RectTransform gp = h != null ? h.m_gpRoot : null;
            if (gp == null || !gp.gameObject.activeInHierarchy) return;
            Image bkg = gp.Find("Bkg")?.GetComponent<Image>();
            if (bkg == null) return;
            Hide(bkg);
            // Bkg is hidden on every call, but the plate is built only once.
            if (gpFrame != null) return;
            RectTransform src = bkg.rectTransform;
            RectTransform plate = UiUtil.NewRect("rhui_gpframe", gp);
            plate.anchorMin = src.anchorMin; plate.anchorMax = src.anchorMax;
            plate.pivot = src.pivot;
            plate.anchoredPosition = src.anchoredPosition;
            plate.sizeDelta = src.sizeDelta;
            // Placed just above Bkg, so it covers the hidden art but stays under the later
            // siblings.
            plate.SetSiblingIndex(bkg.transform.GetSiblingIndex() + 1);
            Vector2 sz = src.rect.size;
            Image fill = UiUtil.NewImage("Fill", plate, Appearance.Fade(Pov ? PovTheme.SlotFill : Dark, "OpSlot"));
            UiUtil.Stretch(fill.rectTransform, 0f); fill.raycastTarget = false;
            Sprite fs = Pov ? PovTheme.Fit("rarity-slot.background", sz.x, sz.y) : null;
            if (fs == null) fs = ShapeArt.RoundRect(sz.x, sz.y, 7f, Color.white, Color.white);
            fill.sprite = Own(fs);
            // inner shadow across the top and left inside the border, so the plaques hug the
            // edge rather than sitting in the middle of the slot
            Image shadow = UiUtil.NewImage("Sunk", plate, new Color(1f, 1f, 1f, 0.9f));
            UiUtil.Stretch(shadow.rectTransform, 0f); shadow.raycastTarget = false;
            // Shadow width is 30% of the plate width but never below 8; a 60-wide plate gives 18.
            shadow.sprite = Own(ShapeArt.InsetShadow(sz.x, sz.y, 4f, Mathf.Max(8f, sz.x * 0.3f)));
            Image edge = UiUtil.NewImage("Edge", plate, Pov ? PovTheme.SlotFrame : Line(0.6f));
            UiUtil.Stretch(edge.rectTransform, 0f); edge.raycastTarget = false;
            Sprite es = Pov ? PovTheme.Fit("rarity-slot.frame", sz.x, sz.y) : null;
            if (es == null) es = ShapeArt.RoundRectLine(sz.x, sz.y, 7f, 1.5f);
            edge.sprite = Own(es);
            gpFrame = plate.gameObject;
        }

        private static int Above(ImgOrig o)
        {
            // The index just above the art, or 0 when there is no art.
            return o.Art != null ? o.Art.transform.GetSiblingIndex() + 1 : 0;
        }

        private void Panel(ImgOrig o, Rect r)
        {
            Image img = o.Img;
            // Art at 5% alpha or less counts as empty.
            bool alive = img.enabled && img.color.a > 0.05f; // empty tiles hide their art, showing dark titles
            if (alive && IsDrawer(img)) alive = DrawerHasCells(img);
            Hide(img);
            if (!alive)
            {
                // a hidden tile must not leave its plaque standing in the dark
                if (o.Added != null) o.Added.SetActive(false);
                return;
            }
            Vector2 size = r.size;
            // the plaque vanilla put the art on is its own plane and holds its own position,
            // independent of the panel under it; when side tabs raise that panel, raise the
            // plaque with it
            float lift = Pov ? AlignLift(img) : 0f;
            // skin first, sized to the panel, so the arms read as part of it
            if (o.Added == null || (o.AddedFor - size).sqrMagnitude > 1f ||
                Mathf.Abs(lift - o.LiftFor) > 0.5f)
            {
                // Destroy is deferred to the end of the frame, so the old plate is still a child
                // during this call.
                if (o.Added != null) Destroy(o.Added);
                // match along to bit-for-bit: our own old ones, orphaned by a refresh throw, slip
                // Destroy now and then
                foreach (Transform ch in img.transform)
                    if (ch.name == "rhui_plate") Destroy(ch.gameObject);
                RectTransform plate = UiUtil.NewRect("rhui_plate", img.transform);
                plate.anchorMin = Vector2.zero; plate.anchorMax = Vector2.one;
                plate.pivot = new Vector2(0.5f, 0.5f); plate.offsetMin = plate.offsetMax = Vector2.zero;
                // Unity UI draws earlier siblings behind later ones; first place keeps the plate
                // under the art's other children.
                plate.SetAsFirstSibling();
                // a layout group around the segment would see us as just another child and blow
                // its work up to match
                plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                // side tabs sit the width of one tile beyond the panel; take the panel's own art,
                // straight sides reaching the bottom like the activated tile, under the panel
                if (size.x < 140f && size.y < 110f)
                {
                    // A failure here only loses the tab art; the plate is still built.
                    try
                    {
                        InsideTab(img.transform.parent, img.rectTransform);
                    }
                    catch (System.Exception e) { Plugin.Log.LogDebug("PoV tab: " + e.Message); }
                }
                float yShift = lift;                       // plaque and the rest of us, one step
                o.LiftFor = lift;
                if (Mathf.Abs(yShift) > 0.5f)
                {
                    // Raising the top offset extends the plate upward, and size grows by the same
                    // step so the frame art is built at the new height. A 300-tall panel with lift
                    // 20 gives a 320 plate.
                    plate.offsetMax = new Vector2(plate.offsetMax.x, plate.offsetMax.y + yShift);
                    size = new Vector2(size.x, size.y + yShift);
                }
                // inventory abuts the frame; slots and crafting run on to its edge
                float wd = Pov ? RightMatch(img, size) : 0f;
                if (Mathf.Abs(wd) > 0.5f)
                {
                    plate.offsetMax = new Vector2(plate.offsetMax.x + wd, plate.offsetMax.y);
                    size = new Vector2(size.x + wd, size.y);
                }
                WindowB.Build(plate, size, false, 0f);              // keep its corner now, room for actions later
                if (Pov) Band(plate, img, size, yShift);
                // Nothing in the plate takes raycasts, so clicks pass through to the panel.
                foreach (Image x in plate.GetComponentsInChildren<Image>()) { x.raycastTarget = false; ours.Add(x.sprite); }
                // AddedFor keeps the incoming rect size, not the lifted or widened one, so the
                // size test above compares like with like and does not rebuild on every call.
                o.Added = plate.gameObject; o.AddedFor = r.size;
            }
            // Re-show a plate that the empty-tile path hid earlier.
            if (!o.Added.activeSelf) o.Added.SetActive(true);
        }

        // amount the right edge runs on to, for the panels whose art stops in from the frame;
        // 0 off PoV, where that art already carries its own
        private static float RightMatch(Image img, Vector2 size)
        {
            InventoryGui g = InventoryGui.instance;
            // Only the wide panel, 900 or more across, under the equipment frame is widened.
            if (g == null || size.x < 900f || img.transform.parent == null
                || img.transform.parent.name != "Equipment and crafting frame") return 0f;
            RectTransform cr = g.m_crafting != null ? g.m_crafting.Find("Bkg") as RectTransform : null;
            if (cr == null) return 0f;
            Vector3[] cc = new Vector3[4]; cr.GetWorldCorners(cc);
            Vector3[] pc = new Vector3[4]; img.rectTransform.GetWorldCorners(pc);
            // World-space distance between the two top-right corners, turned into panel-local
            // units. Crafting edge at 1210, panel edge at 1180, scale 1.5 gives 20; anything 60 or
            // wider is treated as unrelated and gives 0.
            float run = (cc[2].x - pc[2].x) / Mathf.Max(0.0001f, img.rectTransform.lossyScale.x);
            return Mathf.Abs(run) < 60f ? run : 0f;
        }

        // drawers share their panel with the pin tab on the left, whose art dies with the
        // drawer: the writ takes the panel bare except for whatever that tab carries across
        private static bool IsDrawer(Image img)
        {
            return img.transform.parent != null && img.transform.parent.name == "Extra rows";
        }
        private static bool DrawerHasCells(Image img)
        {
            RectTransform extra = img.transform.parent as RectTransform;
            Transform row = extra.parent;
            // With no row to search, the drawer counts as alive.
            if (row == null) return true;
            Vector3[] c = new Vector3[4]; extra.GetWorldCorners(c);
            foreach (Transform s in row)
            {
                if (!s.gameObject.activeInHierarchy) continue;          // off tabs report stale centres
                if (s.GetComponent<InventoryElement>() == null) continue;
                Vector3 p = s.position;
                // the pin tab opens the drawer too; only an inventory cell means the drawer's alive
                if (p.x > c[0].x && p.x < c[2].x && p.y > c[0].y && p.y < c[1].y) return true;
            }
            return false;
        }

        // how far the art's top edge sits below the frame it's meant to run to, as a y step.
        // the frame's head overhangs its own chrome in tall windows, so the target height can't
        // be read off the frame's own corners; match the frame edge itself. nonzero only when
        // it's close, so the repaired windows compare equal to an exact float zero
        private static float AlignLift(Image img)
        {
            InventoryGui g = InventoryGui.instance;
            // The bag panel's lift comes from BagLift and does not depend on the crafting frame.
            if (IsBagPanel(img)) return BagLift(img.rectTransform);
            if (g == null || g.m_crafting == null || img.transform.parent != g.m_crafting.transform) return 0f;
            RectTransform frame = g.m_inventoryRoot != null
                ? g.m_inventoryRoot.Find("Valheiman equipment/Equipment and crafting frame") as RectTransform : null;
            if (frame == null || !frame.gameObject.activeInHierarchy) return 0f;
            Vector3[] fc = new Vector3[4]; frame.GetWorldCorners(fc);
            Vector3[] pc = new Vector3[4]; img.rectTransform.GetWorldCorners(pc);
            float gap = (fc[1].y - pc[1].y) / Mathf.Max(0.0001f, img.rectTransform.lossyScale.y);
            // Gaps of 0.5 or less return an exact 0 and so do gaps of 80 or more, so the lift
            // compare in Panel stays stable. Frame top at 800, panel top at 770, scale 1.5 gives a
            // lift of 20.
            return Mathf.Abs(gap) > 0.5f && Mathf.Abs(gap) < 80f ? gap : 0f;
        }

        private void AlignCrafting(InventoryGui gui)
        {
            RectTransform outer = gui.m_crafting;
            RectTransform frame = gui.m_inventoryRoot.Find("Valheiman equipment/Equipment and crafting frame") as RectTransform;
            RectTransform bkg = outer != null ? outer.Find("Bkg") as RectTransform : null;
            if (outer == null || frame == null || bkg == null || !frame.gameObject.activeInHierarchy || !outer.gameObject.activeInHierarchy) return;
            Vector3[] fc = new Vector3[4]; frame.GetWorldCorners(fc);
            Vector3[] bc = new Vector3[4]; bkg.GetWorldCorners(bc);
            float gap = (fc[1].y - bc[1].y) / Mathf.Max(0.0001f, outer.lossyScale.y);
        }

        // PoV art is a full-length palette band already carrying its black outline and shadow,
        // cut to the bare view for the larger sort toolbar. Cut each art back to the window's
        // rounded silhouette and put the plain title back: the strip between the band and the
        // window's corner arms stays empty, same as the plain theme's. Sized for the theme's
        // baseline; smaller ui scales derive from this planned height
        private void Band(RectTransform plate, Image panel, Vector2 size, float lift = 0f)
        {
            // Panels under 200 by 100 get no band.
            if (size.x < 200f || size.y < 100f) return;
            RectTransform win = WindowRoot(panel.transform);
            float room = size.x;
            // The wide equipment panel's band is capped at the window width plus 12. A 1000 plate
            // in a 940 window gives a 952 band.
            if (size.x > 900f && win != null && win.name == "Valheiman equipment")
                room = Mathf.Min(room, win.rect.width + 12f);
            // windows vanilla sends whole aside - the chest row, the profile's plate, the
            // matrix - keep their bare art rather than growing a band those windows fight
            List<(RectTransform rt, Vector2 at)> held = new List<(RectTransform, Vector2)>();
            // Each nudged element inside this window is set back to its stored position before the
            // title is measured; its current spot is kept in held so the unbanded exit can restore
            // it.
            if (win != null) foreach (var kv in new List<KeyValuePair<RectTransform, Vector2>>(nudged))
                if (kv.Key != null && kv.Key.IsChildOf(win))
                {
                    held.Add((kv.Key, kv.Key.anchoredPosition));
                    kv.Key.anchoredPosition = kv.Value;
                }
            float space = TitleDepth(panel, size, room, out TMP_Text title);
            // Only a positive depth is raised, so a zero result stays unbanded.
            if (space > 0f) space += lift;                          // the plate rode up, arms with it
            bool bag = IsBagPanel(panel);
            // For the bag, the band exists only when a title exists and the lift is positive; the
            // arm depth is half the lift.
            if (bag) { title = BagTitle(); space = title != null ? lift / 2f : 0f; }
            bool banded = space > 0f;
            if (!banded)
            {
                foreach (var h in held) h.rt.anchoredPosition = h.at;
                return;
            }
            if (title != null) MatchTitle(title);
            // The band height follows the crafting panel's world scale, then is brought into this
            // panel's local units. With BandH 40, crafting scale 1.2 and panel scale 0.8 the band
            // is 60 tall.
            float scale = InventoryGui.instance != null && InventoryGui.instance.m_crafting != null ? InventoryGui.instance.m_crafting.lossyScale.y
                : panel.rectTransform.lossyScale.y;                             // widened plate, no m_crafting scaling before first show
            float basedH = banded ? BandH * scale / Mathf.Max(0.0001f, panel.rectTransform.lossyScale.y) : 30f;
            if (banded && win != null && !bag) ClearBand(win, panel.rectTransform, room, basedH, lift);
            Sprite sp = PovTheme.TopBorder(room, basedH); if (sp == null) return;
            Image band = UiUtil.NewImage("rhui_topband", plate, Color.white);
            band.raycastTarget = false; band.sprite = sp;
            if (banded && title != null) CentreTitle(title, panel.rectTransform, basedH, lift);
            // the white plaques keep rising off the black for another step; their crown
            // stands `lift' over the panel's edge
            if (bag) bagBand = (panel.rectTransform, basedH, lift);
            RectTransform bt = band.rectTransform;
            // Anchored top-left with its pivot at the top, so the band hangs down from the plate's
            // top edge.
            bt.anchorMin = bt.anchorMax = new Vector2(0f, 1f);
            bt.pivot = new Vector2(0f, banded ? 1f : 0f);
            bt.sizeDelta = new Vector2(room, basedH);
            bt.anchoredPosition = new Vector2(0f, banded ? 0f : -8f);
            // the clasp stamp astride the top edge
            Sprite clasp = PovTheme.Clasp(basedH);
            if (clasp != null)
            {
                Image mark = UiUtil.NewImage("rhui_clasp", plate, Color.white);
                mark.raycastTarget = false; mark.sprite = clasp; mark.preserveAspect = true;
                RectTransform mrt = mark.rectTransform;
                mrt.anchorMin = mrt.anchorMax = new Vector2(0f, 1f);
                mrt.pivot = new Vector2(0.5f, 0.5f);
                // The clasp is about 0.43 by 0.44 of the band height, e.g. 25.8 by 26.4 for a 60
                // band, centred across the width and 2 units above the top edge.
                mrt.sizeDelta = new Vector2(basedH * 0.43f, basedH * 0.44f);
                mrt.anchoredPosition = new Vector2(room / 2f, banded ? 2f : basedH - 8f + 2f);
            }
        }

        private void HotbarUnderBag(bool hide)
        {
            // Every slot hidden last time is restored first, so turning this off, or a change in
            // slot count, leaves no stale hides.
            foreach (string k in hotbarHidden)
                VanillaHider.Restore(k);
            hotbarHidden.Clear();
            if (!hide) return;
            if (hotbar == null && Hud.instance != null) hotbar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
            if (hotbar == null) return;
            int i = 0;
            foreach (Transform child in hotbar.transform)
            {
                // The index counts only matching slots, so the keys run 0..n-1 in slot order
                // whatever other children sit between them.
                if (child.GetComponent<RectTransform>() == null || !child.name.StartsWith("HotKeyElement")) continue;
                RectTransform rt = (RectTransform)child;
                string key = HotbarKey + (i++);
                // rt is a fresh local on each pass, so every closure holds its own slot.
                VanillaHider.Hide(key, () => rt);
                hotbarHidden.Add(key);
            }
        }

        private static bool IsBagPanel(Image img)
        {
            InventoryGui g = InventoryGui.instance;
            return g != null && g.m_player != null && img != null
                && img.transform.parent == g.m_player && img.name == "Bkg";
        }
        // the player panel's own art stops in today; pull the whole card down by what lets the
        // band's rise land on the frame's corners
        private static float BagLift(RectTransform panel)
        {
            InventoryGui g = InventoryGui.instance;
            float scale = g != null && g.m_crafting != null ? g.m_crafting.lossyScale.y : panel.lossyScale.y;
            // The band height in panel-local units plus SortRoom for the actions strip. With BandH
            // 52 at equal scales and SortRoom 34 the card drops 86.
            return BandH * scale / Mathf.Max(0.0001f, panel.lossyScale.y) + SortRoom;
        }

        // hold the bag title centred over the band whenever the band has moved under it
        private void KeepBagTitle()
        {
            TMP_Text t = bagTitle; RectTransform band = bagBand.Item1;
            if (t == null || band == null || !t.gameObject.activeInHierarchy) return;
            Vector3[] wc = new Vector3[4]; band.GetWorldCorners(wc);
            RectTransform rt = t.rectTransform;
            float cx = (wc[0].x + wc[2].x) / 2f;
            // The 0.05 local-unit tolerance is scaled to world units, so the position is not
            // rewritten every frame.
            if (Mathf.Abs(rt.position.x - cx) > 0.05f * Mathf.Max(0.0001f, rt.lossyScale.x))
                rt.position = new Vector3(cx, rt.position.y, rt.position.z);
            CentreTitle(t, band, bagBand.Item2, bagBand.Item3);
        }

        private static TMP_Text BagTitle()
        {
            InventoryGui g = InventoryGui.instance;
            if (g == null || g.m_player == null) return null;
            // Built once and kept; PlaceBag destroys it when the bag layout is turned off.
            if (bagTitle == null)
            {
                bagTitle = UiUtil.NewText("rhui_bagtitle", g.m_player, 24, UiStyle.Hover,
                    TextAnchor.MiddleCenter, new Vector2(300, AmountH), true);
                bagTitle.raycastTarget = false;
                bagTitle.textWrappingMode = TextWrappingModes.NoWrap;
                bagTitle.text = "Inventory";
                RectTransform rt = bagTitle.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f); rt.pivot = new Vector2(0.5f, 0.5f);
                RectTransform bkg = g.m_player.Find("Bkg") as RectTransform;
                if (bkg != null)
                {
                    Vector3[] wc = new Vector3[4]; bkg.GetWorldCorners(wc);
                    // It starts centred on Bkg's top edge.
                    rt.position = new Vector3((wc[0].x + wc[2].x) / 2f, wc[1].y, wc[1].z);
                }
            }
            return bagTitle;
        }

        // move the player card to where the art lifted it, so the vanilla clamp keeps the
        // lifted top edge on screen (otherwise the band and title run off the top)
        private void PlaceBag(InventoryGui gui, bool on)
        {
            RectTransform player = gui != null ? gui.m_player : null;
            RectTransform bkg = player != null ? player.Find("Bkg") as RectTransform : null;
            if (player == null || bkg == null) return;
            if (!on)
            {
                // only undo our own shove: what the game keeps having put back is the card's home
                if (playerHome.HasValue && player.anchoredPosition == playerSet) player.anchoredPosition = playerHome.Value;
                playerHome = null;
                if (bagTitle != null) { Destroy(bagTitle.gameObject); bagTitle = null; }
                if (bagActions != null) { Destroy(bagActions.gameObject); bagActions = null; }
                return;
            }
            // Re-read home whenever the card is not where we last put it: the game has moved it,
            // and shifting from that new spot keeps the lift from stacking on an already lifted
            // position.
            if (!playerHome.HasValue || player.anchoredPosition != playerSet) playerHome = player.anchoredPosition;
            // The lift is in Bkg-local units; convert it to the player card's parent space. A
            // BagLift of 50 with Bkg scale 1 and parent scale 0.5 moves the card 100.
            float shift = BagLift(bkg) * bkg.lossyScale.y / Mathf.Max(0.0001f,
                player.parent != null ? player.parent.lossyScale.y : 1f);
            Vector2 want = playerHome.Value - new Vector2(0f, shift);
            // Written only on change, so repeated calls do not dirty the layout.
            if (player.anchoredPosition != want) player.anchoredPosition = want;
            playerSet = want;
            BagActions(gui, bkg);          // the actions box sits in the new strip above the stack
        }

        // builds the chest's sort button, centred between take all and stack all; off = destroyed
        private void ChestSort(InventoryGui gui, bool on)
        {
            RectTransform take = gui != null && gui.m_takeAllButton != null
                ? (RectTransform)gui.m_takeAllButton.transform : null;
            RectTransform stack = gui != null && gui.m_stackAllButton != null
                ? (RectTransform)gui.m_stackAllButton.transform : null;
            // Turning off, or losing either button, removes the sort button entirely.
            if (!on || take == null || stack == null || !InvActions.ChestSortAvailable)
            {
                if (chestSort != null) { Destroy(chestSort.gameObject); chestSort = null; }
                return;
            }
            bool active = take.gameObject.activeInHierarchy && stack.gameObject.activeInHierarchy;
            if (chestSort == null)
            {
                // It is created only while both model buttons are visible.
                if (!active || take.parent == null) return;
                float h = Mathf.Max(20f, take.rect.height);
                TMP_Text model = take.GetComponentInChildren<TMP_Text>(true);
                // Falls back to 16 when there is no label or its size is 6 or less.
                float fs = model != null && model.fontSize > 6f ? model.fontSize : 16f;
                PlateButton button = PlateButton.Create((RectTransform)take.parent, "Sort", new Vector2(110f, h),
                    InvActions.SortChest, fs, ShapeArt.Bars(16f), new Vector2(14f, 14f));
                chestSort = (RectTransform)button.transform;
                chestSort.name = "rhui_chestsort";
                chestSort.anchorMin = chestSort.anchorMax = new Vector2(0.5f, 0.5f);
                chestSort.pivot = new Vector2(0.5f, 0.5f);
                button.Tip = "Sort"; button.TipBody = "Stack and sort this chest.";
                button.ThemeIcon("btn_sort", 16f, false);
                // off-centre enough that the label breathes instead of crowding the glyph at the ends
                RectTransform glyph = chestSort.Find("Icon") as RectTransform;
                if (glyph != null)
                {
                    glyph.anchorMin = glyph.anchorMax = new Vector2(0f, 0.5f);
                    glyph.pivot = new Vector2(0.5f, 0.5f);
                    glyph.anchoredPosition = new Vector2(17f, 0f);
                }
                RectTransform labelRt = chestSort.Find("Label") as RectTransform;
                if (labelRt != null)
                {
                    labelRt.offsetMin = new Vector2(26f, labelRt.offsetMin.y);
                    labelRt.offsetMax = new Vector2(-8f, labelRt.offsetMax.y);
                }
            }
            if (chestSort.gameObject.activeSelf != active)
                chestSort.gameObject.SetActive(active);
            if (!active) return;
            // the model button's face, copied: font, size, weight, outline
            TMP_Text src = take.GetComponentInChildren<TMP_Text>();
            TMP_Text text = chestSort.Find("Label") != null
                ? chestSort.Find("Label").GetComponent<TMP_Text>() : null;
            if (src != null && text != null)
            {
                // The material is swapped with the font so it matches the new font's atlas.
                if (text.font != src.font) { text.font = src.font; text.fontSharedMaterial = src.fontSharedMaterial; }
                if (!Mathf.Approximately(text.fontSize, src.fontSize)) text.fontSize = src.fontSize;
                if (text.fontStyle != src.fontStyle) text.fontStyle = src.fontStyle;
                // Auto-sizing would override the copied size.
                if (text.enableAutoSizing) text.enableAutoSizing = false;
                if (text.text != "Sort") text.text = "Sort";
            }
            Vector3[] a = new Vector3[4]; Vector3[] b = new Vector3[4];
            take.GetWorldCorners(a); stack.GetWorldCorners(b);
            // The world-space midpoint of the two button centres; the sort button keeps its own z.
            Vector3 mid = new Vector3(((a[0].x + a[2].x) / 2f + (b[0].x + b[2].x) / 2f) / 2f,
                ((a[0].y + a[2].y) / 2f + (b[0].y + b[2].y) / 2f) / 2f,
                chestSort.position.z);
            // A squared distance of 0.01 is 0.1 world units, so tiny drift does not cause a write
            // every call.
            if ((chestSort.position - mid).sqrMagnitude > 0.01f)
                chestSort.position = mid;
        }
    }
}
