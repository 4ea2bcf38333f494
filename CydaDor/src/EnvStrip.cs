using UnityEngine;

namespace CydaDor {
/// <summary>
///  The strip for rest and weather effects (the ones in EnvNames). The buff strip leaves these out
///  while this strip is active.
/// </summary>
public class EnvStrip : StatusIcons {
    /// <summary>
    /// HideVanilla sets this. StatusRow reads it to route rest and weather effects here.
    /// </summary>
    public static bool Active;
    public override string Title => "Rest and weather";
    protected override float IconSize => 26f;
    protected override int PerRow => 6;
    protected override bool RightToLeft => false;

    protected override bool Accept (StatusEffect se) => EnvNames.Contains(PrefabName(se));
    protected override bool ShowTimeText => true;
    // Stays off while the clean HUD is on.
    protected override bool ShouldShow => base.ShouldShow && !UiStyle.CleanHud;

    protected override void HideVanilla (bool on) {
        // Active follows the flag the base passes in, so the buff strip only leaves these effects
        // out while this one stands in.
        Active = on;
    }
}
}
