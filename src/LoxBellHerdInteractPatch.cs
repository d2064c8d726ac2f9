/*
 * Harmony prefix on Tameable.Interact that stops the player from interacting with a Lox that
 * IsFollowingHerd counts as herded. A held interaction is blocked and reports false. A press shows
 * the translated herd message and reports true. The game's Interact is skipped in both of these
 * cases, while other Lox and null input fall through to it.
 */
using HarmonyLib;
using Jotunn.Managers;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(Tameable), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    public static class LoxBellHerdInteractPatch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (__instance == null || user == null)
            {
                return true;
            }

            if (!LoxBellHerdHelper.IsFollowingHerd(__instance))
            {
                return true;
            }

            if (hold)
            {
                __result = false;
                return false;
            }

            user.Message(
                MessageHud.MessageType.Center,
                LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_following_herd")
            );

            __result = true;
            return false;
        }
    }
}
