// Stand-in for VNEI: the plug-in, its "VNEI" tab beside the crafting tabs and its item browser window on the crafting page.
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VNEI
{
    [BepInPlugin("vnei.standin", "VNEI", "1.0.0")]
    public class VneiPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_tabUpgrade == null || gui.m_crafting == null || gui.m_tabUpgrade.transform.parent.Find("VNEI") != null) return;
            UI.BaseUI.Create(gui);
        }
    }
}

namespace VNEI.UI
{
    public class TabButton : MonoBehaviour { }

    public class BaseUI : MonoBehaviour
    {
        public Button tab;
        public TMP_Text list;
        public static BaseUI Create(InventoryGui gui)
        {
            var t = (RectTransform)new GameObject("VNEI", typeof(RectTransform)).transform;
            t.SetParent(gui.m_tabUpgrade.transform.parent, false);
            t.gameObject.AddComponent<Image>();
            var b = t.gameObject.AddComponent<Button>();
            t.gameObject.AddComponent<TabButton>();
            var label = (RectTransform)new GameObject("Text", typeof(RectTransform)).transform;
            label.SetParent(t, false);
            label.gameObject.AddComponent<TextMeshProUGUI>().text = "VNEI";
            var w = (RectTransform)new GameObject("VNEI(Clone)", typeof(RectTransform)).transform;
            w.SetParent(gui.m_crafting, false); w.sizeDelta = new Vector2(720f, 540f);
            w.gameObject.AddComponent<Image>();
            var ui = w.gameObject.AddComponent<BaseUI>();
            ui.tab = b;
            var lt = (RectTransform)new GameObject("Items", typeof(RectTransform)).transform;
            lt.SetParent(w, false);
            ui.list = lt.gameObject.AddComponent<TextMeshProUGUI>();
            w.gameObject.SetActive(false);
            b.onClick.AddListener(() => ui.Show(true));
            gui.m_tabCraft.onClick.AddListener(() => ui.Show(false));
            gui.m_tabUpgrade.onClick.AddListener(() => ui.Show(false));
            return ui;
        }
        public void Show(bool on)
        {
            gameObject.SetActive(on);
            tab.interactable = !on;
            var gui = InventoryGui.instance;
            if (on && gui != null) gui.m_tabCraft.interactable = gui.m_tabUpgrade.interactable = true;
            if (on && ObjectDB.instance != null)
                list.text = string.Join("\n", ObjectDB.instance.m_items.Where(i => i != null).Select(i => i.name).OrderBy(n => n));
        }
    }
}
