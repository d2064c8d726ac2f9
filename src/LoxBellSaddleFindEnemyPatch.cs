/*
 * Harmony postfix on BaseAI.FindEnemy that clears the chosen target when the pair is a repelled
 * creature and a protected Lox, whichever of the two is searching. The AI is left with no enemy
 * for this call rather than being given another one.
 */
using HarmonyLib;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    public static class LoxBellSaddleFindEnemyPatch
    {
        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (__instance == null || __result == null) return;

            Character self = __instance.GetComponent<Character>();

            if (self == null) return;

            // Odstraszane potwory nie przyjmują Lox-a jako celu
            if (LoxBellSaddle.IsRepelledEnemy(self) && LoxBellSaddle.IsProtectedLox(__result))
            {
                __result = null;
                return;
            }

            // Chroniony Lox nie przyjmuje odstraszanego potwora jako celu
            if (LoxBellSaddle.IsProtectedLox(self) && LoxBellSaddle.IsRepelledEnemy(__result))
            {
                __result = null;
                return;
            }
        }
    }
}
