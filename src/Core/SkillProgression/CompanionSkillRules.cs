/*
 * Defines a companion's skill numbers and the checks that decide whether a gain may be counted.
 * SkillProgress, IsConcreteSkill and NextRequirement fix the allowed types and ranges.
 * TryNativeFactor derives the doubled experience factor, and PreviewNativeRaise applies one gain,
 * levelling up once the accumulator reaches the requirement. NativeRunMovementRules and
 * ObservedDodgeSkillWindow accept a run step or a dodge only when all recorded observations agree.
 * SkillGainWitness, SkillLevelView and SkillLevelsSnapshot carry a recorded gain and a read of
 * current levels; the snapshot rejects inconsistent input in its constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Altarex.Valheim.LivingCompanion.Core.SkillProgression
{
    public readonly struct SkillProgress
    {
        public readonly int Type;
        public readonly float Level;
        public readonly float Accumulator;

        public SkillProgress(int type, float level, float accumulator)
        {
            Type = type; Level = level; Accumulator = accumulator;
        }

        public bool Valid
        {
            get
            {
                // Level must lie in 0 to 100 and the accumulator in 0 to 500.5. 500.5 is
                // NextRequirement at level 99 (100^1.5 × 0.5 + 0.5 = 500.5), the most any level
                // below 100 can need.
                return CompanionSkillRules.IsConcreteSkill(Type) &&
                    CompanionSkillRules.Finite(Level) && Level >= 0f && Level <= 100f &&
                    CompanionSkillRules.Finite(Accumulator) && Accumulator >= 0f &&
                    Accumulator <= 500.5f;
            }
        }
    }

    public static class CompanionSkillRules
    {
        public const float NpcExperienceMultiplier = 2f;
        /// <summary>
        /// Equals the number of types IsConcreteSkill accepts: 14 + 9 + 1 = 24. A record set with
        /// distinct concrete types therefore cannot exceed it.
        /// </summary>
        public const int MaximumSkills = 24;

        public static bool IsConcreteSkill(int type)
        {
            // Accepts 1 to 14, 100 to 108 and 110. Zero, 15 to 99, 109 and anything above 110 are
            // rejected.
            return (type >= 1 && type <= 14) || (type >= 100 && type <= 108) || type == 110;
        }

        public static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }

        /// <summary>
        /// Native raise-skill algebra for this NPC only: the action value, optionally times the
        /// status multiplier, doubled. Missing or non-finite input → no defined factor.
        /// </summary>
        public static bool TryNativeFactor(float actualActionValue, float actualStatusMultiplier,
            float definitionStep, float worldRate, bool applyStatus,
            out float nativeFactor, out float expectedExperience)
        {
            nativeFactor = expectedExperience = 0f;
            // Each input must be finite and non-negative. On rejection both outputs stay 0.
            if (!Finite(actualActionValue) || actualActionValue < 0f ||
                !Finite(actualStatusMultiplier) || actualStatusMultiplier < 0f ||
                !Finite(definitionStep) || definitionStep < 0f ||
                !Finite(worldRate) || worldRate < 0f) return false;
            // The status multiplier is used only when applyStatus is set. Example: action 1 with
            // multiplier 1.5 applied gives 1.5, doubled to a factor of 3. With step 0.5 and rate
            // 1, the expected experience is 1.5.
            float involved = applyStatus
                ? actualActionValue * actualStatusMultiplier
                : actualActionValue;
            nativeFactor = involved * NpcExperienceMultiplier;
            expectedExperience = definitionStep * nativeFactor * worldRate;
            // Large finite inputs can overflow to infinity, which makes this false. The out values
            // then hold the overflowed results rather than 0.
            return Finite(nativeFactor) && nativeFactor >= 0f &&
                Finite(expectedExperience) && expectedExperience >= 0f;
        }

        public static float NextRequirement(float level)
        {
            // Only the whole part of the level matters. Level 3.0 and level 3.9 both give
            // floor(4)^1.5 × 0.5 + 0.5 = 4.5, and level 0 needs 1.
            return (float)Math.Pow(Math.Floor(level + 1f), 1.5) * 0.5f + 0.5f;
        }

        /// <summary>
        /// Native raise result for one current sample, including the world rate.
        /// A level 100 sample is native-capped and therefore has no gain.
        /// </summary>
        public static bool PreviewNativeRaise(SkillProgress current, float definitionStep,
            float npcNativeFactor, float worldRate, out SkillProgress next)
        {
            // next starts as current, so a rejected call hands back the unchanged sample.
            next = current;
            if (!current.Valid || !Finite(definitionStep) || definitionStep < 0f ||
                !Finite(npcNativeFactor) || npcNativeFactor < 0f ||
                !Finite(worldRate) || worldRate < 0f) return false;
            // A level of 100 returns true with next equal to current, so a capped skill counts as
            // a successful raise that changes nothing.
            if (current.Level >= 100f) return true;
            float gain = definitionStep * npcNativeFactor * worldRate;
            float accumulator = current.Accumulator + gain;
            if (!Finite(gain) || !Finite(accumulator) || accumulator < 0f) return false;
            // Reaching the requirement raises the level by one, capped at 100, and resets the
            // accumulator to 0, dropping any surplus. Example: level 3 with 4.0 stored and a gain
            // of 1.0 reaches 5.0 ≥ 4.5, giving level 4 with 0.
            next = accumulator >= NextRequirement(current.Level)
                ? new SkillProgress(current.Type, Math.Min(100f, current.Level + 1f), 0f)
                : new SkillProgress(current.Type, current.Level, accumulator);
            return next.Valid;
        }
    }

    /// <summary>Pure actual-movement fact.</summary>
    public readonly struct NativeRunMovementEvidence
    {
        /// <summary>
        /// CanCount compares these Before and After values pairwise and requires the fence, frame
        /// and time readings to be identical on both sides.
        /// </summary>
        public readonly SkillSessionFence Before, After;
        public readonly int FrameBefore, FrameAfter, Calls;
        public readonly double FixedBefore, FixedAfter;
        public readonly float TimeBefore, TimeAfter, DeltaTime;
        public readonly float StaminaBefore, StaminaAfter, RequestSquared, VelocitySquared;
        public readonly bool WalkingReturned, Accepted, GroundBefore, GroundAfter;
        public readonly bool DryBefore, DryAfter, RunningAfter, PhysicalFinite;

        public NativeRunMovementEvidence(SkillSessionFence before, SkillSessionFence after,
            int frameBefore, int frameAfter, double fixedBefore, double fixedAfter,
            float timeBefore, float timeAfter, float dt, float staminaBefore, float staminaAfter,
            float requestSquared, float velocitySquared, int calls, bool walkingReturned,
            bool accepted, bool groundBefore, bool groundAfter, bool dryBefore, bool dryAfter,
            bool runningAfter, bool physicalFinite)
        {
            Before = before; After = after; FrameBefore = frameBefore; FrameAfter = frameAfter;
            FixedBefore = fixedBefore; FixedAfter = fixedAfter; TimeBefore = timeBefore;
            TimeAfter = timeAfter; DeltaTime = dt; StaminaBefore = staminaBefore;
            StaminaAfter = staminaAfter; RequestSquared = requestSquared;
            VelocitySquared = velocitySquared; Calls = calls; WalkingReturned = walkingReturned;
            Accepted = accepted; GroundBefore = groundBefore; GroundAfter = groundAfter;
            DryBefore = dryBefore; DryAfter = dryAfter; RunningAfter = runningAfter;
            PhysicalFinite = physicalFinite;
        }
    }

    public static class NativeRunMovementRules
    {
        /// <summary>
        /// Counts a run step only when every reading agrees. That means the same valid fence and
        /// frame before and after, unchanged fixed and frame times, a fixed time past previousStep,
        /// and a time step in (0, 1]. Stamina must have fallen yet stay non-negative, squared
        /// requested speed must be at least 0.01 and actual above 0.01 (speeds of about 0.1), there
        /// must be exactly one call, and every flag must be true.
        /// </summary>
        public static bool CanCount(NativeRunMovementEvidence e, double previousStep)
        {
            // Fixed and frame times are compared by bit pattern, so 0.0 and -0.0 count as
            // different. A fixed time that is not strictly greater than previousStep is rejected.
            return e.Before.Valid && e.Before.Same(e.After) && e.FrameBefore >= 0 && e.FrameBefore == e.FrameAfter &&
                Finite(e.FixedBefore) && Finite(e.FixedAfter) && e.FixedBefore >= 0 &&
                BitConverter.DoubleToInt64Bits(e.FixedBefore) == BitConverter.DoubleToInt64Bits(e.FixedAfter) &&
                e.FixedAfter > previousStep && CompanionSkillRules.Finite(e.TimeBefore) && e.TimeBefore >= 0 &&
                CompanionSkillRules.Finite(e.TimeAfter) && BitConverter.SingleToInt32Bits(e.TimeBefore) ==
                BitConverter.SingleToInt32Bits(e.TimeAfter) &&
                CompanionSkillRules.Finite(e.DeltaTime) && e.DeltaTime > 0 && e.DeltaTime <= 1 &&
                CompanionSkillRules.Finite(e.StaminaBefore) && CompanionSkillRules.Finite(e.StaminaAfter) &&
                e.StaminaAfter >= 0 && e.StaminaBefore > e.StaminaAfter &&
                CompanionSkillRules.Finite(e.RequestSquared) && e.RequestSquared >= 0.01f &&
                CompanionSkillRules.Finite(e.VelocitySquared) && e.VelocitySquared > 0.01f &&
                e.Calls == 1 && e.WalkingReturned && e.Accepted && e.GroundBefore && e.GroundAfter &&
                e.DryBefore && e.DryAfter && e.RunningAfter && e.PhysicalFinite;
        }

        /// <summary>
        /// Double version of the finite check, needed because CompanionSkillRules.Finite takes a
        /// float.
        /// </summary>
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>
    /// Exactly one accepted owned dodge, its real animation and one native rejected hit.
    /// </summary>
    public sealed class ObservedDodgeSkillWindow
    {
        /// <summary>
        /// Progress of the dodge being watched: accepted, then its animation started, then a hit
        /// rejected. Each later step requires the earlier ones.
        /// </summary>
        private bool accepted, started, hit;
        /// <summary>
        /// Clears the started and hit flags, so each accepted dodge can record one start and one
        /// hit.
        /// </summary>
        public void BeginAccepted() { accepted = true; started = hit = false; }
        /// <summary>
        /// Records the start once per accepted dodge, and only while the companion is owned and
        /// alive, the route is paid and the animation is real. A second call returns false.
        /// </summary>
        public bool TryObserveStarted(bool ownedAlive, bool paidRoute, bool actualAnimation)
        {
            if (!accepted || started || !ownedAlive || !paidRoute || !actualAnimation) return false;
            started = true;
            return true;
        }
        public bool TryObserveNativeRejectedHit(bool ownedAlive, bool paidRoute,
            bool actualProtectedWindow)
        {
            // A rejected hit counts only after the start was seen, and only once. Further hits
            // return false until BeginAccepted runs again.
            if (!accepted || !started || hit || !ownedAlive || !paidRoute || !actualProtectedWindow) return false;
            hit = true;
            return true;
        }
    }

    /// <summary>A supported NPC skill gain and the native calculation facts.</summary>
    public sealed class SkillGainWitness
    {
        public long Sequence { get; }
        public int UnityFrame { get; }
        public SkillGainSource Source { get; }
        public SkillProgress Before { get; }
        public SkillProgress After { get; }
        public float ActionValue { get; }
        public float OwnStatusMultiplier { get; }
        public bool AppliedCharacterStatus { get; }
        public float NativeDefinitionStep { get; }
        public float NativeFactor { get; }
        public float WorldGainRate { get; }
        public float RawExperience { get; }
        public bool NativeLeveled { get; }
        public bool SaveAcknowledged { get; }
        public long Revision { get; }
        public string VerifiedOperation { get; }

        /// <summary>
        /// The constructor stores every value as given without checking it. Consistency between
        /// Before, After, the factors and RawExperience rests on whoever builds the witness.
        /// </summary>
        public SkillGainWitness(long sequence, int unityFrame, SkillGainSource source,
            SkillProgress before, SkillProgress after, float actionValue,
            float ownStatusMultiplier, bool appliedCharacterStatus, float nativeDefinitionStep,
            float nativeFactor, float worldGainRate, float rawExperience, bool nativeLeveled,
            bool saveAcknowledged, long revision, string verifiedOperation)
        {
            Sequence = sequence; UnityFrame = unityFrame; Source = source; Before = before; After = after;
            ActionValue = actionValue; OwnStatusMultiplier = ownStatusMultiplier;
            AppliedCharacterStatus = appliedCharacterStatus; NativeDefinitionStep = nativeDefinitionStep;
            NativeFactor = nativeFactor; WorldGainRate = worldGainRate;
            RawExperience = rawExperience; NativeLeveled = nativeLeveled;
            SaveAcknowledged = saveAcknowledged; Revision = revision; VerifiedOperation = verifiedOperation;
        }
    }

    /// <summary>One skill's current levels as seen on the NPC.</summary>
    public readonly struct SkillLevelView
    {
        public readonly int Type;
        public readonly bool HasEarnedRecord;
        public readonly float BaseLevel, EffectiveLevel, Factor, Accumulator, LevelPercentage;
        /// <summary>
        /// hasEarnedRecord defaults to true. A view without an earned record must carry zero base
        /// level and accumulator, which SkillLevelsSnapshot enforces.
        /// </summary>
        public SkillLevelView(int type, float baseLevel, float effectiveLevel, float factor,
            float accumulator, float levelPercentage, bool hasEarnedRecord = true)
        { Type = type; BaseLevel = baseLevel; EffectiveLevel = effectiveLevel;
          Factor = factor; Accumulator = accumulator; LevelPercentage = levelPercentage;
          HasEarnedRecord = hasEarnedRecord; }
        /// <summary>
        /// Type, base level and accumulator get the SkillProgress checks. EffectiveLevel only needs
        /// to be finite, with no range, while Factor and LevelPercentage must lie in 0 to 1.
        /// </summary>
        public bool Valid
        {
            get
            {
                return new SkillProgress(Type, BaseLevel, Accumulator).Valid &&
                    CompanionSkillRules.Finite(EffectiveLevel) && CompanionSkillRules.Finite(Factor) &&
                    Factor >= 0f && Factor <= 1f && CompanionSkillRules.Finite(LevelPercentage) &&
                    LevelPercentage >= 0f && LevelPercentage <= 1f;
            }
        }
    }

    /// <summary>A valid-or-absent actual current skill sample.</summary>
    public sealed class SkillLevelsSnapshot
    {
        public long WorldUid { get; }
        public string NpcId { get; }
        public long Revision { get; }
        public bool UsesNativeTotalCap { get; }
        public float NativeTotalCap { get; }
        public float NativeBaseTotal { get; }
        public int EarnedRecordCount { get; }
        public ReadOnlyCollection<SkillLevelView> Levels { get; }

        public SkillLevelsSnapshot(long worldUid, string npcId, long revision,
            bool usesNativeTotalCap, float nativeTotalCap, float nativeBaseTotal,
            IEnumerable<SkillLevelView> levels)
        {
            // 2400 equals MaximumSkills times the level cap: 24 × 100.
            if (worldUid == 0 || !SkillJournal.Text(npcId, 64) || revision < 0 ||
                !CompanionSkillRules.Finite(nativeTotalCap) || nativeTotalCap <= 0f ||
                !CompanionSkillRules.Finite(nativeBaseTotal) || nativeBaseTotal < 0f ||
                nativeBaseTotal > 2400f || levels == null)
                throw new ArgumentException("Invalid skill query identity/cap");
            List<SkillLevelView> copy = new List<SkillLevelView>();
            HashSet<int> seen = new HashSet<int>();
            foreach (SkillLevelView level in levels)
            {
                // Each view must be valid and of a new type, with at most 24 in all. A view
                // without an earned record must report zero base level and accumulator. Any
                // failure throws, so no snapshot is built with partial levels.
                if (copy.Count >= CompanionSkillRules.MaximumSkills || !level.Valid || !seen.Add(level.Type) ||
                    (!level.HasEarnedRecord && (level.BaseLevel != 0f || level.Accumulator != 0f)))
                    throw new ArgumentException("Invalid/duplicate/unbounded skill query");
                copy.Add(level);
                if (level.HasEarnedRecord) EarnedRecordCount++;
            }
            WorldUid = worldUid; NpcId = npcId; Revision = revision;
            UsesNativeTotalCap = usesNativeTotalCap; NativeTotalCap = nativeTotalCap;
            // Levels wraps the private copy, so later changes to the caller's sequence do not
            // reach the snapshot.
            NativeBaseTotal = nativeBaseTotal; Levels = copy.AsReadOnly();
        }
    }
}
