/*
 * Fades the game's ping world texts to zero alpha while the inventory, store, menu or large map is
 * open or the HUD is away, and back to full alpha otherwise.
 */
using UnityEngine;

namespace CydaDor
{
    public class PingBehindUi : MonoBehaviour
    {
        void LateUpdate()
        {
            var chat = Chat.instance;
            if (chat == null) return;
            bool suppress = Plugin.Enabled.Value &&
                (InventoryGui.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible() || UiStyle.HudAway ||
                 (Minimap.instance != null && Minimap.instance.m_largeRoot != null && Minimap.instance.m_largeRoot.activeInHierarchy));

            foreach (var z in chat.WorldTexts)
            {
                if (z == null || z.m_gui == null || z.m_type != Talker.Type.Ping) continue;
                var cg = z.m_gui.GetComponent<CanvasGroup>();
                if (cg == null)
                {
                    // A CanvasGroup is only added when there is something to hide, and it neither
                    // blocks raycasts nor takes input, so hidden text cannot catch clicks.
                    if (!suppress) continue;
                    cg = z.m_gui.AddComponent<CanvasGroup>();
                    cg.blocksRaycasts = false;
                    cg.interactable = false;
                }
                float a = suppress ? 0f : 1f;
                if (!Mathf.Approximately(cg.alpha, a)) cg.alpha = a;
            }
        }
    }
}
