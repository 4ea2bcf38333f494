using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// RuneheimCore re-styling of the Path of Valheiman inventory window:
    ///  - the strip above the grid carries the bag actions, centred in it,
    ///  - each title is centred in the band at its panel's top edge,
    ///  - tab icons and labels are centred inside their tab,
    ///  - images that cannot be restyled are hidden under a plain plate.
    /// </summary>
    public partial class PovSkin : MonoBehaviour
    {
        /// <summary>
        /// Three always-on bag buttons in the strip above the grid: Sort, Pull materials, Store materials.
        /// Pull and Store follow <c>Logistics.PullStoreOn</c> (the server switch, off while PovStores is set). The strip runs from the window's
        /// top edge up <see cref="SortRoom"/> units, its bottom lowered to the grid's top when that sits lower.
        /// </summary>
        private void BagActions(InventoryGui gui, RectTransform bkg)
        {
            // The container and buttons are built once. Its position is recomputed on every call.
            if (bagActions == null)
            {
                bagActions = UiUtil.NewRect("rhui_bagactions", bkg);
                bagActions.anchorMin = bagActions.anchorMax = new Vector2(0.5f, 1f);
                bagActions.pivot = new Vector2(0.5f, 0.5f);
                // This is room for three 96-unit slots and two 10-unit gaps: 308 by 26.
                bagActions.sizeDelta = new Vector2(ActionW * 3f + ActionGap * 2f, ActionH);

                var defs = new[]
                {
                    (label: "Sort", icon: ShapeArt.Bars(16f), rot: 0f, tip: "Stack and sort your inventory.",
                     act: (System.Action)InvActions.Sort, stash: false),
                    (label: "Pull",
                    icon: ShapeArt.Arrow(14f),
                    rot: 180f,
                    tip: "Top up your materials from nearby chests.",
                    act: (System.Action)InvActions.Pull,
                    stash: true),
                    (label: "Store", icon: ShapeArt.Arrow(14f), rot: 0f, tip: "Put items into nearby chests that already hold them.",
                     act: (System.Action)InvActions.Store, stash: true),
                };
                for (var i = 0; i < defs.Length; i++)
                {
                    var d = defs[i];
                    var b = PlateButton.Create(
                        bagActions,
                        d.label,
                        new Vector2(ActionW, ActionH),
                        d.act,
                        12f,
                        d.icon,
                        new Vector2(12f, 12f),
                        d.rot);
                    var rt = (RectTransform)b.transform;
                    rt.pivot = new Vector2(0f, 0.5f);
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                    // Buttons run left to right from the container's left edge, each one button
                    // width plus 10 units after the last.
                    rt.anchoredPosition = new Vector2(i * (ActionW + ActionGap), 0f);
                    b.Tip = d.label;
                    b.TipBody = d.tip;
                    // The theme key is picked by loop index, so it depends on the order of defs: 0
                    // is Sort, 1 is Pull, 2 is Store. Reordering defs means changing this too.
                    b.ThemeIcon(
                        i == 1 ? "btn_pull" : i == 0 ? "btn_sort" : "btn_store",
                        16f,
                        false);
                    if (d.stash)
                    {
                        // The check is a delegate, so it follows PullStoreOn whenever it is
                        // evaluated, not just at build time.
                        b.Interactable = () => Logistics.PullStoreOn;
                    }

                    var ico = rt.Find("Icon") as RectTransform;
                    if (ico != null)
                    {
                        ico.anchorMin = ico.anchorMax = new Vector2(0f, 0.5f);
                        ico.pivot = new Vector2(0.5f, 0.5f);
                        // The icon is pinned 17 units in from the button's left edge. The label
                        // starts at 26 units, to the right of it, and stops 8 units short of the
                        // right edge.
                        ico.anchoredPosition = new Vector2(17f, 0f);
                    }

                    var lab = rt.Find("Label") as RectTransform;
                    if (lab != null)
                    {
                        lab.offsetMin = new Vector2(26f, lab.offsetMin.y);
                        lab.offsetMax = new Vector2(-8f, lab.offsetMax.y);
                    }
                }
            }

            var gridRt = gui.m_playerGrid != null ? gui.m_playerGrid.transform as RectTransform : null;
            var corners = new Vector3[4];
            bkg.GetWorldCorners(corners);
            // World corners run bottom-left, top-left, top-right, bottom-right, so corners[1].y is
            // the window's top edge. The strip reaches 34 scaled units above it.
            var stripTop = corners[1].y + SortRoom * bkg.lossyScale.y;
            var stripBottom = corners[1].y;
            if (gridRt != null)
            {
                var gridCorners = new Vector3[4];
                gridRt.GetWorldCorners(gridCorners);
                // When the grid's top sits below the window's top, the strip also covers the gap
                // between them.
                stripBottom = Mathf.Min(corners[1].y, gridCorners[1].y);
            }

            var pos = new Vector3(
                (corners[0].x + corners[2].x) / 2f,
                (stripTop + stripBottom) / 2f,
                bagActions.position.z);
            // The position is written only when it is off by more than 0.1 world units, which
            // avoids dirtying the layout on every call.
            if ((bagActions.position - pos).sqrMagnitude > 0.01f)
            {
                bagActions.position = pos;
            }
        }

        /// <summary>
        /// Centre one title vertically in the band <paramref name="h"/> units tall at the panel's top edge,
        /// raised by <paramref name="lift"/>. The title's first position and alignment are remembered.
        /// </summary>
        private void CentreTitle(TMP_Text t, RectTransform panel, float h, float lift = 0f)
        {
            var rt = t.rectTransform;
            var pw = new Vector3[4];
            panel.GetWorldCorners(pw);
            var tw = new Vector3[4];
            rt.GetWorldCorners(tw);
            var titleScale = Mathf.Max(0.0001f, rt.lossyScale.y);
            // This is the band's centre, not its top. With h 30 and lift 0, the title's middle
            // lands 15 units below the panel's top edge.
            var bandMid = pw[1].y + (lift - h / 2f) * panel.lossyScale.y;
            var mid = (tw[0].y + tw[1].y) / 2f;
            // The world offset is divided by the title's world scale to get anchoredPosition
            // units.
            var shift = (bandMid - mid) / titleScale;
            // Only the first position is recorded, so later calls never mistake a nudged position
            // for the original.
            if (!nudged.ContainsKey(rt))
            {
                nudged[rt] = rt.anchoredPosition;
            }

            // Shifts of 0.05 units or less are skipped, so repeated calls settle without touching
            // the rect again.
            if (Mathf.Abs(shift) > 0.05f)
            {
                rt.anchoredPosition += new Vector2(0f, shift);
            }

            if (!titleAlign.ContainsKey(t))
            {
                titleAlign[t] = t.verticalAlignment;
            }

            t.verticalAlignment = VerticalAlignmentOptions.Middle;
        }

        /// <summary>
        /// Give a title the font, material, size, style and colour of the crafting panel's `topic` heading,
        /// remembering the title's own look first. Nothing happens without that heading.
        /// </summary>
        private void MatchTitle(TMP_Text t)
        {
            var gui = InventoryGui.instance;
            var src = gui == null || gui.m_crafting == null
                ? null
                : gui.m_crafting.transform.Find("topic")?.GetComponent<TMP_Text>();
            // Without the heading, or when the title is the heading itself, nothing is changed or
            // remembered.
            if (src == null || src == t)
            {
                return;
            }

            if (!titleLook.ContainsKey(t))
            {
                titleLook[t] = (t.font, t.fontSize, t.fontStyle, t.characterSpacing, t.enableAutoSizing);
            }

            // Scale by the ratio of the two texts' world scales so both read at the same screen size.
            var arScale = src.rectTransform.lossyScale.y /
                          Mathf.Max(0.0001f, t.rectTransform.lossyScale.y);
            t.font = src.font;
            t.fontSharedMaterial = src.fontSharedMaterial;
            // Worked example: a 24-point source at world scale 0.01 and a title at 0.02 give
            // arScale 0.5 and size 12.
            t.fontSize = src.fontSize * arScale;
            t.fontStyle = src.fontStyle;
            t.characterSpacing = src.characterSpacing;
            t.color = src.color;
            t.fontSizeMax = t.fontSize;
            // Autosizing may shrink the title to 60% of its size, but never below 8. A size of 20
            // gives a minimum of 12.
            t.fontSizeMin = Mathf.Max(8f, t.fontSize * 0.6f);
            t.enableAutoSizing = true;
        }

        /// <summary>The ancestor of <paramref name="t"/> that sits directly under the inventory root, or null.</summary>
        private static RectTransform WindowRoot(Transform t)
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_inventoryRoot == null)
            {
                return null;
            }

            // The walk stops at the child of the inventory root. If the top of the hierarchy is
            // reached first, the check below returns null.
            while (t != null && t.parent != null && t.parent != gui.m_inventoryRoot)
            {
                t = t.parent;
            }

            return t != null && t.parent == gui.m_inventoryRoot ? t as RectTransform : null;
        }

        /// <summary>
        /// Clear the band <paramref name="h"/> units tall at the panel's top edge (raised by
        /// <paramref name="lift"/>, <paramref name="bandW"/> units wide from the panel's left edge) of the small
        /// controls under <paramref name="root"/>. They are first moved down below the band together, else
        /// sideways off its nearer end; a move is kept only when <see cref="Free"/> accepts it.
        /// Returns false when neither move fits.
        /// </summary>
        private bool ClearBand(RectTransform root, RectTransform panel, float bandW, float h, float lift = 0f)
        {
            var pw = new Vector3[4];
            panel.GetWorldCorners(pw);
            // A zero or negative scale falls back to 1.
            var s = panel.lossyScale.y > 0f ? panel.lossyScale.y : 1f;
            var top = pw[1].y + lift * s;
            var left = pw[0].x;
            var right = left + bandW * panel.lossyScale.x;
            var bottom = top - h * s;
            // Sideways moves must clear a margin of h * 113 / 104 units plus 4 from the band's
            // end. With h = 104 that margin is 113 units.
            var arrow = h * 113f / 104f * panel.lossyScale.x;
            // This is the panel's full height plus lift, and it is used for the 60% size limit.
            var panelH = top - pw[0].y;

            // Only controls no taller than 60% of the panel take part.
            var controls = new List<RectTransform>();
            foreach (var c in root.GetComponentsInChildren<Selectable>(false))
            {
                // Inactive controls and our own rhui_ controls never take part.
                if (c == null || c.name.StartsWith("rhui_"))
                {
                    continue;
                }

                var r = (RectTransform)c.transform;
                var rc = new Vector3[4];
                r.GetWorldCorners(rc);
                // Taller controls are left out of both the moves and the overlap checks in Free.
                if (rc[1].y - rc[0].y <= panelH * 0.6f)
                {
                    controls.Add(r);
                }
            }

            var over = new List<RectTransform>();
            foreach (var r in controls)
            {
                var c = new Vector3[4];
                r.GetWorldCorners(c);
                // A control counts when it overlaps the band with at least half of its own width.
                if (c[0].y >= top || c[1].y <= bottom || c[2].x <= left || c[0].x >= right)
                {
                    continue;
                }

                var ow = Mathf.Min(c[2].x, right) - Mathf.Max(c[0].x, left);
                if (ow < (c[2].x - c[0].x) * 0.5f)
                {
                    continue;
                }

                over.Add(r);
            }

            // With nothing in the band, the band is already clear.
            if (over.Count == 0)
            {
                return true;
            }

            // Each one drops until its top is 4 units below the band.
            var moves = new Dictionary<RectTransform, Vector2>();
            foreach (var r in over)
            {
                var c = new Vector3[4];
                r.GetWorldCorners(c);
                var dy = c[1].y - bottom;
                moves[r] = new Vector2(
                    0f,
                    -(dy / Mathf.Max(0.0001f, r.lossyScale.y) + 4f));
            }

            // Passing the panel's bottom means a drop past that edge is rejected.
            if (Free(controls, moves, pw[0].y))
            {
                Apply(moves);
                return true;
            }

            // Else sideways: those centred left of the band's middle go right past its left end, the rest
            // go left past its right end.
            var leftShift = 0f;
            var rightShift = 0f;
            var mid = (left + right) / 2f;
            foreach (var r in over)
            {
                var c = new Vector3[4];
                r.GetWorldCorners(c);
                if ((c[0].x + c[2].x) / 2f < mid)
                {
                    // Worked example: with the band's left end at x 100, arrow 113, s 1 and a
                    // control's left edge at 150, the shift is 100 + 113 + 4 - 150 = 67 to the
                    // right.
                    leftShift = Mathf.Max(leftShift, left + arrow + 4f * s - c[0].x);
                }
                else
                {
                    rightShift = Mathf.Min(rightShift, right - arrow - 4f * s - c[2].x);
                }
            }

            var sideMoves = new Dictionary<RectTransform, Vector2>();
            foreach (var r in over)
            {
                var c = new Vector3[4];
                r.GetWorldCorners(c);
                var dx = (c[0].x + c[2].x) / 2f < mid ? leftShift : rightShift;
                // The world shift is divided by the control's world scale to get anchoredPosition
                // units.
                sideMoves[r] = new Vector2(dx / Mathf.Max(0.0001f, r.lossyScale.x), 0f);
            }

            if (Free(controls, sideMoves, pw[0].y))
            {
                Apply(sideMoves);
                return true;
            }

            // When both moves are rejected, nothing has been moved.
            return false;
        }

        /// <summary>The chosen moves must clear the panel's bottom and every element not being moved.</summary>
        private static bool Free(List<RectTransform> all, Dictionary<RectTransform, Vector2> moves, float panelBottom)
        {
            foreach (var kv in moves)
            {
                var r = kv.Key;
                var c = new Vector3[4];
                r.GetWorldCorners(c);
                var dx = kv.Value.x * r.lossyScale.x;
                var dy = kv.Value.y * r.lossyScale.y;
                var left = c[0].x + dx;
                var right = c[2].x + dx;
                var bottom = c[0].y + dy;
                var top = c[1].y + dy;
                // Only the panel's bottom edge limits a move. The top and sides are not checked
                // here.
                if (bottom < panelBottom)
                {
                    return false;
                }

                foreach (var o in all)
                {
                    if (o == r)
                    {
                        continue;
                    }

                    var oc = new Vector3[4];
                    o.GetWorldCorners(oc);
                    // Other controls that are also moving are tested at their moved position, and
                    // the rest where they stand now.
                    if (moves.TryGetValue(o, out var om))
                    {
                        var odx = om.x * o.lossyScale.x;
                        var ody = om.y * o.lossyScale.y;
                        for (var i = 0; i < 4; i++)
                        {
                            oc[i] += new Vector3(odx, ody, 0f);
                        }
                    }

                    // Overlaps of half a world unit or less are ignored, so edges that only touch
                    // do not block a move.
                    if (top > oc[0].y + 0.5f && bottom < oc[1].y - 0.5f && right > oc[0].x + 0.5f &&
                        left < oc[2].x - 0.5f)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private void Apply(Dictionary<RectTransform, Vector2> moves)
        {
            foreach (var kv in moves)
            {
                if (!nudged.ContainsKey(kv.Key))
                {
                    nudged[kv.Key] = kv.Key.anchoredPosition;
                }

                // Moves are always applied to the first remembered position, so applying the same
                // move again does not add up.
                kv.Key.anchoredPosition = nudged[kv.Key] + kv.Value;
            }
        }

        /// <summary>
        /// How far below the panel's top edge its title sits: the shallowest text of at least 3 characters and
        /// size 15, not on a button or inside an inventory grid, centred 6 to 45 units down and within 20% of the
        /// band width of the band's middle. 0 when there is none.
        /// </summary>
        private static float TitleDepth(Image panel, Vector2 size, float bandW, out TMP_Text found)
        {
            found = null;
            // A panel outside the inventory root is searched from its own parent.
            var root = WindowRoot(panel.transform) ?? panel.transform.parent as RectTransform;
            if (root == null)
            {
                return 0f;
            }

            var pr = panel.rectTransform;
            var pw = new Vector3[4];
            pr.GetWorldCorners(pw);
            var s = pr.lossyScale.y > 0f ? pr.lossyScale.y : 1f;
            var bandWw = bandW * pr.lossyScale.x;
            var top = pw[1].y;
            // The band's middle is measured from the panel's left edge, not from the panel's
            // centre.
            var cx = pw[0].x + bandWw / 2f;
            var depth = 0f;
            foreach (var t in root.GetComponentsInChildren<TMP_Text>(false))
            {
                if (string.IsNullOrEmpty(t.text) || t.text.Trim().Length < 3 || t.fontSize < 15f ||
                    t.GetComponentInParent<Button>() != null || t.GetComponentInParent<InventoryGrid>() != null)
                {
                    continue;
                }

                var rr = new Vector3[4];
                t.rectTransform.GetWorldCorners(rr);
                var cy = (rr[0].y + rr[1].y) / 2f;
                var cxt = (rr[0].x + rr[2].x) / 2f;
                // This gap is the distance, in panel units, from the top edge down to the text's
                // centre.
                var gap = (top - cy) / s;
                // The shallowest match wins, and depth 0 means nothing has been found yet. With a
                // 300-unit band, the text's centre must be within 60 units of the band's middle.
                if (gap >= 6f && gap <= 45f && Mathf.Abs(cxt - cx) <= bandWw * 0.20f && (depth == 0f ||
                        gap < depth))
                {
                    depth = gap;
                    found = t;
                }
            }

            return depth;
        }

        /// <summary>
        /// Horizontal shift, in the host's own units, that centres a tab's content between the tab's limits:
        /// the frame's edges when given, else the host's, with the left limit pushed past the inventory
        /// window's margin box when that ends inside them, both inset by <see cref="TabFrameInset"/>.
        /// </summary>
        private static float TabShift(Transform host, RectTransform frame)
        {
            if (!(host is RectTransform rt))
            {
                return 0f;
            }

            var hw = new Vector3[4];
            rt.GetWorldCorners(hw);
            var left = hw[0].x;
            var right = hw[2].x;
            if (frame != null)
            {
                var frameCorners = new Vector3[4];
                frame.GetWorldCorners(frameCorners);
                left = frameCorners[0].x;
                right = frameCorners[2].x;
            }

            var gui = InventoryGui.instance;
            if (gui != null && gui.m_player != null && gui.m_player.Find("Bkg") is RectTransform margin)
            {
                var mw = new Vector3[4];
                margin.GetWorldCorners(mw);
                // The margin box's right edge replaces the left limit only when it falls between
                // the limits.
                if (mw[2].x > left && mw[2].x < right)
                {
                    left = mw[2].x;
                }
            }

            const float inset = TabFrameInset;
            // The inset is taken from the host's left edge, and the larger of the two left limits
            // wins.
            var l = Mathf.Max(left, hw[0].x + inset * rt.lossyScale.x);
            var r = right - inset * rt.lossyScale.x;
            var cx = (l + r) / 2f;
            var c = (hw[0].x + hw[2].x) / 2f;
            // Worked example: at scale 1, a host spanning 0..100 with limits 20..100 and no inset
            // gives cx 60 and c 50, a shift of 10. The result is clamped to -40..AmountH.
            return Mathf.Clamp((cx - c) / Mathf.Max(0.0001f, rt.lossyScale.x), -40f, AmountH);
        }

        /// <summary>
        /// Lay out the weight/armor icon and text inside one tab host, shifted by <see cref="TabShift"/>: the icon
        /// is sized to 26 units of its drawn content (<see cref="Content"/>) and the text placed below it. The
        /// original layout is remembered; a tab with both an icon and a label is queued for
        /// <see cref="CenterTabs"/>.
        /// </summary>
        private void InsideTab(Transform host, RectTransform frame)
        {
            var hr = host as RectTransform;
            if (hr == null)
            {
                return;
            }

            var shift = TabShift(host, frame);
            var tabs = new TabLayout { Host = hr, Dx = shift };
            foreach (var (childName, isIcon) in new[]
                     {
                         ("weight_icon", true), ("armor_icon", true),
                         ("weight_text", false), ("ac_text", false),
                     })
            {
                if (!(host.Find(childName) is RectTransform r))
                {
                    continue;
                }

                if (!tabHome.ContainsKey(r))
                {
                    tabHome[r] = (r.anchorMin, r.anchorMax, r.pivot, r.anchoredPosition, r.sizeDelta);
                }

                r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
                r.pivot = new Vector2(0.5f, 0.5f);
                if (!isIcon)
                {
                    // The label keeps its first width, capped so that the shifted label stays
                    // inside a 70-unit span. A shift of 10 caps it at 50.
                    r.sizeDelta = new Vector2(Mathf.Min(tabHome[r].Item5.x, 70f - 2f * Mathf.Abs(shift)), 22f);
                    // The label sits 16 units above the host's bottom edge, measured from a top
                    // anchor.
                    r.anchoredPosition = new Vector2(shift, -(hr.rect.height - 16f));
                    tabs.Label = r.GetComponent<TMP_Text>();
                    continue;
                }

                var icon = r.GetComponent<Image>();
                var rect = icon != null ? Content(icon.sprite) : new Rect(0f, 0f, 1f, 1f);
                if (icon != null)
                {
                    if (!tabAspect.ContainsKey(icon))
                    {
                        tabAspect[icon] = icon.preserveAspect;
                    }

                    // The size set below already follows the sprite's aspect.
                    icon.preserveAspect = false;
                }

                var aspect = icon != null && icon.sprite != null && icon.sprite.rect.height > 0f
                    ? icon.sprite.rect.width / icon.sprite.rect.height
                    : 1f;
                // The larger of the drawn width (in height units) and the drawn height becomes 26
                // units. For a 64x32 sprite (aspect 2) drawn over 0.5 x 0.8, the larger is 1.0, so
                // baseH is 26, w is 52 and the ink is 26 by 20.8. The 0.05 floor caps an almost
                // empty sprite at 520 units.
                var baseH = TabIcon / Mathf.Max(0.05f, Mathf.Max(rect.width * aspect, rect.height));
                var w = baseH * aspect;
                // This is how far the drawn part's centre lies from the sprite's centre, in icon
                // units.
                var off = new Vector2((rect.center.x - 0.5f) * w, (rect.center.y - 0.5f) * baseH);
                r.sizeDelta = new Vector2(w, baseH);
                // Offset so the drawn content, not the whole sprite, sits on the tab's centreline.
                r.anchoredPosition = new Vector2(shift, -TabIconTop) - off;
                tabs.Icon = r;
                tabs.IconH = rect.height * baseH;
                tabs.IconOffY = off.y;
            }

            if (tabs.Icon != null && tabs.Label != null)
            {
                // Any earlier queued entry for the same host is replaced, not duplicated.
                tabsToCenter.RemoveAll(t => t.Host == hr);
                tabsToCenter.Add(tabs);
            }
        }

        /// <summary>
        /// Centre each queued tab's icon and label, stacked 3 units apart, in the tab's height. A tab waits until
        /// its label uses one of our fonts and is active, so its drawn ink can be measured.
        /// </summary>
        private void CenterTabs()
        {
            // The loop runs backwards because entries are removed in place.
            for (var ix = tabsToCenter.Count - 1; ix >= 0; ix--)
            {
                var t = tabsToCenter[ix];
                // Destroyed Unity objects compare equal to null, so tabs whose parts are gone are
                // dropped.
                if (t.Host == null || t.Icon == null || t.Label == null)
                {
                    tabsToCenter.RemoveAt(ix);
                    continue;
                }

                // A tab stays queued and is retried on the next call until its label has switched
                // to one of our fonts. Ink measured in the old font would centre it wrongly.
                if (t.Label.font == null || !t.Label.font.name.StartsWith("rhui_") ||
                    !t.Label.isActiveAndEnabled)
                {
                    continue;
                }

                // Forces textInfo to be filled now, rather than at the next canvas rebuild.
                t.Label.ForceMeshUpdate(false, false);
                var info = t.Label.textInfo;
                var top = float.MinValue;
                var bottom = float.MaxValue;
                for (var i = 0; i < info.characterCount; i++)
                {
                    var ch = info.characterInfo[i];
                    if (!ch.isVisible)
                    {
                        continue;
                    }

                    top = Mathf.Max(top, ch.topLeft.y);
                    bottom = Mathf.Min(bottom, ch.bottomLeft.y);
                }

                // Center by drawn ink, else use `0.7 * fontSize` label height.
                var has = top > bottom && top - bottom < 60f;
                var textH = has ? top - bottom : t.Label.fontSize * 0.7f;
                // The ink centre, in the label's own coordinates, is subtracted so that the ink is
                // centred rather than the label's rect.
                var textOff = has ? (top + bottom) / 2f : 0f;
                var playH = t.Host.rect.height;
                var contentH = t.IconH + TabGap + textH;
                // Worked example: with playH 70, IconH 26 and textH 12, content is 41 and topPad
                // 14.5. The icon's centre sits 27.5 below the top and the label's ink centre 49.5
                // below it.
                var topPad = Mathf.Max(0f, (playH - contentH) / 2f);
                t.Icon.anchoredPosition =
                    new Vector2(t.Icon.anchoredPosition.x, -(topPad + t.IconH / 2f) - t.IconOffY);
                t.Label.rectTransform.anchoredPosition =
                    new Vector2(t.Dx, -(topPad + t.IconH + TabGap + textH / 2f) - textOff);
                tabsToCenter.RemoveAt(ix);
            }
        }

        /// <summary>
        /// The part of a sprite that is actually drawn (alpha above 40), in 0..1 of its texture rect. Measured
        /// once per sprite and cached; the whole rect when it cannot be read.
        /// </summary>
        private static Rect Content(Sprite s)
        {
            if (s == null)
            {
                return new Rect(0f, 0f, 1f, 1f);
            }

            if (contentOf.TryGetValue(s, out var known))
            {
                return known;
            }

            var whole = new Rect(0f, 0f, 1f, 1f);
            RenderTexture tmp = null;
            Texture2D t2d = null;
            // The active render target is saved here and restored in finally, whatever happens.
            var active = RenderTexture.active;
            try
            {
                var tex = s.texture;
                var tr = s.textureRect;
                var w = Mathf.RoundToInt(tr.width);
                var h = Mathf.RoundToInt(tr.height);
                if (tex == null || w < 2 || h < 2)
                {
                    contentOf[s] = whole;
                    return whole;
                }

                // The texture is copied into a temporary render target so its pixels can be read
                // back even when the sprite's texture is not CPU-readable. ReadPixels reads from
                // the active target.
                tmp = RenderTexture.GetTemporary(
                    tex.width,
                    tex.height,
                    0,
                    RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.Linear);
                Graphics.Blit(tex, tmp);
                RenderTexture.active = tmp;
                t2d = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Only the sprite's own rect is read from the texture, which may be an atlas.
                t2d.ReadPixels(new Rect(tr.x, tr.y, w, h), 0, 0);
                t2d.Apply(false);
                var px = t2d.GetPixels32();
                var minX = w;
                var minY = h;
                var maxX = -1;
                var maxY = -1;
                for (var y = 0; y < h; y++)
                {
                    for (var x = 0; x < w; x++)
                    {
                        // Pixels with alpha of 40 or less out of 255 count as empty.
                        if (px[y * w + x].a <= 40)
                        {
                            continue;
                        }

                        if (x < minX)
                        {
                            minX = x;
                        }

                        if (x > maxX)
                        {
                            maxX = x;
                        }

                        if (y < minY)
                        {
                            minY = y;
                        }

                        if (y > maxY)
                        {
                            maxY = y;
                        }
                    }
                }

                // Worked example: 64 pixels wide with ink in columns 8..55 gives x 0.125 and width
                // 48 / 64 = 0.75.
                var drawn = maxX >= minX && maxY >= minY
                    ? new Rect(
                        (float)minX / w,
                        (float)minY / h,
                        (float)(maxX - minX + 1) / w,
                        (float)(maxY - minY + 1) / h)
                    : whole;
                Plugin.Log.LogInfo(string.Format(
                    "PoV tab icon {0}: drawn part {1:0.00},{2:0.00} {3:0.00}x{4:0.00} of {5}x{6}",
                    s.name, drawn.x, drawn.y, drawn.width, drawn.height, w, h));
                contentOf[s] = drawn;
                return drawn;
            }
            catch
            {
                contentOf[s] = whole;
                return whole;
            }
            finally
            {
                RenderTexture.active = active;
                if (tmp != null)
                {
                    RenderTexture.ReleaseTemporary(tmp);
                }

                if (t2d != null)
                {
                    UnityEngine.Object.Destroy(t2d);
                }
            }
        }

        /// <summary>
        /// How far, in the panel's own units, any visible image under the panel's parent reaches above the
        /// panel's top edge, plus 6 units; 0 when none reaches more than a unit past it.
        /// </summary>
        private static float Reach(Image panel)
        {
            if (!(panel.transform.parent is RectTransform root))
            {
                return 0f;
            }

            var panelRt = panel.rectTransform;
            var cw = new Vector3[4];
            panelRt.GetWorldCorners(cw);
            var s = Mathf.Max(0.0001f, panelRt.lossyScale.y);
            var panelTop = cw[1].y;
            var deepest = 0f;
            foreach (var im in root.GetComponentsInChildren<Image>(false))
            {
                // The panel itself, our own images, near-transparent images and disabled images
                // are ignored.
                if (im == panel || im.name.StartsWith("rhui_") || im.color.a < 0.05f || !im.enabled)
                {
                    continue;
                }

                var rw = new Vector3[4];
                im.rectTransform.GetWorldCorners(rw);
                // Only tops above the edge count, because deepest starts at 0. An image reaching
                // 10 units above gives 16.
                deepest = Mathf.Max(deepest, (rw[1].y - panelTop) / s);
            }

            return deepest > 1f ? deepest + 6f : 0f;
        }

        /// <summary>
        /// Hide the image and lay a plain <c>WindowB</c> plate over its parent's whole rect instead, for parents
        /// at least 50 units each way. The plate is rebuilt only when the parent's size has changed.
        /// </summary>
        private void RefinedPlate(ImgOrig o)
        {
            var im = o.Img;
            // The image is hidden even when no plate follows.
            Hide(im);
            if (!(im.transform.parent is RectTransform root))
            {
                return;
            }

            var r = root.rect;
            var size = r.size;
            if (size.x < 50f || size.y < 50f)
            {
                return;
            }

            // A size change of up to 1 in length keeps the existing plate.
            if (o.Added != null && (o.AddedFor - size).sqrMagnitude <= 1f)
            {
                return;
            }

            if (o.Added != null)
            {
                UnityEngine.Object.Destroy(o.Added);
            }

            var plate = UiUtil.NewRect("rhui_plate", root);
            plate.anchorMin = Vector2.zero;
            plate.anchorMax = Vector2.one;
            plate.pivot = new Vector2(0.5f, 0.5f);
            plate.offsetMin = plate.offsetMax = Vector2.zero;
            // As the first sibling, the plate draws behind the parent's other children.
            plate.SetAsFirstSibling();
            // ignoreLayout keeps any layout group on the parent from placing the plate.
            plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            WindowB.Build(plate, size, false, 0f);
            foreach (var i in plate.GetComponentsInChildren<Image>())
            {
                // The plate's images do not take clicks, so controls on top of it stay usable.
                i.raycastTarget = false;
                ours.Add(i.sprite);
            }

            o.Added = plate.gameObject;
            o.AddedFor = size;
        }
    }
}
