using HarmonyLib;
using UnityEngine;

namespace CydaDor {
    /// <summary>
    /// Interface areas an AppearancePart can be tagged with. Unity serializes enum fields by
    /// numeric value, so reordering members changes the meaning of any serialized Part.
    /// </summary>
    public enum UiPart {
        HotbarBackdrop, Hotbar, HotbarStatus, FoodBar, StaminaBar, HealthBar, CornerMenu, CornerIcons,
        SaveInfoBackdrop, ItemCount, BossHealth, CrosshairFlags,
        InventoryPanel, InventoryTitle, HintBar, DisplaySlots, CookingBoard, BuildPiecesBackdrop, BuildRecipes,
        MapPanel, ChatPanel, ChatPanelHeader, ChatItemTotals,
        KeyHints, CraftingPanel, RecipeRequirements, BuildCompass, EventBar, DragItemHud, ItemStand, QuickSlots, ToolbarButtons,
        LeftMenu, LeftMenuTabs, LeftMenuPage, CharacterPanel, CharacterMods, SkillsPanel, SinPanel, ActiveEffects,
        TopBar, DeathScreen, Toast, SettingsPanel, SettingsBackdrop, ContainerPanel, HealPanel,
        LoginScreen, LoadingScreen, ProgressBar, LoadingTips, LoginControls, MenuControls, CharacterActions
    }

    /// <summary>
    /// Marker that tags a GameObject with its interface area. It has no behaviour of its own.
    /// </summary>
    public class AppearancePart : MonoBehaviour {
        public UiPart Part;
    }
}
