// Stand-in for Path of Valheiman: the plug-in (GUID, config entries) and the named objects it adds to the game's GUI.
using BepInEx;
using BepInEx.Configuration;
using PassiveTree;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace PathOfValheiman.Core
{
    [BepInPlugin(Pov.Guid, "Path of Valheiman", "1.0.0")]
    public class PovPlugin : BaseUnityPlugin
    {
        public static PovPlugin Instance;
        public ConfigEntry<bool> VanillaProgressionOff, EnemyAilmentBar, CustomMapIcons, PortraitSurroundings;

        private void Awake()
        {
            Instance = this;
            TreeWindow.Instance = null; Progression.TreeOpen = false;
            VanillaProgressionOff = Config.Bind("1. General", "Disable vanilla progression", true, "Skills come from the passive tree only.");
            EnemyAilmentBar = Config.Bind("5. Controls", "Enemy ailment bar", true, "Shows ailments under enemy bars.");
            CustomMapIcons = Config.Bind("5. Controls", "Custom map icons", true, "Its own map pins.");
            PortraitSurroundings = Config.Bind("5. Controls", "Equipment portrait surroundings", true, "Scenery behind the equipment portrait.");
        }

        private void Update()
        {
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(Looks.RuneItem) == null) GameHost.AddItem(Looks.RuneItem, "Rune of Guise", ItemDrop.ItemData.ItemType.Material, 50, 0.1f);
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("GoldRing") == null) GameHost.AddItem("GoldRing", "Gold ring", ItemDrop.ItemData.ItemType.Misc, 1, 0.1f);
            var gui = InventoryGui.instance;
            if (gui != null) Inventory(gui);
            var hud = Hud.instance;
            if (hud != null && hud.m_rootObject != null && hud.m_rootObject.transform.Find("Valheiman food and arrows") == null) HudParts(hud.m_rootObject.transform);
            var map = Minimap.instance;
            if (map != null && map.m_smallRoot != null && map.m_smallRoot.transform.Find("PT_AreaLevel") == null) MapParts(map);
            if (area != null) MapTexts();
            EnemyParts();
            if (Input.GetKeyDown(KeyCode.P) && Player.m_localPlayer != null) { TreeWindow.Ensure(); TreeWindow.Instance.Toggle(); }
        }

        public static int CraftAmount = 1;
        static TMPro.TMP_Text amountText;
        static readonly System.Reflection.FieldInfo huds = typeof(EnemyHud).GetField("m_huds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        static void EnemyParts()
        {
            if (EnemyHud.instance == null || !(huds?.GetValue(EnemyHud.instance) is System.Collections.IDictionary all)) return;
            foreach (System.Collections.DictionaryEntry e in all)
            {
                var d = e.Value as EnemyHud.HudData; var c = e.Key as Character;
                if (d?.m_gui == null || c == null) continue;
                var hud = d.m_gui.transform;
                var rare = hud.Find("PT_RarityModifiers")?.GetComponent<TMPro.TMP_Text>() ?? Make.Text("PT_RarityModifiers", hud, "");
                int lvl = c.GetLevel();
                rare.text = lvl >= 3 ? "Rare: Hasted, Armoured" : lvl == 2 ? "Magic: Hasted" : "";
                rare.gameObject.SetActive(rare.text.Length > 0);
                var box = hud.Find("Health");
                if (box != null && box.Find("PoV_AilmentHud") == null && EnemyAilmentBarOn)
                    Make.Rect("Statuses", Make.Rect("PoV_AilmentHud", box));
                var ail = box != null ? box.Find("PoV_AilmentHud") : null;
                if (ail != null) ail.gameObject.SetActive(EnemyAilmentBarOn);
            }
        }
        static bool EnemyAilmentBarOn => Instance != null && Instance.EnemyAilmentBar.Value;

        static void Inventory(InventoryGui gui)
        {
            Sheet.Ensure(gui);
            if (gui.m_tabUpgrade != null && gui.m_tabUpgrade.transform.parent.Find("PT_TabSalvage") == null)
            {
                var tabs = gui.m_tabUpgrade.transform.parent;
                Button salvage = null, enchant = null;
                var win = Make.Rect("PT_EnchantWindow", gui.m_crafting);
                win.gameObject.SetActive(false);
                salvage = Make.Button("PT_TabSalvage", tabs, "Salvage", () =>
                { CraftSalvage.salvaging = true; salvage.interactable = false; enchant.interactable = true; win.gameObject.SetActive(false); });
                enchant = Make.Button("PT_TabEnchant", tabs, "Enchant", () =>
                { CraftSalvage.salvaging = false; enchant.interactable = false; salvage.interactable = true; win.gameObject.SetActive(true); });
                gui.m_tabCraft.onClick.AddListener(() => { CraftSalvage.salvaging = false; salvage.interactable = enchant.interactable = true; win.gameObject.SetActive(false); });
                gui.m_tabUpgrade.onClick.AddListener(() => { CraftSalvage.salvaging = false; salvage.interactable = enchant.interactable = true; win.gameObject.SetActive(false); });
            }
            var craft = gui.m_craftButton != null ? gui.m_craftButton.transform.parent : null;
            if (craft != null && craft.Find("PT_CraftAmount") == null)
            {
                var bar = Make.Rect("PT_CraftAmount", craft);
                var amount = Make.Text("PT_Amount", bar, "1");
                Make.Button("PT_Less", bar, "-", () => CraftAmount = System.Math.Max(1, CraftAmount - 1));
                Make.Button("PT_More", bar, "+", () => CraftAmount = System.Math.Min(99, CraftAmount + 1));
                amountText = amount;
            }
            if (amountText != null) amountText.text = CraftAmount.ToString();
            if (gui.m_infoPanel != null && gui.m_infoPanel.Find("PT_LootFilter") == null)
                Make.Button("PT_LootFilter", gui.m_infoPanel, "Loot filter", LootFilterWindow.Toggle);
        }

        static void HudParts(Transform root)
        {
            var quick = Make.Rect("Valheiman food and arrows", root);
            for (int i = 0; i < 3; i++) Make.Rect("Food " + i, quick).gameObject.AddComponent<Image>();
            for (int i = 0; i < 3; i++) Make.Rect("Arrows " + i, quick).gameObject.AddComponent<Image>();
            Make.Rect("PT_RuneShieldBar", root).gameObject.AddComponent<Image>();
            var snacks = Make.Rect("PT_Snacks", root); snacks.gameObject.AddComponent<Canvas>();
            Make.Text("Points", Make.Rect("PassiveTreeHud", root), "");
            foreach (var id in new[] { "level", "buffs", "monolith", "gauges", "craft-queue", "tasks" })
                HudPieces.Add(id, Make.Place(Make.Rect("PT_Piece_" + id, root), 10, 10, 200, 40));
        }

        static TMPro.TMP_Text area, weather, penalty;
        static void MapParts(Minimap map)
        {
            var small = map.m_smallRoot.transform;
            area = Make.Text("PT_AreaLevel", small, "");
            weather = Make.Text("PT_WeatherSense", small, "");
            weather.gameObject.AddComponent<UITooltip>().m_topic = "Weather";
            penalty = Make.Text("PT_XpPenalty", small, "");
            penalty.gameObject.AddComponent<UITooltip>().m_topic = "Experience penalty";
            if (map.m_largeRoot != null)
            {
                Make.Button("PT_MapGear", map.m_largeRoot.transform, null, null);
                Make.Button("PT_MapSettings", map.m_largeRoot.transform, null, null);
            }
        }

        static void MapTexts()
        {
            area.text = "Area level " + Progression.AreaLevel;
            var env = EnvMan.instance != null ? EnvMan.instance.m_currentEnv : null;
            weather.text = env != null && !string.IsNullOrEmpty(env.m_name) ? env.m_name : "Clear";
            weather.GetComponent<UITooltip>().m_text = weather.text;
            int gap = Progression.Level - Progression.AreaLevel;
            penalty.text = gap > 5 ? "-" + Mathf.Min(90, (gap - 5) * 10) + "% XP" : "";
            penalty.GetComponent<UITooltip>().m_text = penalty.text.Length > 0 ? "You are " + gap + " levels above this area." : "";
            penalty.gameObject.SetActive(penalty.text.Length > 0);
        }
    }
}
