/*
 * Ties a tame lox to a point with a rope. The tether is kept in the lox's ZDO as a flag, an anchor
 * position and a length. Using the rope item on a lox toggles it through a patch on
 * Tameable.UseItem. Every loaded lox gets a LoxTetherController, which reads the ZDO each physics
 * step: every client draws the rope, but only the owner holds the lox within range. Hover text
 * shows the tether. A separate prefix on Humanoid.UseItem also sends flute use to LoxFlute and
 * stops treats from being used from the inventory.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace LoxSaddleBags
{
    public static class LoxTether
    {
        public const string PrefabName = "LoxTetherRope";
        /// <summary>
        /// Length in meters of horizontal distance from the anchor. It is also the fallback when
        /// the ZDO has no stored length.
        /// </summary>
        public const float DefaultLength = 14f;

        public const string KeyTethered = "LoxTethered";
        public const string KeyAnchorX = "LoxTetherAnchorX";
        public const string KeyAnchorY = "LoxTetherAnchorY";
        public const string KeyAnchorZ = "LoxTetherAnchorZ";
        public const string KeyLength = "LoxTetherLength";

        public static bool IsTetherItem(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null)
                return false;

            return item.m_dropPrefab.name == PrefabName;
        }

        public static bool IsLox(Tameable tameable)
        {
            if (tameable == null)
                return false;

            Character character = tameable.GetComponent<Character>();

            if (character == null)
                return false;

            // A lox is recognised by its object name prefix, the same check used for the flute and
            // the stamina patch.
            return character.name.StartsWith("Lox");
        }

        public static bool IsTethered(ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            return nview.GetZDO().GetBool(KeyTethered, false);
        }

        /// <summary>
        /// Writes all five keys and adds the controller at once, so the rope works without waiting
        /// for the object to reload.
        /// </summary>
        public static void SetTethered(ZNetView nview, Vector3 anchor, float length)
        {
            if (nview == null || !nview.IsValid())
                return;

            ZDO zdo = nview.GetZDO();

            zdo.Set(KeyTethered, true);
            zdo.Set(KeyAnchorX, anchor.x);
            zdo.Set(KeyAnchorY, anchor.y);
            zdo.Set(KeyAnchorZ, anchor.z);
            zdo.Set(KeyLength, length);

            EnsureController(nview.gameObject);
        }

        /// <summary>
        /// Only the flag is cleared. The stored anchor and length stay in the ZDO but are ignored,
        /// because TryGetTetherData checks the flag first.
        /// </summary>
        public static void SetUntethered(ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
                return;

            nview.GetZDO().Set(KeyTethered, false);
        }

        /// <summary>
        /// The out values fall back to the zero vector and DefaultLength whenever the method
        /// returns false, so callers must check the return value before using them.
        /// </summary>
        public static bool TryGetTetherData(ZNetView nview, out Vector3 anchor, out float length)
        {
            anchor = Vector3.zero;
            length = DefaultLength;

            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            ZDO zdo = nview.GetZDO();

            if (!zdo.GetBool(KeyTethered, false))
            {
                return false;
            }

            anchor = new Vector3(
                zdo.GetFloat(KeyAnchorX, 0f),
                zdo.GetFloat(KeyAnchorY, 0f),
                zdo.GetFloat(KeyAnchorZ, 0f));

            length = zdo.GetFloat(KeyLength, DefaultLength);

            return true;
        }

        /// <summary>
        /// Guards against adding a second controller when SetTethered and the Awake patch both run
        /// on the same object.
        /// </summary>
        public static void EnsureController(GameObject obj)
        {
            if (obj == null)
                return;

            if (obj.GetComponent<LoxTetherController>() != null)
                return;

            obj.AddComponent<LoxTetherController>();
        }
    }

    /// <summary>
    /// Runs on every loaded lox. It stays idle and hidden until the ZDO says the lox is tethered,
    /// so tethers set by another client show up without any extra step.
    /// </summary>
    public class LoxTetherController : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _character;
        private Rigidbody _rigidbody;

        private LineRenderer _line;

        /// <summary>
        /// Inward acceleration in meters per second squared, applied every physics step while the
        /// lox is past the rope length.
        /// </summary>
        private const float PullStrength = 28f;
        /// <summary>
        /// Extra meters allowed beyond the length before the position itself is moved toward the
        /// rope circle.
        /// </summary>
        private const float HardLimitBuffer = 1.5f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _rigidbody = GetComponent<Rigidbody>();

            CreateLine();
        }

        private void FixedUpdate()
        {
            if (_nview == null || !_nview.IsValid())
            {
                HideLine();
                return;
            }

            if (_character != null && _character.IsDead())
            {
                HideLine();
                return;
            }

            if (!LoxTether.TryGetTetherData(_nview, out Vector3 anchor, out float length))
            {
                HideLine();
                return;
            }

            // The rope is drawn on every client, so non-owners see it even though they do not move
            // the lox.
            UpdateLine(anchor);

            // Physics should only run on the owner to avoid jitter in multiplayer.
            if (!_nview.IsOwner())
                return;

            EnforceLimit(anchor, length);
        }

        /// <summary>
        /// Checks only horizontal distance from the anchor. Inside the length nothing happens. Past
        /// it, outward horizontal velocity is removed and an inward pull is added, and vertical
        /// velocity is left alone so jumping and falling are unaffected.
        /// </summary>
        private void EnforceLimit(Vector3 anchor, float length)
        {
            Vector3 pos = transform.position;
            Vector3 offset = pos - anchor;
            offset.y = 0f;

            float dist = offset.magnitude;

            if (dist <= length)
                return;

            Vector3 outwardNormal = offset.normalized;

            // Stop velocity that is pushing away from the anchor.
            if (_rigidbody != null)
            {
                Vector3 velocity = _rigidbody.velocity;
                Vector3 horizontalVelocity = new Vector3(velocity.x, 0f, velocity.z);

                // Only the outward part is removed. Example: with velocity (3, 0, 0) and an
                // outward direction (1, 0, 0), the outward speed is 3 and the horizontal velocity
                // becomes zero. Sideways movement along the rope circle is kept.
                float outwardSpeed = Vector3.Dot(horizontalVelocity, outwardNormal);

                if (outwardSpeed > 0f)
                {
                    horizontalVelocity -= outwardNormal * outwardSpeed;

                    _rigidbody.velocity = new Vector3(
                        horizontalVelocity.x,
                        velocity.y,
                        horizontalVelocity.z);
                }

                _rigidbody.AddForce(-outwardNormal * PullStrength, ForceMode.Acceleration);
            }

            // Soft correction so obstacles/weird movement cannot stretch the rope too far.
            if (dist > length + HardLimitBuffer)
            {
                // Example: anchor at the origin, lox at (17, y, 0), length 14. Since 17 is past
                // 15.5, the target is (14, y, 0). With a fixed step of 0.02 the factor is 0.16, so
                // x moves to 16.52 this step.
                Vector3 corrected = anchor + outwardNormal * length;
                corrected.y = pos.y;

                transform.position = Vector3.Lerp(
                    pos,
                    corrected,
                    Time.fixedDeltaTime * 8f);
            }
        }

        private void CreateLine()
        {
            if (_line != null)
                return;

            _line = gameObject.AddComponent<LineRenderer>();
            // Sixteen points match the loop count in UpdateLine. The line starts disabled so an
            // untethered lox shows no rope.
            _line.positionCount = 16;
            _line.useWorldSpace = true;
            _line.enabled = false;

            _line.startWidth = 0.035f;
            _line.endWidth = 0.028f;
            _line.numCapVertices = 2;
            _line.numCornerVertices = 2;

            // If the shader is not found, the line keeps its default material.
            Shader shader = Shader.Find("Sprites/Default");

            if (shader != null)
            {
                _line.material = new Material(shader);
            }

            Color ropeColor = new Color(0.34f, 0.22f, 0.11f, 0.95f);
            _line.startColor = ropeColor;
            _line.endColor = ropeColor;
        }

        private void UpdateLine(Vector3 anchor)
        {
            if (_line == null)
                return;

            _line.enabled = true;

            // The rope runs from just above the anchor to a point 1.25 meters up and 0.25 meters
            // in front of the lox. Both ends are recomputed every physics step.
            Vector3 start = anchor + Vector3.up * 0.18f;
            Vector3 end = transform.position + Vector3.up * 1.25f + transform.forward * 0.25f;

            int segments = 16;
            _line.positionCount = segments;

            float span = Vector3.Distance(start, end);
            // Sag grows with span and is clamped to between 0.15 and 0.75 meters. Example: a 5
            // meter span gives 0.4, while a 10 meter span gives 0.8 and is clamped to 0.75.
            float sag = Mathf.Clamp(span * 0.08f, 0.15f, 0.75f);

            for (int i = 0; i < segments; i++)
            {
                // With 16 points, t runs from 0 to 1 in steps of 1/15. The sine is 0 at both ends,
                // so the ends stay fixed, and the deepest points are near the middle.
                float t = i / (float)(segments - 1);

                Vector3 point = Vector3.Lerp(start, end, t);

                // Fake rope slack with parabolic sag.
                point.y -= Mathf.Sin(t * Mathf.PI) * sag;

                _line.SetPosition(i, point);
            }
        }

        private void HideLine()
        {
            if (_line != null)
                _line.enabled = false;
        }
    }

    [HarmonyPatch(typeof(Tameable), "UseItem")]
    public static class LoxTetherUsePatch
    {
        /// <summary>
        /// Handles only the rope item, and any other item gets the original UseItem. For the rope
        /// the original is always skipped: non-players, other creatures, untamed loxes and invalid
        /// objects get a result of false, and a valid use toggles the tether and reports true.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!LoxTether.IsTetherItem(item))
                return true;

            Player player = user as Player;

            if (player == null)
            {
                __result = false;
                return false;
            }

            if (!LoxTether.IsLox(__instance))
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_tether_only_lox"));
                __result = false;
                return false;
            }

            if (!__instance.IsTamed())
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_lox_must_be_tamed"));
                __result = false;
                return false;
            }

            ZNetView nview = __instance.GetComponent<ZNetView>();

            if (nview == null || !nview.IsValid())
            {
                __result = false;
                return false;
            }

            if (LoxTether.IsTethered(nview))
            {
                LoxTether.SetUntethered(nview);

                player.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_lox_untethered"));

                __result = true;
                return false;
            }

            // The anchor is where the player stands at the moment of use. A later rope use on the
            // same lox removes the tether rather than moving the anchor.
            Vector3 anchor = player.transform.position;
            LoxTether.SetTethered(nview, anchor, LoxTether.DefaultLength);

            player.Message(
                MessageHud.MessageType.Center,
                LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_lox_tethered"));

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), "Awake")]
    public static class LoxTetherRestorePatch
    {
        /// <summary>
        /// The tether lives in the ZDO, but the controller is a runtime component, so it is added
        /// to every lox when it loads; it idles until the ZDO says the lox is tethered, which
        /// another player's rope may write later.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            if (!LoxTether.IsLox(__instance))
                return;

            ZNetView nview = __instance.GetComponent<ZNetView>();

            if (nview == null || !nview.IsValid())
                return;

            LoxTether.EnsureController(__instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    public static class LoxTetherHoverPatch
    {
        /// <summary>
        /// Adds a second hover line only while the ZDO flag is set, so it disappears as soon as the
        /// lox is untethered.
        /// </summary>
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (!LoxTether.IsLox(__instance))
                return;

            ZNetView nview = __instance.GetComponent<ZNetView>();

            if (nview == null || !nview.IsValid())
                return;

            if (!LoxTether.IsTethered(nview))
                return;

            __result += "\n" + LocalizationManager.Instance.TryTranslate("$loxsaddle_hover_tethered");
        }
    }

    [HarmonyPatch(
    typeof(Humanoid),
    "UseItem",
    new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
    public static class LoxHumanoidUseItemPatch
    {
        // Returning false skips the vanilla item use. Treats are blocked with a message, since
        // they are meant to be used on a lox, and the flute is routed to LoxFlute.Use. Every other
        // item, and any non-player user, gets the normal behavior.
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            if (__instance == null || item == null)
            {
                return true;
            }

            Player player = __instance as Player;

            if (player == null)
                return true;

            if (IsLoxTreat(item))
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_treat_only_lox"));

                return false;
            }

            if (LoxFlute.IsFlute(item))
            {
                LoxFlute.Use(player, item);
                return false;
            }
            return true;
        }

        // A treat is matched by exact drop prefab name. An item with no prefab is never a treat.
        private static bool IsLoxTreat(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null)
                return false;

            string name = item.m_dropPrefab.name;

            return name == "LoxEnergyTreat"
                || name == "LoxHealingTreat";
        }
    }
}
