/*
 * Aims hunting shots, reports boss-fight and readiness state to outside callers, runs the station
 * and chest-sort errands, and widens threat estimates for armor wear. Both errands turn a
 * component's Drive answer into either Go toward a destination or StopMoving, and they clear the
 * shared navigation fields (pathFailures, retryDelay, moving, recoveryActive,
 * navigationFailureReported) when a drive ends or the sorter asks for it. Threat estimates pass
 * through WithArmorWear, which always hands its result to NoteArmorCondition, and that writes a
 * journal entry only when the armor picture changes.
 */
using System;
using System.Linq;

using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // An autonomous companion: its own body, legs, and brain.
    // The player issues orders or chats; the companion moves, fights,
    // and gathers wood for itself.
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Starts from the companion's position and swaps in the attack's origin joint on the
        /// visual when one is named and found. It then moves out by the attack height, range and
        /// offset along the companion's own up, forward and right axes. With height 1.5, range 0.5
        /// and offset 0, the origin is the joint plus 1.5 up and 0.5 forward.
        /// </summary>
        private Vector3 HuntArrowOrigin(Attack attack)
        {
            Vector3 origin = transform.position;
            if (!string.IsNullOrEmpty(attack.m_attackOriginJoint))
            {
                GameObject visual = body.GetVisual();
                Transform joint = visual != null ? Utils.FindChild(visual.transform, attack.m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst) : null;
                if (joint != null)
                {
                    origin = joint.position;
                }
            }
            return origin + transform.up * attack.m_attackHeight + transform.forward * attack.m_attackRange + transform.right * attack.m_attackOffset;
        }

        /// <summary>
        /// Returns an unnormalized direction. Without attack data it aims from the companion's
        /// position, and if flight data or the ballistic solve fails it aims straight from the
        /// arrow origin to the prey's centre.
        /// </summary>
        private Vector3 HuntAimDirection(Character prey, ItemDrop.ItemData weapon, float distance)
        {
            Vector3 target = prey.GetCenterPoint();
            Attack shot = weapon?.m_shared?.m_attack;
            if (shot == null)
            {
                return target - transform.position;
            }
            Vector3 origin = HuntArrowOrigin(shot);
            Vector3 straight = target - origin;
            // A bow not yet drawn is treated as at least 85% drawn, so the flight speed used for
            // the solve never drops below that draw.
            float draw = Mathf.Max(0.85f, body.GetAttackDrawPercentage());
            if (!TryArrowFlight(weapon, draw, out float flightSpeed, out float flightGravity, out float flightDrag))
            {
                return straight;
            }
            Vector3 preyVelocity = prey.GetVelocity();
            // Only the prey's horizontal velocity goes into the lead calculation, so vertical
            // motion is ignored.
            if (!HuntBallistics.TryAim(
                origin.x, origin.y, origin.z,
                target.x, target.y, target.z,
                preyVelocity.x, preyVelocity.z,
                flightSpeed, flightGravity, flightDrag,
                out float aimX, out float aimY, out float aimZ, out _, out _))
            {
                return straight;
            }
            return new Vector3(aimX, aimY, aimZ);
        }

        internal void HuntBossLook(Vector3 direction)
        {
            // A vector no longer than 0.01 leaves the facing unchanged rather than turning toward
            // a zero direction.
            if (direction.sqrMagnitude > 0.0001f)
            {
                LookTowards(direction);
            }
        }

        internal bool HuntBossDefending => defenseThreat != null || enemy != null || evading;

        // Summons, escorts, the dead, and a late boss's summoned adds do not count as enemies of their own.
        internal int HuntBossObservedEnemies
        {
            get
            {
                // A late profile applies only when a boss fight is named and that boss has a late
                // profile, so added enemies are discounted only in those fights.
                string boss = HuntBossStatus.FightBoss(body);
                bool lateProfile = boss.Length > 0 && BossLateProfiles.For(boss) != null;
                int escorts = 0;
                int gone = 0;
                int adds = 0;
                // Each seen entry lands in at most one bucket: the first matching branch wins. A
                // null entry counts as gone, and a dead escort counts as gone rather than as an
                // escort.
                foreach (Character seen in visibleEnemies)
                {
                    if (seen != null && BossSummons.IsSummon(seen.IsBoss(), seen.GetFaction() == Character.Faction.Boss))
                    {
                        escorts++;
                    }
                    else if (seen != null && HuntBossEscort != null && !seen.IsDead() && HuntBossEscort(seen))
                    {
                        escorts++;
                    }
                    else if (seen == null || seen.IsDead())
                    {
                        gone++;
                    }
                    else if (lateProfile && !seen.IsBoss() && BossLateDirector.IsSummonedAdd(boss, Utils.GetPrefabName(seen.gameObject)))
                    {
                        adds++;
                    }
                }
                // The buckets are subtracted from the observed total and floored at zero. With 5
                // observed, one summon and one dead entry, the result is 3.
                return Mathf.Max(0, observedEnemies - escorts - gone - adds);
            }
        }

        internal bool HuntBossUnsafeEnvironment => needs.UnsafeEnvironment;

        internal void ReadinessStop()
        {
            StopMoving();
            // StopMoving alone does not clear the moving flag, so it is cleared here as well.
            moving = false;
        }

        internal bool ReadinessDefending => defenseThreat != null || enemy != null || evading;

        internal bool ReadinessUnsafeGround => needs.UnsafeEnvironment;

        private bool TryStationErrand(float dt)
        {
            // The smelt chain takes precedence: when it drives, the companion stands still and the
            // errand counts as handled even if no station builder exists.
            CompanionStationBuilder station = GetComponent<CompanionStationBuilder>();
            CompanionSmeltChain smeltChain = GetComponent<CompanionSmeltChain>();
            if (smeltChain != null && smeltChain.Drive(out string chainText))
            {
                body.Status = chainText;
                StopMoving();
                return true;
            }
            if (station == null)
            {
                return false;
            }
            // The station is told it is engaged when real threats are present, a defense threat or
            // enemy is set, or an attack landed within the last 6 seconds.
            bool engaged = realThreats > 0 || defenseThreat != null || enemy != null || Time.time - recentAttackTime < 6f;
            if (!station.Drive(dt, engaged, out bool drive, out Vector3 destination, out float stopDistance, out string text))
            {
                // Navigation state is reset only once, on the frame the station stops driving, and
                // not on every idle frame after that.
                if (stationWasDriving)
                {
                    stationWasDriving = false;
                    pathFailures = 0;
                    retryDelay = 0.0f;
                    moving = recoveryActive = navigationFailureReported = false;
                }
                return false;
            }
            stationWasDriving = true;
            // An empty status text leaves the previous status showing.
            if (text.Length > 0)
            {
                body.Status = text;
            }
            if (drive)
            {
                // The 3 m check is passed so Go can tell a long walk from a short step near the
                // destination.
                Go(dt, destination, stopDistance, true, null, Vector3.Distance(transform.position, destination) > 3f, GaitGoal.Task);
            }
            else
            {
                StopMoving();
            }
            return true;
        }

        private bool TryChestSort(float dt, SurvivalNeeds needs)
        {
            CompanionChestSort sort = GetComponent<CompanionChestSort>();
            if (sort == null)
            {
                return false;
            }
            bool atHome = false;
            if (m_nview.GetZDO().GetBool("lc_has_home", false))
            {
                // Home comes from the network object's stored vector, and only when the has-home
                // flag is set. Being at home means being within 12 m of it.
                atHome = Vector3.Distance(transform.position, m_nview.GetZDO().GetVec3("lc_home", transform.position)) <= 12f;
            }
            // A standing order may use its own work site, but an ordinary errand still stays near home.
            bool atAssignedPost = atHome && (body.Mode == CompanionMode.Stay || body.Mode == CompanionMode.Guard);
            bool sorted = sort.Drive(dt, needs, atAssignedPost, out Vector3 destination, out float stopDistance, out string text, out bool move);
            // The reset request is taken before the sorted check, so a sorter that has just
            // stopped still clears navigation state.
            if (sort.TakeNavigationReset())
            {
                pathFailures = 0;
                retryDelay = 0f;
                moving = recoveryActive = navigationFailureReported = false;
            }
            if (!sorted)
            {
                return false;
            }
            // Unlike the station errand, the sorter's text always replaces the status, even when
            // it is empty.
            body.Status = text;
            if (move)
            {
                Go(dt, destination, stopDistance, true, null, Vector3.Distance(transform.position, destination) > 3f, GaitGoal.Task);
            }
            else
            {
                StopMoving();
            }
            return true;
        }

        private ThreatEstimate WithArmorWear(ThreatEstimate estimate, Character threat)
        {
            // An invalid estimate asks for the armor state at zero expected damage.
            ArmorCondition condition = body.ArmorStateFor(estimate.Valid ? estimate.High : 0f);
            ThreatEstimate best = estimate;
            // The estimate is widened only when it is valid, some armor piece is at risk, the
            // threat's weapon hit can be read, and a raw physical hit can be computed from it.
            if (estimate.Valid && condition.AtRisk > 0 && TryReadWeaponHit(
                threat,
                out float damageScale,
                out float weaponReach,
                out int hits) && CombatThreatEstimator.TryRawHit(
                    damageScale,
                    weaponReach,
                    hits,
                    out float rawPhysical))
            {
                float armor = body.GetBodyArmor();
                // The loss is the armor the worst break would remove. If the body has 40 armor and
                // the loss is 12, the estimator compares 40 with 28, and the result never drops
                // below 0.
                float lost = condition.Armor - condition.ArmorAfterWorstBreak;
                best = CombatThreatEstimator.WithArmorRisk(
                    estimate,
                    rawPhysical,
                    armor,
                    Math.Max(0f, armor - lost));
            }
            NoteArmorCondition(condition, threat, estimate, best);
            return best;
        }

        private void NoteArmorCondition(
            ArmorCondition condition,
            Character threat,
            ThreatEstimate estimate,
            ThreatEstimate widened)
        {
            // Armor is taken to one decimal place (12.34 gives 123) and folded with the piece
            // counts, so a journal entry is written only when this signature changes.
            int signature = ((((int)(condition.Armor * 10f) * 31 +
                condition.Intact) * 31 +
                condition.Broken) * 31 + condition.AtRisk);
            if (signature == lastArmorSignature)
            {
                return;
            }
            lastArmorSignature = signature;
            this.Journal(
                "armor",
                "assess " + threat.m_name +
                (widened.High > estimate.High ? "; estimate high " +
                    F1(estimate.High) + " -> " + F1(widened.High) +
                    " (next hit can break armor)" : "") + "; " +
                condition.Describe());
        }

        /// <summary>
        /// Created on first use and cached for later calls.
        /// </summary>
        private AutoWorkSupply SupplyStep => autoSupplyStep ??= new AutoWorkSupply(body);

        // Language is resolved at each use site so a mid-session switch takes effect.
        private static string AutoText(string key, string ru, string en) =>
            CompanionLocalization.Text(key, ru, en);

        /// <summary>
        /// Ignores the key and the Russian text and always returns the English text.
        /// </summary>
        private static string AutoEn(string key, string ru, string en) => en;
    }
}
