using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The water layer's own constants and verdicts.
/// </summary>
public static class MovementWaterRules
{
    /// <summary>
    /// Depth (m) at or below which the ground counts as dry.
    /// </summary>
    public const float DryDepth = 0.05f;

    public const float EscapeFraction = 0.25f;

    /// <summary>
    /// Stamina fraction kept in reserve on top of the swim's cost.
    /// </summary>
    public const float ReserveFraction = 0.30f;

    /// <summary>
    /// Swim-time headroom over the nominal estimate.
    /// </summary>
    public const float TimeMargin = 1.3f;

    /// <summary>
    /// The longest swim (m) the companion will attempt.
    /// </summary>
    public const float MaxSwimMeters = 40f;

    /// <summary>
    /// The highest stamina fraction a crossing may require or wait for; release
    /// is never set at full capacity.
    /// </summary>
    public const float MaxReleaseFraction = 0.98f;

    /// <summary>
    /// Release at the required stamina plus this fraction of capacity (capped at
    /// MaxReleaseFraction).
    /// </summary>
    public const float ReleaseMarginFraction = 0.05f;

    /// <summary>
    /// The swim-speed floor the eligibility and executor share.
    /// </summary>
    public const float MinSwimSpeed = 0.5f;

    public const float MinSwimRun = 0.5f;

    /// <summary>
    /// The largest drop (m) between consecutive bank samples, so a lip is climbed,
    /// not vaulted; beyond this the ground is rejected.
    /// </summary>
    public const float ClimbLipMax = 0.6f;

    /// <summary>
    /// A sampled bank past this height above the water surface is land, not a lip
    /// to climb.
    /// </summary>
    public const float BankMaxAboveWater = 0.6f;

    /// <summary>
    /// The default weight of the distance to the goal when choosing a bank.
    /// </summary>
    public const float GoalWeight = 0.6f;

    public static bool Finite(float v)
    {
        return !float.IsNaN(v) && !float.IsInfinity(v);
    }

    /// <summary>
    /// The swim threshold: depth beyond this is Swim. A non-finite swimDepth
    /// falls back to 1.6 so a bad sample never makes the companion wade somewhere
    /// it could not.
    /// </summary>
    public static float SwimThreshold(float swimDepth)
    {
        // Swimming starts 0.4 m short of swimDepth, floored at 0. Example: a swimDepth of 2.0
        // gives 1.6. A swimDepth at or below 0.4 makes every non-dry depth Swim.
        return Finite(swimDepth) ? Math.Max(0f, swimDepth - 0.4f) : 1.6f;
    }

    /// <summary>
    /// Depth class (dry/wade/swim); a non-finite depth is Swim.
    /// </summary>
    public static WaterClass Classify(float depth, float swimDepth)
    {
        // Checked first because NaN fails both comparisons below and would otherwise land in Wade.
        if (!Finite(depth))
        {
            return WaterClass.Swim;
        }
        if (depth <= DryDepth)
        {
            return WaterClass.Dry;
        }
        return depth > SwimThreshold(swimDepth) ? WaterClass.Swim : WaterClass.Wade;
    }

    /// <summary>
    /// A wade or dry sample is NOT subject to the stamina refusal: the refusal
    /// waits for the swim, not the moment the companion steps into the water.
    /// </summary>
    public static bool WadeAlwaysFine(float depth, float swimDepth)
    {
        return Classify(depth, swimDepth) != WaterClass.Swim;
    }

    /// <summary>
    /// The full crossing decision (pure).
    /// </summary>
    public static WaterCrossDecision Decide(in WaterCrossInput i)
    {
        WaterCrossDecision d = new WaterCrossDecision();
        // Validity is checked before NoWater and TooFar, so a bad input never reads as no water. A
        // negative SwimSpeed passes here, and the Max with MinSwimSpeed below floors it.
        if (!Finite(i.SwimMeters) || !Finite(i.SwimSpeed) || !Finite(i.Stamina)
            || !Finite(i.MaxStamina) || !Finite(i.SwimDrainPerSecond)
            || i.MaxStamina <= 0f || i.Stamina < 0f || i.SwimDrainPerSecond < 0f || i.SwimMeters < 0f)
        {
            d.Verdict = WaterCrossVerdict.NotFinite;
            return d;
        }
        // Under half a metre of water is no crossing at all.
        if (i.SwimMeters < 0.5f)
        {
            d.Verdict = WaterCrossVerdict.NoWater;
            return d;
        }
        if (i.SwimMeters > MaxSwimMeters)
        {
            d.Verdict = WaterCrossVerdict.TooFar;
            return d;
        }
        // Example: 20 m at 1 m/s is 20 s, and times 1.3 is 26 s. At a drain of 2 per second with
        // 100 max, required is 52 + 30 = 82 and release is min(98, 87) = 87. With 85 stamina the
        // verdict is Eligible; with 70 it is Wait.
        d.SwimSeconds = i.SwimMeters / Math.Max(MinSwimSpeed, i.SwimSpeed) * TimeMargin;
        d.RequiredStamina = d.SwimSeconds * i.SwimDrainPerSecond + ReserveFraction * i.MaxStamina;
        // A cost too high for any stamina to cover is TooFar, not a waiting state.
        if (d.RequiredStamina > MaxReleaseFraction * i.MaxStamina)
        {
            d.Verdict = WaterCrossVerdict.TooFar;
            return d;
        }
        // Required is at most 0.98 of capacity here, so release is never below required and a
        // finished wait always meets the crossing's cost.
        d.ReleaseStamina = Math.Min(
            MaxReleaseFraction * i.MaxStamina,
            d.RequiredStamina + ReleaseMarginFraction * i.MaxStamina);
        // Eligibility tests the required mark. The higher release mark only ends a wait.
        d.Verdict = i.Stamina >= d.RequiredStamina ? WaterCrossVerdict.Swim : WaterCrossVerdict.WaitForStamina;
        return d;
    }

    /// <summary>
    /// Whether a wait is over: stamina has reached its release mark.
    /// </summary>
    public static bool WaitComplete(float stamina, float releaseStamina)
    {
        // A non-finite value never completes the wait.
        return Finite(stamina) && Finite(releaseStamina) && stamina >= releaseStamina;
    }

    /// <summary>
    /// Bank climbability: ground[0] is the nearest sample and must lie between
    /// the water level and BankMaxAboveWater above it; each later sample may not
    /// drop more than ClimbLipMax below the one before.
    /// </summary>
    public static bool BankClimbable(float[] ground, int count, float waterLevel)
    {
        // At least two samples are needed because the lip test compares neighbours. A count past
        // the array's length is refused rather than indexed.
        if (ground == null || count < 2 || count > ground.Length || !Finite(waterLevel))
        {
            return false;
        }
        for (int i = 0; i < count; i++)
        {
            if (!Finite(ground[i]))
            {
                return false;
            }
        }
        // A negative value means the nearest sample lies under the water surface.
        float d0 = ground[0] - waterLevel;
        // Past BankMaxAboveWater the nearest sample is shore, not a lip.
        if (d0 < 0f || d0 > BankMaxAboveWater)
        {
            return false;
        }
        for (int i = 1; i < count; i++)
        {
            // Only drops are limited, so a rise of any height passes. Example: 1.0 then 0.3 is a
            // 0.7 m drop and fails.
            if (ground[i - 1] - ground[i] > ClimbLipMax)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Cover choice: among climbable, reachable candidates with finite,
    /// non-negative distances, minimise swim distance plus goalWeight times goal
    /// distance. -1 when no candidate qualifies.
    /// </summary>
    public static int ChooseBank(BankCandidate[] candidates, int count, float goalWeight = GoalWeight)
    {
        if (candidates == null)
        {
            return -1;
        }
        int best = -1;
        float bestTotal = float.MaxValue;
        // A NaN, infinite or negative weight falls back to GoalWeight.
        float w = Finite(goalWeight) && goalWeight >= 0f ? goalWeight : GoalWeight;
        for (int i = 0; i < count && i < candidates.Length; i++)
        {
            BankCandidate c = candidates[i];
            if (!c.Climbable || !c.Reachable)
            {
                continue;
            }
            if (!Finite(c.SwimDistance) || !Finite(c.GoalDistance) || c.SwimDistance < 0f || c.GoalDistance < 0f)
            {
                continue;
            }
            float total = c.SwimDistance + w * c.GoalDistance;
            // A total within 1e-4 of the best keeps the earlier index, so ties go to the lower
            // index. A count of zero or less leaves -1.
            if (total < bestTotal - 1e-4f)
            {
                bestTotal = total;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Whether the swim TO the bank fits the stamina budget.
    /// </summary>
    public static bool BankWithinStamina(float swimDistance, float swimSpeed, float stamina, float drainPerSecond)
    {
        if (!Finite(swimDistance) || !Finite(swimSpeed) || !Finite(stamina) || !Finite(drainPerSecond)
            || swimDistance < 0f)
        {
            return false;
        }
        // Only the swim's own cost is tested here, with no reserve on top, unlike
        // BankKeepsReserve.
        float seconds = swimDistance / Math.Max(MinSwimSpeed, swimSpeed) * TimeMargin;
        return seconds * drainPerSecond <= stamina;
    }

    /// <summary>
    /// Whether the swim to the bank leaves at least ReserveFraction of stamina,
    /// so the companion arrives capable of the next stage.
    /// </summary>
    public static bool BankKeepsReserve(float swimDistance, float swimSpeed, float stamina, float maxStamina, float drainPerSecond)
    {
        if (!Finite(swimDistance) || !Finite(swimSpeed) || !Finite(stamina)
            || !Finite(maxStamina) || !Finite(drainPerSecond)
            || swimDistance < 0f || maxStamina <= 0f || drainPerSecond < 0f)
        {
            return false;
        }
        float seconds = swimDistance / Math.Max(MinSwimSpeed, swimSpeed) * TimeMargin;
        // Example: 10 m at 2 m/s is 5 s, and times 1.3 is 6.5 s. At a drain of 4 that costs 26,
        // leaving 34 of 60, which clears the 30 reserve of a 100 max.
        return stamina - seconds * drainPerSecond >= ReserveFraction * maxStamina;
    }

    public struct BankCandidate
    {
        public float SwimDistance;
        public float GoalDistance;
        public bool Climbable;
        public bool Reachable;
    }
}
