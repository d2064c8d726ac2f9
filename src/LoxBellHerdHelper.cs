/*
 * Tells whether a tamed Lox without a bell saddle is within 38 units of any tamed Lox that has
 * one, which makes it count as herded. It scans every loaded Character on each call, so its cost
 * grows with the number of characters.
 */
using UnityEngine;

namespace LoxSaddleBags
{
    public static class LoxBellHerdHelper
    {
        private const float HerdRadius = 38f;

        public static bool IsFollowingHerd(Tameable tameable)
        {
            if (tameable == null || !tameable.IsTamed())
            {
                return false;
            }

            Character lox = tameable.GetComponent<Character>();

            if (lox == null || !lox.name.StartsWith("Lox"))
            {
                return false;
            }

            // Z dzwoneczkiem Lox sam jest leaderem, nie jest following herd.
            if (LoxBellSaddle.HasBellSaddle(tameable))
            {
                return false;
            }

            // Returns on the first leader found in range; HerdRadius equals the controller's
            // FollowRadius of 38.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == lox) continue;
                if (!character.name.StartsWith("Lox")) continue;

                Tameable otherTameable = character.GetComponent<Tameable>();

                if (otherTameable == null || !otherTameable.IsTamed())
                {
                    continue;
                }

                if (!LoxBellSaddle.HasBellSaddle(otherTameable))
                {
                    continue;
                }

                float distance = Vector3.Distance(
                    lox.transform.position,
                    character.transform.position
                );

                if (distance <= HerdRadius)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
