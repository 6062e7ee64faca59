/*
 * Stateless decision rules for a companion's dungeon run. They cover crossing a door, matching
 * names, ranking and choosing loot, rating awake enemies, checking readiness to enter, costing a
 * path, picking an action after a reload, mapping stop reasons to campaign blocks, and deciding
 * whether a stop may be retried. Each method reads only its arguments and the constants here or in
 * DungeonApproachRules. Callers supply the sensed facts and act on the returned verdict, priority
 * or flag.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class DungeonRules
    {
        public const int MaximumCrossAttempts = 3;
        public const float StaminaRestSeconds = 90;
        /// <summary>
        /// Serves both as the minimum time after a transit before crossing again and as the minimum
        /// unreachable time before PathCost refuses.
        /// </summary>
        public const float NavWarmupSeconds = 6;
        public const float NavCloseMeters = 1.5f;
        public const int NavFailuresToRefuse = 3;
        public const float StaminaGateMeters = 12;
        public const float RestMargin = 0.2f;
        public const float WalkMinimumY = -1000;
        public const float WalkMaximumY = 10000;
        public const float WalkMaximumXZ = 15000;

        /// <summary>
        /// Checks run first-match in a fixed order, so the earliest failing fact names the reason.
        /// The order is: invalid facts, executor, transit in progress, side, door, target, boss
        /// lock, attempt cap, warm-up, danger. Reordering them changes which reason callers see.
        /// </summary>
        public static DungeonCrossVerdict EvaluateCross(in DungeonCrossFacts f)
        {
            // A NaN in any measured fact, or a negative wait or attempt count, is refused outright
            // rather than letting later comparisons silently pass or fail.
            if (float.IsNaN(f.FlatDistance) || float.IsNaN(f.HeightDifference) ||
                float.IsNaN(f.SecondsSinceTransit) || float.IsNaN(f.WaitedSeconds) ||
                f.WaitedSeconds < 0 || f.Attempts < 0)
                return new DungeonCrossVerdict(
                    DungeonCrossOutcome.Refused, DungeonCrossReason.InvalidFacts);
            if (!f.Executor)
                return new DungeonCrossVerdict(
                    DungeonCrossOutcome.Refused, DungeonCrossReason.NotExecutor);
            if (f.TransitInProgress)
                return new DungeonCrossVerdict(DungeonCrossOutcome.Wait, DungeonCrossReason.InProgress);
            // Entering is valid only from outside and exiting only from inside; None is always
            // wrong.
            if (f.Direction == DungeonCrossDirection.None
                || (f.Direction == DungeonCrossDirection.Enter && f.InInterior)
                || (f.Direction == DungeonCrossDirection.Exit && !f.InInterior))
                return new DungeonCrossVerdict(DungeonCrossOutcome.Refused, DungeonCrossReason.WrongSide);
            if (!f.DoorResolved)
                return new DungeonCrossVerdict(DungeonCrossOutcome.Refused, DungeonCrossReason.NoDoor);
            if (!f.TargetKnown)
                return new DungeonCrossVerdict(DungeonCrossOutcome.Refused, DungeonCrossReason.NoTarget);
            if (f.BossLock)
                return new DungeonCrossVerdict(DungeonCrossOutcome.Refused, DungeonCrossReason.BossLock);
            // After three attempts, the fourth is refused.
            if (f.Attempts >= MaximumCrossAttempts)
                return new DungeonCrossVerdict(DungeonCrossOutcome.Refused, DungeonCrossReason.Attempts);
            if (f.SecondsSinceTransit < NavWarmupSeconds)
                return new DungeonCrossVerdict(DungeonCrossOutcome.Wait, DungeonCrossReason.Interval);
            // Danger only defers entering; an exit goes on past this check.
            if (f.Danger && f.Direction == DungeonCrossDirection.Enter)
                return new DungeonCrossVerdict(DungeonCrossOutcome.Deferred, DungeonCrossReason.Danger);
            // Keeps walking when the flat gap is over 1.6 m or the height gap is over 2.5 m either
            // way; a flat 1.2 with height -3 still walks.
            if (f.FlatDistance > DungeonApproachRules.StandArrive
                || Math.Abs(f.HeightDifference) > DungeonApproachRules.StandBelowMeters)
                return new DungeonCrossVerdict(DungeonCrossOutcome.Walk, DungeonCrossReason.None);
            // At the door, crossing waits for the area to be ready and is refused once the wait
            // passes 10 seconds.
            if (f.AreaReady)
                return new DungeonCrossVerdict(DungeonCrossOutcome.Cross, DungeonCrossReason.None);
            if (f.WaitedSeconds > 10)
                return new DungeonCrossVerdict(
                    DungeonCrossOutcome.Refused, DungeonCrossReason.AreaNotReady);
            return new DungeonCrossVerdict(DungeonCrossOutcome.Wait, DungeonCrossReason.AreaNotReady);
        }

        /// <summary>
        /// Matches on ordinal equality, or when detail is subject followed only by digits. So "abc"
        /// matches "abc" and "abc12" but not "abc_1", "abcd" or "ab". Null or empty on either side
        /// never matches.
        /// </summary>
        public static bool NameMatches(string subject, string detail)
        {
            if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(detail))
                return false;
            if (string.Equals(subject, detail, StringComparison.Ordinal))
                return true;
            if (detail.Length <= subject.Length
                || !detail.StartsWith(subject, StringComparison.Ordinal))
                return false;
            for (int i = subject.Length; i < detail.Length; i++)
            {
                char c = detail[i];
                if (c < '0' || c > '9')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Tries the main name first, then each alias in order; a null alias list counts as no
        /// aliases.
        /// </summary>
        public static bool NameMatchesAny(string subject, IReadOnlyList<string> aliases, string detail)
        {
            if (NameMatches(subject, detail))
                return true;
            if (aliases == null)
                return false;
            for (int i = 0; i < aliases.Count; i++)
                if (NameMatches(aliases[i], detail))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns 0 for unwanted loot and otherwise a code by kind. The codes are: 1 for the main
        /// item on the ground; 2 for a pickable yielding it or listed as a source; 3 for a listed
        /// container or a main-item mine; 4 for any container the spec allows; 5 or 6 for extras.
        /// Extras get 6 when their rank is 4 or more, and mined extras always get 6. A null spec,
        /// or untakeable or already handled loot, gives 0.
        /// </summary>
        public static int LootPriority(
            DungeonSpec spec, in SensedLoot loot, int containersOpened, bool extrasRoom = true)
        {
            if (spec == null || !loot.Takeable || loot.Handled)
                return 0;
            int rank;
            switch (loot.Kind)
            {
                case DungeonLootKind.Ground:
                    if (string.Equals(loot.Prefab, spec.Item, StringComparison.Ordinal))
                        return 1;
                    // With extrasRoom false, rank is forced to -1, so extras score 0 and only the
                    // main item counts.
                    rank = extrasRoom ? DungeonProfiles.ExtraRank(spec, loot.Prefab) : -1;
                    if (rank < 0)
                        return 0;
                    return rank >= 4 ? 6 : 5;
                case DungeonLootKind.Pickable:
                    if (string.Equals(loot.Yield, spec.Item, StringComparison.Ordinal)
                        || DungeonLootSources.Has(spec.Sources.Pickables, loot.Prefab))
                        return 2;
                    rank = extrasRoom ? DungeonProfiles.ExtraRank(spec, loot.Yield) : -1;
                    if (rank < 0)
                        return 0;
                    return rank >= 4 ? 6 : 5;
                case DungeonLootKind.Container:
                    // Once containersOpened reaches the spec's cap, no container scores, even a
                    // listed one.
                    if (containersOpened >= spec.MaxContainers)
                        return 0;
                    if (DungeonLootSources.Has(spec.Sources.Containers, loot.Prefab))
                        return 3;
                    return spec.Sources.AnyContainer ? 4 : 0;
                case DungeonLootKind.Mine:
                    if (string.Equals(loot.Yield, spec.Item, StringComparison.Ordinal))
                        return 3;
                    return extrasRoom && DungeonProfiles.ExtraRank(spec, loot.Yield) >= 0 ? 6 : 0;
            }
            return 0;
        }

        /// <summary>
        /// Names the extra item to take: the prefab for ground loot and the yield for pickables and
        /// mines. Returns empty for containers, a null spec, the main item itself, or anything
        /// ExtraRank rates below 0.
        /// </summary>
        public static string TakeItem(DungeonSpec spec, in SensedLoot loot)
        {
            if (spec == null || loot.Kind == DungeonLootKind.Container)
                return "";
            string item = loot.Kind == DungeonLootKind.Ground ? loot.Prefab : loot.Yield;
            if (string.IsNullOrEmpty(item) || string.Equals(item, spec.Item, StringComparison.Ordinal)
                || DungeonProfiles.ExtraRank(spec, item) < 0)
                return "";
            return item;
        }

        /// <summary>
        /// Only awake or engaged enemies form the group. The one with the fewest hits to kill (NaN
        /// or non-positive counts read as 99) sets the base and is reported through index. Each
        /// extra member divides further: a lowest of 4 with three in the group gives 4 / 2 = 2. At
        /// riskCeiling 0 the cut-offs are flee below 1.6 and avoid below 3, so 2 means Avoid. At
        /// ceiling 3 they drop to 0.7 and 1.5, so 2 means None.
        /// </summary>
        public static DungeonThreat Assess(
            IReadOnlyList<SensedEnemy> enemies, int riskCeiling,
            out float effectiveHits, out int index)
        {
            // Callers get infinity and -1 when no enemy counts, including when every listed enemy
            // is asleep.
            effectiveHits = float.PositiveInfinity;
            index = -1;
            if (enemies == null || enemies.Count == 0)
                return DungeonThreat.None;
            int groupSize = 0;
            float lowest = float.PositiveInfinity;
            for (int i = 0; i < enemies.Count; i++)
            {
                SensedEnemy e = enemies[i];
                if (!e.Awake && !e.Engaged)
                    continue;
                groupSize++;
                float hits = float.IsNaN(e.HitsToKill) || e.HitsToKill <= 0 ? 99f : e.HitsToKill;
                if (hits < lowest)
                {
                    lowest = hits;
                    index = i;
                }
            }
            if (groupSize == 0)
                return DungeonThreat.None;
            effectiveHits = lowest / (1 + 0.5f * (groupSize - 1));
            // Clamped to 0..3, so the ceiling can lower flee by at most 0.9 and avoid by at most
            // 1.5.
            int ceiling = Math.Max(0, Math.Min(3, riskCeiling));
            float fleeBelow = 1.6f - 0.3f * ceiling;
            float avoidBelow = 3f - 0.5f * ceiling;
            if (effectiveHits < fleeBelow)
                return DungeonThreat.Flee;
            if (effectiveHits < avoidBelow)
                return DungeonThreat.Avoid;
            return DungeonThreat.None;
        }

        /// <summary>
        /// Checks rights, health, weight, free slots and stamina in that order, and the first
        /// failure sets stop. TiredOnly singles out the case where only the stamina check fails.
        /// </summary>
        public static bool CanEnter(DungeonSpec spec, DungeonObservation obs, out DungeonStop stop)
        {
            stop = DungeonStop.None;
            if (obs.NoRight)
            {
                stop = DungeonStop.NoRight;
                return false;
            }
            if (obs.Health < spec.EnterHealth)
            {
                stop = DungeonStop.LowHealth;
                return false;
            }
            if (obs.Weight > spec.MaximumWeight)
            {
                stop = DungeonStop.Overweight;
                return false;
            }
            if (obs.FreeSlots < spec.MinimumFreeSlots)
            {
                stop = DungeonStop.NoCapacity;
                return false;
            }
            if (obs.Stamina < spec.EnterStamina)
            {
                stop = DungeonStop.LowHealth;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only when every other CanEnter check passes and stamina alone is below
        /// EnterStamina.
        /// </summary>
        public static bool TiredOnly(DungeonSpec spec, DungeonObservation obs)
        {
            return !obs.NoRight && obs.Health >= spec.EnterHealth && obs.Weight <= spec.MaximumWeight
                && obs.FreeSlots >= spec.MinimumFreeSlots && obs.Stamina < spec.EnterStamina;
        }

        /// <summary>
        /// A found route with a valid length costs that length. Without one, the result is -1 only
        /// inside an interior with navigation ready, after at least 3 unreachable results over at
        /// least 6 s, and when the target is more than 1.5 m away. Otherwise the straight distance
        /// times 1.5 is returned, so 10 m straight costs 15.
        /// </summary>
        public static float PathCost(bool navReady, bool routeFound, float routeLength,
            float straight, bool interior, float unreachableSeconds, int unreachableCount)
        {
            if (routeFound && !float.IsNaN(routeLength) && routeLength >= 0)
                return routeLength;
            if (navReady && interior
                && unreachableCount >= NavFailuresToRefuse
                && unreachableSeconds >= NavWarmupSeconds
                && straight > NavCloseMeters)
                return -1;
            return straight * NavCloseMeters;
        }

        /// <summary>
        /// Adds 0.2 to enter stamina and caps the result at 1, so 0.5 gives 0.7 and 0.9 gives 1.
        /// </summary>
        public static float RestTarget(DungeonSpec spec)
        {
            return Math.Min(1f, spec.EnterStamina + RestMargin);
        }

        /// <summary>
        /// Maps the saved stage and side after a reload to an action; a stage without a case falls
        /// back to Abort.
        /// </summary>
        public static DungeonReloadAction DecideReload(DungeonStage stage, bool inInterior,
            float health, float resumeHealth, bool retreatLatched)
        {
            switch (stage)
            {
                case DungeonStage.Idle:
                case DungeonStage.Done:
                case DungeonStage.Aborted:
                    return DungeonReloadAction.Abort;
                case DungeonStage.Approach:
                    return inInterior ? DungeonReloadAction.Retreat : DungeonReloadAction.Resume;
                case DungeonStage.ReturnHome:
                case DungeonStage.Recover:
                    return inInterior ? DungeonReloadAction.Retreat : DungeonReloadAction.Resume;
                case DungeonStage.Crossing:
                case DungeonStage.ExitCrossing:
                    return DungeonReloadAction.Resume;
                case DungeonStage.Retreat:
                    return inInterior ? DungeonReloadAction.Resume : DungeonReloadAction.Home;
                case DungeonStage.Explore:
                case DungeonStage.Loot:
                    if (!inInterior)
                        return DungeonReloadAction.Home;
                    // The negated comparison also sends a NaN health or NaN resume threshold to
                    // Retreat, not just a health below it.
                    if (retreatLatched || !(health >= resumeHealth))
                        return DungeonReloadAction.Retreat;
                    return DungeonReloadAction.Resume;
            }
            return DungeonReloadAction.Abort;
        }

        /// <summary>
        /// Several stops share one campaign block, and any stop without a case becomes Other.
        /// </summary>
        public static CampaignBlock BlockOf(DungeonStop stop)
        {
            switch (stop)
            {
                case DungeonStop.None:
                case DungeonStop.Completed:
                case DungeonStop.Swept:
                    return CampaignBlock.None;
                case DungeonStop.NoEntrance:
                    return CampaignBlock.NoKnownLocation;
                case DungeonStop.EntranceUnreachable:
                case DungeonStop.PathBlocked:
                case DungeonStop.Stuck:
                case DungeonStop.ExitBlocked:
                    return CampaignBlock.NeedHelp;
                case DungeonStop.DoorRefused:
                    return CampaignBlock.ExecutorRefused;
                case DungeonStop.LowHealth:
                case DungeonStop.RepeatedDamage:
                    return CampaignBlock.NotReady;
                case DungeonStop.Overweight:
                case DungeonStop.NoCapacity:
                    return CampaignBlock.MissingMaterial;
                case DungeonStop.TimeBudget:
                    return CampaignBlock.BudgetTime;
                case DungeonStop.DistanceBudget:
                    return CampaignBlock.TooFar;
                case DungeonStop.RiskBudget:
                    return CampaignBlock.BudgetRisk;
                case DungeonStop.Explored:
                    return CampaignBlock.NoKnownLocation;
                case DungeonStop.Dead:
                    return CampaignBlock.Dead;
                case DungeonStop.Cancelled:
                case DungeonStop.Interrupted:
                    return CampaignBlock.ExecutorBusy;
                case DungeonStop.Reload:
                    return CampaignBlock.Reload;
                case DungeonStop.Danger:
                    return CampaignBlock.Unsafe;
                case DungeonStop.Night:
                    return CampaignBlock.Night;
                case DungeonStop.Weather:
                    return CampaignBlock.Weather;
                case DungeonStop.Unverified:
                    return CampaignBlock.Unverified;
                case DungeonStop.NoRight:
                    return CampaignBlock.PermissionOff;
                case DungeonStop.InvalidSpec:
                    return CampaignBlock.ExecutorRefused;
                case DungeonStop.LockedDoor:
                    return CampaignBlock.MissingTool;
                case DungeonStop.NoProgress:
                    return CampaignBlock.NoProgress;
                default:
                    return CampaignBlock.Other;
            }
        }

        /// <summary>
        /// Rejects NaN, infinities, x or z beyond ±15000, and y outside -1000..10000.
        /// </summary>
        public static bool WalkTargetFinite(float x, float y, float z)
        {
            return !float.IsNaN(x) && !float.IsInfinity(x)
                && !float.IsNaN(y) && !float.IsInfinity(y)
                && !float.IsNaN(z) && !float.IsInfinity(z)
                && Math.Abs(x) <= WalkMaximumXZ && Math.Abs(z) <= WalkMaximumXZ
                && y >= WalkMinimumY && y <= WalkMaximumY;
        }

        /// <summary>
        /// True for a spot more than 1.5 m away flat and more than 1.2 m above or below.
        /// </summary>
        public static bool ExitSpotOffLevel(float flat, float above)
        {
            return !float.IsNaN(flat) && !float.IsNaN(above) && !float.IsInfinity(above)
                && flat > NavCloseMeters && Math.Abs(above) > 1.2f;
        }

        /// <summary>
        /// Only the listed stops may be retried; every other stop, including Dead, Completed and
        /// the entrance and path failures, is final.
        /// </summary>
        public static bool Retryable(DungeonStop stop)
        {
            switch (stop)
            {
                case DungeonStop.DoorRefused:
                case DungeonStop.LowHealth:
                case DungeonStop.RepeatedDamage:
                case DungeonStop.Overweight:
                case DungeonStop.NoCapacity:
                case DungeonStop.TimeBudget:
                case DungeonStop.RiskBudget:
                case DungeonStop.Reload:
                case DungeonStop.Danger:
                case DungeonStop.Night:
                case DungeonStop.Weather:
                case DungeonStop.Unverified:
                case DungeonStop.Interrupted:
                    return true;
            }
            return false;
        }
    }
}
