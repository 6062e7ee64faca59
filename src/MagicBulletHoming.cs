using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The homing shot (MagicBullets): added to a projectile the companion launched at its target,
    /// it turns the projectile's own velocity toward the led aim point each physics step, by at
    /// most the turn rate the rules allow. It pauses while the line to the target is blocked and
    /// removes itself for good once the rules say stop (switch off, target gone, out of reach in
    /// the time left, or outside the cone).
    /// </summary>
    internal sealed class MagicBulletHoming : MonoBehaviour
    {
        private static readonly FieldInfo Velocity = AccessTools.Field(typeof(Projectile), "m_vel");

        private CompanionHumanoid shooter;
        private Character target;
        private Projectile projectile;
        private float startedAt;

        internal void Begin(CompanionHumanoid shooter, Character target, Projectile projectile)
        {
            this.shooter = shooter;
            this.target = target;
            this.projectile = projectile;
            startedAt = Time.time;
        }

        private void FixedUpdate()
        {
            if (projectile == null || Velocity == null) { Destroy(this); return; }
            Vector3 velocity = (Vector3)Velocity.GetValue(projectile);
            Vector3 position = projectile.transform.position;
            bool qualifies = target != null && !target.IsDead() && shooter != null;
            Vector3 point = qualifies ? CompanionHumanoid.AimAssistPoint(target) : position;
            float speed = velocity.magnitude;
            AimVector aim = AimAssistRules.HomingAimPoint(CompanionAimAssist.V(position), CompanionAimAssist.V(point),
                CompanionAimAssist.V(qualifies ? target.GetVelocity() : Vector3.zero), speed, Mathf.Max(0f, projectile.m_gravity));
            AimVector desired = aim - CompanionAimAssist.V(position);
            float life = projectile.m_ttl > 0f ? projectile.m_ttl - (Time.time - startedAt) : 0f;
            // The line counts as clear when nothing is hit before the target, or the first hit is the target.
            bool lineClear = false;
            if (qualifies)
            {
                lineClear = !Physics.Linecast(position, point, out RaycastHit hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    || (hit.collider != null && hit.collider.GetComponentInParent<Character>() == target);
            }
            HomingVerdict verdict = AimAssistRules.Decide(AimAssistPolicy.MagicBullets, qualifies, speed, desired.Magnitude, life,
                AimVector.AngleDegrees(CompanionAimAssist.V(velocity), desired), lineClear);
            if (verdict == HomingVerdict.Stop) { Destroy(this); return; }
            if (verdict == HomingVerdict.Pause) return;
            AimVector steered = AimAssistRules.Steer(CompanionAimAssist.V(velocity), desired,
                AimAssistRules.MaxTurnRadians(Time.fixedDeltaTime));
            Vector3 next = CompanionAimAssist.U(steered);
            Velocity.SetValue(projectile, next);
            if (next.sqrMagnitude > 1e-6f) projectile.transform.rotation = Quaternion.LookRotation(next);
        }
    }
}
