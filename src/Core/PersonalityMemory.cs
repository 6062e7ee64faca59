/*
 * Derives a companion's fixed traits from its world uid and id, then turns them into thresholds
 * for routine planning. ForIdentity hashes that pair with SHA-256, so the same pair yields the
 * same traits on every call. It maps six hash bytes into 0.2–0.8 and passes them to the validating
 * constructor. PlanningPolicy turns the traits into clamped thresholds, which ShouldRetreat and
 * CanExplore compare against observed fractions.
 */
namespace Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>Fixed hidden traits generated once per world and companion.</summary>
public sealed class CompanionPersonality
{
    public float Caution { get; }
    public float Courage { get; }
    public float Sociability { get; }
    public float Curiosity { get; }
    public float Discipline { get; }
    public float HomeAttachment { get; }
    public CompanionPersonality(float caution, float courage, float sociability, float curiosity,
        float discipline, float homeAttachment)
    {
        foreach (float trait in new[] { caution, courage, sociability, curiosity, discipline, homeAttachment })
        {
            if (float.IsNaN(trait) || float.IsInfinity(trait) || trait < 0f || trait > 1f)
            {
                throw new ArgumentException("Invalid personality trait");
            }
        }

        Caution = caution;
        Courage = courage;
        Sociability = sociability;
        Curiosity = curiosity;
        Discipline = discipline;
        HomeAttachment = homeAttachment;
    }

    public static CompanionPersonality ForIdentity(long worldUid, string npcId)
    {
        if (worldUid == 0 || string.IsNullOrWhiteSpace(npcId))
        {
            throw new ArgumentException("Missing personality identity");
        }

        using SHA256 hash = SHA256.Create();
        // The hashed text is the invariant-culture decimal uid and the id joined by a colon, so
        // the result does not vary with the machine's culture.
        byte[] seed = hash.ComputeHash(Encoding.UTF8.GetBytes(
            worldUid.ToString(CultureInfo.InvariantCulture) + ":" + npcId));
        // Each of the first six hash bytes maps linearly into 0.2–0.8: byte 0 gives 0.2, byte 255
        // gives 0.8, and byte 128 gives about 0.50.
        float Trait(int index) => 0.2f + seed[index] / 255f * 0.6f;
        return new CompanionPersonality(Trait(0), Trait(1), Trait(2),
            Trait(3), Trait(4), Trait(5));
    }
    public PersonalityPlanningPolicy PlanningPolicy => new(this);
}
/// <summary>Bounded read-only values used by routine planning.</summary>
public readonly struct PersonalityPlanningPolicy
{
    public float RetreatHealthFraction { get; }
    public float CombatStaminaReserveFraction { get; }
    public float MaximumExplorationRisk { get; }
    public bool PreferHomeAtNight { get; }
    public float RoutineCommentIntervalSeconds { get; }
    public static PersonalityPlanningPolicy Default => DefaultPolicy;

    /// <summary>
    /// With the neutral 0.5 traits used by Default, the formulas give the following: retreat at
    /// 0.32 health, a 0.22 stamina reserve, and exploration risk up to 0.15. Home at night is
    /// preferred because 0.5 + 0.5 reaches 1, and comments come every 120 seconds.
    /// </summary>
    internal PersonalityPlanningPolicy(CompanionPersonality traits)
    {
        RetreatHealthFraction = Clamp(0.27f + traits.Caution * 0.18f - traits.Courage * 0.08f, 0.22f, 0.45f);
        CombatStaminaReserveFraction = Clamp(0.14f + traits.Caution * 0.12f + traits.Discipline * 0.04f,
            0.14f, 0.30f);
        MaximumExplorationRisk = Clamp(0.12f + traits.Curiosity * 0.16f - traits.Caution * 0.10f,
            0.05f, 0.28f);
        PreferHomeAtNight = traits.Caution + traits.HomeAttachment >= 1f;
        // This value is not clamped: sociability from 0 to 1 gives 180 down to 60 seconds.
        RoutineCommentIntervalSeconds = 180f - traits.Sociability * 120f;
    }

    private static float Clamp(float value, float minimum, float maximum)
        => Math.Max(minimum, Math.Min(maximum, value));

    /// <summary>
    /// Any NaN, infinite or out-of-range fraction returns true, as does a value exactly equal to
    /// its threshold.
    /// </summary>
    public bool ShouldRetreat(float healthFraction, float staminaFraction)
        => !Finite(healthFraction) || !Finite(staminaFraction)
           || healthFraction < 0f || healthFraction > 1f
           || staminaFraction < 0f || staminaFraction > 1f
           || healthFraction <= RetreatHealthFraction
           || staminaFraction <= CombatStaminaReserveFraction;

    /// <summary>
    /// An urgent order lifts the personal cap to 0.28, the top of MaximumExplorationRisk's range,
    /// but the caller's permitted risk still bounds it.
    /// </summary>
    public bool CanExplore(float observedRisk, float permittedRisk, bool urgentOrder)
        => Finite(observedRisk) && Finite(permittedRisk)
           && observedRisk >= 0f && permittedRisk >= 0f
           && observedRisk <= Math.Min(permittedRisk,
                urgentOrder ? 0.28f : MaximumExplorationRisk);
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    // Computed once from neutral traits.
    private static readonly PersonalityPlanningPolicy DefaultPolicy
        = new CompanionPersonality(0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f).PlanningPolicy;
}
