using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Per-creature vitals supplied by a knowledge provider;
    /// <see cref="ReadinessThreats.FromFact"/> applies the level scaling.
    /// </summary>
    public sealed class ReadinessCreatureFact
    {
        public string Id = "";
        public float Health;
        public float MaxHit;
        public int Level = 1;
        public bool Boss;
        public bool Passive;

        /// <summary>Non-empty id, finite non-negative values, level 1-100.</summary>
        public bool Valid
        {
            // A fact with a level outside 1-100 or a non-finite or negative value is skipped by
            // Resolve.
            get { return Id.Length > 0 && Fin(Health) && Health >= 0f && Fin(MaxHit) && MaxHit >= 0f && Level >= 1 && Level <= 100; }
        }

        private static bool Fin(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }

    /// <summary>One ingredient of the party's threat.</summary>
    public sealed class ReadinessThreat
    {
        public string Id = "";
        public float Health;
        public float Hit; // level-scaled
        public int Count = 1;
        public bool Boss;
        public bool Passive;
        public ReadinessThreatSource Source;
        public override string ToString() { return Id + " hp " + Health.ToString("0") + " hit " + Hit.ToString("0.#") + " x" + Count + " (" + Source + ")"; }
    }

    /// <summary>
    /// Pure threat-ingredient estimators.
    /// Resolution: the exact known creature; else the worst known non-boss
    /// creatures at the subject, then at the biome (at most four); observed
    /// hits raise known ingredients or stand in for the subject; else the
    /// profile's default; else nothing (caller fails safe). Approximations only.
    /// </summary>
    public static class ReadinessThreats
    {
        public const int MaximumThreats = 4;

        /// <summary>Level multiplier for a creature's hit; levels below 1 count as 1.</summary>
        public static float LevelFactor(int level)
        {
            return CombatThreatEstimator.LevelFactor(Math.Max(1, level));
        }

        public static ReadinessThreat FromFact(ReadinessCreatureFact fact, int count)
        {
            // Count is at least 1. Only the hit is level-scaled; health is taken as given.
            return new ReadinessThreat
            {
                Id = fact.Id, Health = fact.Health,
                Hit = fact.MaxHit * ReadinessThreats.LevelFactor(fact.Level),
                Count = Math.Max(1, count), Boss = fact.Boss, Passive = fact.Passive,
                Source = ReadinessThreatSource.Knowledge,
            };
        }

        public static List<ReadinessThreat> Resolve(ReadinessRequest request, ReadinessFacts facts, ReadinessProfile profile, IReadinessKnowledge knowledge)
        {
            List<ReadinessThreat> threats = new List<ReadinessThreat>();
            string subject = request.Subject ?? "";
            int group = Math.Max(1, profile.GroupSize);
            if (knowledge != null && subject.Length > 0)
            {
                ReadinessCreatureFact exact;
                // When the exact creature is found, neither the creature list for the subject nor
                // the biome is consulted.
                if (knowledge.TryGetCreature(subject, out exact) && exact != null && exact.Valid)
                {
                    // A boss or a hunted creature counts once; anything else by group size.
                    threats.Add(FromFact(exact, exact.Boss ? 1 : (request.Activity == ReadinessActivity.Hunt ? 1 : group)));
                }
                else
                {
                    // A subject without a valid creature entry is tried as a place.
                    IReadOnlyList<ReadinessCreatureFact> at = knowledge.CreaturesAt(subject);
                    if (at != null)
                    {
                        // Bosses and creatures without a positive hit never stand in. The
                        // strongest scaled hit comes first and ties go by ordinal id, so the same
                        // data always picks the same four.
                        foreach (ReadinessCreatureFact fact in at
                            .Where(c => c != null && c.Valid && !c.Boss && c.MaxHit > 0f)
                            .OrderByDescending(c => c.MaxHit * LevelFactor(c.Level)).ThenBy(c => c.Id, StringComparer.Ordinal).Take(MaximumThreats))
                        {
                            threats.Add(FromFact(fact, group));
                        }
                    }
                }
            }
            // Biome fallback when the subject yields nothing.
            if (threats.Count == 0 && knowledge != null && !string.IsNullOrEmpty(request.Biome))
            {
                // Same selection as for the subject, reached only when the subject yielded
                // nothing.
                IReadOnlyList<ReadinessCreatureFact> at = knowledge.CreaturesAt(request.Biome);
                if (at != null)
                {
                    foreach (ReadinessCreatureFact fact in at
                        .Where(c => c != null && c.Valid && !c.Boss && c.MaxHit > 0f)
                        .OrderByDescending(c => c.MaxHit * LevelFactor(c.Level)).ThenBy(c => c.Id, StringComparer.Ordinal).Take(MaximumThreats))
                    {
                        threats.Add(FromFact(fact, group));
                    }
                }
            }
            // Observed hits still strengthen known ingredients.
            if (facts.ObservedHits != null)
            {
                foreach (ReadinessThreat threat in threats)
                {
                    float observed;
                    // An observation only raises a hit, never lowers it. NaN and infinite
                    // observations are ignored.
                    if (facts.ObservedHits.TryGetValue(threat.Id, out observed) && !float.IsNaN(observed) && !float.IsInfinity(observed) && observed > threat.Hit)
                    {
                        threat.Hit = observed;
                        threat.Source = ReadinessThreatSource.Observed;
                    }
                }
                if (threats.Count == 0 && subject.Length > 0)
                {
                    float observed;
                    // Reached only when no known ingredient exists. Health then comes from the
                    // profile default.
                    if (facts.ObservedHits.TryGetValue(subject, out observed) && observed > 0f && !float.IsInfinity(observed))
                    {
                        threats.Add(new ReadinessThreat { Id = subject, Health = profile.DefaultHealth, Hit = observed, Count = group, Source = ReadinessThreatSource.Observed });
                    }
                }
            }
            // Last fallback: the profile's conservative default ingredient;
            // without one the list stays empty (caller fails safe).
            if (threats.Count == 0 && profile.DefaultHit > 0f)
            {
                // The id is "unknown" when no subject was given.
                threats.Add(new ReadinessThreat { Id = subject.Length > 0 ? subject : "unknown", Health = profile.DefaultHealth, Hit = profile.DefaultHit, Count = group, Source = ReadinessThreatSource.Default });
            }
            return threats;
        }

        /// <summary>
        /// How many hits of the given size maxHealth survives after armor.
        /// 0 for invalid input, infinity when nothing passes the armor. Pure.
        /// </summary>
        public static float HitsToDie(float hit, float maxHealth, float armor)
        {
            // Non-finite armor counts as none. Invalid hit or health returns 0, which reads as
            // dying at once rather than as an error.
            if (!Fin(hit) || !Fin(maxHealth) || maxHealth <= 0f) return 0f;
            float through = CombatThreatEstimator.ArmorReduced(hit, Fin(armor) ? armor : 0f);
            if (through <= 0f) return float.PositiveInfinity;
            return maxHealth / through;
        }

        /// <summary>Minimum armor at which maxHealth survives hitsToSurvive
        /// attacks of `hit`. 0 when none is needed, Infinity when
        /// unreachable.</summary>
        public static float RequiredArmor(float hit, float maxHealth, float hitsToSurvive)
        {
            // Invalid input returns 0, the same as needing no armor, so a caller cannot tell the
            // two apart.
            if (!Fin(hit) || !Fin(maxHealth) || !Fin(hitsToSurvive) || hit <= 0f || maxHealth <= 0f || hitsToSurvive <= 0f) return 0f;
            // Example: hit 100 and health 150. Surviving 3 hits lets 50 through, exactly hit/2, so
            // the linear side gives armor 50. Surviving 5 hits lets 30 through, so the quadratic
            // side gives 10000/120 ≈ 83.3.
            float hitThrough = maxHealth / hitsToSurvive; // max damage that may pass the armor
            if (hitThrough >= hit) return 0f;
            if (hitThrough <= 0f) return float.PositiveInfinity;
            if (hitThrough >= hit / 2f) return hit - hitThrough; // linear side of the armor curve
            return hit * hit / (4f * hitThrough); // quadratic side
        }

        private static bool Fin(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }

    /// <summary>One boss attack as per-type damage with its cadence.</summary>
    public sealed class ReadinessBossAttack
    {
        public string Name = "";
        public readonly float[] Damage = new float[ReadinessBossSurvival.DamageTypes.Length];
        public float IntervalSeconds;
        public float Total
        {
            // Damage is indexed like DamageTypes, and only positive entries add up.
            get { float t = 0f; foreach (float d in Damage) if (d > 0f) t += d; return t; }
        }
    }

    /// <summary>
    /// A boss's declared kit: health, attacks and the meads that resist them.
    /// </summary>
    public sealed class ReadinessBossKit
    {
        public string Id = "";
        public float Health;
        public int OpenTier;
        public readonly List<ReadinessBossAttack> Attacks = new List<ReadinessBossAttack>();
        /// <summary>Mead item -> damage type it resists (counted only when
        /// the player carries the mead).</summary>
        public readonly Dictionary<string, string> ResistMeads = new Dictionary<string, string>(StringComparer.Ordinal);

        public float KitArmor;

        public float ReachableArmor;

        public float KitWeapon;

        public float FloorWeapon;
        /// <summary>Largest single raw per-attack magnitude (scale basis).</summary>
        public float MaxRawHit
        {
            get
            {
                float max = 0f;
                // Null attacks are skipped.
                foreach (ReadinessBossAttack a in Attacks) if (a != null) max = Math.Max(max, a.Total);
                return max;
            }
        }
    }

    /// <summary>
    /// Fight-aware survival estimates over conservative bounds: resisted
    /// damage types, scaling of a boss kit to the known hit, landed damage
    /// per second and food-based health and regeneration.
    /// </summary>
    public static class ReadinessBossSurvival
    {
        public static readonly string[] DamageTypes = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
        public static readonly bool ExecutorCountsResists = false;
        /// <summary>Share of a resisted damage type that still lands.</summary>
        public const float ResistedFactor = 0.5f;
        public const float ExecutorFloorHits = 2.5f;
        public const float KitShare = 0.95f;
        public const float SwingSeconds = 1.5f;
        public const float EngagedShare = 0.5f;
        /// <summary>Share of boss attacks assumed to land.</summary>
        public const float LandedShare = 0.35f;
        /// <summary>Length of one food regeneration tick.</summary>
        public const float RegenTickSeconds = 10f;
        /// <summary>Health of one healing mead.</summary>
        public const float HealingMeadHealth = 75f;
        public const float RetreatShare = 0.35f;
        public const int MaximumHealingMeads = 6;
        public const float MaximumFightSeconds = 2400f;

        public static HashSet<string> Resisted(ReadinessFacts facts, ReadinessBossKit kit)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            // Null or empty type names are dropped.
            if (facts?.Resists != null) foreach (string type in facts.Resists) if (!string.IsNullOrEmpty(type)) result.Add(type);
            if (facts != null && kit != null)
            {
                foreach (KeyValuePair<string, string> meadByItem in kit.ResistMeads)
                {
                    int count;
                    // A mead counts only while at least one is in the inventory. A mapping with an
                    // empty type name adds nothing.
                    if (meadByItem.Value.Length > 0 && facts.Inventory.TryGetValue(meadByItem.Key, out count) && count > 0)
                    {
                        result.Add(meadByItem.Value);
                    }
                }
            }
            return result;
        }

        public static float Resisted(ReadinessBossAttack attack, ICollection<string> resisted)
        {
            if (attack == null) return 0f;
            float total = 0f;
            for (int i = 0; i < DamageTypes.Length && i < attack.Damage.Length; i++)
            {
                // Zero, negative, NaN and infinite amounts are skipped. Only indices present in
                // both arrays are read.
                float damage = attack.Damage[i]; if (!(damage > 0f) || float.IsInfinity(damage)) continue;
                // Example: 40 slash and 20 fire with fire resisted gives 40 + 10 = 50.
                total += resisted != null && resisted.Contains(DamageTypes[i]) ? damage * ResistedFactor : damage;
            }
            return total;
        }

        /// <summary>How much harder the known hit is than the kit's largest
        /// raw attack (>=1). A known hit under the kit scores 1.</summary>
        public static float Scale(ReadinessBossKit kit, float knownHit)
        {
            float raw = kit == null ? 0f : kit.MaxRawHit;
            // Example: with a largest raw attack of 60, a known hit of 90 gives 1.5. A known hit
            // of 50 or an infinite one gives 1, and so does a kit with no positive attack.
            return raw > 0f && knownHit > raw && !float.IsInfinity(knownHit) ? knownHit / raw : 1f;
        }

        public static float WorstHit(ReadinessBossKit kit, ICollection<string> resisted, float knownHit)
        {
            // Without kit attacks, the known hit itself is the worst hit, floored at 0.
            if (kit == null || kit.Attacks.Count == 0) return Math.Max(0f, knownHit);
            float scale = Scale(kit, knownHit), worst = 0f;
            // Each attack is resisted first, then scaled. The worst single attack wins; attacks
            // are not summed.
            foreach (ReadinessBossAttack attack in kit.Attacks) worst = Math.Max(worst, Resisted(attack, resisted) * scale);
            return worst;
        }

        public static float LandedPerSecond(ReadinessBossKit kit, ICollection<string> resisted, float armor, float knownHit)
        {
            if (kit == null) return 0f;
            float scale = Scale(kit, knownHit), damage = 0f;
            // Attacks without a positive interval add nothing. Example: attacks letting 30 through
            // every 4 s and 20 every 10 s give 7.5 + 2 = 9.5 per second, times 0.35 ≈ 3.3 landed.
            foreach (ReadinessBossAttack attack in kit.Attacks) if (attack != null && attack.IntervalSeconds > 0f)
                 damage += CombatThreatEstimator.ArmorReduced(Resisted(attack, resisted) * scale, armor) / attack.IntervalSeconds;
            return damage * LandedShare;
        }

        /// <summary>Max health the food allowance reaches: the live maximum,
        /// or base health plus the best three foods when fewer than three
        /// foods are active, whichever is larger.</summary>
        public static float ProjectedMaxHealth(ReadinessFacts f)
        {
            if (f == null) return float.NaN;
            float withFood = f.Finite(f.MaxHealth) ? f.MaxHealth : float.NaN;
            // With three or more foods active, the live maximum stands. A missing or non-positive
            // base health also returns the live maximum, which is NaN when that is unknown too.
            if (!f.Finite(f.BaseHealth) || f.BaseHealth <= 0f || f.ActiveFoods >= 3) return withFood;
            float bonus = BestFoods(f, (food) => food.Health);
            // Never projects below the live maximum. Example: base 25 plus best foods of 60, 50
            // and 40 gives 175, so a live maximum of 100 becomes 175.
            if (!float.IsNaN(withFood)) return Math.Max(withFood, f.BaseHealth + bonus);
            return f.BaseHealth + bonus;
        }

        /// <summary>Chosen foods' per-tick healing, pro-rated per second.</summary>
        public static float RegenPerSecond(ReadinessFacts f)
        {
            // The three foods are chosen by health, not by regeneration, so this is the
            // regeneration of the health-best three. Example: 4, 3 and 2 per tick give 0.9 per
            // second.
            return f == null ? 0f : BestFoods(f, (food) => food.Regen) / RegenTickSeconds;
        }

        /// <summary>Sum over the three best distinct usable foods (by health);
        /// stacks of one item count once and protected foods never count.</summary>
        private static float BestFoods(ReadinessFacts f, Func<ReadinessFood, float> value)
        {
            List<ReadinessFood> usable = new List<ReadinessFood>();
            foreach (ReadinessFood food in f.Foods)
                if (food != null && food.Units > 0 && !food.Protected && food.Valid
                    && !usable.Exists((x) => x.Item == food.Item)) usable.Add(food);
            // Ties on health are broken by ordinal item name, so the choice is deterministic.
            usable.Sort((a, b) => b.Health != a.Health ? b.Health.CompareTo(a.Health) : string.CompareOrdinal(a.Item, b.Item));
            float result = 0f;
            // Negative values count as 0.
            for (int i = 0; i < usable.Count && i < 3; i++) result += Math.Max(0f, value(usable[i]));
            return result;
        }
    }
}
