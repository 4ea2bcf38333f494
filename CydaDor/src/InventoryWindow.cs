/*
 * Base for windows shown beside the game's inventory, visible only while it is open in the
 * plugin's own mode, without the vanilla popup, and when the subclass's Extra check allows. After
 * closing it stays up while the shared slide finishes, and it freezes once the open condition
 * fails.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    public abstract class InventoryWindow : UiElement
    {
        protected const float Pad = 36f, Head = 74f, Foot = 52f;

        protected RectTransform Frame;
        Image panel;
        bool openNow, wasOpen;

        protected override bool Animated => false;

        protected override bool ShouldShow
        {
            get
            {
                // Cached here because Frozen reads it, so Frozen reflects the most recent
                // ShouldShow evaluation.
                openNow = Plugin.OwnInventory && InventoryGui.instance != null && InventoryGui.IsVisible()
                          && Player.m_localPlayer != null && !UiStyle.VanillaPopup && Extra;
                if (openNow) { wasOpen = true; return true; }
                // hold the UI visible until every part has finished its closing animation
                if (wasOpen && InvSlide.Closing && Player.m_localPlayer != null)
                    return true;
                // Resetting prevents a later slide closing from re-showing a window that had
                // already finished closing.
                wasOpen = false;
                return false;
            }
        }

        protected override bool Frozen => !openNow;

        protected override Vector2 SlideOffset =>
            InvSlide.Offset(Rect.parent as RectTransform);

        protected virtual bool Extra => true;

        protected void MakeFrame()
        {
            Frame = UiUtil.NewRect("Frame", Rect);
            UiUtil.Stretch(Frame, 0f);
            panel = UiParts.Panel(Frame);
            UiParts.Crest(Frame);
        }

        protected override void ApplyTheme()
        {
            if (panel != null && !Kit.Loaded) panel.sprite = Theme.PanelSprite;
        }

        /// <summary>
        /// Non-greedy tag removal, e.g. "&lt;b&gt;Axe&lt;/b&gt; " becomes "Axe"; null or empty
        /// gives "".
        /// </summary>
        protected static string Strip(string s) =>
            string.IsNullOrEmpty(s) ? "" : System.Text.RegularExpressions.Regex.Replace(s, "<.*?>", "").Trim();
    }
}
