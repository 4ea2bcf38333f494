/*
 * Draws the mod's own copy of the title-screen button list and keeps it in step with the game's
 * list every frame. Tick collects the game's active, captioned buttons in order. It rebuilds the
 * mirrored RuneButtons when that set or the theme changes, and it copies each caption, without
 * rich-text tags, every frame. Each mirror forwards clicks to its game button and follows its
 * interactable state. The overlay's opacity follows the game's menu fade, and HideVanilla hides
 * the game's list while the overlay is up.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// The vertical button list on the title screen, restyled. The strip is
    /// rebuilt whenever the game's list of buttons changes, and the game's
    /// buttons keep all of their own behaviour. Only the live buttons are
    /// shown: buttons that are inactive or have no caption stay hidden.
    /// </summary>
    public class MainMenuHud : UiElement
    {
        /// <summary>
        /// Both paddings are zero, so the list sits flush with the top of the panel and the panel
        /// height equals the list height.
        /// </summary>
        const float BtnW = 360f, BtnH = 50f, PadX = 0f, PadY = 0f;

        protected override bool PadScreen => true;
        public override string Title => "Main menu";
        protected override bool Animated => false;
        static float Gap => 2f;

        protected override bool ShouldShow
        {
            get
            {
                var f = FejdStartup.instance;
                return f != null && f.m_mainMenu != null && f.m_mainMenu.activeInHierarchy
                    && f.m_menuList != null && f.m_menuList.activeInHierarchy
                    && !SettingsWindow.IsOpen
                    && !(PovPasswordDialog.Own && PovPasswordDialog.FailedOpen);
            }
        }

        /// <summary>
        /// Pairs each game button with its mirror in display order. Tick compares this order with
        /// scan to decide whether to rebuild.
        /// </summary>
        readonly List<(Button, RuneButton)> buttons = new List<(Button, RuneButton)>();
        /// <summary>
        /// Scratch list that is refilled every Tick. Rebuild reads it, so Rebuild only gives
        /// correct results right after a scan.
        /// </summary>
        readonly List<Button> scan = new List<Button>();
        Image fill, plate;
        RectTransform list;
        RuneButton runeheim;
        CanvasGroup fade;
        /// <summary>
        /// Theme state at the last rebuild. A change in PovTheme.Active forces a rebuild so that
        /// the heading style is applied or dropped.
        /// </summary>
        bool builtPov;

        protected override void Build()
        {
            fill = UiUtil.NewImage("Fill", Rect, Color.white);
            UiUtil.Stretch(fill.rectTransform, 8f); fill.type = Image.Type.Sliced; fill.raycastTarget = true;
            plate = UiUtil.NewImage("Plate", Rect, Color.white);
            UiUtil.Stretch(plate.rectTransform, 0f); plate.type = Image.Type.Sliced;

            list = UiUtil.NewRect("Buttons", Rect);
            list.anchorMin = list.anchorMax = list.pivot = new Vector2(0.5f, 1f);
            list.anchoredPosition = new Vector2(PadX, -PadY);

            Rect.sizeDelta = new Vector2(BtnW, BtnH);  // height tracks the buttons present
        }

        protected override void ApplyTheme()
        {
            fill.sprite = Theme.FillSprite;
            plate.enabled = false;
            fill.enabled = false;
        }

        /// <summary>How transparent the title screen is right now. The game
        /// fades its menu with CanvasGroups that sit above this Canvas, so
        /// the group and its ancestors are read here and the overlay fades to
        /// match - otherwise Runeheim's buttons sit live on top of a nearly
        /// invisible menu.</summary>
        static float MenuAlpha()
        {
            var f = FejdStartup.instance;
            if (f == null || f.m_mainMenu == null) return 1f;
            float a = 1f;
            // Walks from the menu up to the root and multiplies the alphas of enabled groups. For
            // example, 0.5 on the menu under a parent at 0.4 gives 0.2. A group that ignores
            // parent groups ends the walk.
            for (Transform t = f.m_mainMenu.transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled)
                {
                    a *= g.alpha;
                    if (g.ignoreParentGroups) break;
                }
            }
            return Mathf.Clamp01(a);
        }

        protected override void Tick()
        {
            if (fade == null)
                fade = Rect.gameObject.GetComponent<CanvasGroup>()
                    ?? Rect.gameObject.AddComponent<CanvasGroup>();
            float alpha = MenuAlpha();
            if (Mathf.Abs(fade.alpha - alpha) > 0.001f) fade.alpha = alpha;
            // Below half opacity the overlay stops taking clicks, so a menu that is fading out
            // cannot be clicked through it.
            fade.blocksRaycasts = alpha > 0.5f;

            scan.Clear();
            foreach (var b in FejdStartup.instance.m_menuList.GetComponentsInChildren<Button>(false))
            {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                if (b.GetComponentInChildren<TMP_Text>(true) == null) continue;
                scan.Add(b);
            }
            // A rebuild happens when the count, the order or any button reference differs, or when
            // the theme has flipped. For example, a newly shown button shifts every later slot.
            bool same = scan.Count == buttons.Count && builtPov == PovTheme.Active;
            for (int i = 0; same && i < scan.Count; i++) same = scan[i] == buttons[i].Item1;
            if (!same) Rebuild();

            PovMenuFrame.Ensure(list, "Menu");

            // Captions are copied every frame, so text changes on the game's buttons show up
            // without a rebuild.
            for (int i = 0; i < buttons.Count; i++)
            {
                var t = buttons[i].Item1.GetComponentInChildren<TMP_Text>(true);
                if (t != null) buttons[i].Item2.SetText(Strip(t.text));
            }
        }

        void Rebuild()
        {
            // Every old mirror is destroyed before new ones are created, so no stale buttons stay
            // in the list.
            foreach (var b in buttons)
                if (b.Item2) UnityEngine.Object.Destroy(b.Item2.gameObject);
            buttons.Clear();
            if (runeheim != null)
            {
                UnityEngine.Object.Destroy(runeheim.gameObject);
                runeheim = null;
            }
            builtPov = PovTheme.Active;
            int slot = 0;
            for (int i = 0; i < scan.Count; i++)
            {
                var b = scan[i];
                var txt = b.GetComponentInChildren<TMP_Text>(true);
                var rb = RuneButton.Create(list, Strip(txt != null ? txt.text : b.name),
                    new Vector2(BtnW, BtnH), () =>
                    {
                        // Checked again at click time because the game's button may be destroyed
                        // or disabled after the mirror was built.
                        if (b != null && b.interactable) b.onClick.Invoke();
                    }, false);
                rb.Interactable = () => b != null && b.interactable;
                rb.TextOnly = true;
                // With clean style or the POV theme, captions use the heading font at size 28.
                if (UiStyle.Clean || PovTheme.Active)
                {
                    rb.SetHeading();
                    rb.SetFontSize(28f);
                }
                // Slot i sits i × 52 below the top. The third button (i = 2) starts at −104.
                UiParts.Place((RectTransform)rb.transform, new Vector2(0.5f, 1f),
                    new Vector2(PadX, -slot * (BtnH + Gap)), new Vector2(BtnW, BtnH));
                buttons.Add((b, rb));
                ++slot;
            }
            // With three buttons the height is 3 × 52 − 2 = 154. With none, Max keeps it at one
            // button's 50.
            float h = Mathf.Max(1, slot) * (BtnH + Gap) - Gap;
            list.sizeDelta = new Vector2(BtnW, h);
            Rect.sizeDelta = new Vector2(BtnW, h + PadY);
        }

        // Captions like "<color=orange>Continue</color>" - keep only the text
        // so the restyle applies.
        static string Strip(string s) =>
            string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();

        /// <summary>
        /// The game's list is looked up lazily through the lambda under a fixed key. Turning the
        /// hide off, or having no FejdStartup instance, restores it under the same key.
        /// </summary>
        protected override void HideVanilla(bool on)
        {
            var f = FejdStartup.instance;
            if (on && f != null)
                VanillaHider.Hide("Vanilla main menu list", () =>
                    f.m_menuList != null ? f.m_menuList.transform as RectTransform : null);
            else VanillaHider.Restore("Vanilla main menu list");
        }
    }
}
