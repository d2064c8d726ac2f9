/*
 * Turns the staff's attack into a request to LoxTeleportNetwork. One prefix replaces the attack
 * trigger for the local player holding the staff, and a postfix on Attack.Start plays the cast
 * sound once an attack has really begun.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using Jotunn.Managers;

namespace LoxSaddleBags
{
    public static class LoxTeleportStaff
    {
        public const string PrefabName = "LoxTeleportStaff";

        public static bool IsStaff(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null &&
                   item.m_dropPrefab.name == PrefabName;
        }

        /// <summary>
        /// The item argument is not read. The summon request is keyed only to the player.
        /// </summary>
        public static void Use(Player player, ItemDrop.ItemData item)
        {
            if (player == null)
                return;

            LoxTeleportNetwork.RequestSummon(player);
        }

        public static void PlayStaffCastSound(Player player)
        {
            if (player == null || Plugin.TeleportStaffSound == null)
                return;

            // PlayClipAtPoint makes a temporary source at the player's current position, so the
            // sound stays where it was cast even if the player moves.
            AudioSource.PlayClipAtPoint(
                Plugin.TeleportStaffSound,
                player.transform.position,
                0.8f);
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    public static class LoxTeleportStaffAttackPatch
    {
        private static readonly FieldInfo CharacterField =
            AccessTools.Field(typeof(Attack), "m_character");

        /// <summary>
        /// Only the local player's staff attacks are taken over. Returning false skips the vanilla
        /// trigger, so the staff deals no hit and only sends the summon request.
        /// </summary>
        private static bool Prefix(Attack __instance)
        {

            if (__instance == null)
                return true;

            if (CharacterField == null)
                return true;

            Humanoid character = CharacterField.GetValue(__instance) as Humanoid;

            if (!(character is Player player))
                return true;

            if (player != Player.m_localPlayer)
                return true;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();

            if (!LoxTeleportStaff.IsStaff(weapon))
            {
                return true;
            }

            LoxTeleportStaff.Use(player, weapon);

            return false;
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        public static class LoxTeleportStaffStartPatch
        {
            /// <summary>
            /// Runs after Attack.Start. The __result check means no sound plays when the attack did
            /// not start, for example when it was blocked.
            /// </summary>
            private static void Postfix(
                Humanoid character,
                ItemDrop.ItemData weapon,
                bool __result)
            {
                if (!__result)
                    return;

                if (!(character is Player player))
                    return;

                if (player != Player.m_localPlayer)
                    return;

                if (!LoxTeleportStaff.IsStaff(weapon))
                    return;

                LoxTeleportStaff.PlayStaffCastSound(player);
            }
        }
    }
}
