using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>
/// How tough a creature and how hard a biome are, drawn from the base alone.
/// A biome's level follows the strongest non-boss, attacking creature that
/// its spawns place there.
/// </summary>
public static class KnowledgeTiers
{
    /// <summary>
    /// How many points of health stand for one point of attack when a
    /// creature's attack has to be read from its health.
    /// </summary>
    public const float HealthToDamage = 8f;

    /// <summary>
    /// The least health a creature with no recorded attack must have before
    /// its attack is read from its health.
    /// </summary>
    public const float NoAttackDataHealth = 100f;

    /// <summary>
    /// The attack a creature is read by. A creature that declares no attack
    /// and no damage but has at least <see cref="NoAttackDataHealth"/> health
    /// is read by its health divided by <see cref="HealthToDamage"/>; any
    /// other creature by its strongest recorded attack.
    /// </summary>
    public static float AttackOf(KbCreature creature) =>
        creature.AttackCount == 0 && creature.MaxAttackDamage <= 0.01f && creature.Health >= NoAttackDataHealth
            ? creature.Health / HealthToDamage
            : creature.MaxAttackDamage;

    /// <summary>
    /// How much of a threat a creature is: its attack (at least 1), raised by
    /// its health.
    /// </summary>
    public static double Threat(KbCreature creature) =>
        Math.Max(1f, AttackOf(creature)) * (1.0 + creature.Health / 300.0);

    /// <summary>
    /// The relative hardness of every biome. A biome's threat is the hardest
    /// creature its firing spawns place there without a required world key;
    /// bosses and creatures that do not attack are left out. Biomes are then
    /// ordered by that threat, and a biome starts a new level only when its
    /// threat is more than a quarter above the one that opened the current
    /// level.
    /// </summary>
    public static IReadOnlyDictionary<KbBiome, int> Of(KnowledgeBase kb)
    {
        var hardest = new Dictionary<KbBiome, double>();
        foreach (var spawn in kb.Spawns)
        {
            // Spawns gated by a world key, unknown creatures, bosses and creatures that do not
            // attack never raise a biome's threat. A biome left only with such spawns gets no
            // level at all.
            if (!spawn.Fires || spawn.Creature.Length == 0 || spawn.RequiredGlobalKey.Length > 0
                || !kb.TryGetCreature(spawn.Creature, out var creature)
                || creature == null || creature.IsBoss || AttackOf(creature) <= 0.01f)
            {
                continue;
            }
            // Worked example: no attacks, no damage, health 200, so the attack is 200 / 8 = 25 and
            // the threat is 25 × (1 + 200/300) ≈ 41.7.
            var threat = Threat(creature);
            foreach (var biome in Singles(spawn.Biomes))
            {
                if (!hardest.TryGetValue(biome, out var known) || threat > known)
                {
                    hardest[biome] = threat;
                }
            }
        }
        var ranked = new Dictionary<KbBiome, int>();
        var level = -1;
        var keep = -1.0;
        // Ties in threat are broken by the biome's flag value, so the levels come out the same on
        // every run.
        foreach (var pair in hardest.OrderBy(p => p.Value).ThenBy(p => (int)p.Key))
        {
            // Biomes within a quarter of the one that opened the level share
            // it; a larger lead puts the harder one on a level of its own.
            if (level < 0 || pair.Value > keep * 1.25)
            {
                ++level;
                keep = pair.Value;
            }
            ranked[pair.Key] = level;
        }
        return ranked;
    }

    /// <summary>The biomes a combined flag names, one at a time.</summary>
    public static IEnumerable<KbBiome> Singles(KbBiome flags)
    {
        // Only these nine flags are read; any other bit set in flags is ignored.
        foreach (var biome in new[]
                 {
                     KbBiome.Meadows, KbBiome.Swamp, KbBiome.Mountain, KbBiome.BlackForest, KbBiome.Plains,
                     KbBiome.AshLands, KbBiome.DeepNorth, KbBiome.Ocean, KbBiome.Mistlands
                 })
        {
            if ((flags & biome) != 0)
            {
                yield return biome;
            }
        }
    }

    /// <summary>
    /// The easiest level among the biomes a place spans. A biome without a
    /// known level counts as 1; a place with no biome at all stands at 0.
    /// </summary>
    public static int Lowest(IReadOnlyDictionary<KbBiome, int> tiers, KbBiome flags)
    {
        var lowest = int.MaxValue;
        foreach (var biome in Singles(flags))
        {
            // A biome that had no qualifying spawn is placed at level 1, not at the easiest level
            // 0.
            var level = tiers.TryGetValue(biome, out var known) ? known : 1;
            if (level < lowest)
            {
                lowest = level;
            }
        }
        // int.MaxValue still standing means flags named none of the nine biomes.
        return lowest == int.MaxValue ? 0 : lowest;
    }
}
