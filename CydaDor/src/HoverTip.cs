/*
 * Attaches to a GameObject, reusing one already there, and while the pointer rests on it evaluates
 * the heading and text delegates every LateUpdate, showing the shared tooltip only when the body
 * is non-empty.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CydaDor
{
    /// <summary>Floating panel (the item tooltip skin) shown while the pointer rests on an element.</summary>
    public class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Func<string> Heading;
        public Func<string> Text;
        private bool hover;

        public static HoverTip On(GameObject go, Func<string> heading, Func<string> text)
        {
            // Reusing the component means a second call replaces the delegates instead of adding
            // another tip.
            HoverTip tip = go.GetComponent<HoverTip>() ?? go.AddComponent<HoverTip>();
            tip.Heading = heading; tip.Text = text;
            return tip;
        }

        private void LateUpdate()
        {
            if (!hover) return;
            string body = null, head = null;
            // If Text throws, body stays null and nothing shows; if only Heading throws, the body
            // still shows under an empty heading.
            try { body = Text?.Invoke(); head = Heading?.Invoke(); } catch (Exception e) { RhSafe.Swallowed(e); }
            if (!string.IsNullOrEmpty(body)) UiTooltip.Show(head ?? "", body);
        }

        public void OnPointerEnter(PointerEventData e) => hover = true;
        public void OnPointerExit(PointerEventData e) => hover = false;
        private void OnDisable() => hover = false; // un-hover when the element is disabled
    }
}
