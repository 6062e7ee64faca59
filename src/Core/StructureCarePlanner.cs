/*
 * Turns a list of care items into a repair plan for one round. A single pass counts skipped, weak
 * structural, rain-exposed and out-of-reach items, and collects the damaged, removable, reachable
 * ones. Refusal checks then run in a fixed order, and the first that fails returns the plan with
 * only its counts filled in. Otherwise the damaged items are sorted by urgency class, dependents,
 * health, distance and id. The top items, capped by the per-round maximum and by stamina, become
 * ranked steps. Class drives both the sort and each step's reason text, and IsWeak takes its
 * threshold from StructureValidator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class StructureCarePlanner
    {
        /// <summary>
        /// Exactly eight roles count as structural; every other role value returns false.
        /// </summary>
        public static bool IsStructural(StructureRole role)
        {
            return role == StructureRole.Foundation
                || role == StructureRole.Pillar
                || role == StructureRole.Beam
                || role == StructureRole.Floor
                || role == StructureRole.Wall
                || role == StructureRole.Bridge
                || role == StructureRole.Roof
                || role == StructureRole.Stairs;
        }

        public static StructureCarePlan Plan(IEnumerable<StructureCareItem> items, StructureCareOptions options)
        {
            var plan = new StructureCarePlan();
            var damaged = new List<StructureCareItem>();

            // A null sequence is treated as empty. Unless permission or danger refuses first, the
            // plan comes back with zero counts and NothingToRepair.
            foreach (var item in items ?? Enumerable.Empty<StructureCareItem>())
            {
                // Null or absent items only add to Skipped and are left out of every other count.
                if (item == null || !item.Present)
                {
                    plan.Skipped++;
                    continue;
                }

                // Weakness and rain exposure are counted for every present item, whether damaged
                // or not.
                if (IsWeak(item, options) && IsStructural(item.Role))
                {
                    plan.WeakStructural++;
                }

                if (item.RainExposed)
                {
                    plan.RotExposed++;
                }

                // An item is damaged only when its health ratio is a number below DamageThreshold,
                // so NaN counts as healthy. With a threshold of 0.999, a ratio of 0.5 enters this
                // branch and 1.0 does not.
                if (!(float.IsNaN(item.HealthRatio) || item.HealthRatio >= options.DamageThreshold))
                {
                    // Damaged pieces that cannot be removed add to Skipped, not to OutOfReach.
                    if (!item.CanBeRemoved)
                    {
                        plan.Skipped++;
                    }
                    else if (float.IsNaN(item.Distance) || item.Distance > options.MaxWalk)
                    {
                        // NaN is tested explicitly because the greater-than comparison alone is
                        // false for NaN and would let the item through.
                        plan.OutOfReach++;
                    }
                    else
                    {
                        damaged.Add(item);
                        // Only damaged, reachable items are counted here, so CommanderPieces never
                        // exceeds Damaged.
                        if (item.Source == StructureCareSource.Commander)
                        {
                            plan.CommanderPieces++;
                        }
                    }
                }
            }

            // Damaged is set before any refusal, so a refused plan still reports how many items
            // were workable.
            plan.Damaged = damaged.Count;

            // The first failing check wins. A plan without permission reports NoPermission even
            // when there is also danger or nothing to repair.
            if (!options.PermissionGranted)
            {
                plan.Refusal = StructureCareRefusal.NoPermission;
                return plan;
            }

            if (options.Danger)
            {
                plan.Refusal = StructureCareRefusal.Danger;
                return plan;
            }

            if (damaged.Count == 0)
            {
                plan.Refusal = StructureCareRefusal.NothingToRepair;
                return plan;
            }

            if (!options.HaveHammer)
            {
                plan.Refusal = StructureCareRefusal.NoHammer;
                return plan;
            }

            // Zero or negative stamina refuses. Positive stamina also caps the step count below.
            if (options.StaminaForRepairs <= 0)
            {
                plan.Refusal = StructureCareRefusal.NoStamina;
                return plan;
            }

            // Order: higher Class first, then more Dependents, then lower HealthRatio, then
            // shorter Distance, then Id by ordinal comparison, so ties break the same way on every
            // run. Class, and with it IsWeak, is recomputed on every comparison.
            damaged.Sort((a, b) =>
            {
                var byClass = Class(b, options).CompareTo(Class(a, options));
                if (byClass != 0)
                {
                    return byClass;
                }

                var byDependents = b.Dependents.CompareTo(a.Dependents);
                if (byDependents != 0)
                {
                    return byDependents;
                }

                // In the same class with equal dependents, a piece at 0.2 health comes before one
                // at 0.7.
                var byHealth = a.HealthRatio.CompareTo(b.HealthRatio);
                if (byHealth != 0)
                {
                    return byHealth;
                }

                var byDistance = a.Distance.CompareTo(b.Distance);
                if (byDistance != 0)
                {
                    return byDistance;
                }

                return string.CompareOrdinal(a.Id, b.Id);
            });

            // Example: MaximumPerRound 40 with StaminaForRepairs 3 gives three steps. A negative
            // MaximumPerRound gives zero steps, and BudgetCut is then set.
            var count = Math.Max(0, Math.Min(options.MaximumPerRound, options.StaminaForRepairs));
            // One step is added per iteration, so Rank always equals the step's index in Steps.
            for (var i = 0; i < damaged.Count && plan.Steps.Count < count; i++)
            {
                // NeedsWalk marks items beyond MaxReach. These are still within MaxWalk, because
                // farther items were filtered out above.
                plan.Steps.Add(new StructureCareStep
                {
                    Item = damaged[i],
                    Rank = i,
                    Reason = ReasonOf(damaged[i], options),
                    NeedsWalk = damaged[i].Distance > options.MaxReach
                });
            }

            // True when the cap left at least one damaged item without a step.
            plan.BudgetCut = damaged.Count > plan.Steps.Count;

            return plan;
        }

        /// <summary>
        /// An item with no positive MinSupport is never weak. Otherwise its support must reach what
        /// StructureValidator.RequiredSupport returns for the normalized SafetyMargin and the
        /// item's support range. The epsilon keeps a support equal to that value, give or take
        /// float rounding, from counting as weak.
        /// </summary>
        public static bool IsWeak(StructureCareItem item, StructureCareOptions options)
        {
            if (item.MinSupport <= 0.0f)
            {
                return false;
            }

            const float epsilon = 0.000001f;
            var required = StructureValidator.RequiredSupport(
                StructureValidator.NormalizeMargin(options.SafetyMargin),
                item.MinSupport,
                item.MaxSupport);

            return item.Support + epsilon < required;
        }

        /// <summary>
        /// Ranks urgency from 5 down to 1. Weak structural pieces come first. Next are foundations,
        /// pillars, beams and any structural piece with dependents, then floors, walls, bridges and
        /// stairs, then roofs, then the rest. A roof with two dependents is class 4, not 2. A weak
        /// non-structural item is ranked by role alone.
        /// </summary>
        static int Class(StructureCareItem item, StructureCareOptions options)
        {
            var structural = IsStructural(item.Role);

            if (structural && IsWeak(item, options))
            {
                return 5;
            }

            if (item.Role == StructureRole.Foundation || item.Role == StructureRole.Pillar
                || item.Role == StructureRole.Beam || (structural && item.Dependents > 0))
            {
                return 4;
            }

            if (item.Role == StructureRole.Floor || item.Role == StructureRole.Wall
                || item.Role == StructureRole.Bridge || item.Role == StructureRole.Stairs)
            {
                return 3;
            }

            if (item.Role == StructureRole.Roof)
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Class 1, and any value not listed, falls through to "other".
        /// </summary>
        static string ReasonOf(StructureCareItem item, StructureCareOptions options)
        {
            switch (Class(item, options))
            {
                case 5: return "weak";
                case 4: return "structural";
                case 3: return "shell";
                case 2: return "roof";
            }

            return "other";
        }
    }
}
