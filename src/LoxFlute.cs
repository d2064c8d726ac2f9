/*
 * Runs the flute item. LoxHumanoidUseItemPatch calls Use, which flashes the item's icon, fires an
 * animation trigger, shows a hand-held model briefly and plays a random clip. It then switches
 * following on or off for nearby enchanted tame loxes and reports how many answered in a center
 * message. The follow state is kept in each lox's ZDO, so other clients see it. The model, the
 * highlight coroutine and the last sound index are static, so every use shares them. The private
 * engine fields are looked up by reflection once, when the class is first used.
 */
using System.Reflection;
using System.Collections;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace LoxSaddleBags
{
    public static class LoxFlute
    {
        public const string PrefabName = "LoxFlute";
        public const float SummonRadius = 100f;
        /// <summary>
        /// Looked up once. If the field is absent this is null, and GetRightHand then falls back to
        /// a search by transform name.
        /// </summary>
        private static readonly FieldInfo RightHandField =
            AccessTools.Field(typeof(Humanoid), "m_rightHand");
        /// <summary>
        /// The animator is read through this field and its SetTrigger is found by reflection at
        /// call time. A null here just skips the animation.
        /// </summary>
        private static readonly FieldInfo ZanimField = AccessTools.Field(typeof(Character), "m_zanim");
        /// <summary>
        /// Only one use model exists at a time across all players and calls. A newer use destroys
        /// the older one, and UseVisualRoutine checks this field before it cleans up.
        /// </summary>
        private static GameObject _activeUseVisual;
        /// <summary>
        /// Kept so that a second use within the 0.8 second window stops the first routine rather
        /// than running two at once.
        /// </summary>
        private static Coroutine _highlightCoroutine;
        /// <summary>
        /// ZDO flag set by the flute itself. It records which loxes are following because of the
        /// flute, so the next use can toggle them back.
        /// </summary>
        private const string FluteFollowKey = "LoxSaddleBags_FluteFollowing";
        /// <summary>
        /// Only loxes whose ZDO has this flag set to true answer the flute.
        /// </summary>
        private const string EnchantedKey = "EnchantedLoxSaddleBags";


        /// <summary>
        /// -1 means no clip has been played yet, so the first random pick is never rerolled.
        /// </summary>
        private static int _lastSoundIndex = -1;

        /// <summary>
        /// Count is the number of loxes that changed state. StartedFollowing says in which
        /// direction, and it is false when Count is 0.
        /// </summary>
        private struct FluteResult
        {
            public int Count;
            public bool StartedFollowing;
        }

        /// <summary>
        /// Identifies the flute by its drop prefab name, so an item with no prefab is never treated
        /// as a flute.
        /// </summary>
        public static bool IsFlute(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null)
                return false;

            return item.m_dropPrefab.name == PrefabName;
        }

        public static void Use(Player player, ItemDrop.ItemData item)
        {
            if (player == null)
                return;

            // Highlight both the hotbar/inventory and equipment icons briefly
            HighlightInventoryIcon(player, item);

            PlayUseAnimation(player);
            PlayUseVisual(player);
            PlayFluteSound(player);

            // The summon runs after the effects, so the sound and animation play even when no lox
            // answers.
            FluteResult result = SummonEnchantedLoxes(player);

            if (result.Count == 0)
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_no_lox_heard"));
                return;
            }

            if (result.StartedFollowing)
            {
                // A count of 1 uses the singular text. Otherwise the number is put in front of the
                // plural text, so three loxes give "3 " followed by the translated phrase.
                string msg = result.Count == 1
                    ? LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_lox_coming")
                    : result.Count + " " + LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_loxes_coming");

                player.Message(
                    MessageHud.MessageType.Center,
                    msg);
            }
            else
            {
                string msg = result.Count == 1
                    ? LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_lox_stopped")
                    : result.Count + " " + LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_loxes_stopped");

                player.Message(
                    MessageHud.MessageType.Center,
                    msg);
            }
        }

        /// <summary>
        /// Restarts the highlight on the player's MonoBehaviour, so repeated uses never leave an
        /// older routine to clear the flag early.
        /// </summary>
        private static void HighlightInventoryIcon(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
                return;

            if (_highlightCoroutine != null)
            {
                player.StopCoroutine(_highlightCoroutine);
                _highlightCoroutine = null;
            }

            _highlightCoroutine = player.StartCoroutine(HighlightInventoryIconRoutine(item));
        }

        /// <summary>
        /// Sets the item's equipped flag to true, waits 0.8 seconds, then sets it to false, so the
        /// inventory shows the item as equipped only for that span.
        /// </summary>
        private static IEnumerator HighlightInventoryIconRoutine(ItemDrop.ItemData item)
        {
            if (item == null)
                yield break;

            item.m_equipped = true;

            yield return new WaitForSeconds(0.8f);

            if (item != null)
            {
                item.m_equipped = false;
            }

            // Clears the shared handle once the routine ends, so HighlightInventoryIcon does not
            // try to stop a finished coroutine.
            _highlightCoroutine = null;
        }

        private static void PlayUseAnimation(Player player)
        {
            if (player == null)
                return;

            object animator = ZanimField?.GetValue(player);
            if (animator == null)
                return;

            // The method is resolved on the animator's runtime type with a single string
            // parameter. If the lookup fails, nothing is played.
            MethodInfo setTrigger = AccessTools.Method(animator.GetType(), "SetTrigger", new System.Type[] { typeof(string) });
            if (setTrigger == null)
                return;

            setTrigger.Invoke(animator, new object[] { "eat" });
        }

        private static void PlayUseVisual(Player player)
        {
            if (player == null)
                return;

            if (Plugin.FluteModel == null)
                return;

            Transform rightHand = GetRightHand(player);

            if (rightHand == null)
                return;

            // The routine runs on the player, so it stops if the player object is destroyed.
            player.StartCoroutine(UseVisualRoutine(rightHand));
        }

        private static IEnumerator UseVisualRoutine(Transform hand)
        {
            if (_activeUseVisual != null)
            {
                UnityEngine.Object.Destroy(_activeUseVisual);
            }

            // The model is parented to the hand with worldPositionStays false, so the local values
            // set next are relative to the hand bone.
            _activeUseVisual = UnityEngine.Object.Instantiate(Plugin.FluteModel, hand, false);
            _activeUseVisual.name = "LoxFlute_UseVisual";
            GameObject visual = _activeUseVisual;

            // Hand calibration for the vanilla Joint_RHnd attach.
            _activeUseVisual.transform.localPosition = new Vector3(0.0005f, 0.0015f, 0.0014f);
            _activeUseVisual.transform.localRotation = Quaternion.Euler(20f, 345f, 70f);
            _activeUseVisual.transform.localScale = Vector3.one * 0.005f;

            // The copy is only decorative. Colliders are turned off and rigidbodies removed so it
            // cannot push the player or fall out of the hand.
            foreach (var collider in _activeUseVisual.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            foreach (var rb in _activeUseVisual.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.Destroy(rb);
            }

            // Renderers, including inactive children found through the true argument, are turned
            // on so the model is visible whatever state its prefab was in.
            foreach (var renderer in _activeUseVisual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
                renderer.gameObject.SetActive(true);
            }

            yield return new WaitForSeconds(1.5f);

            // An earlier routine that reaches this point after a newer use has replaced the model
            // leaves the newer one to its own routine.
            if (_activeUseVisual != null && _activeUseVisual == visual)
            {
                UnityEngine.Object.Destroy(_activeUseVisual);
                _activeUseVisual = null;
            }
        }

        /// <summary>
        /// Prefers the Humanoid's own right-hand transform. Otherwise it returns the first
        /// transform in hierarchy order whose lower-cased name contains one of four right-hand
        /// patterns, or null when none matches.
        /// </summary>
        private static Transform GetRightHand(Player player)
        {
            if (player == null)
                return null;

            if (RightHandField?.GetValue(player) is Transform rightHand && rightHand != null)
                return rightHand;

            foreach (Transform t in player.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name.ToLowerInvariant();

                if (name.Contains("righthand") ||
                    name.Contains("right_hand") ||
                    name.Contains("hand.r") ||
                    name.Contains("hand_r"))
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans every loaded character and keeps only live, tame, enchanted loxes within
        /// SummonRadius that have a valid ZNetView and a MonsterAI. The first lox that passes
        /// decides the direction for all of them.
        /// </summary>
        private static FluteResult SummonEnchantedLoxes(Player player)
        {
            FluteResult result = new FluteResult();

            Vector3 playerPos = player.transform.position;
            // Stays null until the first lox qualifies. If that lox is not following, all of them
            // start; if it is following, all of them stop. Example: with three loxes and the first
            // one following, all three stop, and the result is Count 3 and StartedFollowing false.
            bool? startFollowing = null;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null)
                    continue;

                if (!character.name.StartsWith("Lox"))
                    continue;

                if (character.IsDead())
                    continue;

                // Distance is measured in 3D, so height difference counts toward the 100 meter
                // radius.
                if (Vector3.Distance(playerPos, character.transform.position) > SummonRadius)
                    continue;

                Tameable tame = character.GetComponent<Tameable>();
                if (tame == null || !tame.IsTamed())
                    continue;

                ZNetView nview = character.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                    continue;

                if (!nview.GetZDO().GetBool(EnchantedKey, false))
                    continue;

                MonsterAI ai = character.GetComponent<MonsterAI>();
                if (ai == null)
                    continue;

                bool currentlyFluteFollowing = nview.GetZDO().GetBool(FluteFollowKey, false);
                if (!startFollowing.HasValue)
                {
                    startFollowing = !currentlyFluteFollowing;
                }

                if (startFollowing.Value)
                {
                    ai.ResetPatrolPoint();
                    ai.SetFollowTarget(player.gameObject);

                    nview.GetZDO().Set(FluteFollowKey, true);
                    // The player's name is also written into the game's own follow ZDO key, so
                    // that key matches the follow target set on the AI.
                    nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
                }
                else
                {
                    // The follow target is cleared before the patrol point is reset, so the lox
                    // stays around where it stopped.
                    ai.SetFollowTarget(null);

                    nview.GetZDO().Set(FluteFollowKey, false);
                    nview.GetZDO().Set(ZDOVars.s_follow, "");
                    ai.ResetPatrolPoint();
                }
                result.Count++;
            }

            result.StartedFollowing = startFollowing ?? false;
            return result;
        }

        /// <summary>
        /// True only while the flute is the current weapon. A null player counts as not equipped.
        /// </summary>
        public static bool IsEquipped(Player player)
        {
            if (player == null)
                return false;

            return IsFlute(player.GetCurrentWeapon());
        }

        private static void PlayFluteSound(Player player)
        {
            if (player == null)
                return;

            if (Plugin.FluteSounds == null || Plugin.FluteSounds.Length == 0)
                return;

            AudioClip clip = GetRandomFluteSound();

            if (clip == null)
                return;

            // Reuses an AudioSource already on the player. Otherwise it adds a 2D source, with
            // spatialBlend 0, so distance does not soften the clip.
            AudioSource source = player.GetComponent<AudioSource>();

            if (source == null)
            {
                source = player.gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
            }

            source.PlayOneShot(clip, 1.0f);
        }

        /// <summary>
        /// Picks a random clip other than the last one played, rerolling at most 10 times, so a
        /// repeat is unlikely but possible. Example: with 3 clips and last index 1, a draw of 1 is
        /// redrawn until it is 0 or 2 or the limit is reached.
        /// </summary>
        private static AudioClip GetRandomFluteSound()
        {
            if (Plugin.FluteSounds == null || Plugin.FluteSounds.Length == 0)
                return null;

            if (Plugin.FluteSounds.Length == 1)
            {
                _lastSoundIndex = 0;
                return Plugin.FluteSounds[0];
            }

            int index = UnityEngine.Random.Range(0, Plugin.FluteSounds.Length);
            int safety = 0;

            while (index == _lastSoundIndex && safety < 10)
            {
                index = UnityEngine.Random.Range(0, Plugin.FluteSounds.Length);
                safety++;
            }

            _lastSoundIndex = index;
            return Plugin.FluteSounds[index];
        }

    }
}
