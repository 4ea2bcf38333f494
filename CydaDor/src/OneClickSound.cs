/*
 * Mutes the inventory's tab-group switch effects for one left press. Ensure attaches the component
 * to four named tabs. OnPointerDown swaps the effect prefabs for an empty array and keeps the
 * originals in a static field shared by every instance. LateUpdate restores them once the left
 * button is up, and OnDisable restores them if the tab is disabled first.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace CydaDor
{
    /// One click, one sound: the inventory's tab-group effects are muted from the press on a
    /// tab until the mouse button is released.
    public class OneClickSound : MonoBehaviour, IPointerDownHandler
    {
        private static EffectList.EffectData[] saved;
        private static readonly EffectList.EffectData[] none = new EffectList.EffectData[0];

        /// <summary>
        /// Adds the component only to found tabs that lack it, so repeated calls add no duplicates.
        /// </summary>
        public static void Ensure()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_infoPanel == null)
            {
                return;
            }
            foreach (string tab in new[] { "Trophies", "Texts", "PVP", "Skills" })
            {
                Transform t = gui.m_infoPanel.transform.Find(tab);
                if (t != null && t.GetComponent<OneClickSound>() == null)
                {
                    t.gameObject.AddComponent<OneClickSound>();
                }
            }
        }

        public void OnPointerDown(PointerEventData e)
        {
            if (!Plugin.Enabled.Value || e.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            EffectList effects = InventoryGui.instance != null ? InventoryGui.instance.m_setActiveGroupEffects : null;
            // A stored array blocks a second swap, which would otherwise overwrite the originals
            // with the empty array.
            if (effects == null || saved != null)
            {
                return;
            }
            saved = effects.m_effectPrefabs;
            effects.m_effectPrefabs = none;
        }

        private void LateUpdate()
        {
            if (saved == null || Input.GetMouseButton(0))
            {
                return;
            }
            EffectList effects = InventoryGui.instance != null ? InventoryGui.instance.m_setActiveGroupEffects : null;
            if (effects != null)
            {
                effects.m_effectPrefabs = saved;
            }
            saved = null;
        }

        private void OnDisable()
        {
            if (saved != null && InventoryGui.instance != null && InventoryGui.instance.m_setActiveGroupEffects != null)
            {
                InventoryGui.instance.m_setActiveGroupEffects.m_effectPrefabs = saved;
            }
            saved = null;
        }
    }
}
