/*
 * Answers height, water and blocked questions at x/z points from the live game world, and
 * remembers every answer in this instance's own maps under a grid key. TryHeight is the base
 * sample. IsWater and IsBlocked each call it first and answer false when no height is known.
 * Failed height samples are cached as NaN, so a point that was unloaded on its first sample stays
 * unknown for as long as this instance lives. The collider buffer is static and shared by all
 * instances.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System.Collections.Generic;
using UnityEngine;


namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The read-only ground the flight-plan builder samples, from the native terrain
    /// calls (`ZoneSystem.GetGroundHeight`, `Floating.GetLiquidLevel` and a physics
    /// overlap). Samples use packed `long` grid keys and nothing iterates a `Dictionary`,
    /// so the plan never depends on iteration order; one builder instance memoises
    /// within one plan so repeated samples stay cheap.
    /// </summary>
    internal sealed class NativeWayGround : IFieldShelterGround
    {
        /// <summary>
        /// Only colliders on these layers can block a point; trigger colliders are excluded
        /// separately in the overlap query.
        /// </summary>
        private static readonly int SolidMask =
            LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
        /// <summary>
        /// Refilled by every overlap query, and at most 12 hits are seen per query.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[12];

        private readonly System.Collections.Generic.Dictionary<long, float> heights =
            new System.Collections.Generic.Dictionary<long, float>();
        private readonly System.Collections.Generic.Dictionary<long, bool> water =
            new System.Collections.Generic.Dictionary<long, bool>();
        private readonly System.Collections.Generic.Dictionary<long, bool> blocked =
            new System.Collections.Generic.Dictionary<long, bool>();

        /// <summary>
        /// Quantises to 0.05 m cells: x=1.26, z=-0.5 give 25 and -10. The uint cast zero-extends z,
        /// so a negative z cannot spill into x's high 32 bits. Points within about 2.5 cm of each
        /// other share a key and its cached answers.
        /// </summary>
        private static long Key(float x, float z)
        {
            return ((long)Mathf.RoundToInt(x * 20f) << 32)
                ^ (uint)Mathf.RoundToInt(z * 20f);
        }

        /// <inheritdoc />
        public bool TryHeight(float x, float z, out float height)
        {
            var key = Key(x, z);
            // A cached NaN is a remembered failure, so the point is not sampled again.
            if (heights.TryGetValue(key, out height))
            {
                return !float.IsNaN(height);
            }

            var position = new Vector3(x, 0f, z);
            height = float.NaN;
            // A height is accepted only when the zone is loaded, the engine returns a height and
            // that height is finite.
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(position)
                && ZoneSystem.instance.GetGroundHeight(position, out var found)
                && BuildingPlan.Finite(found))
            {
                height = found;
            }

            // Failures are stored too, so later calls and the other two queries reuse them.
            heights[key] = height;
            return !float.IsNaN(height);
        }

        /// <inheritdoc />
        public bool IsWater(float x, float z)
        {
            var key = Key(x, z);
            if (water.TryGetValue(key, out var known))
            {
                return known;
            }

            // Water counts when the liquid surface is above a point 5 cm under the ground. For
            // example, ground 30.00 and liquid 29.97 gives 29.97 > 29.95, so the point is water.
            // With no known height the point is not water.
            var value = TryHeight(x, z, out var ground)
                && Floating.GetLiquidLevel(new Vector3(x, ground, z), 0f, LiquidType.All) > ground - 0.05f;
            water[key] = value;
            return value;
        }

        /// <inheritdoc />
        public bool IsBlocked(float x, float z)
        {
            var key = Key(x, z);
            if (blocked.TryGetValue(key, out var known))
            {
                return known;
            }

            var value = false;
            if (TryHeight(x, z, out var ground))
            {
                // A 0.7 m sphere centred 1.1 m above the ground reaches from about 0.4 m to 1.8 m
                // up, so bumps lower than that are not counted.
                var count = Physics.OverlapSphereNonAlloc(
                    new Vector3(x, ground + 1.1f, z), 0.7f, Buffer, SolidMask,
                    QueryTriggerInteraction.Ignore);
                for (var index = 0; index < count && !value; index++)
                {
                    // Colliders with a Character in their parent chain are skipped, so creatures
                    // and players never mark a point as blocked.
                    if (Buffer[index] != null
                        && Buffer[index].GetComponentInParent<Character>() == null)
                    {
                        value = true;
                    }
                }
            }

            // A point with no known height is cached as not blocked.
            blocked[key] = value;
            return value;
        }
    }
}
