using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Door passage with orderly queuing. Two companions who meet in a doorway hold in a queue
    /// by rank instead of jostling at the threshold, and the lower UID goes first.
    ///
    /// The hold is bounded: after <see cref="MaxHoldSeconds"/> of waiting it times out, so a
    /// doorway that never frees up does not hold a companion forever.
    /// </summary>
    public static class DoorwayQueueRules
    {
        /// <summary>How far off the door a held companion stands while it waits.</summary>
        public const float HoldDistance = 1.8f;

        /// <summary>Beyond this distance from the door no queueing applies.</summary>
        public const float QueueRange = 4.5f;

        /// <summary>The longest a companion holds before the wait times out.</summary>
        public const float MaxHoldSeconds = 4f;

        public static DoorwayAction Decide(in DoorwayFacts f)
        {
            // A NaN distance or hold time, or anything past 4.5 m, never queues.
            if (Single.IsNaN(f.DistanceToDoor) || Single.IsNaN(f.SecondsHeld)
                || f.DistanceToDoor > QueueRange)
                return DoorwayAction.Go;

            // Any one of these is enough to hold; with none of them the companion walks on
            // whatever its hold time.
            bool blocked = f.CommanderInDoorway || f.OthersInDoorway > 0 || f.LowerRankApproaching > 0;
            if (!blocked)
                return DoorwayAction.Go;

            // At exactly 4 s the hold has already timed out. SecondsHeld and its reset belong to
            // the caller.
            return f.SecondsHeld < MaxHoldSeconds ? DoorwayAction.Hold : DoorwayAction.TimedOut;
        }
    }

    /// <summary>
    /// Standing at a door the commander went through but the companion cannot follow through.
    /// </summary>
    public static class DoorWaitRules
    {
        /// <summary>How far from the door a waiting companion stands.</summary>
        public const float WaitDistance = 2.5f;
        /// <summary>How often a refused door is retried.</summary>
        public const float RetrySeconds = 6f;
        /// <summary>Past this the companion stops trying, stays where it is, and says so.</summary>
        public const float GiveUpSeconds = 45f;

        public static DoorWaitAction Decide(in DoorWaitFacts f)
        {
            if (!f.CommanderBeyond)
                return DoorWaitAction.None;
            // An unset verdict and an already open door both leave nothing to do at the door.
            if (f.Verdict == default(DoorVerdict) || f.Verdict == DoorVerdict.AlreadyOpen)
                return DoorWaitAction.None;
            // Open is checked before the give-up time, so a door that opens is still taken after
            // 45 s.
            if (f.Verdict == DoorVerdict.Open)
                return DoorWaitAction.OpenIt;
            // Past 45 s the answer is Refuse for Wait and for refusal verdicts alike.
            if (f.SecondsWaited >= GiveUpSeconds)
                return DoorWaitAction.Refuse;
            if (f.Verdict == DoorVerdict.Wait)
                return DoorWaitAction.Wait;
            if (DoorPassRules.IsRefusal(f.Verdict))
                return f.SecondsSinceRetry >= RetrySeconds ? DoorWaitAction.Retry : DoorWaitAction.Wait;
            return DoorWaitAction.None;
        }

        /// <summary>Where to stand: no farther than <see cref="WaitDistance"/>, no nearer than
        /// 1.2 m, and not backing off from where the companion already is.</summary>
        public static float StandDistance(float currentDistance)
        {
            if (Single.IsNaN(currentDistance))
                return WaitDistance;
            // Examples: 0.8 m gives 1.2, 2.0 m stays 2.0, and 5 m gives 2.5.
            return Math.Max(1.2f, Math.Min(WaitDistance, currentDistance));
        }
    }


    /// <summary>
    /// Whether a companion walking with its commander holds to his pace. The match applies
    /// only at short range and only ever slows the companion down to his gait.
    /// </summary>
    public static class GaitMatchRules
    {
        /// <summary>Top of the commander's sneaking speed band.</summary>
        public const float SneakSpeedMax = 2.4f;

        /// <summary>The commander counts as walking below 60% of his jog speed.</summary>
        public const float WalkFraction = 0.6f;

        /// <summary>Beyond this the satellite holds its own gait.</summary>
        public const float MatchRange = 7f;

        /// <summary>The walk cap enters at or under 3.4 m and, once on, keeps at or under 3.9 m.</summary>
        public const float WalkCapEnter = 3.4f;
        public const float WalkCapExit = 3.9f;
        /// <summary>A walking commander measured faster than this multiple of the walk speed no
        /// longer caps the companion.</summary>
        public const float WalkSpeedSlack = 1.1f;

        /// <summary>The commander's gait for the match, from his speed and whether he is
        /// crouching. Jog is the safe reading of an unusable speed.</summary>
        public static MovementGait CommanderGait(float speed, bool crouching, float jogSpeed)
        {
            // This is checked before crouching, so an unusable speed reads as Jog even while
            // crouched.
            if (float.IsNaN(speed) || float.IsInfinity(speed)) return MovementGait.Jog;
            if (crouching) return MovementGait.Sneak;
            // Under 0.3 m/s reads as Walk whatever the jog speed.
            if (speed < 0.3f) return MovementGait.Walk;
            float jog = jogSpeed > 0.5f ? jogSpeed : 4f; // fallback jog speed
            // With a jog speed of 4, walking is anything below 2.4 m/s.
            if (speed < jog * WalkFraction) return MovementGait.Walk;
            return MovementGaitPolicy.CommanderRuns(speed, jog) ? MovementGait.Run : MovementGait.Jog;
        }

        public static MovementGait FollowCap(
            MovementGait wanted,
            MovementGait commander,
            float commanderSpeed,
            float walkSpeed,
            bool commanderMoving,
            float commanderDistance,
            ref bool capped)
        {
            // A NaN input also clears the caller's cap latch.
            if (Single.IsNaN(commanderDistance) || Single.IsNaN(commanderSpeed))
            {
                capped = false;
                return wanted;
            }
            if (commander == MovementGait.Sneak)
            {
                // A sneaking commander within range takes the companion down to a sneak.
                capped = false;
                // Gaits compare by enum order, with slower ones lower. Beyond 7 m, or when the
                // wanted gait is already at or below Sneak, the wanted gait stands.
                if (!(commanderDistance <= MatchRange) || wanted <= MovementGait.Sneak)
                    return wanted;
                return MovementGait.Sneak;
            }
            // A walking commander takes a walking companion with him, but only while he moves
            // at a real walking speed.
            if (commander != MovementGait.Walk || !commanderMoving
                || !(walkSpeed > 0.5f) || commanderSpeed > walkSpeed * WalkSpeedSlack)
            {
                capped = false;
                return wanted;
            }
            // capped is a latch the caller keeps between ticks: it comes on at 3.4 m and holds
            // until past 3.9 m, so the cap doesn't flicker at the edge.
            capped = commanderDistance <= (capped ? WalkCapExit : WalkCapEnter);
            if (!capped || wanted <= MovementGait.Walk)
                return wanted;
            return MovementGait.Walk;
        }


        /// <summary>The companion follows the commander's gait down, unless it is more than
        /// <see cref="MatchRange"/> away from him. A stopped commander is only matched while he
        /// sneaks.</summary>
        public static MovementGait Match(
            MovementGait wanted,
            MovementGait commander,
            bool commanderMoving,
            float commanderDistance)
        {
            // A stopped commander who isn't sneaking is never matched.
            if (!commanderMoving && commander != MovementGait.Sneak)
                return wanted;
            if (Single.IsNaN(commanderDistance) || commanderDistance > MatchRange)
                return wanted;
            // The match only ever lowers the wanted gait, never raises it.
            return wanted > commander ? commander : wanted;
        }
    }

    /// <summary>
    /// Whether a companion crouches. It always crouches with a sneaking commander and always
    /// close to a sleeper. Farther from a sleeper it crouches only when told to.
    /// </summary>
    public static class SneakRules
    {
        /// <summary>Up to this distance from a sleeper a companion that was told sneaks.</summary>
        public const float SleeperRange = 22f;

        /// <summary>Within this distance from a sleeper every companion sneaks.</summary>
        public const float SleeperHardRange = 9f;

        /// <summary>told: the companion has been asked to keep quiet.</summary>
        public static bool ShouldSneak(bool told, bool commanderSneaking, float sleeperDistance)
        {
            // A sneaking commander wins even when the sleeper distance is NaN.
            if (commanderSneaking) return true;
            if (Single.IsNaN(sleeperDistance)) return false;
            // Inside 9 m the companion sneaks even when it wasn't told to.
            if (sleeperDistance <= SleeperHardRange) return true;
            return told && sleeperDistance <= SleeperRange;
        }
    }
}
