// Stand-in for Jotunn: GUIManager (the custom GUI canvases made on each scene, the GUI event, input blocking, wood panels).
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        internal static ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        public static GameObject CustomGUIFront { get; private set; }
        public static GameObject CustomGUIBack { get; private set; }
        public static event Action OnCustomGUIAvailable;
        static int blocks;
        public static bool InputBlocked => blocks > 0;

        public static void BlockInput(bool block)
        {
            blocks = block ? blocks + 1 : Math.Max(0, blocks - 1);
        }

        public static void HostSceneReady()
        {
            if (CustomGUIFront != null) UnityEngine.Object.Destroy(CustomGUIFront);
            if (CustomGUIBack != null) UnityEngine.Object.Destroy(CustomGUIBack);
            CustomGUIBack = MakeCanvas("CustomGUIBack", 1);
            CustomGUIFront = MakeCanvas("CustomGUIFront", 1000);
            SynchronizationManager.Instance.Watch();
            foreach (Action a in OnCustomGUIAvailable?.GetInvocationList() ?? new Delegate[0])
            {
                try { a(); }
                catch (Exception e) { Log.LogError("Error in OnCustomGUIAvailable handler: " + e); }
            }
            SynchronizationManager.Instance.Watch();
        }

        public static void Reset()
        {
            OnCustomGUIAvailable = null; CustomGUIFront = CustomGUIBack = null; blocks = 0;
        }

        static GameObject MakeCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            return go;
        }

        /// <summary>
        /// Unlike Jotunn, this stub ignores draggable, where true makes the real panel draggable,
        /// and its sprite is a blank new 32 by 32 texture that is only named woodpanel, not the
        /// game's panel art.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = new GameObject("Woodpanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            var img = go.GetComponent<Image>();
            img.type = Image.Type.Sliced;
            img.color = Color.white;
            img.sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)); img.sprite.name = "woodpanel";   // the game's wood panel
            return go;
        }
    }
}
