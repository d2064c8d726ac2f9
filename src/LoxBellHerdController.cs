/*
 * Turns a tamed Lox whose network data carries the bell flag into a herd leader that gathers other
 * tamed Lox around it. Every 0.75 seconds, Update checks the leader. CallNearbyLoxes then collects
 * eligible Lox within 38 units, sorts them by instance ID, and gives each one a hidden marker
 * GameObject placed on a ring slot around the leader. Each marker is handed to
 * MonsterAI.SetFollowTarget through reflection. Markers live in a dictionary keyed by follower
 * instance ID: unused ones are destroyed after each pass, and all are destroyed when the leader
 * loses the flag, its network view is invalid, or the component is destroyed.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LoxSaddleBags
{
    public class LoxBellHerdController : MonoBehaviour
    {
        /// <summary>
        /// Looked up once through Harmony's AccessTools because the method is called by reflection;
        /// if it is not found, the field is null and SetFollowTarget logs an error instead of
        /// invoking.
        /// </summary>
        private static readonly MethodInfo SetFollowTargetMethod =
            AccessTools.Method(typeof(MonsterAI), "SetFollowTarget", new[] { typeof(GameObject) });

        private Tameable _tameable;
        private ZNetView _nview;

        /// <summary>
        /// Maps a follower's instance ID to the marker it follows; this leader owns these objects
        /// and is the one that destroys them.
        /// </summary>
        private readonly Dictionary<int, GameObject> _followTargets = new Dictionary<int, GameObject>();

        /// <summary>
        /// Time.time at which the next herd pass may run, so passes happen at most once every 0.75
        /// seconds.
        /// </summary>
        private float _nextUpdate;

        private const float FollowRadius = 38f;
        /// <summary>
        /// Ring layout: the first 8 followers stand on a 10-unit ring, the next 8 on a 14-unit
        /// ring, and so on outward in 4-unit steps.
        /// </summary>
        private const float InnerRingRadius = 10f;
        private const float RingSpacing = 4f;
        private const int SlotsPerRing = 8;

        private void Awake()
        {
            _tameable = GetComponent<Tameable>();
            _nview = GetComponent<ZNetView>();
        }

        private void OnDestroy()
        {
            foreach (var target in _followTargets.Values)
            {
                if (target != null) Destroy(target);
            }

            _followTargets.Clear();
        }

        private void Update()
        {
            if (Time.time < _nextUpdate) return;
            _nextUpdate = Time.time + 0.75f;

            // Without a valid network view the bell flag cannot be read, so every marker is
            // dropped rather than left in place.
            if (_tameable == null || _nview == null || !_nview.IsValid())
            {
                ClearAllTargets();
                return;
            }

            if (!LoxBellSaddle.HasBellSaddle(_tameable))
            {
                ClearAllTargets();
                return;
            }

            CallNearbyLoxes();
        }

        private void CallNearbyLoxes()
        {
            var nearby = new List<Character>();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null) continue;

                if (character.gameObject == gameObject) continue;
                if (!character.name.StartsWith("Lox")) continue;

                Tameable tameable = character.GetComponent<Tameable>();
                if (tameable == null || !tameable.IsTamed()) continue;
                // Other bell leaders are never recruited, so leaders do not end up following each
                // other.
                if (LoxBellSaddle.HasBellSaddle(tameable)) continue;

                // A Lox that already follows another leader's marker stays in that herd, so two
                // leaders in reach of it do not take it from each other on every pass.
                MonsterAI follower = character.GetComponent<MonsterAI>();
                GameObject current = follower != null ? follower.GetFollowTarget() : null;
                // The check goes by the name prefix given in GetOrCreateFollowTarget; a marker
                // this leader owns passes, so its own followers are re-slotted each pass.
                if (current != null && current.name.StartsWith("LoxBellFollowTarget_") && !_followTargets.ContainsValue(current)) continue;

                float distance = Vector3.Distance(transform.position, character.transform.position);
                if (distance > FollowRadius) continue;

                nearby.Add(character);
            }

            // Sorting by instance ID gives a stable slot order, so the same set of followers gets
            // the same slots on every pass.
            nearby.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));

            var activeIds = new HashSet<int>();

            for (int i = 0; i < nearby.Count; i++)
            {
                Character lox = nearby[i];
                if (lox == null) continue;

                MonsterAI ai = lox.GetComponent<MonsterAI>();
                if (ai == null) continue;

                int id = lox.GetInstanceID();
                // Recorded here so that RemoveUnusedTargets keeps this follower's marker.
                activeIds.Add(id);

                GameObject target = GetOrCreateFollowTarget(id);
                // The marker is moved on every pass, so it tracks the leader as the leader moves.
                target.transform.position = GetSlotPosition(i);

                SetFollowTarget(ai, target);
            }

            RemoveUnusedTargets(activeIds);
        }

        /// <summary>
        /// Converts a follower index into a world position, measuring the angle from world +Z
        /// toward +X and ignoring the leader's rotation. Example: index 10 gives ring 1 and slot 2,
        /// so radius 14 and angle 90 + 22.5 = 112.5 degrees, giving an offset of about (12.93, 0,
        /// -5.36).
        /// </summary>
        private Vector3 GetSlotPosition(int index)
        {
            int ring = index / SlotsPerRing;
            int slot = index % SlotsPerRing;

            float radius = InnerRingRadius + (ring * RingSpacing);
            float angle = slot * 45f;

            // Lekko przesuwamy kolejne pierścienie, żeby Lox-y nie stały idealnie w liniach.
            angle += ring * 22.5f;

            float radians = angle * Mathf.Deg2Rad;

            Vector3 offset = new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians)) * radius;
            Vector3 position = transform.position + offset;

            // The offset already has y = 0, so the marker sits at the leader's height rather than
            // at the ground height of the slot.
            position.y = transform.position.y;
            return position;
        }

        private GameObject GetOrCreateFollowTarget(int id)
        {
            // An entry whose marker has already been destroyed compares equal to null in Unity, so
            // it is replaced with a new marker.
            if (_followTargets.TryGetValue(id, out GameObject target) && target != null)
            {
                return target;
            }

            target = new GameObject("LoxBellFollowTarget_" + id);
            // HideAndDontSave keeps the marker out of the hierarchy and out of saved scenes, so
            // only the explicit Destroy calls in this class remove it.
            target.hideFlags = HideFlags.HideAndDontSave;

            _followTargets[id] = target;
            return target;
        }

        private void RemoveUnusedTargets(HashSet<int> activeIds)
        {
            // IDs are gathered first because the dictionary cannot be changed while it is being
            // enumerated.
            var toRemove = new List<int>();

            foreach (var pair in _followTargets)
            {
                if (!activeIds.Contains(pair.Key))
                    toRemove.Add(pair.Key);
            }

            foreach (int id in toRemove)
            {
                GameObject target = _followTargets[id];
                if (target != null) Destroy(target);
                _followTargets.Remove(id);
            }
        }

        /// <summary>
        /// Used when this Lox stops leading; the dictionary is emptied so that a later pass starts
        /// again with new markers.
        /// </summary>
        private void ClearAllTargets()
        {
            foreach (var target in _followTargets.Values)
            {
                if (target != null) Destroy(target);
            }

            _followTargets.Clear();
        }

        private static void SetFollowTarget(MonsterAI ai, GameObject target)
        {
            if (ai == null) return;

            if (SetFollowTargetMethod == null)
            {
                Debug.LogError("MonsterAI.SetFollowTarget(GameObject) not found.");
                return;
            }

            // The marker is passed as the single GameObject argument that the lookup above
            // matched.
            SetFollowTargetMethod.Invoke(ai, new object[] { target });
        }
    }
}
