/*
 * Decides whether a companion may swing at a target while indoors. It measures the free width to
 * either side with raycasts and looks for players or companions in front of the body. The stroke
 * is allowed without checks outside interiors, with dungeon safety off, or with no target.
 * Otherwise it needs a ready owner, an attack of the chosen kind and a sane scan radius, and the
 * corridor rules make the final call from the measured clearance. A refusal from those rules also
 * writes a localized status line onto the body. The collider buffer is shared static state, and
 * each used slot is cleared after reading.
 */
using System;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Refuses an attack stroke in a dungeon corridor when the arc has no room or a
    /// teammate stands in it.
    /// </summary>
    internal static class DungeonCorridorCombat
    {
        internal static bool Allow(CompanionHumanoid body, Character target, bool secondary)
        {
            if (!DungeonSafetySettings.Enabled || !Character.InInterior(body.transform.position)
                || target == null)
            {
                return true;
            }
            if (!DungeonSafetyRuntime.OwnerReady(body))
            {
                return false;
            }
            ItemDrop.ItemData weapon = body.GetCurrentWeapon();
            // secondary picks the weapon's secondary attack instead of the primary one. A missing
            // weapon, shared data or attack refuses the stroke.
            Attack attack = secondary ? weapon?.m_shared?.m_secondaryAttack
                : weapon?.m_shared?.m_attack;
            if (attack == null)
            {
                return false;
            }
            Vector3 direction = target.transform.position - body.transform.position;
            direction.y = 0f;
            // A target on the body's own spot in the ground plane gives no usable direction, so
            // the stroke is refused.
            if (direction.sqrMagnitude < 0.001f)
            {
                return false;
            }
            direction.Normalize();
            // Probes start at the attack height, but never below half a metre, so a low attack
            // still measures walls above the floor.
            Vector3 origin = body.transform.position
                + Vector3.up * Mathf.Max(0.5f, attack.m_attackHeight);
            // Crossing up with the flat direction gives the horizontal perpendicular, and the two
            // raycasts look along it both ways.
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            float reach = Mathf.Max(0.1f, attack.m_attackRange);
            // Clearance starts at the probe length and keeps the nearer hit. With no wall on
            // either side it stays 4 m; a wall 1.2 m to the left and none to the right gives 1.2.
            float clearance = SideProbeMeters;
            if (Physics.Raycast(origin, side, out RaycastHit leftHit, SideProbeMeters, SolidMask,
                QueryTriggerInteraction.Ignore))
            {
                clearance = Mathf.Min(clearance, leftHit.distance);
            }
            if (Physics.Raycast(origin, -side, out RaycastHit rightHit, SideProbeMeters, SolidMask,
                QueryTriggerInteraction.Ignore))
            {
                clearance = Mathf.Min(clearance, rightHit.distance);
            }
            // A player or companion inside the weapon's arc blocks the stroke.
            bool teammateNearby = false;
            // Example: range 2 and ray width 0.5 give a scan radius of 2 + 0.5 + 0.75 = 3.25 m. A
            // radius that is not finite, not positive or above 32 m refuses the stroke.
            float zone = reach + attack.m_attackRayWidth + TeammateRadiusMeters;
            if (float.IsNaN(zone) || float.IsInfinity(zone) || zone <= 0f || zone > 32f)
            {
                return false;
            }
            int nearby = Physics.OverlapSphereNonAlloc(body.transform.position, zone,
                Nearby, BodyMask, QueryTriggerInteraction.Ignore);
            // A full buffer may hide a teammate: refuse the stroke instead.
            bool attackingBuffer = nearby < Nearby.Length;
            for (int index = 0; index < nearby; index++)
            {
                Collider hit = Nearby[index];
                // Clearing each slot after reading keeps the static buffer from holding colliders
                // between calls.
                Nearby[index] = null;
                // A character may return several colliders; each extra match only sets the same
                // flag again.
                Character teammate = hit != null ? hit.GetComponentInParent<Character>() : null;
                if (teammate == null || teammate == body || teammate == target
                    || teammate.IsDead() || !(teammate is Player || teammate is CompanionHumanoid))
                {
                    continue;
                }
                Vector3 to = teammate.transform.position - body.transform.position;
                // Bodies more than 2 m above or below, or farther than the scan radius, are
                // ignored.
                if (Mathf.Abs(to.y) > BodyBandMeters
                    || to.magnitude > reach + attack.m_attackRayWidth + TeammateRadiusMeters)
                {
                    continue;
                }
                // Height is dropped before the angle test, so only the bearing on the ground plane
                // counts.
                to.y = 0f;
                // The half-angle is half the weapon's attack angle, with a floor of 15 degrees. A
                // 90-degree swing blocks teammates within 45 degrees of the target line, and a
                // 20-degree swing blocks those within 15.
                if (Vector3.Angle(direction, to) <= Mathf.Max(15f, attack.m_attackAngle * 0.5f))
                {
                    teammateNearby = true;
                }
            }
            // The corridor rules see the swing angle, ray width, reach, the narrower side
            // clearance and the teammate flag.
            bool allowed = attackingBuffer
                && global::LivingCompanion.Core.DungeonRiskCorridorRules.CanAttack(attack.m_attackAngle,
                attack.m_attackRayWidth, reach, clearance, teammateNearby);
            if (!allowed)
            {
                body.Status = CompanionLocalization.Text("dungeon_safety_corridor",
                    "Нет безопасного замаха в узком проходе",
                    "No clear attack arc in this corridor");
            }
            return allowed;
        }

        private const float SideProbeMeters = 4f;
        private const float TeammateRadiusMeters = 0.75f;
        private const float BodyBandMeters = 2f;

        private static readonly int SolidMask = LayerMask.GetMask(
            "Default", "static_solid", "piece", "terrain");
        private static readonly int BodyMask = LayerMask.GetMask(
            "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        private static readonly Collider[] Nearby = new Collider[128];
    }
}
