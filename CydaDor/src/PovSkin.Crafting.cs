/*
 * Restyles the crafting panel and inventory slots of InventoryGui on each call by moving, resizing
 * and restyling its existing UI elements. StationHeader hides the stock level root and puts its
 * own "Level" label to the right of the station name, with the station icon pulled to the left.
 * RecipeRows adjusts each newly seen recipe row once, records its original layout in rowHomes, and
 * then picks one font size that every row name shares. CraftAmountSize packs the amount controls
 * and the craft button into one strip, or puts them back from amountHome when off. RecipeResult
 * shows the selected recipe's item icon, and HotbarNumbers and Quality pin slot binding and
 * quality labels to slot corners. Sets such as rowsMoved, qualityMoved and the home dictionaries
 * make each element move only once, so offsets never pile up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using UI = UnityEngine.UI;

namespace CydaDor
{
    public partial class PovSkin : MonoBehaviour
    {
        private void StationHeader(InventoryGui gui)
        {
            TMP_Text cur = gui.m_craftingStationName; RectTransform root = gui.m_craftingStationLevelRoot; UI.Image icon = gui.m_craftingStationIcon;
            // Without the name text or the level root there is nothing to place the label against.
            if (cur == null || root == null) return;

            // The stock level root is faded to alpha 0 and made click-through instead of being
            // deactivated, so its activeInHierarchy below still says whether a level should show.
            if (levelGroup == null)
                levelGroup = root.GetComponent<CanvasGroup>() ?? root.gameObject.AddComponent<CanvasGroup>();
            if (levelGroup.alpha != 0f) { levelGroup.alpha = 0f; levelGroup.blocksRaycasts = false; }

            bool shown = root.gameObject.activeInHierarchy && cur.gameObject.activeInHierarchy;
            if (stationLevel == null)
            {
                // Created once under the name's parent; the left-middle pivot makes the position
                // set below its left edge.
                stationLevel = UiUtil.NewText("rhui_stationlevel", cur.transform.parent, 18, UiStyle.Hover, TextAnchor.MiddleLeft, new Vector2(120f, 30f), true);
                stationLevel.raycastTarget = false;
                stationLevel.textWrappingMode = TextWrappingModes.NoWrap;
                stationLevel.rectTransform.pivot = new Vector2(0f, 0.5f);
            }
            if (stationLevel.gameObject.activeSelf != shown) stationLevel.gameObject.SetActive(shown);
            if (!shown) return;

            // A null stock level field gives the text "Level " with no number.
            string lvl = gui.m_craftingStationLevel != null ? gui.m_craftingStationLevel.text : "";
            string txt = "Level " + lvl;
            if (stationLevel.text != txt) stationLevel.text = txt;

            // textBounds is in the name's local space; zero width means nothing is laid out yet,
            // so this call skips positioning.
            Bounds tb = cur.textBounds;
            if (tb.size.x <= 0f) return;
            Vector3 tLeft = cur.transform.TransformPoint(new Vector3(tb.min.x, tb.center.y, 0f));
            Vector3 tRight = cur.transform.TransformPoint(new Vector3(tb.max.x, tb.center.y, 0f));
            // lossyScale.x turns canvas-unit gaps into world units; at a scale of 0.5 the 14-unit
            // gap becomes 7 world units. A non-positive scale falls back to 1.
            float ppu = cur.transform.lossyScale.x > 0f ? cur.transform.lossyScale.x : 1f;

            Vector3 wanted = tRight + new Vector3(14f * ppu, 0f, 0f);
            // The label moves only when it is more than 0.1 scaled units off, so a settled label
            // is not rewritten every call.
            if ((stationLevel.transform.position - wanted).sqrMagnitude > 0.01f * ppu * ppu) stationLevel.transform.position = wanted;

            if (icon != null && icon.gameObject.activeInHierarchy)
            {
                RectTransform ir = icon.rectTransform;
                // The icon's first-seen size and anchored position are kept only once; later calls
                // never overwrite them.
                if (stationIconSize == null) stationIconSize = ir.sizeDelta;
                if (!nudged.ContainsKey(ir)) nudged[ir] = ir.anchoredPosition;
                Vector2 want = new Vector2(SortRoom, SortRoom);
                if (ir.sizeDelta != want) ir.sizeDelta = want;
                Vector3[] corners = new Vector3[4];
                ir.GetWorldCorners(corners);
                // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the visual
                // centre whatever the pivot is.
                Vector3 currCenter = (corners[0] + corners[2]) / 2f;
                // The icon's centre is aimed 29 scaled units left of where the name text starts; z
                // is zeroed so the shift stays in the canvas plane.
                Vector3 target = tLeft - new Vector3(29f * ppu, 0f, 0f);
                Vector3 delta = target - currCenter;
                delta.z = 0f;
                if (delta.sqrMagnitude > 0.01f * ppu * ppu) ir.position += delta;
            }
        }
        private void RecipeRows(InventoryGui gui)
        {
            RectTransform list = gui.m_recipeListRoot;
            if (list == null) return;

            int n = list.childCount;
            // The signature mixes the last row's instance ID with the list and viewport heights,
            // so a rebuilt or resized list changes it.
            int newest = (n > 0 ? list.GetChild(n - 1).GetInstanceID() : 0) * 31 + Mathf.RoundToInt(list.rect.height) * 7 + (list.parent as RectTransform != null ? Mathf.RoundToInt(((RectTransform)list.parent).rect.height) : 0);
            // A changed row count or signature runs the pass at once; otherwise it runs at most
            // every 0.5 s of unscaled time.
            if (n == rowsCount && newest == rowsLast && Time.unscaledTime < rowsNext) return;
            rowsCount = n; rowsLast = newest; rowsNext = Time.unscaledTime + 0.5f;
            foreach (Transform row in list)
            {
                // Each row is adjusted once, because the shifts below are relative (-= and +=) and
                // would add up on every pass.
                if (row == null || rowsMoved.Contains(row)) continue;
                rowsMoved.Add(row);
                RowHome home = new RowHome();
                if (row is RectTransform rowRt) { rowRt.anchoredPosition -= new Vector2(0f, 8f); home.Dy = 8f; }
                RectTransform icon = row.Find("icon") as RectTransform;
                RectTransform rowRoot = list.parent as RectTransform;
                float rowW = ((RectTransform)row).rect.width;
                // Content edges are the list parent's left and right edges, measured from the
                // row's left edge and inset by 4. Without such a parent, the row's own edges inset
                // by 6 are used.
                float contentL = rowRoot != null ? RowX(row, rowRoot, 0f) + 4f : 6f;
                float contentR = rowRoot != null ? RowX(row, rowRoot, 1f) - 4f : rowW - 6f;
                // The name starts at 46 when the row has no icon.
                float textL = 46f;
                if (icon != null)
                {
                    // This gives the icon's pivot point measured from the row's left edge.
                    float curLeft = row.InverseTransformPoint(icon.position).x - ((RectTransform)row).rect.xMin;
                    float iSize = icon.rect.width * ListIconScale;
                    UI.Image img = icon.GetComponent<UI.Image>();
                    Rect content = img != null && img.sprite != null ? Content(img.sprite) : new Rect(0f, 0f, 1f, 1f);
                    // dx is the wanted visible centre minus the current one, with content.center.x
                    // taken as a fraction of the icon width. Example: contentL 10, iSize 32,
                    // curLeft 40, pivot 0.5, centre 0.5 gives 29 − (40 − 16 + 16) = −11.
                    float dx = (contentL + 3f + iSize / 2f) - (curLeft - icon.pivot.x * iSize + content.center.x * iSize);
                    home.IconDx = dx;
                    icon.anchoredPosition += new Vector2(dx, 0f);
                    RectTransform dur = row.Find("Durability") as RectTransform;
                    // The durability bar gets the same shift so it stays with the icon.
                    if (dur != null) dur.anchoredPosition += new Vector2(dx, 0f);
                    textL = contentL + 3f + iSize;
                }
                RectTransform name = row.Find("name") as RectTransform;
                if (name != null)
                {
                    TMP_Text txt = name.GetComponent<TMP_Text>();
                    if (txt != null)
                    {
                        // Every name setting that is changed below is stored in home first.
                        home.NameMin = name.offsetMin; home.NameMax = name.offsetMax;
                        home.Wrap = txt.textWrappingMode != TextWrappingModes.NoWrap; home.Auto = txt.enableAutoSizing;
                        home.Size = txt.fontSize; home.Margin = txt.margin; home.Style = txt.fontStyle; home.Overflow = txt.overflowMode; home.NameAlign = txt.alignment;
                        // lStrip and rStrip are the name's current edges. The offsets are shifted
                        // so the left edge lands 6 past textL and the right edge 6 inside
                        // contentR; e.g. textL 45 with lStrip 50 adds 1 to offsetMin.x.
                        float lStrip = RowX(row, name, 0f), rStrip = RowX(row, name, 1f);
                        name.offsetMin = new Vector2(name.offsetMin.x + (textL + 6f - lStrip), name.offsetMin.y);
                        name.offsetMax = new Vector2(name.offsetMax.x + (contentR - 6f - rStrip), name.offsetMax.y);
                        txt.margin = Vector4.zero;
                        rowNames.Add(txt);
                        // A failing StyleText is passed to RhSafe.Swallowed, so one row cannot
                        // stop the layout of the others.
                        try { StyleText(txt); } catch (Exception e) { RhSafe.Swallowed(e); }
                        // Bold is cleared after StyleText so row names end up in regular weight.
                        if ((txt.fontStyle & FontStyles.Bold) != 0) txt.fontStyle &= ~FontStyles.Bold;
                        RowName(txt);
                    }
                }
                RectTransform quality = row.Find("QualityLevel") as RectTransform;
                // The quality label is only moved when there is an icon, because it is pinned to
                // the icon's top-right corner.
                if (quality != null && icon != null)
                {
                    home.HasQ = true;
                    home.QMin = quality.anchorMin; home.QMax = quality.anchorMax; home.QPiv = quality.pivot; home.QPos = quality.anchoredPosition; home.QSize = quality.sizeDelta;
                    TMP_Text qt = quality.GetComponent<TMP_Text>(); if (qt != null) home.QAlign = qt.alignment;
                    Vector3[] qc = new Vector3[4]; icon.GetWorldCorners(qc);
                    Vector3 lr = row.InverseTransformPoint(qc[2]);
                    Rect rowRect = ((RectTransform)row).rect;
                    // With anchors at the row's top-left and a top-right pivot, anchoredPosition
                    // is the label's top-right corner. It is set 1 unit left of the icon's corner,
                    // relative to the row's xMin and yMax.
                    quality.anchorMin = quality.anchorMax = new Vector2(0f, 1f);
                    quality.pivot = Vector2.one;
                    quality.anchoredPosition = new Vector2(lr.x - rowRect.xMin - 1f, lr.y - rowRect.yMax);
                    quality.sizeDelta = new Vector2(16f, QualitySize);
                    if (qt != null) { qt.alignment = TextAlignmentOptions.TopRight; qt.enableAutoSizing = false; qt.fontSize = 11f; qt.textWrappingMode = TextWrappingModes.NoWrap; qt.overflowMode = TextOverflowModes.Overflow; }
                    // Moved to last sibling so it draws over the icon.
                    quality.SetAsLastSibling();
                }
                rowHomes[row] = home;
            }

            RectTransform parent = list.parent as RectTransform;
            if (parent != null)
            {
                ScrollRect sr = parent.GetComponent<ScrollRect>();
                // The list is resized only when it is the content of the parent's ScrollRect.
                if (sr != null && sr.content == list)
                {
                    int active = 0;
                            foreach (object rObj in list) { Transform row = (Transform)rObj; if (row.gameObject.activeSelf) active++; }
                    // viewH is never below the viewport height. Example: 5 active rows at a
                    // spacing of 32 need 168, so a 400 viewport gives viewH 400.
                    float viewH = Mathf.Max(parent.rect.height, active * gui.m_recipeListSpace + 8f);
                    // A list more than 0.5 too short for its active rows is grown. One more than 1
                    // taller than viewH is shrunk, and if it then fits the viewport it is scrolled
                    // to the top (1).
                    if (list.rect.height < active * gui.m_recipeListSpace + 8f - 0.5f)
                        list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, active * gui.m_recipeListSpace + 8f);
                    else if (list.rect.height > viewH + 1f)
                    {
                        list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewH);
                        if (viewH <= parent.rect.height + 1f) sr.verticalNormalizedPosition = 1f;
                    }
                }
            }

            // key hashes the text, width and font of each active name, so the shared size is
            // searched again only when one of them changes.
            int key = 17;
            foreach (TMP_Text t in rowNames)
                if (t != null && t.isActiveAndEnabled)
                    key = key * 31 + (t.text?.GetHashCode() ?? 0) + (int)t.rectTransform.rect.width + (t.font != null ? t.font.GetInstanceID() : 0);
            // The search waits until at least one active, non-empty name has 10 or more usable
            // width, since widths can still be zero before layout.
            bool ready = false;
            foreach (TMP_Text t in rowNames)
                if (t != null && t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text) && (t.rectTransform.rect.width - t.margin.x - t.margin.z) >= 10f)
                    { ready = true; break; }
            if (ready && key != rowSig)
            {
                rowSig = key;
                float best = 10f;
                // Sizes are tried from RowNameMax down in steps of 0.5. The first at which every
                // eligible name fits wins, and 10 is used if none fits.
                for (float s = RowNameMax; s >= 10f; s -= 0.5f)
                {
                    bool fits = true;
                    foreach (TMP_Text t in rowNames)
                    {
                        if (t == null || !t.isActiveAndEnabled || string.IsNullOrEmpty(t.text)) continue;
                        float wSt = t.rectTransform.rect.width - t.margin.x - t.margin.z;
                        if (wSt < 10f) continue;
                        float cur = t.fontSize;
                        // The size is swapped in only to measure; GetPreferredValues with 0,0
                        // gives the unconstrained width, and the old size is put back.
                        t.fontSize = s;
                        float need = t.GetPreferredValues(t.text, 0f, 0f).x;
                        t.fontSize = cur;
                        // There is a 3% margin: with a usable width of 200, a name fits only while
                        // it needs at most about 194.2.
                        if (need * 1.03f > wSt) { fits = false; break; }
                    }
                    if (fits) { best = s; break; }
                }
                rowNameSize = best;
            }
            // The size is applied to every known name, so rows added after the search also get it.
            foreach (TMP_Text t in rowNames)
                if (t != null) RowName(t);
            // Destroyed Unity objects compare equal to null, so dead rows are dropped here.
            // rowHomes is only pruned once it holds more than 400 entries, and its keys are copied
            // first so it can be changed while looping.
            rowsMoved.RemoveWhere(t => t == null);
            rowNames.RemoveWhere(t => t == null);
            if (rowHomes.Count > 400)
                foreach (Transform t in new List<Transform>(rowHomes.Keys))
                    if (t == null) rowHomes.Remove(t);
        }
        private static void RowName(TMP_Text t)
        {
            // Each setter is guarded so values already in place are not written again on every
            // pass.
            if (t.enableAutoSizing) t.enableAutoSizing = false;
            if (!Mathf.Approximately(t.fontSize, rowNameSize)) t.fontSize = rowNameSize;
            if (t.textWrappingMode != TextWrappingModes.NoWrap) t.textWrappingMode = TextWrappingModes.NoWrap;
            if (t.overflowMode != TextOverflowModes.Ellipsis) t.overflowMode = TextOverflowModes.Ellipsis;
            if (t.verticalAlignment != VerticalAlignmentOptions.Middle) t.verticalAlignment = VerticalAlignmentOptions.Middle;
        }

        private static float RowX(Transform row, RectTransform r, float side)
        {
            Vector3[] corners = new Vector3[4]; r.GetWorldCorners(corners);
            // Returns r's left edge (side below 0.5) or right edge, in the row's local space,
            // measured from the row's left edge.
            return row.InverseTransformPoint(side < 0.5f ? corners[0] : corners[2]).x - ((RectTransform)row).rect.xMin;
        }
        private void CraftAmountSize(InventoryGui gui, bool on)
        {
            RectTransform crButton = gui != null && gui.m_craftButton != null ? gui.m_craftButton.transform as RectTransform : null;
            // The amount bar is the "PT_CraftAmount" sibling of the craft button.
            Transform bar = crButton != null && crButton.parent != null ? crButton.parent.Find("PT_CraftAmount") : null;
            if (bar == null) return;
            // Array order is the left-to-right layout order; if any element is missing, nothing is
            // changed.
            RectTransform[] kids = { bar.Find("PT_Less") as RectTransform, bar.Find("PT_Amount") as RectTransform, bar.Find("PT_More") as RectTransform, crButton };
            foreach (RectTransform kid in kids) if (kid == null) return;

            if (!on)
            {
                // When off, every element with a stored home gets back its size and position, and
                // the amount text gets back its font size and alignment.
                foreach (RectTransform kid in kids)
                    if (amountHome.TryGetValue(kid, out var home)) { kid.sizeDelta = home.Size; kid.anchoredPosition = home.Pos; }
                if (amountText != null) { amountText.fontSize = amountTextSize; amountText.alignment = amountAlign; }
                return;
            }
            if (!amountSpan)
            {
                // Homes and the span are captured only once, after the craft button has real
                // width, so laid-out values are recorded.
                if (crButton.rect.width < 20f) return;
                foreach (RectTransform kid in kids) amountHome[kid] = (kid.anchoredPosition, kid.sizeDelta);
                Vector3[] corners = new Vector3[4];
                // amountLeft is the midpoint of PT_Less's left edge (corners 0 and 1) and
                // amountRight the midpoint of the craft button's right edge (corners 2 and 3).
                // Both are in the shared parent's space.
                kids[0].GetWorldCorners(corners); amountLeft = bar.parent.InverseTransformPoint((corners[0] + corners[1]) / 2f);
                crButton.GetWorldCorners(corners); amountRight = bar.parent.InverseTransformPoint((corners[2] + corners[3]) / 2f);
                amountSpan = true;
            }
            // While the bar is hidden, only the craft button is put back to its home.
            if (!bar.gameObject.activeInHierarchy)
            {
                if (amountHome.TryGetValue(crButton, out var crHome))
                    if (crButton.sizeDelta != crHome.Size || crButton.anchoredPosition != crHome.Pos) { crButton.sizeDelta = crHome.Size; crButton.anchoredPosition = crHome.Pos; }
                return;
            }
            float numW = NumberW, gap = 8f;
            // The craft button gets what is left of the span after 64, the number width and three
            // gaps of 8. Example: a span of 400 with numW 50 leaves 262. Under 60, the layout is
            // left alone.
            float free = amountRight.x - amountLeft.x - 64f - numW - 3 * gap;
            if (free < 60f) return;
            float[] w = { ArrowW, numW, ArrowW, free };
            float cx = amountLeft.x;
            Transform root = crButton.parent;
            for (int i = 0; i < kids.Length; i++)
            {
                RectTransform kid = kids[i];
                // Centres are packed from amountLeft.x: the first at amountLeft.x + ArrowW/2, the
                // second at amountLeft.x + ArrowW + 8 + NumberW/2, and so on.
                Vector3 wantCenter = new Vector3(cx + w[i] / 2f, amountLeft.y, 0f);
                cx += w[i] + gap;
                bool sized = Mathf.Abs(kid.rect.width - w[i]) < 0.05f && Mathf.Abs(kid.rect.height - AmountH) < 0.05f;
                Vector3[] wc = new Vector3[4];
                kid.GetWorldCorners(wc);
                Vector3 curCenter = root.InverseTransformPoint((wc[0] + wc[2]) / 2f);
                // An element that already has the right size and sits within 0.1 units of its
                // centre is skipped.
                if (sized && (curCenter - wantCenter).sqrMagnitude < 0.01f) continue;
                kid.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w[i]);
                kid.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, AmountH);
                // The centre is measured again after resizing, because resizing around the pivot
                // moves it. The gap is then turned into a world vector for the shift.
                kid.GetWorldCorners(wc);
                Vector3 cur = root.InverseTransformPoint((wc[0] + wc[2]) / 2f);
                kid.position += root.TransformVector(wantCenter - cur);
            }
            Transform txt = kids[1].Find("Viewport/Text");
            TMP_Text newAmount = txt != null ? txt.GetComponent<TMP_Text>() : null;
            // The original size and alignment are cached only when a different text object
            // appears, so a restore uses the values from before the change.
            if (newAmount != null && amountText != newAmount)
            {
                amountText = newAmount;
                amountTextSize = newAmount.fontSize;
                amountAlign = newAmount.alignment;
            }
            if (newAmount != null)
            {
                // The amount text is capped at 20; a smaller original size is kept.
                float target = Mathf.Min(amountTextSize, 20f);
                if (!Mathf.Approximately(newAmount.fontSize, target)) newAmount.fontSize = target;
                if (newAmount.enableAutoSizing) newAmount.enableAutoSizing = false;
                if (newAmount.alignment != TextAlignmentOptions.Center) newAmount.alignment = TextAlignmentOptions.Center;
            }
        }

        private void RecipeResult(InventoryGui gui)
        {
            UI.Image levelIcon = gui.m_minStationLevelIcon;
            RectTransform parent = gui.m_crafting != null ? gui.m_crafting.Find("Decription/requirements/level") as RectTransform : null;
            if (parent == null) return;

            // Made once and stretched over the level slot with an 8-unit inset, keeping the
            // sprite's aspect ratio.
            if (resultIcon == null)
            {
                resultIcon = UiUtil.NewImage("rhui_result", parent, Color.white);
                resultIcon.raycastTarget = false;
                resultIcon.preserveAspect = true;
                RectTransform ir = resultIcon.rectTransform;
                ir.anchorMin = Vector2.zero; ir.anchorMax = Vector2.one;
                ir.offsetMin = new Vector2(8, 8); ir.offsetMax = new Vector2(-8, -8);
            }

            Recipe recipe = null;
            // The selected pair is read by reflection, and its "Recipe" property is looked up once
            // and cached in pairRecipe.
            object pair = SelectedRecipe?.GetValue(gui);
            if (pair != null)
            {
                if (pairRecipe == null) pairRecipe = pair.GetType().GetProperty("Recipe");
                recipe = pairRecipe?.GetValue(pair) as Recipe;
            }
            // No recipe, item or icon hides the result image and clears its sprite.
            Sprite icon = recipe != null && recipe.m_item != null ? recipe.m_item.m_itemData.GetIcon() : null;
            bool shown = icon != null;
            if (resultIcon.sprite != icon) resultIcon.sprite = icon;
            if (resultIcon.enabled != shown) resultIcon.enabled = shown;

            if (levelIcon != null && levelIcon.transform != parent)
            {
                RectTransform rr = levelIcon.rectTransform;
                // The level icon's first-seen layout is stored once. It is then pinned 26×26 to
                // the top-right corner, inset by 3, and rewritten only when its anchor or size
                // differ.
                if (stationHome == null) stationHome = (rr.anchorMin, rr.anchorMax, rr.pivot, rr.anchoredPosition, rr.sizeDelta);
                Vector2 size = new Vector2(26f, 26f);
                if (rr.anchorMin != Vector2.one || rr.sizeDelta != size)
                {
                    rr.anchorMin = rr.anchorMax = rr.pivot = Vector2.one;
                    rr.anchoredPosition = new Vector2(-3f, -3f);
                    rr.sizeDelta = size;

                    TMP_Text lvlText = gui.m_minStationLevelText;
                    // The level text is set to auto-size between 8 and 16 only when it sits inside
                    // the icon.
                    if (lvlText != null && lvlText.transform.IsChildOf(rr))
                    {
                        lvlText.enableAutoSizing = true;
                        lvlText.fontSizeMin = 8f;
                        lvlText.fontSizeMax = 16f;
                    }
                }
                // Brought to the front among its siblings; without a separate level icon, the
                // result image goes last instead.
                levelIcon.transform.SetAsLastSibling();
            }
            else resultIcon.transform.SetAsLastSibling();
        }
        private void HotbarNumbers()
        {
            foreach (Transform el in hotbar.transform) SlotNumber(el);
        }
        private void SlotNumber(Transform el)
        {
            RectTransform bind = el.Find("binding") as RectTransform;
            // Each binding label is moved once; its original layout is stored, with Center as the
            // alignment when it has no text.
            if (bind == null || bindingHome.ContainsKey(bind)) return;
            TMP_Text t = bind.GetComponent<TMP_Text>();
            bindingHome[bind] = (bind.anchorMin, bind.anchorMax, bind.pivot, bind.anchoredPosition, bind.sizeDelta, t != null ? t.alignment : TextAlignmentOptions.Center);
            // With a top-left anchor and pivot, NumberInset is measured from the slot's top-left
            // corner.
            bind.anchorMin = bind.anchorMax = bind.pivot = new Vector2(0f, 1f);
            bind.anchoredPosition = NumberInset;
            bind.sizeDelta = new Vector2(RowNameMax, 15f);
            if (t != null) { t.alignment = TextAlignmentOptions.TopLeft; t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Overflow; }
        }
        private void Quality(RectTransform root)
        {
            // Runs at most once per second of unscaled time, so it keeps running while timeScale
            // is 0.
            if (Time.unscaledTime < nextQuality) return;
            nextQuality = Time.unscaledTime + 1f;
            InventoryGui gui = InventoryGui.instance;
            List<Transform> boards = new List<Transform> { root };
            if (gui != null && gui.m_playerGrid != null) boards.Add(gui.m_playerGrid.transform);
            // m_containerGrid is read by name through Traverse.
            InventoryGrid grid = gui != null ? Traverse.Create(gui).Field<InventoryGrid>("m_containerGrid").Value : null;
            if (grid != null) boards.Add(grid.transform);
            foreach (Transform board in boards)
            {
                // Inactive elements are included, so hidden slots are set up too.
                foreach (InventoryElement el in board.GetComponentsInChildren<InventoryElement>(true))
                {
                    // Binding numbers and PovDurability.On run for every element on each pass;
                    // only the quality move below is done once.
                    SlotNumber(el.transform);
                    PovDurability.On(el);
                    RectTransform q = el.m_quality != null ? el.m_quality.rectTransform : null;
                    if (q == null || qualityMoved.Contains(q)) continue;
                    qualityMoved.Add(q);
                    // The first-seen layout and text settings are kept, and an entry that already
                    // exists is never overwritten.
                    if (!qualityHome.ContainsKey(q)) qualityHome[q] = (q.anchorMin, q.anchorMax, q.pivot, q.anchoredPosition, q.sizeDelta, el.m_quality.alignment, el.m_quality.enableAutoSizing, el.m_quality.fontSize);
                    // With a top-right anchor and pivot, QualityInset is measured from the slot's
                    // top-right corner.
                    q.anchorMin = q.anchorMax = q.pivot = new Vector2(1f, 1f);
                    q.anchoredPosition = QualityInset;
                    q.sizeDelta = new Vector2(RowNameMax, 15f);
                    TMP_Text t = el.m_quality;
                    t.alignment = TextAlignmentOptions.TopRight; t.enableAutoSizing = false; t.fontSize = QualitySize;
                    t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Overflow;
                }
            }
        }

        /// <summary>Does nothing when PoV isn't installed or its repair code looks different, so the skin always loads.</summary>
        public static void PatchPovRepair(Harmony h)
        {
            try
            {
                // The type and method are found by name, so a missing target only logs a warning
                // and leaves repairHooked false.
                Type sheet = AccessTools.TypeByName("PassiveTree.Gear.Sheet");
                MethodInfo placeRepair = sheet != null ? AccessTools.Method(sheet, "PlaceRepair") : null;
                if (placeRepair == null) { Plugin.Log.LogWarning("PoV repair button: PoV's placement not found, ours keeps its own timer"); return; }
                // AfterPovRepair runs after each PlaceRepair call; repairHooked is set only once
                // Patch has returned without throwing.
                h.Patch(placeRepair, postfix: new HarmonyMethod(typeof(PovSkin), nameof(AfterPovRepair)));
                repairHooked = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("PoV repair button: " + e.Message); }
        }
    }
}
