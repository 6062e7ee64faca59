using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // A dungeon door is a pair of teleports: one under the sky whose target
    // point sits inside the dungeon, and one inside whose target point leads
    // back out.
    internal static class DungeonDoors
    {
        // Past this distance between a door and its partner's target point
        // the pair is not a pair.
        internal const float PairMeters = 7f;

        // A teleport inside the dungeon whose target point is outside.
        internal static bool IsInner(Teleport door)
        {
            // Both checks are needed: the C# null test catches a true null, and Unity's bool
            // conversion catches a teleport that has been destroyed.
            return door != null && door
                && door.m_targetPoint != null && door.m_targetPoint
                && Character.InInterior(door.transform.position)
                && !Character.InInterior(door.m_targetPoint.transform.position);
        }

        // A teleport outside whose target point is inside the dungeon.
        internal static bool IsOutside(Teleport door)
        {
            return door != null && door
                && door.m_targetPoint != null && door.m_targetPoint
                && !Character.InInterior(door.transform.position)
                && Character.InInterior(door.m_targetPoint.transform.position);
        }

        // The room an outside door leads into, when they are a pair.
        internal static Teleport InnerOf(Teleport outside)
        {
            if (!IsOutside(outside)) { return null; }
            Teleport inner = outside.m_targetPoint;
            // IsInner also makes sure inner.m_targetPoint exists before the distance reads it.
            // With a target 5 m from the outside door they pair; at 8 m they do not.
            bool pair = IsInner(inner)
                     && Vector3.Distance(inner.m_targetPoint.transform.position,
                                         outside.transform.position) <= PairMeters;
            return pair ? inner : null;
        }

        // ...and the other way.
        internal static Teleport OutsideOf(Teleport inner)
        {
            if (!IsInner(inner)) { return null; }
            Teleport outside = inner.m_targetPoint;
            bool pair = IsOutside(outside)
                     && Vector3.Distance(outside.m_targetPoint.transform.position,
                                         inner.transform.position) <= PairMeters;
            return pair ? outside : null;
        }

        // The door of the wanted kind nearest to `near`, found in a sphere
        // around `center`.  `inner` selects which kind of door is wanted.
        internal static Teleport Nearest(Vector3 center, Vector3 near, float radius,
                                         float minimum, Collider[] buffer, bool inner,
                                         out string note)
        {
            var round = new Round(center, near, buffer, inner);
            DungeonDoorSearch.Search(ref round, radius, minimum, out note);
            return round.Best;
        }

        private struct Round : IDoorRound
        {
            private readonly Vector3 center;
            private readonly Vector3 near;
            private readonly Collider[] buffer;
            private readonly bool inner;
            internal Teleport Best;

            internal Round(Vector3 center, Vector3 near, Collider[] buffer, bool inner)
            {
                this.center = center;
                this.near = near;
                this.buffer = buffer;
                this.inner = inner;
                Best = null;
            }

            public int Capacity { get { return buffer.Length; } }

            public int Ask(float radius)
            {
                return Physics.OverlapSphereNonAlloc(center, radius, buffer,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            }

            public bool Pick(int count)
            {
                // Cleared on every call, so a retry with another radius cannot keep a door from an
                // earlier round.
                Best = null;
                float nearest = float.MaxValue;
                for (int j = 0; j < count; j++)
                {
                    Collider hit = buffer[j];
                    // The shared buffer keeps no colliders from this round.
                    buffer[j] = null;
                    // The collider may sit on a child of the teleport's object.
                    Teleport door = hit == null ? null : hit.GetComponentInParent<Teleport>();
                    bool good = inner ? IsInner(door) : IsOutside(door);
                    if (!good) { continue; }
                    float distance = Vector3.Distance(door.transform.position, near);
                    // Strict comparison keeps the first door found when distances tie.
                    if (distance >= nearest) { continue; }
                    nearest = distance;
                    Best = door;
                }
                return Best != null;
            }
        }
    }
}
