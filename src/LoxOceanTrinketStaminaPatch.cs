/*
 * Lets a swimming lox that wears the ocean trinket swim without using stamina, by skipping the
 * saddle's stamina use.
 */
using HarmonyLib;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(Sadle), "UseStamina")]
    public static class LoxOceanTrinketStaminaPatch
    {
        /// <summary>
        /// Returning true runs the original stamina use. The method returns false only for a
        /// swimming lox whose tameable has the ocean trinket equipped, and any missing piece falls
        /// through to normal stamina use.
        /// </summary>
        private static bool Prefix(Sadle __instance, float v)
        {
            if (__instance == null)
                return true;

            Character character = __instance.GetCharacter();

            if (character == null)
                return true;

            if (!character.name.StartsWith("Lox"))
                return true;

            if (!character.IsSwimming())
                return true;

            Tameable tameable = __instance.GetTameable();

            if (tameable == null)
                return true;

            bool hasOceanTrinket = LoxTrinketGrid.HasEquippedTrinket(
                tameable,
                "LoxTrinketOceanItem");

            if (!hasOceanTrinket)
                return true;

            // Stamina is free while swimming if this Lox has the ocean trinket equipped.
            return false;
        }
    }
}
