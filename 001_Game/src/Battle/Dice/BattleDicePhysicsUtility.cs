/*
 * Derives the up direction from Physics.gravity and flattens vectors onto the plane perpendicular
 * to it, for throwing and for reading the top face.
 */
using UnityEngine;

namespace Game.Battle.Dice
{
    public static class BattleDicePhysicsUtility
    {
        private const float MinimumGravitySqrMagnitude = 0.0001f;

        public static Vector3 GetUpDirection()
        {
            Vector3 gravity = Physics.gravity;

            // Near-zero gravity, of length 0.01 or less, falls back to world up.
            if (gravity.sqrMagnitude <= MinimumGravitySqrMagnitude)
            {
                return Vector3.up;
            }

            return -gravity.normalized;
        }

        public static Vector3 ProjectOnGroundPlane(Vector3 direction)
        {
            return Vector3.ProjectOnPlane(direction, GetUpDirection());
        }
    }
}
