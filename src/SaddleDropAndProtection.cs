/*
 * Replaces the vanilla saddle drop with the mod's own items and protects enchanted mounts and
 * their riders from hostile AI. SpawnSaddlePatch turns the saddle flags on a creature's ZDO back
 * into a dropped item and clears the flags. EnchantedLoxProtection decides from ZDO data whether a
 * lox carries enchanted bags or a player is riding one. Its patches then cancel damage, enemy
 * checks, enemy searches, retaliation and target updates that involve such characters.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using LoxSaddleBags;
using System.Linq;
using UnityEngine;

namespace LoxSaddleBags {
    [HarmonyPatch(typeof(Tameable), "SpawnSaddle")]
    public static class SpawnSaddlePatch {
        /// <summary>
        /// Runs before the vanilla saddle drop. For creatures with bag or bell flags it spawns the
        /// matching item and skips the original; otherwise the vanilla saddle drops.
        /// </summary>
        static bool Prefix(Tameable __instance, Vector3 flyDirection) {
            Debug.Log("SPAWN SADDLE PATCH");
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) {
                return true;
            }

            bool hasLoxBags = nview.GetZDO().GetBool("LoxSaddleBags", false);
            bool hasLoxBell = nview.GetZDO().GetBool("LoxBellSaddle", false);
            bool hasEnchanted = nview.GetZDO().GetBool("EnchantedLoxSaddleBags", false);

            // The enchanted AI state is cleared before the flag checks, so it is reset even when
            // the vanilla saddle is the one dropped.
            Plugin.UpdateEnchantedState(__instance, false);
            if (!hasLoxBags && !hasLoxBell) {
                return true;
            }

            string prefabName;
            // The bell flag wins, then enchanted, then plain bags, which is the same priority as
            // the model choice when the saddle is fitted.
            if (hasLoxBell) {
                prefabName = "LoxBellSaddle";
            } else {
                prefabName = hasEnchanted ? "EnchantedLoxSaddleBags" : "LoxSaddleBags";
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) {
                return true;
            }

            // The item appears at the creature's drop offset converted to world space, and only
            // its Rigidbody is kept for the push.
            Rigidbody rigidbody = UnityEngine.Object.Instantiate(prefab, __instance.transform.TransformPoint(__instance.m_dropSaddleOffset), Quaternion.identity).GetComponent<Rigidbody>();
            if (rigidbody) {
                Vector3 forceDirection = Vector3.up;
                // For example, a direction of (3, 2, 4) is flattened to (3, 0, 4), normalised to
                // (0.6, 0, 0.8), and added to up, giving (0.6, 1, 0.8). A length of 0.1 or less
                // pushes straight up.
                if (flyDirection.magnitude > 0.1f) {
                    flyDirection.y = 0f;
                    flyDirection.Normalize();
                    forceDirection += flyDirection;
                }
                // VelocityChange applies the vector directly as velocity, independent of the
                // item's mass.
                rigidbody.AddForce(forceDirection * __instance.m_dropItemVel, ForceMode.VelocityChange);
            }

            // All three flags are cleared, so the bag hover text, key input and model no longer
            // apply to the creature.
            nview.GetZDO().Set("LoxSaddleBags", false);
            nview.GetZDO().Set("LoxBellSaddle", false);
            nview.GetZDO().Set("EnchantedLoxSaddleBags", false);
            return false;
        }
    }

    /// <summary>
    /// Protection rules for lox with enchanted bags and for players riding them, applied through
    /// the nested Harmony patches.
    /// </summary>
    static class EnchantedLoxProtection
    {
        private const string EnchantedKey = "EnchantedLoxSaddleBags";
        private const string BagsKey = "LoxSaddleBags";

        /// <summary>
        /// Returns the creature's ZDO only when its name starts with "Lox" and the ZDO marks it as
        /// tamed, saddled, bagged and enchanted; otherwise it returns null.
        /// </summary>
        private static ZDO GetEnchantedSaddleZdo(Character character)
        {
            if (character == null || !character.name.StartsWith("Lox", System.StringComparison.Ordinal))
                return null;

            ZNetView netView = character.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return null;

            ZDO zdo = netView.GetZDO();
            return zdo != null && zdo.GetBool(ZDOVars.s_tamed) && zdo.GetBool(ZDOVars.s_haveSaddleHash) &&
                zdo.GetBool(BagsKey) && zdo.GetBool(EnchantedKey) ? zdo : null;
        }

        internal static bool IsEnchantedLox(Character character)
        {
            return GetEnchantedSaddleZdo(character) != null;
        }

        /// <summary>
        /// A living player counts as protected while attached to a Sadle on an enchanted lox.
        /// </summary>
        internal static bool IsProtectedRider(Player player)
        {
            if (player == null || player.IsDead())
                return false;

            Sadle sadle = player.GetDoodadController() as Sadle;
            if (sadle != null && player.IsAttached())
                return IsEnchantedLox(sadle.GetCharacter());

            // The local player is only protected through the attachment check above.
            if (player == Player.m_localPlayer)
                return false;

            long userId = player.GetZDOID().UserID;
            if (userId == 0L)
                return false;

            foreach (Character character in Character.GetAllCharacters()) {
                if (character == null || !character.name.StartsWith("Lox", System.StringComparison.Ordinal))
                    continue;
                // 64 is 8 squared, so only lox within 8 units of the player are checked against
                // the player's user id.
                if ((character.transform.position - player.transform.position).sqrMagnitude > 64f)
                    continue;

                ZDO zdo = GetEnchantedSaddleZdo(character);
                if (zdo != null && zdo.GetLong(ZDOVars.s_user) == userId)
                    return true;
            }
            return false;
        }

        internal static bool IsProtectedTarget(Character character)
        {
            // Players are judged as riders, and all other characters as enchanted lox.
            return character is Player player ? IsProtectedRider(player) : IsEnchantedLox(character);
        }

        /// <summary>
        /// A target is ignored when the searching creature is itself an enchanted lox, or when the
        /// target is protected.
        /// </summary>
        internal static bool MustIgnoreTarget(BaseAI ai, Character target)
        {
            return target != null && (IsEnchantedLox(ai.GetComponent<Character>()) ||
                IsProtectedTarget(target));
        }

        /// <summary>
        /// Runs first among damage prefixes and cancels every damage RPC on an enchanted lox.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class CancelEnchantedLoxHit
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance)
            {
                return !IsEnchantedLox(__instance);
            }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        private static class IgnoreProtectedCharacters
        {
            /// <summary>
            /// Two players are left to the game's own rule, so player-versus-player fights are not
            /// affected.
            /// </summary>
            static void Postfix(Character __0, Character __1, ref bool __result)
            {
                if (!__result || __0 == null || __1 == null)
                    return;

                if (__0 is Player && __1 is Player)
                    return;

                if (IsProtectedTarget(__0) || IsProtectedTarget(__1))
                    __result = false;
            }
        }

        /// <summary>
        /// Postfix that runs after the vanilla search and after EnchantedLoxFindEnemyPatch, and
        /// clears any result that MustIgnoreTarget rejects.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        private static class FilterEnemySearch
        {
            static void Postfix(BaseAI __instance, ref Character __result)
            {
                if (MustIgnoreTarget(__instance, __result))
                    __result = null;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
        private static class IgnoreProtectedRetaliation
        {
            /// <summary>
            /// Skips the damage reaction when the victim is an enchanted lox or the attacker is
            /// protected.
            /// </summary>
            static bool Prefix(MonsterAI __instance, Character attacker)
            {
                return !IsEnchantedLox(__instance.GetComponent<Character>()) && !IsProtectedTarget(attacker);
            }
        }

        /// <summary>
        /// Looked up by reflection; if a method is not found, the field is null and the ?.Invoke
        /// calls below skip it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SetAlerted =
            AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
        private static readonly System.Reflection.MethodInfo SetTargetInfo =
            AccessTools.Method(typeof(BaseAI), "SetTargetInfo", new[] { typeof(ZDOID) });

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class ClearProtectedTarget
        {
            /// <summary>
            /// Clears a rejected target, turns off alertness and resets the target info, and
            /// returns whether anything was cleared.
            /// </summary>
            static bool Clear(MonsterAI ai, ref Character target)
            {
                if (!MustIgnoreTarget(ai, target))
                    return false;

                target = null;
                SetAlerted?.Invoke(ai, new object[] { false });
                SetTargetInfo?.Invoke(ai, new object[] { ZDOID.None });
                return true;
            }

            [HarmonyPriority(Priority.First)]
            static void Prefix(MonsterAI __instance, ref Character ___m_targetCreature)
            {
                Clear(__instance, ref ___m_targetCreature);
            }

            /// <summary>
            /// Runs last, so it also removes a protected target chosen by the original or by other
            /// patches. It tells the caller the target can be neither heard nor seen.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(MonsterAI __instance, ref Character ___m_targetCreature, ref bool canHearTarget, ref bool canSeeTarget)
            {
                if (Clear(__instance, ref ___m_targetCreature)) {
                    canHearTarget = false;
                    canSeeTarget = false;
                }
            }
        }
    }
}
