/*
 * Builds a boss hazard profile from an atlas catalog. The boss is looked up by prefab, first by
 * exact name and then by a scan that ignores case. Each distinct carried item with a primary
 * attack becomes an attack row, and each hinted escort the catalog knows becomes an escort summary
 * built from its own rows. The boss's resists become eight damage multipliers in a fixed order.
 * All of this goes to BossHazardBuilder.Build, together with a cloud radius and duration that fall
 * back to fixed hints. A missing catalog, an empty prefab or an unknown creature gives null, and a
 * boss with no hint gets no escorts.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a boss and the creatures that come with him can do, read from the atlas.</summary>
    public static class BossHazardAtlas
    {
        /// <summary>
        /// Cloud radius used when the caller passes zero or less.
        /// </summary>
        public const float CloudRadiusHint = 7f;
        public const float CloudSecondsHint = 10f;

        /// <summary>The escorts hinted for a boss, or none.</summary>
        public static string[] EscortsOf(string bossPrefab)
        {
            // A null or empty prefab, or a boss with no hint, gives an empty array, never null.
            if (!string.IsNullOrEmpty(bossPrefab))
            {
                foreach (KeyValuePair<string, string[]> hint in EscortHints)
                {
                    if (string.Equals(hint.Key, bossPrefab, StringComparison.OrdinalIgnoreCase))
                    {
                        return hint.Value;
                    }
                }
            }
            return Array.Empty<string>();
        }

        /// <summary>The bosses that have escort hints.</summary>
        public static IEnumerable<string> HintedBosses()
        {
            foreach (KeyValuePair<string, string[]> hint in EscortHints)
            {
                yield return hint.Key;
            }
        }

        public static BossHazardProfile For(string bossPrefab, float cloudRadius = 0f, float cloudSeconds = 0f)
        {
            return For(AtlasData.Catalog, bossPrefab, cloudRadius, cloudSeconds);
        }

        public static BossHazardProfile For(AtlasCatalog catalog, string bossPrefab, float cloudRadius = 0f, float cloudSeconds = 0f)
        {
            // Null covers three cases: no catalog, an empty prefab, or a creature that neither
            // lookup below finds.
            if (catalog == null || string.IsNullOrEmpty(bossPrefab))
            {
                return null;
            }
            // The exact lookup runs first, and the linear case-insensitive scan over every
            // creature runs only when it returns null.
            AtlasCreature creature = catalog.Creature(bossPrefab) ?? FindIgnoringCase(catalog, bossPrefab);
            if (creature == null)
            {
                return null;
            }

            List<BossHazardAttack> attacks = Rows(catalog, creature);
            List<BossEscortKind> escorts = new List<BossEscortKind>();
            // Hints are looked up by the catalog's spelling of the prefab, and hinted ids the
            // catalog does not know are dropped, so the escort list may be shorter than the hint.
            foreach (string id in EscortsOf(creature.Prefab))
            {
                BossEscortKind escort = Escort(catalog, id);
                if (escort != null)
                {
                    escorts.Add(escort);
                }
            }

            // A radius or duration of zero or less falls back to the hints, so the defaults give 7
            // and 10, and a radius of -1 also gives 7.
            return BossHazardBuilder.Build(creature.Prefab, creature.CanSwim, Factors(creature.Resist), attacks, escorts,
                                           cloudRadius > 0f ? cloudRadius : CloudRadiusHint,
                                           cloudSeconds > 0f ? cloudSeconds : CloudSecondsHint);
        }

        /// <summary>The damage multipliers in the order blunt, slash, pierce, fire, frost, lightning, poison, spirit.</summary>
        public static float[] Factors(in AtlasResist resist)
        {
            // Each resist value is cast to byte before it is mapped, and callers tell the eight
            // damage types apart only by their position in this array.
            return new[]
            {
                BossHazardBuilder.Multiplier((byte)resist.Blunt),
                BossHazardBuilder.Multiplier((byte)resist.Slash),
                BossHazardBuilder.Multiplier((byte)resist.Pierce),
                BossHazardBuilder.Multiplier((byte)resist.Fire),
                BossHazardBuilder.Multiplier((byte)resist.Frost),
                BossHazardBuilder.Multiplier((byte)resist.Lightning),
                BossHazardBuilder.Multiplier((byte)resist.Poison),
                BossHazardBuilder.Multiplier((byte)resist.Spirit),
            };
        }

        /// <summary>One row per distinct item the creature carries that has a primary attack.</summary>
        public static List<BossHazardAttack> Rows(AtlasCatalog catalog, AtlasCreature creature)
        {
            List<BossHazardAttack> rows = new List<BossHazardAttack>();
            // The set compares ordinally, so an item carried twice yields one row, but names that
            // differ only in case each get a row.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (AtlasCreatureItem carried in creature.Items)
            {
                // Null entries are skipped, and seen.Add returns false for an item already
                // handled.
                if (carried == null || !seen.Add(carried.Item))
                {
                    continue;
                }
                AtlasItem item = catalog.Item(carried.Item);
                // Items missing from the catalog, or items without a primary attack, add no row.
                if (item?.Primary != null)
                {
                    rows.Add(Row(item, item.Primary));
                }
            }
            return rows;
        }

        public static BossHazardAttack Row(AtlasItem item, AtlasAttack attack)
        {
            AtlasDamage damage = item.Damage;
            // Null animation and projectile names become empty strings. An attack type outside the
            // projectile, area and melee groups leaves all three flags false.
            return new BossHazardAttack
            {
                Item = item.Prefab,
                Animation = attack.Animation ?? "",
                Projectile = attack.Projectile ?? "",
                IsProjectile = attack.Type == AtlasAttackType.Projectile || attack.Type == AtlasAttackType.TriggerProjectile,
                IsArea = attack.Type == AtlasAttackType.Area,
                IsMelee = attack.Type == AtlasAttackType.Horizontal || attack.Type == AtlasAttackType.Vertical,
                AttackRange = attack.Range,
                AiRange = item.AiRange,
                AiRangeMin = item.AiRangeMin,
                AiInterval = item.AiInterval,
                Multiplier = attack.DamageMultiplier,
                Blunt = damage.Blunt,
                Slash = damage.Slash,
                Pierce = damage.Pierce,
                Fire = damage.Fire,
                Frost = damage.Frost,
                Lightning = damage.Lightning,
                Poison = damage.Poison,
                Spirit = damage.Spirit,
            };
        }

        public static BossEscortKind Escort(AtlasCatalog catalog, string id)
        {
            AtlasCreature creature = catalog.Creature(id);
            if (creature == null)
            {
                return null;
            }
            // Of the escort's resists, only the blunt one is kept.
            BossEscortKind escort = new BossEscortKind
            {
                Prefab = creature.Prefab,
                Health = creature.Health,
                BluntFactor = BossHazardBuilder.Multiplier((byte)creature.Resist.Blunt),
            };
            foreach (BossHazardAttack attack in Rows(catalog, creature))
            {
                // HardestHit keeps the largest ToCharacters value seen across all of the escort's
                // rows.
                escort.HardestHit = Math.Max(escort.HardestHit, attack.ToCharacters);
                // Because the test is >=, a later area attack with equal poison replaces the
                // earlier one, so on a tie the last such row sets BurstReach.
                if (attack.IsArea && attack.PoisonPart > 0f && attack.PoisonPart >= escort.BurstPoison)
                {
                    escort.BurstPoison = attack.PoisonPart;
                    // The reach is the larger of the two ranges, so an AI range of 5 and an attack
                    // range of 3 give 5.
                    escort.BurstReach = Math.Max(attack.AiRange, attack.AttackRange);
                }
            }
            return escort;
        }

        private static AtlasCreature FindIgnoringCase(AtlasCatalog catalog, string prefab)
        {
            // Returns the first creature, in catalog order, whose prefab matches while ignoring
            // case.
            foreach (AtlasCreature creature in catalog.Creatures)
            {
                if (string.Equals(creature.Prefab, prefab, StringComparison.OrdinalIgnoreCase))
                {
                    return creature;
                }
            }
            return null;
        }

        /// <summary>
        /// EscortsOf scans this array in order and takes the first key that matches while ignoring
        /// case.
        /// </summary>
        private static readonly KeyValuePair<string, string[]>[] EscortHints = new[]
        {
            new KeyValuePair<string, string[]>("Bonemass", new[] { "Blob", "BlobElite", "Skeleton" }),
            new KeyValuePair<string, string[]>("gd_king", new[] { "TentaRoot" }),
        };
    }
}
