/*
 * Derives a fighting posture for a boss from its attack profile: whether the companion presses
 * into melee first, and at what standoff. BossProfileBuilder.Build turns a capped list of attack
 * rows into a BossProfile and drops malformed rows. BossPosture.For reads that profile and falls
 * back to the shared Default posture, which has melee-first off, when the profile is unknown,
 * unreadable or has no ranged attack. StrongestHit applies the same row filters as Build to find
 * the largest damage times multiplier.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class BossPosture
    {
        public bool MeleeFirst;
        public float BlindRadius;
        // Where to fight when melee-first.
        public float Standoff;
        /// <summary>
        /// Set to "default" on Default, and to "blind_zone" or "ranged_reach_dominates" on the
        /// special postures.
        /// </summary>
        public string Why = "default";

        public const float MinBlindRadius = 8f;
        public const float BlindMargin = 3f;
        public const float DominanceRatio = 8f;
        public const float DominanceRange = 30f;
        public const float MeleeFloor = 3f;
        public const float UnknownZoneStandoff = 12f;

        /// <summary>
        /// One shared instance is handed out for every non-special case, so its public fields are
        /// common to all callers that receive it.
        /// </summary>
        public static readonly BossPosture Default = new BossPosture();

        public static BossPosture For(BossProfile profile)
        {
            if (profile == null || !profile.Known || !profile.HasReadableAttack || !profile.HasRanged)
            {
                return Default;
            }
            // Reach is raised to at least 3, so a missing reach of 0 still gives the doubling and
            // ratio tests below a positive scale.
            var melee = System.Math.Max(profile.MeleeReach, MeleeFloor);
            // Only a finite positive minimum ranged distance counts as a blind zone; anything else
            // reads as 0.
            var blind = Finite(profile.RangedMinRange) && profile.RangedMinRange > 0f ? profile.RangedMinRange : 0f;
            // The blind zone must reach at least 8 and at least twice the melee reach. Example:
            // reach 4 and blind 10 pass the threshold max(8, 8) = 8, giving standoff max(4+3,
            // 10-3) = 7, which is 3 inside the blind radius but never closer than reach plus 3.
            if (blind >= System.Math.Max(MinBlindRadius, 2f * melee))
            {
                return new BossPosture
                {
                    MeleeFirst = true,
                    BlindRadius = blind,
                    Standoff = System.Math.Max(melee + BlindMargin, blind - BlindMargin),
                    Why = "blind_zone",
                };
            }
            // With no blind zone, melee-first is still chosen when the longest attack range is at
            // least 30 and at least 8 times the reach. Example: reach 3 with range 30 passes;
            // reach 5 needs range 40. The standoff is then the fixed 12.
            if (blind <= 0f && Finite(profile.MaxAttackRange)
                && profile.MaxAttackRange >= DominanceRange
                && profile.MaxAttackRange >= DominanceRatio * melee)
            {
                return new BossPosture
                {
                    MeleeFirst = true,
                    BlindRadius = 0f,
                    Standoff = UnknownZoneStandoff,
                    Why = "ranged_reach_dominates",
                };
            }
            return Default;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }

    public static class BossProfileBuilder
    {
        // A ceiling on the foreign source.
        public const int MaximumRows = 32;

        public static BossProfile Build(string id, float maxHealth, int level, string defeatKey, System.Collections.Generic.IReadOnlyList<BossAttackRow> rows)
        {
            // Id and DefeatKey become empty on null, a MaxHealth that is non-finite or outside 0
            // to 1,000,000 becomes 0, and Level is clamped to 1..100.
            var profile = new BossProfile
            {
                Id = id ?? "",
                MaxHealth = Finite(maxHealth) && maxHealth > 0f && maxHealth < 1000000f ? maxHealth : 0f,
                Level = System.Math.Max(1, System.Math.Min(100, level)),
                DefeatKey = defeatKey ?? "",
            };
            // Null rows leave a profile holding only these header fields.
            if (rows == null)
            {
                return profile;
            }
            int countedRanges = 0;
            // Only the first 32 rows are read; any further rows are ignored.
            for (int i = 0; i < rows.Count && i < MaximumRows; i++)
            {
                var row = rows[i];
                // A malformed row is skipped whole: its other fields must not shape the profile either.
                if (!Finite(row.Damage) || row.Damage <= 0f || row.Damage > 100000f)
                {
                    continue;
                }
                if (!Finite(row.Multiplier) || row.Multiplier <= 0f || row.Multiplier > 100f)
                {
                    continue;
                }
                profile.AttackCount++;
                profile.MaxHit = System.Math.Max(profile.MaxHit, row.Damage * row.Multiplier);
                // A row's range is the larger of its finite positive AttackRange and AiRange, or 0
                // if neither qualifies.
                float singleRange = System.Math.Max(Finite(row.AttackRange) && row.AttackRange > 0f ? row.AttackRange : 0f,
                    Finite(row.AiRange) && row.AiRange > 0f ? row.AiRange : 0f);
                if (row.Projectile)
                {
                    profile.HasRanged = true;
                    // A projectile row counts as at least 1 of range, so it registers even with no
                    // range given.
                    profile.MaxAttackRange = System.Math.Max(profile.MaxAttackRange, System.Math.Max(singleRange, 1f));
                    // The volley fields follow the single hardest-hitting projectile row, and a
                    // tie keeps the earlier row. Shots is clamped to 1..200, and the interval is 0
                    // when unknown.
                    if (row.Damage * row.Multiplier > profile.VolleyHit)
                    {
                        profile.VolleyHit = row.Damage * row.Multiplier;
                        profile.VolleyShots = System.Math.Max(1, System.Math.Min(200, row.Shots));
                        profile.VolleyInterval = Finite(row.AiInterval) && row.AiInterval > 0f ? row.AiInterval : 0f;
                    }
                    var rowMinRange = Finite(row.AiRangeMin) && row.AiRangeMin > 0f ? row.AiRangeMin : 0f;
                    // The first projectile row seeds the minimum, and later rows can only lower
                    // it. A projectile row with no minimum contributes 0, which zeroes the value
                    // and so removes the blind zone in BossPosture.For.
                    profile.RangedMinRange = countedRanges == 0 ? rowMinRange : System.Math.Min(profile.RangedMinRange, rowMinRange);
                    countedRanges++;
                }
                else
                {
                    // Melee reach comes from AttackRange only, while MaxAttackRange also takes
                    // AiRange into account.
                    profile.MeleeReach = System.Math.Max(profile.MeleeReach,
                        Finite(row.AttackRange) && row.AttackRange > 0f ? row.AttackRange : 0f);
                    profile.MaxAttackRange = System.Math.Max(profile.MaxAttackRange, singleRange);
                }
                if (Finite(row.AiInterval) && row.AiInterval > 0f)
                {
                    // A MinAttackInterval of 0 means unknown, so the first positive interval sets
                    // it and later ones can only lower it.
                    profile.MinAttackInterval = profile.MinAttackInterval <= 0f
                        ? row.AiInterval : System.Math.Min(profile.MinAttackInterval, row.AiInterval);
                }
            }
            return profile;
        }

        // What the strike recorder is qualified against: the boss's strongest
        // known attack in the same unit.
        public static float StrongestHit(System.Collections.Generic.IReadOnlyList<BossAttackRow> rows)
        {
            // Uses the same row filters and 32-row cap as Build, so the result equals Build's
            // MaxHit for the same rows, and is 0 for null input or no valid rows.
            if (rows == null)
            {
                return 0f;
            }
            float hit = 0f;
            for (int i = 0; i < rows.Count && i < MaximumRows; i++)
            {
                var row = rows[i];
                if (!Finite(row.Damage) || row.Damage <= 0f || row.Damage > 100000f)
                {
                    continue;
                }
                if (!Finite(row.Multiplier) || row.Multiplier <= 0f || row.Multiplier > 100f)
                {
                    continue;
                }
                hit = System.Math.Max(hit, row.Damage * row.Multiplier);
            }
            return hit;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
