/*
 * Harmony prefix on Tameable.UseItem that fits the bell saddle and skips the game's handling of
 * that item, while other items fall through. It refuses with result false for non-players,
 * non-Lox, untamed Lox and an invalid network view, and the player is told why for non-Lox and
 * untamed Lox. A Lox that already has a saddle is left alone. Otherwise it sets the bell flag,
 * clears both bag flags, calls the AddSaddle RPC, removes one item from the player and attaches a
 * herd controller.
 */
using HarmonyLib;
using Jotunn.Managers;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(Tameable), "UseItem")]
    public static class LoxBellSaddleUsePatch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!LoxBellSaddle.IsBellSaddle(item)) return true;

            Player player = user as Player;

            if (player == null)
            {
                __result = false;
                return false;
            }

            if (!LoxBellSaddle.IsLox(__instance))
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_saddle_only_lox")
                );

                __result = false;
                return false;
            }

            if (!__instance.IsTamed())
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_lox_must_be_tamed")
                );

                __result = false;
                return false;
            }

            ZNetView nview = __instance.GetComponent<ZNetView>();

            if (nview == null || !nview.IsValid())
            {
                __result = false;
                return false;
            }

            // This is the game's general saddle flag, so any existing saddle blocks the bell;
            // result true marks the use as handled even though no item is consumed.
            if (nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash))
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    __instance.GetHoverName() + " $hud_saddle_already"
                );

                __result = true;
                return false;
            }

            // The bell flag is set and both bag flags are cleared, so the ZDO records this Lox as
            // bell-saddled and as having neither bag saddle.
            nview.GetZDO().Set(LoxBellSaddle.ZdoKey, true);
            nview.GetZDO().Set("LoxSaddleBags", false);
            nview.GetZDO().Set("EnchantedLoxSaddleBags", false);
            nview.InvokeRPC("AddSaddle");

            player.GetInventory().RemoveOneItem(item);

            player.Message(
                MessageHud.MessageType.Center,
                __instance.GetHoverName() + " $hud_saddle_ready"
            );

            // Dodajemy też kontroler bezpośrednio tutaj, jeśli go jeszcze nie ma.
            if (__instance.GetComponent<LoxBellHerdController>() == null)
            {
                __instance.gameObject.AddComponent<LoxBellHerdController>();
            }

            __result = true;
            return false;
        }
    }
}
