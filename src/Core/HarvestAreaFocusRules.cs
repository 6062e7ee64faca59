using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Inside an area already worked, prefer a nearby damaged node over
/// restarting at the nearest undamaged one.
/// </summary>
public static class HarvestAreaFocusRules
{
    /// <summary>How much a fully spent node's distance key shrinks.</summary>
    public const float NearerWhenDead = 0.6f;

    /// <summary>How much a negative key grows for a fully spent node.</summary>
    public const float ScoreGainWhenDead = 1.5f;

    /// <summary>How much more damaged a node must be to let a claimed one go.</summary>
    public const float SwitchMargin = 0.2f;

    /// <summary>A switch needs this many landed blows already - never the first.</summary>
    public const int MinimumSwings = 1;

    /// <summary>Watched after a position empties before it is declared dead.</summary>
    public const float PauseSeconds = 1f;

    /// <summary>Farthest a switch candidate may lie from the current node, metres.</summary>
    public const float NeighbourMetres = 1.6f;

    /// <summary>Share of the attack range within which a candidate counts as reachable.</summary>
    public const float ReachFraction = 0.85f;

    /// <summary>Report one trace record per this many prediction polls.</summary>
    public const int DiagnosticEvery = 8;

    /// <summary>
    /// The 0..1 health fraction of a node whose maximum is known, or 1.0 when
    /// it is not - an unknown maximum counts as undamaged. A dead node reads 0.
    /// </summary>
    public static float Fraction(float health, float maximum)
    {
        // A non-finite value, or a maximum of zero or below, reads as undamaged, so such a node
        // gains no preference.
        if (float.IsNaN(health) || float.IsInfinity(health)
            || float.IsNaN(maximum) || float.IsInfinity(maximum) || maximum <= 0f)
        {
            return 1f;
        }
        // Zero or negative health reads as dead.
        if (health <= 0f)
        {
            return 0f;
        }
        // Health above the maximum is clamped to one.
        return health >= maximum ? 1f : health / maximum;
    }

    /// <summary>
    /// Rank one live candidate by how close to finished it is. A positive key
    /// is scaled down by the square of <c>1 - NearerWhenDead * damage</c>; a
    /// negative key is scaled up by <c>1 + ScoreGainWhenDead * damage</c>. An
    /// undamaged node keeps its key.
    /// </summary>
    public static float Rank(float key, float fraction)
    {
        // Non-finite input returns the key unchanged.
        if (float.IsNaN(key) || float.IsInfinity(key)
            || float.IsNaN(fraction) || float.IsInfinity(fraction))
        {
            return key;
        }
        // Example: fraction 0.5 gives damage 0.5. A key of 10 becomes 10 * 0.7 * 0.7 = 4.9, and a
        // key of -10 becomes -10 * 1.75 = -17.5. A dead node turns a key of 10 into 1.6.
        float damage = 1f - Math.Max(0f, Math.Min(1f, fraction));
        if (damage <= 0f)
        {
            return key;
        }
        if (key < 0f)
        {
            return key * (1f + ScoreGainWhenDead * damage);
        }
        float easing = 1f - NearerWhenDead * damage;
        return key * easing * easing;
    }

    /// <summary>
    /// May the current node be left for a more damaged neighbour? Only after a
    /// landed blow, for a live candidate clearly more damaged, within
    /// <see cref="NeighbourMetres"/> of the current node and within reach.
    /// </summary>
    public static bool ShouldSwitch(float currentFraction, float candidateFraction,
                                    int landedSwings,
                                    float candidateFromCurrent, float candidateFromChest,
                                    float attackRange)
    {
        if (landedSwings < MinimumSwings)
        {
            return false;
        }
        if (float.IsNaN(currentFraction) || float.IsNaN(candidateFraction)
            || candidateFraction <= 0f)
        {
            return false;
        }
        // Example: at a current fraction of 0.7 the candidate must be at 0.5 or below.
        if (!(candidateFraction <= currentFraction - SwitchMargin))
        {
            return false;
        }
        if (float.IsNaN(candidateFromCurrent) || float.IsInfinity(candidateFromCurrent)
            || candidateFromCurrent > NeighbourMetres)
        {
            return false;
        }
        if (float.IsNaN(candidateFromChest) || float.IsInfinity(candidateFromChest)
            || float.IsNaN(attackRange) || attackRange <= 0f)
        {
            return false;
        }
        // Example: an attack range of 2 m admits candidates up to 1.7 m from the chest.
        return candidateFromChest <= attackRange * ReachFraction;
    }

    /// <summary>Smaller fraction wins, then the nearer one.</summary>
    public static bool Better(float fraction, float distance, float bestFraction, float bestDistance)
    {
        // Fractions within 0.0001 of each other count as equal, and distance then decides.
        if (fraction < bestFraction - 0.0001f)
        {
            return true;
        }
        return Math.Abs(fraction - bestFraction) <= 0.0001f && distance < bestDistance;
    }
}
