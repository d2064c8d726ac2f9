/*
 * Harmony prefix on BaseAI.IsEnemy(Character, Character). It reports false for a protected Lox
 * paired with a repelled creature, in either order, and skips the game's own check. Every other
 * pair, including null arguments, goes on to the original method. Each call may scan all
 * characters twice, through the two IsProtectedLox checks.
 */
using HarmonyLib;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    public static class LoxBellSaddleIsEnemyPatch
    {
        private static bool Prefix(Character a, Character b, ref bool __result)
        {
            if (ShouldBlockEnemyRelation(a, b))
            {
                __result = false;
                return false;
            }

            return true;
        }

        private static bool ShouldBlockEnemyRelation(Character a, Character b)
        {
            if (a == null || b == null) return false;

            bool aIsProtectedLox = LoxBellSaddle.IsProtectedLox(a);
            bool bIsProtectedLox = LoxBellSaddle.IsProtectedLox(b);

            bool aIsRepelled = LoxBellSaddle.IsRepelledEnemy(a);
            bool bIsRepelled = LoxBellSaddle.IsRepelledEnemy(b);

            // Protected Lox <-> Repelled enemy
            if (aIsRepelled && bIsProtectedLox)
                return true;

            if (aIsProtectedLox && bIsRepelled)
                return true;

            return false;
        }
    }
}
