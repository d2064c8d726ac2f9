/*
 * Harmony prefix on Character.Damage. When the target is a protected Lox and the attacker is a
 * repelled creature, it zeroes the listed damage fields of the hit. The game's Damage still runs
 * afterwards, but with the emptied hit.
 */
using HarmonyLib;
using Jotunn.Managers;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class LoxBellSaddleDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return;

            if (!LoxBellSaddle.IsProtectedLox(__instance)) return;

            // When there is no attacker this is null, IsRepelledEnemy returns false, and the hit
            // is left unchanged.
            Character attacker = hit.GetAttacker();

            if (!LoxBellSaddle.IsRepelledEnemy(attacker)) return;

            // Odstraszane stwory nie robią realnych obrażeń Lox-owi.

            hit.m_damage.m_damage = 0f;

            hit.m_damage.m_blunt = 0f;
            hit.m_damage.m_slash = 0f;
            hit.m_damage.m_pierce = 0f;
            hit.m_damage.m_chop = 0f;
            hit.m_damage.m_pickaxe = 0f;
            hit.m_damage.m_fire = 0f;
            hit.m_damage.m_frost = 0f;
            hit.m_damage.m_lightning = 0f;
            hit.m_damage.m_poison = 0f;
            hit.m_damage.m_spirit = 0f;
        }
    }
}
