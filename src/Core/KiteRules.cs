using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class AmmoOption
{
    public string Name = "";

    public int Id;

    public int Count;

    /// <summary>
    /// Expected uses this array only when it has exactly nine entries and is paired with exactly
    /// eight multipliers.
    /// </summary>
    public float[] DamageByType;

    public float Damage;

    public bool Equipped;
}

/// <summary>
/// Pure decisions behind the choice of ammunition, kept free of the game types so that
/// they can be pinned down without the game's assemblies being present.
/// </summary>
public static class AmmoChoiceRules
{
    public const int ConserveShots = 3;

    public const float SwitchGain = 0.15f;

    /// <summary>
    /// Falls back to the flat Damage when either array has the wrong length. A flat value that is
    /// not positive or not finite counts as zero.
    /// </summary>
    public static float Expected(AmmoOption option, float[] multipliers)
    {
        if (option == null)
        {
            return 0f;
        }

        return multipliers != null && multipliers.Length == 8 && option.DamageByType != null && option.DamageByType.Length == 9
            ? WeaponResistanceRules.Expected(option.DamageByType, multipliers)
            : option.Damage > 0f && !float.IsNaN(option.Damage) && !float.IsInfinity(option.Damage) ? option.Damage : 0f;
    }

    /// <summary>
    /// Returns a positive value when a ranks above b. The order is higher expected damage, then the
    /// equipped stack, then higher flat damage, then the ordinally earlier name.
    /// </summary>
    private static int Compare(AmmoOption a, float ea, AmmoOption b, float eb)
    {
        if (ea != eb)
        {
            return ea > eb ? 1 : -1;
        }

        if (a.Equipped != b.Equipped)
        {
            return a.Equipped ? 1 : -1;
        }

        if (a.Damage != b.Damage)
        {
            return a.Damage > b.Damage ? 1 : -1;
        }

        return string.CompareOrdinal(b.Name ?? "", a.Name ?? "");
    }

    /// <summary>
    /// Returns an index into options, or -1 when no stack holds ammunition; why stays empty with
    /// -1.
    /// </summary>
    public static int Choose(IReadOnlyList<AmmoOption> options, float[] multipliers, float weaponExpected, float enemyHealth, bool boss, int opponents, bool conserve, out string why)
    {
        why = "";
        if (options == null || options.Count == 0)
        {
            return -1;
        }

        var highest = -1;
        var highestValue = 0f;
        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            if (option == null || option.Count <= 0)
            {
                continue;
            }

            var value = Expected(option, multipliers);
            // Null and empty stacks are never chosen.
            if (highest < 0 || Compare(option, value, options[highest], highestValue) > 0)
            {
                highest = i;
                highestValue = value;
            }
        }

        if (highest < 0)
        {
            return -1;
        }

        why = multipliers != null ? "strongest against this enemy's weaknesses" : "strongest";
        // Conserving is skipped for bosses, for three or more opponents, and for an enemy health
        // that is not positive and finite. A NaN health fails the first test.
        if (!conserve || boss || opponents >= 3 || !(enemyHealth > 0f) || float.IsInfinity(enemyHealth))
        {
            return highest;
        }

        var cheapest = -1;
        var cheapestValue = 0f;
        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            if (option == null || option.Count <= 0)
            {
                continue;
            }

            var value = Expected(option, multipliers);
            // Health 100, weapon 20 and ammo 15 make 35 per shot and three shots, so the stack
            // qualifies. Ammo 10 makes 30 per shot and four shots, so it does not.
            var perShot = Math.Max(0f, weaponExpected) + value;
            if (!(perShot > 0f) || Math.Ceiling(enemyHealth / perShot) > ConserveShots)
            {
                continue;
            }

            // Cheapest means the lowest expected damage, with ties going to the ordinally earlier
            // name.
            if (cheapest < 0 || value < cheapestValue || value == cheapestValue && string.CompareOrdinal(option.Name ?? "", options[cheapest].Name ?? "") < 0)
            {
                cheapest = i;
                cheapestValue = value;
            }
        }

        // When the cheapest stack is also the strongest, the reason stays "strongest".
        if (cheapest >= 0 && cheapest != highest)
        {
            why = "cheapest stack that still kills within " + ConserveShots + " shots";
            return cheapest;
        }

        return highest;
    }

    /// <summary>
    /// Keeps the equipped stack unless the chosen one is clearly better, so that the
    /// ammunition does not switch back and forth on every pick.
    /// </summary>
    public static int WithHysteresis(IReadOnlyList<AmmoOption> options, int chosen, float[] multipliers, bool conserved)
    {
        if (chosen < 0 || options == null || chosen >= options.Count)
        {
            return chosen;
        }

        // Only the first equipped stack that still holds ammunition counts.
        var equipped = -1;
        for (var i = 0; i < options.Count; i++)
        {
            if (options[i] != null && options[i].Equipped && options[i].Count > 0)
            {
                equipped = i;
                break;
            }
        }

        // A conserving pick is returned as it is, so the hysteresis cannot undo it.
        if (equipped < 0 || equipped == chosen || conserved)
        {
            return chosen;
        }

        var equippedValue = Expected(options[equipped], multipliers);
        // With the equipped stack at 40, the chosen stack has to reach 46 to replace it.
        return Expected(options[chosen], multipliers) >= equippedValue * (1f + SwitchGain) ? chosen : equipped;
    }
}

/// <summary>
/// Rules for gathering spent ammunition after a fight.
/// </summary>
public static class AmmoRecoveryRules
{
    /// <summary>
    /// How long after the fight the gathering goes on.
    /// </summary>
    public const float WindowSeconds = 90f;

    /// <summary>
    /// How far a recoverable item may lie from the fight itself and still be gathered.
    /// </summary>
    public const float MaxFightDistance = 28f;

    /// <summary>
    /// How far a recoverable item may lie from the commander and still be gathered.
    /// </summary>
    public const float MaxCommanderDistance = 32f;

    /// <summary>
    /// How close the companion has to be before the item is taken.
    /// </summary>
    public const float ReachMeters = 2f;

    /// <summary>
    /// How long the gathering keeps on one item before leaving it for the next.
    /// </summary>
    public const float GiveUpSeconds = 12f;

    /// <summary>
    /// A cap on how much one fight gives back, so that long kiting loops cannot
    /// accumulate an unbounded walk.
    /// </summary>
    public const int MaxPerFight = 10;

    /// <summary>
    /// The window includes both ends, 0 and 90 seconds, and a negative time never counts.
    /// </summary>
    public static bool Wanted(bool enabled, bool combatOver, float secondsSinceFight, int pickedThisFight, bool taskOwnsHands)
    {
        return enabled && combatOver && !taskOwnsHands && secondsSinceFight >= 0f && secondsSinceFight <= WindowSeconds && pickedThisFight < MaxPerFight;
    }

    public sealed class Candidate
    {
        public int Id;

        public float DistanceFromNpc;

        public float DistanceFromFight;

        /// <summary>
        /// How far the item lies from the commander; NaN when she is not known,
        /// in which case only the fight matters.
        /// </summary>
        public float DistanceFromCommander;

        public bool FamilyMatches;

        public bool Visible;

        public bool Fits;
    }

    public static bool Acceptable(Candidate c)
    {
        // A NaN fight distance fails the comparison, so such an item is never accepted.
        return c != null && c.FamilyMatches && c.Fits && c.DistanceFromFight <= MaxFightDistance && (float.IsNaN(c.DistanceFromCommander) || c.DistanceFromCommander <= MaxCommanderDistance);
    }

    /// <summary>The nearest acceptable candidate that the companion has not given up on yet.</summary>
    public static int Pick(IReadOnlyList<Candidate> candidates, ICollection<int> giveUp)
    {
        var best = -1;
        var bestDistance = float.MaxValue;
        if (candidates == null)
        {
            return -1;
        }

        for (var i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            if (!Acceptable(c) || giveUp != null && giveUp.Contains(c.Id))
            {
                continue;
            }

            // The item nearest the companion wins, with ties going to the lower id. A NaN distance
            // never compares as nearer, so that item is never picked.
            if (c.DistanceFromNpc < bestDistance || c.DistanceFromNpc == bestDistance && c.Id < candidates[best].Id)
            {
                best = i;
                bestDistance = c.DistanceFromNpc;
            }
        }

        return best;
    }

    /// <summary>
    /// Close enough to the item to take it.
    /// </summary>
    public static bool InReach(float distance)
    {
        // NaN and negative distances are never in reach.
        return distance >= 0f && distance <= ReachMeters;
    }

    public static bool GiveUp(float secondsOnThisItem)
    {
        // Gives up at exactly 12 seconds, not only after.
        return secondsOnThisItem >= GiveUpSeconds;
    }
}

/// <summary>
/// Facts and choices behind the companion's ranged style: holding distance instead of
/// running into melee with a bow in her hands, and shooting when she does not step.
/// </summary>
public static class RangedKiteRules
{
    /// <summary>
    /// The smallest distance at which the companion steps away from an attacker.
    /// </summary>
    public const float MinTrigger = 5f;

    /// <summary>
    /// Beyond this distance the companion no longer steps away.
    /// </summary>
    public const float MaxDistance = 9f;

    /// <summary>
    /// How long one step away lasts at most.
    /// </summary>
    public const float StepSeconds = 1.5f;

    /// <summary>
    /// Pause between two steps.
    /// </summary>
    public const float CooldownSeconds = 3f;

    /// <summary>
    /// Below this stamina fraction the companion no longer steps away and only shoots.
    /// </summary>
    public const float MinStaminaFraction = 0.2f;

    /// <summary>
    /// A heading with less clearance than this is not taken.
    /// </summary>
    public const float MinClearance = 2f;

    /// <summary>
    /// Length of a single step.
    /// </summary>
    public const float StepMeters = 4f;

    /// <summary>
    /// Headings tried around the away direction, 45 degrees apart.
    /// </summary>
    public const int Headings = 8;

    /// <summary>
    /// Kiting is worth it only against a melee walker with reach up to 6 that is at most 1.6 times
    /// as fast; an own speed of 5 allows up to 8. An unknown own speed (zero, negative or NaN) or a
    /// NaN enemy speed lets it pass, but a NaN reach does not.
    /// </summary>
    public static bool Useful(float enemyReach, float enemySpeed, float ownSpeed, bool enemyRanged, bool enemyFlying)
    {
        return !enemyRanged && !enemyFlying && enemyReach <= 6f
               && (!(ownSpeed > 0f) || float.IsNaN(enemySpeed) || enemySpeed <= ownSpeed * 1.6f);
    }

    /// <summary>
    /// Whether anything asks for distance right now: the companion's own ranged
    /// stance, a switch to a ranged weapon while the fight is going, or combat
    /// tactics asking to keep distance.
    /// </summary>
    public static bool Wanted(bool rangedStance, bool kitingSwitch, bool tacticsKeepDistance)
    {
        return rangedStance | kitingSwitch | tacticsKeepDistance;
    }

    /// <summary>
    /// How close an attacker may come before the companion steps away: its reach plus
    /// a margin, never less than five metres.
    /// </summary>
    public static float TriggerDistance(float enemyReach)
    {
        // A reach of 1 gives 5 and a reach of 4 gives 6.5. A NaN reach counts as zero.
        return Math.Max(5f, (float.IsNaN(enemyReach) ? 0f : enemyReach) + 2.5f);
    }

    /// <summary>
    /// The checks run in order: anything ruling kiting out, then a bad distance, then low stamina,
    /// then the step itself. Any other case shoots when it can.
    /// </summary>
    public static KiteDecision Decide(bool kitingWanted, bool useful, bool rangedInHand, bool canShoot, bool attacking,
        float distance, float enemyReach, float staminaFraction, float cooldownLeft, float stepLeft)
    {
        if (!kitingWanted || !useful || !rangedInHand || attacking)
        {
            return KiteDecision.None;
        }

        if (float.IsNaN(distance) || distance < 0f)
        {
            return KiteDecision.None;
        }

        if (staminaFraction < MinStaminaFraction)
        {
            return canShoot ? KiteDecision.Shoot : KiteDecision.None;
        }

        // The attacker must be inside both the trigger distance and 9 m, with no cooldown left and
        // some step time left.
        if (distance < TriggerDistance(enemyReach) && distance < MaxDistance && cooldownLeft <= 0f && stepLeft > 0f)
        {
            return KiteDecision.StepBack;
        }

        return canShoot ? KiteDecision.Shoot : KiteDecision.None;
    }

    /// <summary>
    /// Picks the best heading out of the clearance measured for each: one that fits a
    /// step at all, leads away from the enemy and towards the commander, all folded into
    /// one score.
    /// </summary>
    public static int ChooseHeading(float[] clearance, float[] towardCommander)
    {
        if (clearance == null || clearance.Length != Headings)
        {
            return -1;
        }

        var best = -1;
        var bestScore = float.MinValue;
        for (var i = 0; i < Headings; i++)
        {
            var room = float.IsNaN(clearance[i]) ? 0f : clearance[i];
            if (room < MinClearance)
            {
                continue;
            }

            // Heading i lies i×45 degrees from the away direction. A cosine below -0.2 drops
            // headings 3 to 5, which lead back toward the enemy, while the sideways headings 2 and
            // 6 stay.
            var outward = (float)Math.Cos(i * Math.PI / 4d);
            if (outward < -0.2f)
            {
                continue;
            }

            var towards = towardCommander != null && towardCommander.Length == Headings && !float.IsNaN(towardCommander[i]) ? towardCommander[i] : 0f;
            // Room counts up to 6 m. Heading 0 with 6 m of room and no pull toward the commander
            // scores 2 + 0 + 1.5 = 3.5; with 3 m of room the room part is 0.75.
            var score = outward * 2f + towards * 0.8f + (Math.Min(room, StepMeters + 2f) / (StepMeters + 2f)) * StepSeconds;
            // A score has to beat the best by more than 0.0001, so near ties keep the lower index.
            if (score > bestScore + 0.0001f)
            {
                bestScore = score;
                best = i;
            }
        }

        return best;
    }

    /// <summary>
    /// The direction for heading <paramref name="index"/>: the away direction rotated
    /// in steps of 45 degrees.
    /// </summary>
    public static void HeadingVector(int index, float awayX, float awayZ, out float x, out float z)
    {
        // Index 0 returns the away direction itself, and index 2 gives (awayZ, -awayX). The index
        // is not range-checked, so any integer rotates by index × 45 degrees.
        var angle = index * Math.PI / 4d;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        x = (float)(awayX * cos + awayZ * sin);
        z = (float)(-awayX * sin + awayZ * cos);
    }
}

/// <summary>
/// Whether the ranged weapon in hand lets the companion shoot and kite at all.
/// </summary>
public static class KiteShooterRules
{
    /// <summary>
    /// Because the checks run in this order, a broken weapon reports Broken even when there is no
    /// ammunition.
    /// </summary>
    public static ShooterState Evaluate(bool rangedInHand, bool broken, int ammo, bool requiresReload,
        bool loaded, bool loading, bool reloadAffordable)
    {
        if (!rangedInHand)
        {
            return ShooterState.NoWeapon;
        }

        if (broken)
        {
            return ShooterState.Broken;
        }

        if (ammo <= 0)
        {
            return ShooterState.NoAmmo;
        }

        if (!requiresReload || loaded)
        {
            return ShooterState.Ready;
        }

        // A reload already under way counts as Reloading, whatever stamina it costs.
        if (loading)
        {
            return ShooterState.Reloading;
        }

        return reloadAffordable ? ShooterState.Reloading : ShooterState.CannotAffordReload;
    }

    public static bool MayKite(ShooterState state)
    {
        return state == ShooterState.Ready || state == ShooterState.Reloading;
    }

    /// <summary>
    /// A ready shooter only steps back once the attacker is close enough that its own attack
    /// would land; otherwise she shoots from where she stands. A reloading shooter keeps
    /// stepping.
    /// </summary>
    public static KiteDecision Refine(KiteDecision decision, ShooterState state, float distance, float enemyReach)
    {
        // A state that may not kite suppresses shooting too, not only stepping.
        if (!MayKite(state))
        {
            return KiteDecision.None;
        }

        if (decision == KiteDecision.StepBack && state == ShooterState.Ready)
        {
            var reach = float.IsNaN(enemyReach) || enemyReach < 0f ? 0f : enemyReach;
            // With a reach of 2, the shooter steps back within 3.5 m and shoots from farther out.
            // A NaN distance fails the test and shoots.
            if (!(distance <= reach + ImminentMargin))
            {
                return KiteDecision.Shoot;
            }
        }

        return decision;
    }

    public static string Describe(ShooterState state)
    {
        switch (state)
        {
            case ShooterState.NoWeapon:
                return "no ranged weapon in hand";
            case ShooterState.NoAmmo:
                return "no ammunition for the ranged weapon in hand";
            case ShooterState.Broken:
                return "the ranged weapon is broken";
            case ShooterState.CannotAffordReload:
                return "not enough stamina for the reload and the defence reserve";
            case ShooterState.Reloading:
                return "reloading";
            default:
                return "ready to shoot";
        }
    }

    /// <summary>
    /// How far beyond the attacker's reach a ready shooter still steps back instead of
    /// shooting.
    /// </summary>
    public const float ImminentMargin = 1.5f;
}

/// <summary>
/// The ranged shooter's own state between ticks: the step in progress, the heading it
/// follows and how much longer it waits before stepping again.
/// </summary>
public sealed class RangedKiteController
{
    /// <summary>
    /// How long one heading is trusted before being measured again.
    /// </summary>
    public const float HeadingRefreshSeconds = 0.4f;

    /// <summary>
    /// Times here are on the caller's clock, and -1 means no step or no cooldown.
    /// </summary>
    private float stepUntil = -1f;

    private float cooldownUntil = -1f;

    /// <summary>
    /// -1000 forces a fresh measurement on the next tick.
    /// </summary>
    private float headingAt = -1000f;

    /// <summary>
    /// The heading the current step follows, or -1 when none is known.
    /// </summary>
    public int Heading { get; private set; } = -1;

    public int Bursts { get; private set; }

    /// <summary>
    /// Steps that could not be taken because no heading had room.
    /// </summary>
    public int BlockedBursts { get; private set; }

    /// <summary>
    /// Whether a step away is in progress; shooting while one is would defeat it.
    /// </summary>
    public bool Stepping
    {
        get { return stepUntil >= 0f; }
    }

    public float CooldownLeft(float now)
    {
        return cooldownUntil > now ? cooldownUntil - now : 0f;
    }

    public float StepLeft(float now)
    {
        // During a step this is the time left, which turns negative once the step runs out.
        // Otherwise it is a full step when no cooldown is left, and zero during a cooldown.
        return stepUntil >= 0f ? stepUntil - now : (CooldownLeft(now) <= 0f ? RangedKiteRules.StepSeconds : 0f);
    }

    public bool NeedsHeading(float now)
    {
        return Heading < 0 || now - headingAt > HeadingRefreshSeconds;
    }

    public void InvalidateHeading()
    {
        Heading = -1;
        headingAt = -1000f;
    }

    /// <summary>
    /// Advances the state for one tick and reports whether the step carries on. A step keeps
    /// going only while the decision holds; a step that ran out of time or of need starts a
    /// cooldown.
    /// </summary>
    public bool Advance(KiteDecision decision, float now)
    {
        if (decision == KiteDecision.StepBack)
        {
            // A StepBack during a running step does not extend it. Bursts counts started steps
            // only.
            if (stepUntil < 0f)
            {
                stepUntil = now + RangedKiteRules.StepSeconds;
                Bursts++;
            }

            return true;
        }

        // A Shoot before the step's time is up leaves the step open. The step closes when its time
        // runs out or a None arrives.
        if (stepUntil >= 0f && (now >= stepUntil || decision == KiteDecision.None))
        {
            EndBurst(now);
        }

        return false;
    }

    /// <summary>
    /// Records the heading measured for the step. A heading that found no room ends the
    /// step and starts the cooldown.
    /// </summary>
    public bool AcceptHeading(int heading, float now)
    {
        headingAt = now;
        // A heading outside 0..7 counts as blocked.
        if (heading < 0 || heading >= RangedKiteRules.Headings)
        {
            Heading = -1;
            BlockedBursts++;
            EndBurst(now);
            return false;
        }

        Heading = heading;
        return true;
    }

    /// <summary>
    /// The Bursts and BlockedBursts counters survive a reset.
    /// </summary>
    public void Reset()
    {
        stepUntil = -1f;
        cooldownUntil = -1f;
        headingAt = -1000f;
        Heading = -1;
    }

    private void EndBurst(float now)
    {
        stepUntil = -1f;
        // The next step can start only 3 s from now, since StepLeft is zero until then.
        cooldownUntil = now + RangedKiteRules.CooldownSeconds;
        Heading = -1;
        headingAt = -1000f;
    }
}

/// <summary>
/// Scaling of the defensive loadout by the number of opponents and the size of their hits.
/// </summary>
public static class LoadoutRules
{
    public const float CrowdStep = 0.2f;

    /// <summary>
    /// Below this fraction of the companion's total health, a single opponent's hit
    /// counts as small.
    /// </summary>
    public const float SmallHitFraction = 0.08f;

    /// <summary>
    /// The scale used against a single opponent whose hits are small.
    /// </summary>
    public const float SmallHitScale = 0.7f;

    /// <summary>
    /// The lowest scale returned.
    /// </summary>
    public const float Minimum = 0.5f;

    public const float Maximum = 1.8f;

    /// <summary>
    /// Sizing for a fight against more than one opponent, and a smaller response against a
    /// single opponent whose hits are small.
    /// </summary>
    public static float DefenseScale(int opponents, float expectedHit, float maxHealth)
    {
        // One opponent gives 1.0, three give 1.4, and four or more stop at 1.6. Zero or negative
        // counts give 1.0.
        var scale = 1f + CrowdStep * Math.Max(0, Math.Min(3, opponents - 1));
        // A hit of 20 against 300 health is under 8%, so a single opponent gives 0.7.
        if (opponents <= 1 && expectedHit > 0f && maxHealth > 0f && !float.IsNaN(expectedHit) && !float.IsNaN(maxHealth)
            && expectedHit / maxHealth < SmallHitFraction)
        {
            scale = SmallHitScale;
        }

        return Math.Max(Minimum, Math.Min(Maximum, scale));
    }
}
