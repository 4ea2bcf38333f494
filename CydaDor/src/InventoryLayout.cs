/*
 * Restyles the game's inventory panel every frame while the plugin's inventory skin is enabled and
 * the panel is visible. LateUpdate calls Apply, which enlarges the player panel, moves the grid
 * and container panel, builds a header and footer once, copies weight and armor text into the
 * footer, hides the game's weight and armor boxes, and rewrites the recipe description as a
 * two-column table. Shift records each rect's first-seen position and size, so repeated per-frame
 * calls never accumulate. Restore replays those records, un-hides the boxes and destroys the
 * header and footer when the skin is switched off or the component is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// The vanilla inventory layout with no vanilla drawings: Yggdrasil-line
    /// header carrying "Inventory", footer carrying weight with its scales icon
    /// and armor. The vanilla weight box and armor box are hidden, and the
    /// recipe description is a table with a muted column. Mutated rects restore
    /// to their vanilla geometry and every created object is destroyed when the
    /// game goes back to vanilla.
    /// </summary>
    public class InventoryLayout : MonoBehaviour
    {
        /// <summary>
        /// Header and footer heights: the player panel grows by their sum (70) and the grid drops
        /// by the header height (40).
        /// </summary>
        private const float TitleH = 40f, FootH = 30f;
        private RectTransform title, footer;
        private TMP_Text titleText, weightText, armorText;
        private Image yggLine, ygg, weightIcon;
        /// <summary>
        /// First-seen geometry of each shifted rect. Shift fills it, and Restore replays and clears
        /// it.
        /// </summary>
        private readonly Dictionary<RectTransform, RectOrig> rects = new Dictionary<RectTransform, RectOrig>();
        /// <summary>
        /// Set after each Apply that does not throw, so Restore runs only once after styling stops.
        /// </summary>
        private bool applied;
        /// <summary>
        /// -1 forces the sprites to be reassigned on the first Apply after Build or Restore.
        /// </summary>
        private int themeVersion = -1;
        /// <summary>
        /// Shared buffer for TableText, cleared at the start of each call.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder();

        private void LateUpdate()
        {
            InventoryGui gui = InventoryGui.instance;
            bool active = Plugin.Enabled.Value && Plugin.SkinInventory.Value && !Plugin.OwnInventory
                && !PovLook.On && gui != null;
            // Restores only when the skin is switched off, not when the panel is merely closed, so
            // the layout stays in place between openings.
            if (!active) { if (applied) Restore(); return; }
            if (!InventoryGui.IsVisible()) return;
            // An exception is logged and leaves applied unchanged, so the next visible frame tries
            // again.
            try { Apply(gui); applied = true; }
            catch (Exception e) { Plugin.Log.LogWarning("Inventory layout: " + e.Message); }
        }

        private void OnDestroy()
        {
            if (applied) Restore();
        }

        private void Apply(InventoryGui gui)
        {
            RectTransform player = gui.m_player;
            RectTransform grid = gui.m_playerGrid == null ? null : gui.m_playerGrid.transform as RectTransform;
            // Returns before changing anything, though the caller still marks the layout as
            // applied.
            if (player == null || grid == null) return;
            // player panel grows for the header and footer, the grid moves under the header
            Shift(player, Vector2.zero, new Vector2(0f, TitleH + FootH));
            // The grid moves down 40 with no size change, which leaves room for the header.
            Shift(grid, new Vector2(0f, -TitleH), Vector2.zero);
            // The container panel moves down by the full 70 that the player panel grew.
            if (gui.m_container != null) Shift(gui.m_container, new Vector2(0f, -(TitleH + FootH)), Vector2.zero);

            // Title is null on the first Apply and after each Restore, so the header and footer
            // are rebuilt then.
            if (title == null) Build(player);
            if (themeVersion != Theme.Version)
            {
                themeVersion = Theme.Version;
                yggLine.sprite = Theme.DividerSprite;
                // Sliced, so the divider stretches across the header width without distorting its
                // ends.
                yggLine.type = Image.Type.Sliced;
                ygg.sprite = Theme.YggdrasilSprite;
            }
            // Keeps searching on every frame until the game's weight box yields an icon.
            if (weightIcon.sprite == null)
            {
                Sprite s = FindIcon(gui.m_weight);
                if (s != null) weightIcon.sprite = s;
            }
            titleText.text = "Inventory";
            // Markup is removed so the footer shows plain text in its own font and colour.
            weightText.text = Strip(gui.m_weight != null ? gui.m_weight.text : "");
            armorText.text = "Armor " + Strip(gui.m_armor != null ? gui.m_armor.text : "");
            // the vanilla weight box next to the name, and the armor blue box
            VanillaHider.Hide("Inventory weight box", () => gui.m_weight == null ? null : gui.m_weight.transform.parent as RectTransform);
            VanillaHider.Hide("Inventory armor box", () => gui.m_armor == null ? null : gui.m_armor.transform.parent as RectTransform);
            // Runs every frame, but TableText skips text that already holds pos tags, so a
            // description is not converted twice.
            TableText(gui.m_recipeDecription);
        }

        /// <summary>
        /// Every created object sits under title or footer, so destroying those two in Restore
        /// removes everything.
        /// </summary>
        private void Build(RectTransform player)
        {
            title = UiUtil.NewRect("rhui_inv_title", player);
            title.anchorMin = new Vector2(0f, 1f); title.anchorMax = new Vector2(1f, 1f);
            title.pivot = new Vector2(0.5f, 1f);
            // The header is inset 18 at each side and spans from 40 to 8 below the panel's top
            // edge.
            title.offsetMin = new Vector2(18f, -TitleH); title.offsetMax = new Vector2(-18f, -8f);
            titleText = UiUtil.NewText("Text", title, 18, Theme.Accent, TextAnchor.UpperLeft);
            UiUtil.Stretch(titleText.rectTransform, 0f);
            yggLine = UiUtil.NewImage("Line", title, Color.white);
            RectTransform lrt = yggLine.rectTransform;
            lrt.anchorMin = new Vector2(0f, 0f); lrt.anchorMax = new Vector2(1f, 0f);
            lrt.pivot = new Vector2(0.5f, 0.5f); lrt.sizeDelta = new Vector2(0f, 3f);
            // The divider is 3 high, centred 2 above the header's bottom edge; the tree icon sits
            // at the same height in the middle.
            lrt.anchoredPosition = new Vector2(0f, 2f);
            ygg = UiUtil.NewImage("Ygg", title, Color.white);
            RectTransform grt = ygg.rectTransform;
            grt.anchorMin = grt.anchorMax = new Vector2(0.5f, 0f);
            grt.sizeDelta = new Vector2(18f, 18f);
            grt.anchoredPosition = new Vector2(0f, 2f);
            ygg.preserveAspect = true;
            footer = UiUtil.NewRect("rhui_inv_footer", player);
            footer.anchorMin = new Vector2(0f, 0f); footer.anchorMax = new Vector2(1f, 0f);
            footer.pivot = new Vector2(0.5f, 0f);
            // The footer is inset 18 at each side and spans from 8 to 26 above the panel's bottom
            // edge.
            footer.offsetMin = new Vector2(18f, 8f); footer.offsetMax = new Vector2(-18f, FootH - 4f);
            weightIcon = UiUtil.NewImage("WeightIcon", footer, Theme.Muted);
            RectTransform irt = weightIcon.rectTransform;
            irt.pivot = irt.anchorMin = irt.anchorMax = new Vector2(0f, 0.5f);
            irt.sizeDelta = new Vector2(16f, 16f);
            weightIcon.preserveAspect = true;
            weightText = UiUtil.NewText("Weight", footer, 13, Theme.Muted, TextAnchor.MiddleLeft);
            RectTransform wrt = weightText.rectTransform;
            wrt.anchorMin = new Vector2(0f, 0f); wrt.anchorMax = new Vector2(0.5f, 1f);
            // Weight text fills the left half and starts 22 in, clearing the 16-wide icon at the
            // left edge.
            wrt.offsetMin = new Vector2(22f, 0f); wrt.offsetMax = Vector2.zero;
            armorText = UiUtil.NewText("Armor", footer, 13, Theme.Muted, TextAnchor.MiddleRight);
            RectTransform art = armorText.rectTransform;
            art.anchorMin = new Vector2(0.5f, 0f); art.anchorMax = new Vector2(1f, 1f);
            art.offsetMax = art.offsetMin = Vector2.zero;
        }

        /// <summary>
        /// Returns the first sprite whose name contains "weight" among the images under the weight
        /// text's parent, inactive ones included, or null if none matches.
        /// </summary>
        private static Sprite FindIcon(TMP_Text weight)
        {
            if (weight == null || weight.transform.parent == null) return null;
            foreach (Image img in weight.transform.parent.GetComponentsInChildren<Image>(true))
                if (img.sprite != null && img.sprite.name.Contains("weight")) return img.sprite;
            return null;
        }

        private static string Strip(string s)
        {
            // The lazy pattern removes each tag separately: "<b>12</b>/300" becomes "12/300".
            return string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();
        }

        private void Shift(RectTransform rt, Vector2 dPos, Vector2 dSize)
        {
            RectOrig o;
            if (!rects.TryGetValue(rt, out o))
            {
                // Recorded only the first time, so later calls compute from the original values
                // and the offsets stay absolute.
                o = new RectOrig { Rt = rt, Pos = rt.anchoredPosition, Size = rt.sizeDelta };
                rects[rt] = o;
            }
            float pivotY = rt.pivot.y; // keep the anchored edge, grow away from it
            rt.sizeDelta = o.Size + dSize;
            // Keeps the top edge fixed while the size grows: with pivot y 0.5 and dSize.y 70, the
            // position drops by 35; with pivot y 1 it does not move.
            rt.anchoredPosition = o.Pos + dPos + new Vector2(0f, -dSize.y * (1f - pivotY));
        }

        /// <summary>
        /// Detail lines "Label: value" go into a two-column table: muted
        /// label in the left column, the value at a fixed tab stop. Blocks
        /// laid out by game code keep their own format.
        /// </summary>
        private static void TableText(TMP_Text t)
        {
            if (t == null) return;
            string s = t.text;
            // Any pos tag means the text is already formatted, by this method or by the game.
            if (string.IsNullOrEmpty(s) || s.Contains("<pos=")) return;
            sb.Clear();
            foreach (string line in s.Split('\n'))
            {
                int i = line.IndexOf(": ");
                // The label must be non-empty and end before column 40. "Weight: 1.5" gives i = 6
                // and becomes "<color=#969ca2>Weight</color><pos=62%>1.5".
                if (i > 0 && i < 40 && line.IndexOf("<pos", StringComparison.Ordinal) < 0)
                    sb.Append("<color=#969ca2>").Append(line, 0, i)
                      .Append("</color><pos=62%>").Append(line, i + 2, line.Length - i - 2);
                else sb.Append(line);
                sb.Append('\n');
            }
            // Drops the newline appended after the last line.
            if (sb.Length > 0) sb.Length--;
            t.text = sb.ToString();
        }

        private void Restore()
        {
            applied = false;
            foreach (RectOrig o in rects.Values)
                if (o.Rt != null) { o.Rt.anchoredPosition = o.Pos; o.Rt.sizeDelta = o.Size; }
            rects.Clear();
            VanillaHider.Restore("Inventory weight box");
            VanillaHider.Restore("Inventory armor box");
            if (title != null) UnityEngine.Object.Destroy(title.gameObject);
            if (footer != null) UnityEngine.Object.Destroy(footer.gameObject);
            // Nulling title makes the next Apply rebuild the header and footer.
            title = footer = null;
            themeVersion = -1;
        }

        /// <summary>
        /// The original anchoredPosition and sizeDelta of one shifted rect.
        /// </summary>
        private class RectOrig
        {
            public RectTransform Rt;
            public Vector2 Pos, Size;
        }
    }
}
