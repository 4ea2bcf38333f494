/*
 * Optionally stops creature drops unless the killing blow came from a player or a tamed creature.
 * A prefix on Character.OnDeath reads the last hit's attacker and disables the CharacterDrop
 * before the death runs. Players and bosses are never affected, and it acts only when both this
 * switch and the Logistics master switch are on.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace CydaDor;

public static class LootRule
{
    public static ConfigEntry<bool> PlayerKillsOnly;

    public static void Init(ConfigFile c) =>
        PlayerKillsOnly = c.Bind("Server", "Loot from player kills only", true,
            new ConfigDescription("Server: creatures drop loot only when a player (or a player's tamed creature) killed them. Bosses always drop.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

    /// <summary>
    /// Private last hit; when it is missing the attacker is null and drops are disabled.
    /// </summary>
    static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class NoStrayDrops
    {
        static void Prefix(Character __instance)
        {
            if (!PlayerKillsOnly.Value || !Logistics.WorldRulesOn) return;
            try
            {
                if (__instance == null || __instance.IsPlayer() || __instance.IsBoss()) return;
                var attacker = LastHit(__instance)?.GetAttacker();
                if (attacker != null && (attacker.IsPlayer() || attacker.IsTamed())) return;
                __instance.GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
            }
            catch { }
        }
    }
}
