/*
 * Harmony prefix on MonsterAI.OnDamaged that skips the AI's reaction when a protected Lox is hit
 * by a repelled creature, so the Lox does not respond to those hits.
 */
using HarmonyLib;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    public static class LoxBellSaddleOnDamagedPatch
    {
        private static bool Prefix(MonsterAI __instance, float damage, Character attacker)
        {
            if (__instance == null) return true;

            Character target = __instance.GetComponent<Character>();

            if (!LoxBellSaddle.IsProtectedLox(target)) return true;
            if (!LoxBellSaddle.IsRepelledEnemy(attacker)) return true;

            // Pomijamy reakcję na obrażenia od odstraszanych stworów.
            return false;
        }
    }
}
