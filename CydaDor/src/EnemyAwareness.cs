using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Sprite = UnityEngine.Sprite;
using Transform = UnityEngine.Transform;

namespace CydaDor
{
    /// <summary>
    /// The enemy-awareness markers carry the game's own "Alerted" text. We add one badge
    /// child skinned with the rh_alerted sprite and hide that text, and the "Aware" stone
    /// gets the Curious slot icon. Polled twice a second, no patches. Pure cosmetics —
    /// gated on SkinIcons and restored when it's off.
    /// </summary>
    public class EnemyAwareness : MonoBehaviour
    {
        // EnemyHud's m_huds dictionary: each HudData carries m_alerted/m_aware RectTransforms.
        static readonly FieldInfo HudsField =
            typeof(EnemyHud).GetField("m_huds", BindingFlags.Instance | BindingFlags.NonPublic);

        float next;
        const string Child = "rhui_alerted";

        void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            var hud = EnemyHud.instance;
            if (hud == null) return;
            // Any of the three settings being off passes a null sprite, which strips the badge and
            // restores the Curious art.
            bool on = Plugin.Enabled.Value && Pieces.EnemyAwareness.Value && Plugin.SkinIcons.Value;
            Sprite sprite = on ? IconSkin.Get("rh_alerted") : null;
            try
            {
                // The base hud is handled as well as every live entry in m_huds.
                Apply(hud.m_baseHud != null ? hud.m_baseHud.transform.Find("Alerted") : null, sprite);
                Curious(hud.m_baseHud != null ? hud.m_baseHud.transform.Find("Aware") : null, on);
                // If the field lookup failed, only the base hud is handled.
                System.Collections.IDictionary huds = HudsField?.GetValue(hud) as System.Collections.IDictionary;
                if (huds == null) return;
                foreach (object data in huds.Values)
                {
                    if (data == null) continue;
                    // Entries missing these fields yield null, which Apply and Curious ignore.
                    RectTransform alerted = data.GetType().GetField("m_alerted")?.GetValue(data) as RectTransform;
                    Apply(alerted, sprite);
                    RectTransform aware = data.GetType().GetField("m_aware")?.GetValue(data) as RectTransform;
                    Curious(aware, on);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Enemy awareness marker: {e.Message}"); }
        }

        /// <summary>
        /// A single static capture is shared by every hud, and it is only ever taken from a sprite
        /// that is not ours.
        /// </summary>
        static Sprite curiousHome;
        static Color curiousHomeColor = Color.white;
        // The game's icon, by the name our generated exact-key sprite carries.
        const string CuriousPrefix = "rhui_sloticon_Curious";
        const string CuriousArt = "rhui_icon_slot_Curious";

        /// <summary>
        /// The badge waxes the "Curious" stone with the settings fallback while the skin
        /// is on, and restores the captured home art when it's off. The theme's
        /// "slot_Curious" art takes precedence over the fallback.
        /// </summary>
        static void Curious(Transform aware, bool on)
        {
            var img = aware != null ? aware.GetComponentInChildren<Image>(true) : null;
            if (img == null || img.sprite == null) return;
            // swapped means the theme art is showing. ours also matches the generated fallback by
            // sprite or texture name.
            bool swapped = img.sprite.name == CuriousArt;
            bool ours = swapped || img.sprite.name.StartsWith(CuriousPrefix) ||
                        (img.sprite.texture != null && img.sprite.texture.name.StartsWith(CuriousPrefix));
            Sprite curious = on ? IconSkin.ThemeArt("slot_Curious") : null;
            if (on)
            {
                // Wax over a home icon, or swap the fallback and a theme in-between.
                if (!ours || swapped != (curious != null))
                {
                    if (!ours)
                    {
                        curiousHome = img.sprite;
                        curiousHomeColor = img.color;
                    }
                    // Before layout the height can be near zero; at 4 px or less, 24 px is used
                    // instead.
                    float s = img.rectTransform.rect.height;
                    img.sprite = curious ?? ShapeArt.SlotIcon("Curious", s > 4 ? s : 24f, 0.62f);
                    // Theme art keeps its own colours. The plain fallback is tinted Hover.
                    img.color = curious != null ? Color.white : UiStyle.Hover;
                    img.preserveAspect = true;
                }
            }
            else if (ours && curiousHome != null)
            {
                img.sprite = curiousHome;
                img.color = curiousHomeColor;
            }
        }

        static void Apply(Transform alerted, Sprite sprite)
        {
            if (alerted == null) return;
            var text = alerted.GetComponent<TMPro.TMP_Text>();
            var mark = alerted.Find(Child);
            // The text is re-enabled only if a badge was found and removed.
            if (sprite == null)
            {
                if (mark != null)
                {
                    Destroy(mark.gameObject);
                    if (text != null) text.enabled = true;
                }
                return;
            }
            // The badge is found by name, so repeated polls create it only once.
            if (mark == null)
            {
                var badge = new GameObject(Child, typeof(RectTransform)).GetComponent<RectTransform>();
                badge.SetParent(alerted, false);
                badge.anchorMin = badge.anchorMax = new Vector2(0.5f, 0.5f);
                badge.pivot = new Vector2(0.5f, 0.5f);
                // A 30×30 badge centred on the marker.
                badge.sizeDelta = new Vector2(30f, 30f);
                badge.anchoredPosition = Vector2.zero;
                var img = badge.gameObject.AddComponent<Image>();
                img.sprite = sprite;
                img.preserveAspect = true;
                img.raycastTarget = false;
            }
            if (text != null && text.enabled) text.enabled = false;
        }
    }
}
