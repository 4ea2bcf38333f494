/*
 * Tags a GameObject with the UiPart region it belongs to. None is -1, and the other regions count
 * up from zero.
 */
using HarmonyLib;
using UnityEngine;

namespace CydaDor {
    public enum UiPart {
        None = -1, Global, Inventory, Crafting, IconHotbar, Hotbar, StatusEffects, Map, Vitals, EnemyBars, Tooltips,
        Windows, Souls, EquipHud, Chat, MenuTabs
    }

    public class AppearancePart : MonoBehaviour {
        public UiPart Part;
    }
}
