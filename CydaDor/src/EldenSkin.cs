using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn.Utils;

namespace CydaDor
{
    // The Elden Ring look at the level of single pictures.
    public static class EldenSkin
    {
        /// <summary>Dress a picture in its Elden Ring art while that look is active, and give it back its own
        /// sprite, colour and visibility under every other look. The look can be switched over and over in a
        /// session, so "back" always means the values the picture had when it was dressed.</summary>
        public static void Dress(Image img, Func<Sprite> art, UnityEngine.Color? color = null, bool hide = false)
        {
            if (img == null) return;
            // The own values are captured once, at dressing time. Later changes to the picture are
            // overwritten whenever a look other than Elden is applied.
            Sprite own = img.sprite;
            UnityEngine.Color ownColor = img.color;
            bool ownOn = img.enabled;
            ThemeSwap.AddLook(img.gameObject, look =>
            {
                // The callback can outlive the picture. Unity's null check on a destroyed Image
                // turns it into a no-op.
                if (img == null) return;
                if (look != UiLook.Elden) { img.sprite = own; img.color = ownColor; img.enabled = ownOn; return; }
                if (hide) { img.enabled = false; return; }
                // If art is missing or returns null, the picture keeps whatever sprite it has.
                var s = art?.Invoke();
                if (s != null) img.sprite = s;
                if (color.HasValue) img.color = color.Value;
                // Visibility still follows the value captured at dressing, so a picture hidden
                // then stays hidden.
                img.enabled = ownOn;
            });
        }
    }
}
