/*
 * Stateless decision helpers for a fishing routine: stamina hysteresis for reeling, bait choice, a
 * skill-tick timer, when to return bait, and whether to clear a marker. Evaluate turns catalog
 * facts, policy and an observation into a single readiness verdict. Only SkillTick changes
 * anything, and then only the timer passed by reference.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct FishingBaitOption
    {
        public readonly int Index; public readonly double Chance; public readonly int Stack;
        public FishingBaitOption(int index, double chance, int stack) { Index = index; Chance = chance; Stack = stack; }
    }
    public static class FishingReelRules
    {
        public const double BurstStartFraction = 0.45;
        public const double SecondOfPull = 12.0;
        public const double ProbeSeconds = 0.25;
        /// <summary>
        /// Starting a pull needs stamina at or above 45% of max, but an ongoing pull continues
        /// until stamina falls below reserve + 12. With max 100 and reserve 10, an idle state at 40
        /// stays false and 50 starts a pull, which then holds down to 22.
        /// </summary>
        public static bool Pulling(double stamina, double maxStamina, double reserve, bool wasPulling)
        {
            if (!Finite(stamina) || !Finite(maxStamina) || !Finite(reserve) || maxStamina <= 0 || reserve < 0 || stamina < 0) return false;
            if (stamina < reserve + SecondOfPull) return false;
            return wasPulling || stamina >= maxStamina * BurstStartFraction;
        }
        /// <summary>
        /// Returns the chosen option's Index field, not its list position, or -1 when nothing
        /// qualifies; only the first 256 entries are scanned.
        /// </summary>
        public static int PickBait(IReadOnlyList<FishingBaitOption> options)
        {
            if (options == null) return -1;
            int best = -1; FishingBaitOption chosen = default;
            for (int i = 0; i < options.Count && i < 256; i++)
            {
                FishingBaitOption candidate = options[i];
                if (!Finite(candidate.Chance) || candidate.Chance <= 0 || candidate.Chance > 1 || candidate.Stack < 1) continue;
                // Highest chance wins; ties go to the larger stack, then to the lower Index.
                if (best < 0 || candidate.Chance > chosen.Chance || (candidate.Chance == chosen.Chance && (candidate.Stack > chosen.Stack || (candidate.Stack == chosen.Stack && candidate.Index < chosen.Index))))
                { best = i; chosen = candidate; }
            }
            return best >= 0 ? options[best].Index : -1;
        }
        /// <summary>
        /// Adds dt, doubled while hooked, and fires once the timer passes 1, resetting it to 0 so
        /// any excess is dropped. Hooked at dt 0.2, the timer reads 0.4, 0.8, then 1.2 and fires on
        /// the third call. Steps outside (0, 0.25] are refused and leave the timer unchanged.
        /// </summary>
        public static bool SkillTick(ref double timer, double dt, bool hooked)
        {
            if (!Finite(dt) || dt <= 0 || dt > ProbeSeconds || !Finite(timer) || timer < 0) return false;
            timer += dt * (hooked ? 2.0 : 1.0);
            if (timer <= 1) return false;
            timer = 0; return true;
        }
        /// <summary>
        /// True only for bait that was taken without any hook, with no catch pending, and outside
        /// the landing, awaiting-receipt and completed stages.
        /// </summary>
        public static bool ShouldReturnBait(FishingStage stage, bool everHooked, bool catchPending, bool baitTaken)
        { return baitTaken && !everHooked && !catchPending && stage != FishingStage.Landing && stage != FishingStage.AwaitingReceipt && stage != FishingStage.Completed; }
        /// <summary>
        /// Keeps the marker while its flight is alive or while an existing ledger is unreadable or
        /// pending; a missing ledger lets it clear.
        /// </summary>
        public static FishingMarkerAction ResolveMarker(bool markerSet, bool flightAlive, bool ledgerPresent, bool ledgerReadable, bool ledgerPending)
        {
            if (!markerSet || flightAlive) return FishingMarkerAction.Keep;
            if (ledgerPresent && (!ledgerReadable || ledgerPending)) return FishingMarkerAction.Keep;
            return FishingMarkerAction.Clear;
        }
        static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }
    public static class FishingRules
    {
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        internal static bool Nonnegative(double value) { return Finite(value) && value >= 0; }
        internal static bool Positive(double value) { return Finite(value) && value > 0; }
        /// <summary>
        /// Lighter than the receipt guard's Key: only null, blank, over 96 characters and NUL are
        /// refused.
        /// </summary>
        internal static bool Key(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length <= 96 && value.IndexOf('\0') < 0; }
        internal static bool Source(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length <= 256 && value.IndexOf('\0') < 0; }
        /// <summary>
        /// Checks run in a fixed order and the first failure decides the verdict, so a threat masks
        /// low stamina and both mask missing gear.
        /// </summary>
        public static FishingReadiness Evaluate(FishingCatalog catalog, FishingRequest request, FishingPolicy policy, FishingObservation observation, bool requireBait = true)
        {
            if (catalog == null || request == null || policy == null || observation == null || !policy.Valid || !Key(request.Fish) || !Key(request.Rod) || !Key(request.Bait) || !Key(observation.Biome) || observation.RodCount < 0 || observation.BaitCount < 0 || !Nonnegative(observation.Stamina) || !Nonnegative(observation.CurrentWeight) || !Positive(observation.MaximumWeight) || !Nonnegative(observation.CastDistance)) return FishingReadiness.Invalid;
            if (!policy.Enabled) return FishingReadiness.Disabled;
            FishingItemFact fish = catalog.FindFish(request.Fish); if (fish == null) return FishingReadiness.UnknownFish;
            FishingItemFact rod = catalog.FindRod(request.Rod); if (rod == null) return FishingReadiness.UnknownRod;
            FishingItemFact bait = catalog.FindBait(request.Bait); if (bait == null) return FishingReadiness.UnknownBait;
            if (observation.Threat) return FishingReadiness.Threat;
            if (observation.Stamina < policy.StaminaReserve) return FishingReadiness.LowStamina;
            // Overweight means the catch would push weight past the maximum: with max 300, fish 5
            // and current 296, it fails because 296 > 295.
            if (observation.CurrentWeight > observation.MaximumWeight - fish.Weight) return FishingReadiness.Overweight;
            if (observation.RodCount == 0) return FishingReadiness.NoRod;
            if (requireBait && observation.BaitCount == 0) return FishingReadiness.NoBait;
            if (rod.AmmoFamily != bait.AmmoFamily) return FishingReadiness.IncompatibleBait;
            // The catalog's ammo families must match first; the observation must then describe
            // exactly the requested fish, rod and bait and carry a sourced compatibility flag.
            if (observation.Fish != request.Fish || observation.Bait != request.Bait || observation.Rod != request.Rod) return FishingReadiness.UnknownCompatibility;
            if (!observation.BaitCompatible.HasValue || !Source(observation.CompatibilitySource)) return FishingReadiness.UnknownCompatibility;
            if (!observation.BaitCompatible.Value) return FishingReadiness.IncompatibleBait;
            bool knownHabitat;
            // A false HasHabitat gives WrongBiome when the out flag is set and UnknownHabitat
            // otherwise.
            if (!catalog.HasHabitat(request.Fish, observation.Biome, out knownHabitat)) return knownHabitat ? FishingReadiness.WrongBiome : FishingReadiness.UnknownHabitat;
            if (!observation.DepthEligible.HasValue || !Source(observation.DepthSource)) return FishingReadiness.UnknownDepth;
            if (!observation.DepthEligible.Value) return FishingReadiness.WrongDepth;
            // Reach must be present, sourced and positive; a zero or negative reach is reported as
            // Invalid rather than OutOfReach.
            if (!observation.MaximumCastReach.HasValue || !Source(observation.ReachSource)) return FishingReadiness.UnknownReach;
            if (!Positive(observation.MaximumCastReach.Value)) return FishingReadiness.Invalid;
            if (observation.CastDistance > observation.MaximumCastReach.Value) return FishingReadiness.OutOfReach;
            return FishingReadiness.Ready;
        }
    }
}
