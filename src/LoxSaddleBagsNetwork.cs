/*
 * Keeps the local player skipped by AI targeting while riding a Lox whose network data carries the
 * enchanted-saddle flag, and puts the player's own setting back once the ride ends. Three Harmony
 * patches add the trinket behavior. One sends inventory right-clicks to the Lox trinket grid while
 * that grid is open. The other two clear fire damage, burning hits and lava heat for any Lox with
 * the Ashlands trinket equipped.
 */
using HarmonyLib;
using UnityEngine;

namespace LoxSaddleBags
{
    public class EnchantedLoxRiderProtectionUpdater : MonoBehaviour
    {
        /// <summary>
        /// True while _previousSkipTargetValue holds the value saved at mount time, so the save
        /// happens once per ride.
        /// </summary>
        private bool _protectionApplied;
        private bool _previousSkipTargetValue;

        /// <summary>
        /// Runs every frame and compares the current riding state with _protectionApplied. It saves
        /// the value on the first frame of a ride and restores it on the first frame after.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Check if player is riding an enchanted Lox
            if (IsRidingEnchantedLox(player))
            {
                // Save only on the first frame of a ride. On later frames m_aiSkipTarget is
                // already forced true, and saving it then would lose the value from before the
                // ride.
                if (!_protectionApplied)
                {
                    // Store the original value and enable protection
                    _previousSkipTargetValue = player.m_aiSkipTarget;
                    _protectionApplied = true;
                }

                // Ensure m_aiSkipTarget stays true while riding
                player.m_aiSkipTarget = true;
            }
            else
            {
                // Restore only once, so a player who is not riding keeps whatever other code sets
                // on later frames.
                if (_protectionApplied)
                {
                    // Restore original value when no longer riding
                    player.m_aiSkipTarget = _previousSkipTargetValue;
                    _protectionApplied = false;
                }
            }
        }

        /// <summary>
        /// Each check in turn must pass, or the result is false: the doodad controller is a Sadle,
        /// it has a Tameable, its character's name starts with "Lox", its ZNetView is valid, and
        /// the ZDO flag is true.
        /// </summary>
        private static bool IsRidingEnchantedLox(Player player)
        {
            if (player == null) return false;

            IDoodadController doodadController = player.GetDoodadController();
            if (!(doodadController is Sadle sadle)) return false;

            Tameable tameable = sadle.GetTameable();
            if (tameable == null) return false;

            // Check if it's a Lox
            Character character = sadle.GetCharacter();
            if (character == null || !character.name.StartsWith("Lox")) return false;

            // Check if it has enchanted saddle
            ZNetView netView = tameable.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return false;

            return netView.GetZDO().GetBool("EnchantedLoxSaddleBags", false);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    public static class LoxTrinketRightClickPatch
    {
        /// <summary>
        /// Returning false skips the game's own OnRightClickItem. Every guard returns true, so the
        /// click goes through as normal unless TryEquipFromInventory reports that it equipped the
        /// item.
        /// </summary>
        static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            if (InventoryGui.instance == null)
            {
                return true;
            }

            if (!LoxTrinketGrid.IsOpen)
            {
                return true;
            }

            if (grid == null)
            {
                return true;
            }

            Inventory inventory = grid.GetInventory();
            if (!LoxTrinketGrid.IsValidTrinketSource(inventory))
            {
                return true;
            }

            if (LoxTrinketGrid.TryEquipFromInventory(item, inventory))
            {
                return false;
            }

            return true;
        }
    }

    internal static class LoxAshlandsTrinketHelper
    {
        /// <summary>
        /// A Lox counts only when its name starts with "Lox", it has a Tameable, and the trinket
        /// grid reports "LoxTrinketAshlandsItem" as equipped on that Tameable.
        /// </summary>
        public static bool HasAshlandsTrinket(Character character)
        {
            if (character == null || !character.name.StartsWith("Lox"))
                return false;

            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable == null)
                return false;

            return LoxTrinketGrid.HasEquippedTrinket(tameable, "LoxTrinketAshlandsItem");
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class LoxAshlandsTrinketDamagePatch
    {
        /// <summary>
        /// As a Prefix, this changes the HitData before Damage applies it. Other damage types on
        /// the hit are kept.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return;
            if (!LoxAshlandsTrinketHelper.HasAshlandsTrinket(__instance))
                return;

            // Lava heat damage arrives through fire and as a burning hit.
            hit.m_damage.m_fire = 0f;
            // Only burning-type hits also lose their general damage. Other hit types keep their
            // non-fire parts.
            if (hit.m_hitType == HitData.HitType.Burning)
            {
                hit.m_damage.m_damage = 0f;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateLava")]
    public static class LoxAshlandsTrinketLavaPatch
    {
        /// <summary>
        /// Looked up once by reflection. If the field is not found, the null-conditional call in
        /// Postfix makes the patch do nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LavaHeatLevelField =
            AccessTools.Field(typeof(Character), "m_lavaHeatLevel");

        /// <summary>
        /// Runs after every UpdateLava call and sets the heat level back to zero, so heat never
        /// builds up on a Lox with the trinket.
        /// </summary>
        static void Postfix(Character __instance)
        {
            if (!LoxAshlandsTrinketHelper.HasAshlandsTrinket(__instance))
                return;

            LavaHeatLevelField?.SetValue(__instance, 0f);
        }
    }
}
