// Stand-in for the Seasonality plug-in: the current season as a status effect on the local player (its type lives in this assembly).
using BepInEx;
using UnityEngine;

namespace Seasonality
{
    [BepInPlugin("seasonality.standin", "Seasonality", "1.0.0")]
    public class SeasonalityPlugin : BaseUnityPlugin
    {
        private SeasonEffect effect;
        private void Update()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (effect == null)
            {
                effect = ScriptableObject.CreateInstance<SeasonEffect>();
                effect.name = "SeasonWinter"; effect.m_name = "Winter"; effect.m_ttl = 1200f; effect.m_tooltip = "The cold season";
                effect.m_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)); effect.m_icon.name = "Winter";
            }
            if (!p.GetSEMan().HaveStatusEffect(effect.NameHash())) p.GetSEMan().AddStatusEffect(effect);
        }
    }
    public class SeasonEffect : StatusEffect { }
}
