/*
 * Turns a creature profile and optional equipment into fighting advice. One pass over at most 128
 * attacks collects melee reach, the largest physical and elemental hits, projectile and area
 * flags, and whether any melee contact attack is verified parryable. From these it derives
 * reference numbers, block, parry and dodge flags, and an approach. A second pass sorts the eight
 * damage types into preferred and avoided by resistance label. A null attack, an out-of-range
 * number, too many attacks or an unrecognised label marks the data incomplete, which clears block,
 * parry and approach.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Kind is compared ordinally against "Projectile" and "Area"; any other value counts as melee
/// contact.
/// </summary>
public sealed class CreatureTacticsAttack
{
    public string Id = "";
    public string Kind = "";
    public string Projectile = "";
    public float Range;
    public float AiRange;
    public float MinimumRange;
    public float Interval;
    public float PhysicalDamage;
    public float ElementalDamage;
    public bool ParryabilityVerified;
}

/// <summary>
/// Resistance needs a recognised label for each of the eight lowercase damage type names; a missing
/// key makes the advice incomplete.
/// </summary>
public sealed class CreatureTacticsProfile
{
    public string Id = "";
    public float Health;
    public float WalkSpeed;
    public float RunSpeed;
    public bool Flying;
    public IReadOnlyList<CreatureTacticsAttack> Attacks = Array.Empty<CreatureTacticsAttack>();
    public IReadOnlyDictionary<string, string> Resistance = new Dictionary<string, string>(StringComparer.Ordinal);
}

/// <summary>
/// Defaults stand in when Recommend gets null equipment.
/// </summary>
public sealed class CreatureTacticsEquipment
{
    public float BlockPower;
    public float Armor;
    public bool HasRangedWeapon;
    public float ParryBonus = 1f;
    public int DesiredHits = 20;
    public float DistanceMargin = 2f;
}

public sealed class CreatureTacticsAdvice
{
    public string Creature = "";
    public bool DataComplete;
    public bool HasProjectile;
    public bool HasAreaAttack;
    public bool BlockCandidate;
    public bool ParryCandidate;
    public bool DodgeSuggested;
    public CreatureTacticsApproach Approach;
    public float MaximumMeleeReach;
    public float DistanceReference;
    public float MaximumPhysicalHit;
    public float MaximumElementalHit;
    public float DamagePerHitReference;
    public float ArmorReference;
    public float SpeedReference;
    public IReadOnlyList<string> PreferredDamageTypes = Array.Empty<string>();
    public IReadOnlyList<string> AvoidDamageTypes = Array.Empty<string>();
    public IReadOnlyList<string> Reasons = Array.Empty<string>();
}

public static class CreatureTacticsRules
{
    /// <summary>Caps the number of attacks considered per profile.</summary>
    public const int MaximumAttacks = 128;
    private static readonly string[] DamageTypes = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
    /// <summary>
    /// Also rejects negatives and values above 1e9; Number turns any rejected value into 0 so the
    /// maxima stay usable.
    /// </summary>
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1e9f;
    private static float Number(float value) => Finite(value) ? value : 0f;

    public static CreatureTacticsAdvice Recommend(CreatureTacticsProfile profile, CreatureTacticsEquipment equipment = null)
    {
        var advice = new CreatureTacticsAdvice();
        if (profile == null)
        {
            advice.Reasons = new[] { "missing_profile" };
            return advice;
        }
        equipment ??= new CreatureTacticsEquipment();
        advice.Creature = profile.Id ?? "";
        var complete = Finite(profile.Health) && Finite(profile.WalkSpeed) && Finite(profile.RunSpeed)
                       && profile.Attacks != null && profile.Resistance != null;
        var reasons = new List<string>();
        // Only the first 128 attacks are read; a longer list is also flagged and marked
        // incomplete.
        var attacks = (profile.Attacks ?? Array.Empty<CreatureTacticsAttack>()).Take(MaximumAttacks).ToArray();
        if ((profile.Attacks?.Count ?? 0) > MaximumAttacks)
        {
            complete = false;
            reasons.Add("attack_limit");
        }

        var parryVerified = false;
        foreach (var source in attacks)
        {
            if (source == null)
            {
                complete = false;
                continue;
            }

            complete &= Finite(source.Range) && Finite(source.AiRange) && Finite(source.MinimumRange)
                        && Finite(source.Interval) && Finite(source.PhysicalDamage) && Finite(source.ElementalDamage);
            var projectile = !string.IsNullOrEmpty(source.Projectile)
                             || string.Equals(source.Kind, "Projectile", StringComparison.Ordinal);
            var area = string.Equals(source.Kind, "Area", StringComparison.Ordinal);
            advice.HasProjectile |= projectile;
            advice.HasAreaAttack |= area;
            if (!projectile)
            {
                // Area attacks count toward melee reach; projectile attacks never do.
                advice.MaximumMeleeReach = Math.Max(advice.MaximumMeleeReach, Math.Max(Number(source.Range), Number(source.AiRange)));
            }

            advice.MaximumPhysicalHit = Math.Max(advice.MaximumPhysicalHit, Number(source.PhysicalDamage));
            advice.MaximumElementalHit = Math.Max(advice.MaximumElementalHit, Number(source.ElementalDamage));
            // Parryability counts only for melee contact attacks.
            parryVerified |= source.ParryabilityVerified && !projectile && !area;
        }

        advice.DataComplete = complete;
        advice.SpeedReference = Math.Max(Number(profile.WalkSpeed), Number(profile.RunSpeed));
        // Reach 3 with margin 2 gives 5; the margin is capped at 100 and an invalid margin counts
        // as 0.
        advice.DistanceReference = advice.MaximumMeleeReach + Math.Min(100f, Number(equipment.DistanceMargin));
        // Health 400 with 20 desired hits gives 20; DesiredHits is clamped to 1..1000, so 0
        // divides by 1.
        advice.DamagePerHitReference = Number(profile.Health) / Math.Max(1, Math.Min(1000, equipment.DesiredHits));
        advice.ArmorReference = advice.MaximumPhysicalHit / 2f;
        // With a largest physical hit of 30, block power 35 qualifies, unless there is an area
        // attack, any elemental damage or incomplete data.
        advice.BlockCandidate = complete && advice.MaximumPhysicalHit > 0f
                                && !advice.HasAreaAttack && advice.MaximumElementalHit == 0f
                                && Finite(equipment.BlockPower) && equipment.BlockPower >= advice.MaximumPhysicalHit;
        advice.ParryCandidate = advice.BlockCandidate && parryVerified
                                && Finite(equipment.ParryBonus) && equipment.ParryBonus >= 1f;
        // Dodging is suggested only when there are attacks and the creature cannot be blocked,
        // shoots projectiles or has an area attack.
        advice.DodgeSuggested = attacks.Length > 0 && (!advice.BlockCandidate || advice.HasProjectile || advice.HasAreaAttack);
        // Reach 5 with no ranged weapon gives Military; a flying target with a ranged weapon gives
        // KeepDistance regardless of reach.
        advice.Approach = !complete || attacks.Length == 0 ? CreatureTacticsApproach.Unknown
            : profile.Flying && equipment.HasRangedWeapon ? CreatureTacticsApproach.KeepDistance
            : (advice.HasAreaAttack || advice.MaximumMeleeReach > 4f) ? (equipment.HasRangedWeapon ? CreatureTacticsApproach.KeepDistance : CreatureTacticsApproach.Military)
            : CreatureTacticsApproach.Melee;

        var preferred = new List<string>();
        var avoid = new List<string>();
        foreach (var damageType in DamageTypes)
        {
            var value = "";
            if (profile.Resistance != null)
            {
                // A missing key leaves value null, which falls through to the incomplete branch
                // below.
                profile.Resistance.TryGetValue(damageType, out value);
            }

            if (value is "Weak" or "VeryWeak" or "SlightlyWeak")
            {
                preferred.Add(damageType);
            }
            else if (value is "Immune" or "Ignore" or "Resistant" or "VeryResistant" or "SlightlyResistant")
            {
                avoid.Add(damageType);
            }
            else if (value != "Normal")
            {
                // "Normal" is neutral; any other unlisted label, null, or the empty string left by
                // a null Resistance marks the data incomplete.
                complete = false;
            }
        }

        // Reassigned because the resistance pass can clear complete after block, parry and
        // approach were set; DodgeSuggested is not recomputed.
        advice.DataComplete = complete;
        if (!complete)
        {
            advice.BlockCandidate = false;
            advice.ParryCandidate = false;
            advice.Approach = CreatureTacticsApproach.Unknown;
            reasons.Add("incomplete_data");
        }

        if (attacks.Length == 0)
        {
            reasons.Add("no_exported_attacks");
        }

        if (advice.HasProjectile)
        {
            reasons.Add("projectile_distance_not_safe");
        }

        if (advice.HasAreaAttack)
        {
            reasons.Add("area_attack_dodge");
        }

        if (profile.Flying)
        {
            reasons.Add("flying_target");
        }

        // These three codes are appended to every advice that has a profile.
        reasons.Add("distance_margin_policy");
        reasons.Add("damage_and_armor_are_references");
        reasons.Add("parry_requires_observed_attack_and_stamina");
        advice.PreferredDamageTypes = preferred.AsReadOnly();
        advice.AvoidDamageTypes = avoid.AsReadOnly();
        advice.Reasons = reasons.AsReadOnly();
        return advice;
    }
}
