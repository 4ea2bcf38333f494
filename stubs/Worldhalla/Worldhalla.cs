// Stand-in for Worldhalla: the plug-in and its world preview panels on the game's new-world panel.
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Worldhalla
{
    [BepInPlugin("dev.gurebu.worldhalla", "Worldhalla", "1.0.0")]
    public class WorldhallaPlugin : BaseUnityPlugin
    {
        GameObject panel;
        TMP_Text label, percent, caption;
        string shownFor;
        float progress;

        static RectTransform Rect(string name, Transform parent)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }
        static TMP_Text Text(string name, Transform parent) => Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();

        private void Update()
        {
            var f = FejdStartup.instance;
            if (f == null || f.m_createWorldPanel == null) return;
            if (panel == null)
            {
                var host = f.m_createWorldPanel.transform;
                panel = Rect("WorldhallaPanel", host).gameObject;
                panel.AddComponent<Image>();
                var preview = Rect("Preview", panel.transform);
                preview.gameObject.AddComponent<RawImage>();
                label = Text("Label", preview); percent = Text("Percent", preview); caption = Text("Caption", preview);
                Rect("WorldhallaSettings", host).gameObject.AddComponent<Image>();
                Text("Seed", Rect("WorldhallaPreviewDetails", host));
            }
            if (!f.m_createWorldPanel.activeInHierarchy) return;
            string name = f.m_newWorldName != null ? f.m_newWorldName.text : "", seed = f.m_newWorldSeed != null ? f.m_newWorldSeed.text : "";
            if (name + "|" + seed != shownFor) { shownFor = name + "|" + seed; progress = 0f; }
            progress = Mathf.Min(100f, progress + 5f);
            label.text = string.IsNullOrEmpty(name) ? "New world" : name;
            percent.text = progress < 100f ? Mathf.FloorToInt(progress) + "%" : "";
            caption.text = string.IsNullOrEmpty(seed) ? "" : "Seed " + seed;
        }
    }
}
