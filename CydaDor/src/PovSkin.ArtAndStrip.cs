using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // The pieces the other parts call: the art children an image gets (and Undo, which takes them back),
    // the text dressing, the inventory pass with the info panel's strip, the header buttons, the HUD
    // watch, the skills board and the pruning of dead records.
    public partial class PovSkin : MonoBehaviour
    {
        // ---------------------------------------------------------------- an image's art children

        // Puts an image back as the game had it: our children go, its alpha, transition, rect and scale return.
        private void Undo(ImgOrig o)
        {
            if (o == null) return;
            foreach (var g in new[] { o.Art != null ? o.Art.gameObject : null, o.Added, o.Sunk })
                if (g != null) Destroy(g);
            o.Art = null; o.Added = null; o.Sunk = null;
            o.AddedFor = o.SunkFor = Vector2.zero; o.LiftFor = 0f;
            o.DoneSize = new Vector2(-1f, -1f);
            if (o.Img == null) return;
            Unhide(o.Img);
            if (o.Sel != null) { o.Sel.transition = o.Transition; o.Sel.spriteState = o.States; }
            if (o.Moved)
            {
                var t = o.Img.rectTransform;
                t.anchorMin = o.AMin; t.anchorMax = o.AMax; t.pivot = o.Piv; t.anchoredPosition = o.Pos; t.sizeDelta = o.SizeD;
                o.Moved = false;
            }
            if (o.Icon != null) { o.Icon.localScale = o.IconScale; o.Icon = null; }
            var gold = o.Img.GetComponent<RowNameGold>();
            if (gold != null) Destroy(gold);
        }

        // Children left under an image by an earlier pass or skin that lost track of them.
        private void Orphans(Transform t, string name)
        {
            if (t == null) return;
            foreach (Transform ch in t)
                if (ch.name == name) { ch.gameObject.SetActive(false); Destroy(ch.gameObject); }
        }

        // A picture over the image's art (an inset edge), redrawn when the image changes size.
        private void Child(ImgOrig o, Rect r, string name, Func<Sprite> art, Color c)
        {
            Image img = o.Img;
            Image ch = o.Added != null ? o.Added.GetComponent<Image>() : null;
            if (ch == null || (o.AddedFor - r.size).sqrMagnitude > 1f)
            {
                if (o.Added != null) Destroy(o.Added);
                Orphans(img.transform, name);
                ch = UiUtil.NewImage(name, img.transform, c);
                ch.raycastTarget = false;
                UiUtil.Stretch(ch.rectTransform, 0f);
                ch.sprite = Own(art != null ? art() : null);
                ch.transform.SetSiblingIndex(Above(o));
                o.Added = ch.gameObject;
                o.AddedFor = r.size;
            }
            if (ch.color != c) ch.color = c;
            if (ch.enabled != img.enabled) ch.enabled = img.enabled;
        }

        // The slot's floor sunk under its rim: a soft inner shadow over the fill.
        private void Sunken(ImgOrig o, Rect r)
        {
            Image img = o.Img;
            Image sh = o.Sunk != null ? o.Sunk.GetComponent<Image>() : null;
            if (sh == null || (o.SunkFor - r.size).sqrMagnitude > 1f)
            {
                if (o.Sunk != null) Destroy(o.Sunk);
                Orphans(img.transform, "rhui_sunk");
                sh = UiUtil.NewImage("rhui_sunk", img.transform, new Color(1f, 1f, 1f, 0.8f));
                sh.raycastTarget = false;
                UiUtil.Stretch(sh.rectTransform, 0f);
                sh.sprite = Own(ShapeArt.InsetShadow(r.width, r.height, 6f, Mathf.Clamp(Mathf.Min(r.width, r.height) * 0.2f, 4f, 10f)));
                sh.transform.SetSiblingIndex(Above(o));
                o.Sunk = sh.gameObject;
                o.SunkFor = r.size;
            }
            if (sh.enabled != img.enabled) sh.enabled = img.enabled;
        }

        // A button or tab as a chip: the theme's button in its state, or a dark plate with a gold edge.
        private void Chip(ImgOrig o, Rect r)
        {
            Image img = o.Img;
            Selectable sel = o.Sel ?? img.GetComponentInParent<Selectable>();
            bool off = sel != null && !sel.interactable;
            bool hover = !off && UiUtil.Hovered(img.rectTransform);
            // A tab the game made non-interactable is the open one.
            bool chosen = o.Kind == Kind.Tab && off;
            string state = chosen ? "pressed" : off ? "disabled" : hover ? "hover" : "normal";
            Sprite s = Pov ? PovTheme.Button(r.width, r.height, state) : null;
            if (s != null)
            {
                Set(img, s, Color.white);
                if (o.Added != null && o.Added.activeSelf) o.Added.SetActive(false);
                return;
            }
            float corner = r.width > 180f && r.height > 36f ? 7f : Mathf.Min(r.height / 2f, 14f);
            float a = chosen ? 0.7f : hover ? 0.65f : 0.55f;
            Set(img, ShapeArt.RoundRect(r.width, r.height, corner, Color.white, Color.white), new Color(Dark.r, Dark.g, Dark.b, off && !chosen ? 0.35f : a));
            Child(o, r, "rhui_edge", () => ShapeArt.RoundRectLine(r.width, r.height, corner, 1f),
                chosen || hover ? UiStyle.Selected : Line(0.35f));
            if (!o.Added.activeSelf) o.Added.SetActive(true);
        }

        // A button's unnamed background in a refined window: painted as a plate, lit while its button is hovered.
        private void PaintedPlate(ImgOrig o, Rect r)
        {
            Image img = o.Img;
            RectTransform btn = img.transform.parent as RectTransform;
            bool hover = btn != null && UiUtil.Hovered(btn);
            float corner = Mathf.Min(r.height / 2f, 7f);
            Set(img, ShapeArt.RoundRect(r.width, r.height, corner, Color.white, Color.white),
                new Color(Dark.r, Dark.g, Dark.b, hover ? 0.75f : 0.6f));
            Child(o, r, "rhui_edge", () => ShapeArt.RoundRectLine(r.width, r.height, corner, 1f), hover ? UiStyle.Selected : Line(0.35f));
        }

        // Keeps a rule's art inside the panel it sits on, so it never runs past the frame.
        private void ClipToPanel(ImgOrig o)
        {
            if (o.Art == null || !(o.Img.transform.parent is RectTransform panel)) return;
            RectTransform t = o.Img.rectTransform;
            t.GetWorldCorners(cornersA);
            panel.GetWorldCorners(cornersB);
            float s = Mathf.Max(0.0001f, t.lossyScale.x);
            float left = Mathf.Max(0f, (cornersB[0].x - cornersA[0].x) / s), right = Mathf.Max(0f, (cornersA[2].x - cornersB[2].x) / s);
            var art = o.Art.rectTransform;
            var min = new Vector2(left > 0f ? left + 6f : 0f, art.offsetMin.y);
            var max = new Vector2(right > 0f ? -(right + 6f) : 0f, art.offsetMax.y);
            if (art.offsetMin != min) art.offsetMin = min;
            if (art.offsetMax != max) art.offsetMax = max;
        }

        // Keeps an art inside the image inset by `inset' (and `right' on the right), and inside the list's view.
        private void FitInList(ImgOrig o, float inset, float right = -1f)
        {
            if (o.Art == null) return;
            if (right < 0f) right = inset;
            float l = 0f, rr = 0f;
            var view = o.Img.GetComponentInParent<ScrollRect>();
            RectTransform vp = view != null ? (view.viewport != null ? view.viewport : view.transform as RectTransform) : null;
            if (vp != null)
            {
                o.Img.rectTransform.GetWorldCorners(cornersA);
                vp.GetWorldCorners(cornersB);
                float s = Mathf.Max(0.0001f, o.Img.rectTransform.lossyScale.x);
                l = Mathf.Max(0f, (cornersB[0].x - cornersA[0].x) / s);
                rr = Mathf.Max(0f, (cornersA[2].x - cornersB[2].x) / s);
            }
            var art = o.Art.rectTransform;
            var min = new Vector2(l + inset, 0f);
            var max = new Vector2(-(rr + right), 0f);
            if (art.offsetMin != min) art.offsetMin = min;
            if (art.offsetMax != max) art.offsetMax = max;
        }

        // Redraws the art for the size it ended up with after fitting.
        private void Resprite(ImgOrig o, Func<Vector2, Sprite> make)
        {
            if (o.Art == null || make == null) return;
            Vector2 sz = o.Art.rectTransform.rect.size;
            if (sz.x < 2f || sz.y < 2f) return;
            Sprite s = make(sz);
            if (s != null && !ReferenceEquals(o.Art.sprite, s)) o.Art.sprite = Own(s);
        }

        private static bool InRecipeList(Transform t)
        {
            var root = InventoryGui.instance != null ? InventoryGui.instance.m_recipeListRoot : null;
            return root != null && t != null && t.IsChildOf(root);
        }

        // The band behind a selected row: a warm wash that fades to the right, a gold mark at its left.
        public static Sprite SelectedBand(float w, float h) => ShapeArt.Custom("pov_selband" + ColorUtility.ToHtmlStringRGB(UiStyle.Selected), w, h, (x, y, pw, ph) =>
        {
            float u = x / pw, v = y / ph, edge = Mathf.Min(v, 1f - v) * ph;
            Color gold = UiStyle.Selected;
            float a = 0.22f * (1f - 0.7f * u) * Mathf.Clamp01(edge / 3f);
            if (x < 3f) a = 0.9f * Mathf.Clamp01(edge / 2f);
            else if (y < 1f || y >= ph - 1) a = Mathf.Max(a, 0.35f * (1f - u));
            return new Color(gold.r, gold.g, gold.b, a);
        }, true);

        // ---------------------------------------------------------------- texts

        // A text in the skin's faces; a neutral light colour is brought to the look's text colour.
        private void StyleText(TMP_Text t)
        {
            if (t == null) return;
            int id = t.GetInstanceID();
            if (!txts.TryGetValue(id, out TxtOrig o) || !ReferenceEquals(o.Txt, t))
            {
                o = new TxtOrig { Txt = t, Font = t.font, Mat = t.fontSharedMaterial, Color = t.color,
                    Auto = t.enableAutoSizing, Min = t.fontSizeMin, Max = t.fontSizeMax, Size = t.fontSize };
                txts[id] = o;
            }
            // Path of Valheiman's own lettering keeps its face.
            bool brand = o.Font != null && o.Font.name.IndexOf("norsebold", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!brand && Fonts.Ready)
            {
                TMP_FontAsset want = Fonts.ForText(t, o.Font);
                if (want != null && t.font != want) t.font = want;
            }
            Color.RGBToHSV(o.Color, out float hh, out float ss, out float vv);
            if (ss < 0.15f && vv > 0.6f)
            {
                Color c = UiStyle.Rest; c.a = o.Color.a;
                Tint(t, c);
            }
        }

        // ---------------------------------------------------------------- the inventory pass and its strip

        // The window's own pieces for the layout, then the info panel's strip as a row of themed icons.
        private void Strip(InventoryGui gui)
        {
            if (gui == null) return;
            foreach (Action a in new Action[] {
                () => PlaceBag(gui, true), () => ChestSort(gui, true), () => CraftAmountSize(gui, true),
                () => StationHeader(gui), () => RecipeResult(gui), () => AlignCrafting(gui),
                () => { if (gui.m_inventoryRoot != null) Quality(gui.m_inventoryRoot); } })
            {
                try { a(); } catch (Exception e) { RhSafe.Swallowed(e); }
            }
            Transform info = gui.m_infoPanel;
            if (info == null) return;
            string[] names = Plugin.ShowVanillaSkills ? StripButtonsSkills : StripButtons;
            // The vanilla Skills button stands down unless it is wanted.
            RectTransform skills = info.Find("Skills") as RectTransform;
            if (skills != null)
            {
                if (skillsGroup == null) skillsGroup = skills.GetComponent<CanvasGroup>() ?? skills.gameObject.AddComponent<CanvasGroup>();
                float want = Plugin.ShowVanillaSkills ? 1f : 0f;
                if (skillsGroup.alpha != want) { skillsGroup.alpha = want; skillsGroup.blocksRaycasts = want > 0f; }
            }
            stripButtons.Clear();
            foreach (string n in names)
            {
                var b = info.Find(n) as RectTransform;
                if (b != null && b.gameObject.activeSelf) stripButtons.Add(b);
            }
            if (stripButtons.Count == 0) return;
            OwnsStrip = true;
            RectTransform panel = info as RectTransform;
            float width = panel != null ? panel.rect.width : StripIcon * stripButtons.Count;
            float slot = width / stripButtons.Count;
            for (int i = 0; i < stripButtons.Count; i++)
            {
                RectTransform b = stripButtons[i];
                if (!stripHome.ContainsKey(b)) stripHome[b] = b.anchoredPosition;
                // One equal slot each across the panel, at the first button's height.
                if (panel != null)
                {
                    Vector3 p = b.localPosition;
                    float x = panel.rect.xMin + slot * (i + 0.5f) + (b.pivot.x - 0.5f) * b.rect.width;
                    if (Mathf.Abs(p.x - x) > 0.5f) b.localPosition = new Vector3(x, p.y, p.z);
                }
                DressStripButton(b, Array.IndexOf(StripButtons, b.name));
            }
            StripPlate(panel, stripButtons[0], width);
        }

        // One strip button: its own pictures hidden, a tight themed icon and a hover glow of ours on it.
        private void DressStripButton(RectTransform b, int artAt)
        {
            if (b.Find("rhui_stripicon") == null)
            {
                Image own = b.Find("Icon")?.GetComponent<Image>() ?? b.Find("Image")?.GetComponent<Image>();
                Sprite art = artAt >= 0 ? MenuArt.Get(StripArt[artAt]) : b.name == "Skills" ? MenuArt.SkillsIcon(own != null ? own.sprite : null) : null;
                art = Tight(art ?? (own != null ? own.sprite : null));
                // Without a picture of any kind the button keeps its own look.
                if (art == null) return;
                foreach (Image g in b.GetComponentsInChildren<Image>(true))
                    if (!g.name.StartsWith("rhui_") && !stripHidden.Contains(g)) { stripHidden.Add(g); Hide(g); }
                foreach (Selectable s in b.GetComponentsInChildren<Selectable>(true))
                    if (!stripTransition.ContainsKey(s)) { stripTransition[s] = s.transition; s.transition = Selectable.Transition.None; }
                Image hover = UiUtil.NewImage("rhui_striphover", b, Color.white);
                hover.raycastTarget = false;
                hover.enabled = false;
                stripOurs.Add(hover.gameObject);
                stripHover.Add((hover, b));
                Image icon = UiUtil.NewImage("rhui_stripicon", b, Color.white);
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                icon.sprite = art;
                var ir = icon.rectTransform;
                ir.anchorMin = ir.anchorMax = ir.pivot = new Vector2(0.5f, 0.5f);
                float side = StripIcon * (b.name == "Skills" ? SkillsScale : 1f);
                ir.sizeDelta = new Vector2(side, side);
                ir.anchoredPosition = Vector2.zero;
                stripOurs.Add(icon.gameObject);
            }
            // Hidden pictures stay hidden even when the game turns them back on.
            foreach (Graphic g in stripHidden) if (g != null && g.transform.IsChildOf(b)) Hide(g);
        }

        // The plate the strip's icons stand on.
        private void StripPlate(RectTransform panel, RectTransform first, float width)
        {
            if (panel == null) return;
            float h = Mathf.Max(first.rect.height, StripIcon) + 8f;
            if (stripBkg == null)
            {
                stripBkg = UiUtil.NewRect("rhui_stripbkg", panel);
                stripBkg.gameObject.AddComponent<Image>().raycastTarget = false;
                stripBkg.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                stripBkg.SetAsFirstSibling();
                stripOurs.Add(stripBkg.gameObject);
            }
            stripBkg.anchorMin = stripBkg.anchorMax = stripBkg.pivot = new Vector2(0.5f, 0.5f);
            stripBkg.localPosition = new Vector3(panel.rect.center.x, first.localPosition.y, 0f);
            var size = new Vector2(width, h);
            if (stripBkg.sizeDelta != size) stripBkg.sizeDelta = size;
            var img = stripBkg.GetComponent<Image>();
            Sprite s = (Pov ? PovTheme.Button(width, h, "normal") : null) ?? ShapeArt.RoundRect(width, h, 7f, Dark, Dark);
            if (img.sprite != s) img.sprite = Own(s);
        }

        // A sprite cut down to its drawn part, so icons of every margin fill their square alike.
        private static Sprite Tight(Sprite s)
        {
            if (s == null || s.texture == null) return s;
            if (tight.TryGetValue(s, out var t) && t != null) return t;
            Rect c = Content(s), tr = s.textureRect;
            t = c.width >= 0.99f && c.height >= 0.99f ? s : Sprite.Create(s.texture,
                new Rect(tr.x + c.x * tr.width, tr.y + c.y * tr.height, Mathf.Max(1f, c.width * tr.width), Mathf.Max(1f, c.height * tr.height)),
                new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
            return tight[s] = t;
        }

        // Each frame the inventory shows: a strip button's glow follows the pointer.
        private void StripHover()
        {
            foreach (var (hover, btn) in stripHover)
            {
                if (hover == null || btn == null) continue;
                bool on = UiUtil.Hovered(btn);
                if (hover.enabled != on) hover.enabled = on;
                if (!on) continue;
                Vector2 sz = btn.rect.size + new Vector2(8f, 8f);
                var hr = hover.rectTransform;
                hr.anchorMin = hr.anchorMax = hr.pivot = new Vector2(0.5f, 0.5f);
                hr.anchoredPosition = Vector2.zero;
                if (hr.sizeDelta != sz) hr.sizeDelta = sz;
                Sprite s = (Pov ? PovTheme.ChipPlate(sz.x, sz.y) : null) ?? ShapeArt.RoundRect(sz.x, sz.y, 8f, Color.white, Color.white);
                if (hover.sprite != s) hover.sprite = Own(s);
                hover.color = new Color(UiStyle.Selected.r, UiStyle.Selected.g, UiStyle.Selected.b, 0.22f);
            }
        }

        private void RestoreStrip()
        {
            foreach (Graphic g in stripHidden) Unhide(g);
            stripHidden.Clear();
            foreach (GameObject g in stripOurs) if (g != null) Destroy(g);
            stripOurs.Clear();
            stripHover.Clear();
            stripBkg = null;
            foreach (var kv in stripTransition) if (kv.Key != null) kv.Key.transition = kv.Value;
            stripTransition.Clear();
            foreach (var kv in stripHome) if (kv.Key != null) kv.Key.anchoredPosition = kv.Value;
            stripHome.Clear();
            stripButtons.Clear();
            if (skillsGroup != null) { skillsGroup.alpha = 1f; skillsGroup.blocksRaycasts = true; }
            OwnsStrip = false;
        }

        // ---------------------------------------------------------------- header buttons, the HUD, the skills board

        // Path of Valheiman's gear and move buttons in the inventory's header stand down while the tab bar
        // does their work; RestoreAll shows them again.
        private void HeaderButtons()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_inventoryRoot == null) return;
            if ((gearButton == null || moveButton == null) && Time.unscaledTime >= nextHeaderLook)
            {
                nextHeaderLook = Time.unscaledTime + 1f;
                foreach (Button b in gui.m_inventoryRoot.GetComponentsInChildren<Button>(true))
                {
                    string n = b.name;
                    // Only the small icon buttons of a header.
                    var r = ((RectTransform)b.transform).rect;
                    if (n.StartsWith("rhui_") || r.width > 48f || r.height > 48f) continue;
                    if (gearButton == null && n.IndexOf("Gear", StringComparison.OrdinalIgnoreCase) >= 0) gearButton = b.transform as RectTransform;
                    else if (moveButton == null && n.IndexOf("Move", StringComparison.OrdinalIgnoreCase) >= 0) moveButton = b.transform as RectTransform;
                }
            }
            foreach (RectTransform b in new[] { gearButton, moveButton })
                if (b != null && b.gameObject.activeSelf) b.gameObject.SetActive(false);
        }

        // Every frame: a guardian power panel that just showed is framed at once, and a hotbar cell whose item
        // changed is dressed before it draws, not at the next pass.
        private void HudWatch()
        {
            Hud h = Hud.instance;
            bool gp = h != null && h.m_gpRoot != null && h.m_gpRoot.gameObject.activeInHierarchy;
            if (gp && !gpSeen) GuardianFrame();
            gpSeen = gp;
            gpReady = gp && gpFrame != null;
            if (hotbar == null || !hotbar.isActiveAndEnabled || Time.unscaledTime < nextCells) return;
            nextCells = Time.unscaledTime + 0.1f;
            cellBuf.Clear();
            foreach (Transform el in hotbar.transform) cellBuf.Add(el);
            foreach (Transform el in cellBuf)
            {
                Image icon = el.Find("icon")?.GetComponent<Image>();
                string item = icon != null && icon.isActiveAndEnabled && icon.sprite != null ? icon.sprite.name : "";
                if (cellState.TryGetValue(el, out var st) && st.Item == item && st.Fired) continue;
                cellState[el] = (item, true);
                Walk(el, false);
            }
        }

        // The skills board, shown inside the layout, a little smaller so it fits beside the strip.
        private void FitSkillBoard(InventoryGui gui)
        {
            SkillsDialog sd = gui != null ? gui.m_skillsDialog : null;
            RectTransform rt = sd != null ? sd.transform as RectTransform : null;
            if (rt == null || !rt.gameObject.activeInHierarchy) return;
            if (!boardHome.ContainsKey(rt)) boardHome[rt] = (rt.anchoredPosition, rt.sizeDelta, rt.localScale);
            Vector3 want = boardHome[rt].Scale * SkillsScale;
            if (rt.localScale != want) rt.localScale = want;
        }

        // Every ten seconds, records of destroyed things are let go.
        private void Prune()
        {
            if (Time.unscaledTime < nextPrune) return;
            nextPrune = Time.unscaledTime + 10f;
            var dead = new List<int>();
            foreach (var kv in imgs) if (kv.Value.Img == null) dead.Add(kv.Key);
            foreach (int id in dead) imgs.Remove(id);
            dead.Clear();
            foreach (var kv in txts) if (kv.Value.Txt == null) dead.Add(kv.Key);
            foreach (int id in dead) txts.Remove(id);
            if (tints.Count > 4000) tints.Clear();
            ours.RemoveWhere(s => s == null);
            stripButtons.RemoveAll(b => b == null);
            var gone = new List<Transform>();
            foreach (var kv in cellState) if (kv.Key == null) gone.Add(kv.Key);
            foreach (var t in gone) cellState.Remove(t);
            var goneT = new List<TMP_Text>();
            foreach (var t in rowNames) if (t == null) goneT.Add(t);
            foreach (var t in goneT) rowNames.Remove(t);
        }
    }
}
