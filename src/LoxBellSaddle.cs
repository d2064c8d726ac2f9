/*
 * Shared rules for the bell saddle: recognising the item and a Lox, reading the bell flag from a
 * Lox's ZDO, and deciding which creatures are repelled and which Lox are shielded. A Lox is
 * recognised only by a name that begins with "Lox". The flag is stored under ZdoKey in network
 * data, so it persists with the creature. A protected Lox is either a tamed leader with the flag
 * or a tamed Lox within AuraRadius of one, and the damage, targeting and enemy patches combine
 * IsProtectedLox with IsRepelledEnemy.
 */
using Jotunn.Managers;
using UnityEngine;

namespace LoxSaddleBags
{
    public static class LoxBellSaddle
    {
        public const string PrefabName = "LoxBellSaddle";
        public const string ZdoKey = "LoxBellSaddle";

        /// <summary>
        /// At 30 units this is smaller than the 38-unit herd radius. A follower 35 units from its
        /// only leader is therefore herded but not protected.
        /// </summary>
        public const float AuraRadius = 30f;

        public static bool IsBellSaddle(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return false;

            return item.m_dropPrefab.name == PrefabName;
        }

        public static bool IsLox(Component component)
        {
            if (component == null) return false;

            Character character = component.GetComponent<Character>();

            if (character == null) return false;

            return character.name.StartsWith("Lox");
        }

        public static bool HasBellSaddle(Tameable tameable)
        {
            if (tameable == null) return false;

            ZNetView nview = tameable.GetComponent<ZNetView>();

            if (nview == null || !nview.IsValid()) return false;

            // A key that was never set reads as false, so a Lox that was never given the bell is
            // not a leader.
            return nview.GetZDO().GetBool(ZdoKey);
        }

        public static bool HasBellSaddle(Character character)
        {
            if (character == null) return false;

            return HasBellSaddle(character.GetComponent<Tameable>());
        }

        public static bool IsRepelledEnemy(Character character)
        {
            if (character == null) return false;

            // The clone suffix is stripped and the name lower-cased before substring matching. For
            // example, "Tick(Clone)" becomes "tick", and any name containing one of these words
            // matches.
            string name = character.name
                .Replace("(Clone)", "")
                .ToLowerInvariant();

            // Odstraszane przez dzwoneczek:
            // - wszystkie Seekery
            // - Deathsquito
            // - Tick
            // - Gjall
            return name.Contains("deathsquito")
                || name.Contains("seeker")
                || name.Contains("tick")
                || name.Contains("gjall");
        }

        public static bool IsProtectedLox(Character character)
        {
            if (character == null) return false;
            if (!character.name.StartsWith("Lox")) return false;

            Tameable tameable = character.GetComponent<Tameable>();

            if (tameable == null || !tameable.IsTamed())
            {
                return false;
            }

            // Ten konkretny Lox jest leaderem i ma dzwoneczek
            if (HasBellSaddle(tameable))
            {
                return true;
            }

            // Ten konkretny Lox jest follower, ale musi być obok co najmniej jednego Lox-a z dzwoneczkiem
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == character) continue;
                if (!other.name.StartsWith("Lox")) continue;

                Tameable otherTameable = other.GetComponent<Tameable>();

                if (otherTameable == null || !otherTameable.IsTamed())
                {
                    continue;
                }

                if (!HasBellSaddle(otherTameable))
                {
                    continue;
                }

                float distance = Vector3.Distance(
                    character.transform.position,
                    other.transform.position
                );

                if (distance <= AuraRadius)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
