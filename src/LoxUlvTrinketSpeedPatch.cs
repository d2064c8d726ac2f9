/*
 * Harmony prefix on the saddle's riding update that sets the run speed of any character whose name
 * starts with "Lox" before each riding tick. The speed is 1.6 times a recorded base speed while
 * the Ulv trinket is equipped, and the base speed otherwise. Base speeds are cached per instance,
 * so repeated updates never compound the boost.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
    public static class LoxUlvTrinketSpeedPatch
    {
        private const float RunSpeedMultiplier = 1.6f;

        private static readonly Dictionary<int, float> _baseRunSpeeds =
            new Dictionary<int, float>();

        /// <summary>
        /// A single static timestamp, so the debug log is throttled across all lox together.
        /// </summary>
        private static float _nextDebugTime;

        private static void Prefix(Sadle __instance)
        {
            if (__instance == null)
                return;

            Character character = __instance.GetCharacter();

            if (character == null)
                return;

            if (!character.name.StartsWith("Lox"))
                return;

            Tameable tameable = __instance.GetTameable();

            if (tameable == null)
                return;

            int loxId = character.GetInstanceID();

            // Only the first observed speed is stored; with a base of 6, every boosted tick sets
            // 9.6 rather than 6, then 9.6, then 15.36.
            if (!_baseRunSpeeds.ContainsKey(loxId))
            {
                _baseRunSpeeds[loxId] =
                    character.m_runSpeed;
            }

            float baseRunSpeed =
                _baseRunSpeeds[loxId];

            bool ulvTrinketEquipped =
                LoxTrinketGrid.HasEquippedTrinket(
                    tameable,
                    "LoxTrinketUlvItem");

            if (ulvTrinketEquipped)
            {
                character.m_runSpeed =
                    baseRunSpeed *
                    RunSpeedMultiplier;

                if (Time.time >= _nextDebugTime)
                {
                    _nextDebugTime = Time.time + 2f;

                    Debug.Log(
                        $"ULV TRINKET SPEED ACTIVE: " +
                        $"base={baseRunSpeed}, " +
                        $"boosted={character.m_runSpeed}");
                }
            }
            else
            {
                // Writing the base speed back undoes an earlier boost once the trinket is removed.
                character.m_runSpeed =
                    baseRunSpeed;
            }
        }
    }
}
