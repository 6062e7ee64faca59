/*
 * Validates an exported boss profile together with a player context and reduces them to reference
 * advice: tactic flags, a weapon and up to three foods drawn only from items the inventory shows
 * as held, summon readiness per altar, incoming elements, and fixed tip and unknown lists.
 * Recommend calls Valid first, so every later step can index resistances, count attacks and read
 * strings without further null or range checks. The private predicates Number, SignedRange, Key,
 * Source and Modifier are the per-field rules Valid applies. Attacks with an animation and a kind
 * other than None are passed to CreatureTacticsRules, and its result decides some of the tips.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Converts reverse-engineered boss facts into bounded reference advice.
    /// No inventory evidence equals no weapon or food suggestion, and no creature data reimplements Valheim combat.
    /// </summary>
    public static class BossPlaybookRules
    {
        /// <remarks>Attack, altar, reward, candidate, and inventory rows are capped to preserve bounded JSON and advice parsing.</remarks>
        public const int MaximumAttacks = 128;
        /// <summary>Maximum unique altar records.</summary>
        public const int MaximumAltars = 32;
        /// <summary>Maximum unique reward records.</summary>
        public const int MaximumRewards = 128;
        /// <summary>Maximum inventory or equipment candidates.</summary>
        public const int MaximumCandidates = 256;
        /// <summary>Maximum unique inventory item keys recognized by the reference.</summary>
        public const int MaximumInventory = 512;
        /// <summary>Returns true when a numeric input is finite and inside the bounded audit limit.</summary>
        /// <param name="x">Input parameter.</param>
        /// <returns>Calculated return value.</returns>
        private static bool Number(float x)
        {
            // Both bounds are inclusive, so 0 and 1000000000 pass, while any negative value, NaN
            // or infinity fails; callers that need a strictly positive value, such as boss health,
            // add their own check.
            return !float.IsNaN(x) && !float.IsInfinity(x) && x >= 0 && x <= 1000000000f;
        }

        /// <summary>Returns true for bounded finite ranges that may be negative; negative range is kept as audited safety context, not combat logic.</summary>
        /// <param name="x">Input parameter.</param>
        /// <returns>Calculated return value.</returns>
        private static bool SignedRange(float x)
        {
            // Used only for attack Range, where Valid lets negatives through; Recommend later
            // reports any negative range as an unknown instead of interpreting it.
            return !float.IsNaN(x) && !float.IsInfinity(x) && Math.Abs(x) <= 1000000000f;
        }
        /// <summary>Returns true when an inventory or production key is non-empty and contains no null delimiter.</summary>
        /// <param name="x">Input parameter.</param>
        /// <returns>Calculated return value.</returns>
        private static bool Key(string x)
        {
            // Keys are capped at 128 characters, and whitespace-only strings fail, so a blank
            // offering or item name is never treated as a key.
            return !string.IsNullOrWhiteSpace(x)
                && x.Length <= 128 && x.IndexOf('\0') < 0;
        }
        /// <summary>Returns true when a source path is non-empty, within MaximumCandidates characters, and contains no null delimiter.</summary>
        /// <param name="x">Input parameter.</param>
        /// <returns>Calculated return value.</returns>
        private static bool Source(string x)
        {
            // Differs from Key only in its length cap, which reuses MaximumCandidates and so
            // allows 256 characters.
            return !string.IsNullOrWhiteSpace(x)
                && x.Length <= MaximumCandidates && x.IndexOf('\0') < 0;
        }
        /// <summary>Recognizes the complete modifier vocabulary used by player resistance records.</summary>
        /// <param name="x">Stored modifier name.</param>
        /// <returns>Whether the modifier is accepted.</returns>
        private static bool Modifier(string x)
        {
            // Comparison is exact and case-sensitive; Recommend's weapon scoring gives the most
            // points to any name containing Weak.
            return x == "Normal" || x == "Weak" || x == "VeryWeak" || x == "SlightlyWeak"
                || x == "Resistant" || x == "VeryResistant" || x == "SlightlyResistant"
                || x == "Immune" || x == "Ignore";
        }
        /// <summary>Builds advice without creating a combat act.</summary>
        /// <param name="profile">Boss and combat profile.</param>
        /// <param name="context">Player state, weather, and observed inventory.</param>
        /// <returns>Bounded combat advice.</returns>
        public static BossPlaybookAdvice Recommend(BossPlaybookProfile profile, BossPlaybookContext context = null)
        {
            // The advice object exists before validation, so Invalid and Disabled results still
            // return an object, with only the fields set before the return filled.
            BossPlaybookAdvice advice = new BossPlaybookAdvice();
            // A missing context becomes a default instance, so Valid can read its members without
            // a null check.
            context = context ?? new BossPlaybookContext();
            // Validation runs before anything reads the profile, and on failure no boss id or
            // counts are copied.
            if (!Valid(profile, context))
            {
                advice.Status = BossPlaybookStatus.Invalid;
                return advice;
            }
            // Boss and attack count are recorded before the Enabled check, so a disabled result
            // still identifies the boss and its exported row count.
            advice.Boss = profile.Id;
            advice.ExportedAttackRows = profile.Attacks.Count;
            if (!context.Enabled)
            {
                advice.Status = BossPlaybookStatus.Disabled;
                return advice;
            }
            advice.Status = BossPlaybookStatus.ReferenceOnly;
            // Only rows with a non-empty animation and a kind other than None become tactics
            // attacks. The id joins item and slot, so item x in the secondary slot gives
            // x/secondary, and parryability is always left unverified.
            CreatureTacticsAttack[] animatedAttacks = profile.Attacks
                .Where(a => a.Animation.Length > 0 && a.Kind != "None")
                .Select(a => new CreatureTacticsAttack
                {
                    Id = a.Item + "/" + a.Slot, Kind = a.Kind, Projectile = a.Projectile,
                    Range = a.Range, AiRange = a.AiRange, MinimumRange = a.MinimumRange,
                    Interval = a.AiInterval, PhysicalDamage = a.PhysicalDamage,
                    ElementalDamage = a.ElementalDamage, ParryabilityVerified = false
                }).ToArray();
            // Counts animated rows of any kind, so a row with an animation and kind None is
            // counted here but left out of the tactics attacks above.
            advice.AnimationConfiguredRows = profile.Attacks.Count(a => a.Animation.Length > 0);
            CreatureTacticsProfile creature = new CreatureTacticsProfile
            {
                Id = profile.Id, Health = profile.Health, WalkSpeed = profile.WalkSpeed, RunSpeed = profile.RunSpeed,
                Flying = profile.Flying, Attacks = animatedAttacks, Resistance = profile.Resistance
            };
            // A ranged weapon only counts when the inventory holds at least one unit of it.
            bool hasRanged = context.Weapons.Any(w => w.Ranged && Held(context, w.Item));
            advice.Tactics = CreatureTacticsRules.Recommend(creature, new CreatureTacticsEquipment
            {
                HasRangedWeapon = hasRanged, Armor = context.Armor,
                BlockPower = context.BlockPower, DistanceMargin = context.DistanceMargin
            });
            // Because best starts at int.MinValue, the first held candidate with damage types
            // always wins, since the tie-break needs an existing weapon.
            BossPlaybookWeapon weapon = null; int best = int.MinValue;
            foreach (BossPlaybookWeapon candidate in context.Weapons)
            {
                if (!Held(context, candidate.Item) || candidate.DamageTypes.Count == 0) continue;
                // Scoring gives +3 to a ranged weapon against a flying boss, then per damage type
                // +2 for any Weak variant, +1 for Normal, -4 for Immune or Ignore and -2 for the
                // Resistant variants. For example, a ranged pierce-and-fire weapon against a
                // flying boss weak to pierce and immune to fire scores 3+2-4 = 1.
                int score = profile.Flying && candidate.Ranged ? 3 : 0;
                foreach (string type in candidate.DamageTypes)
                {
                    // The lookup cannot miss, because Valid requires a modifier for every combat
                    // type and rejects weapon damage types outside that set.
                    string modifier = profile.Resistance[type];
                    score += modifier.Contains("Weak") ? 2 : modifier == "Normal" ? 1 : modifier == "Immune" || modifier == "Ignore" ? -4 : -2;
                }
                // Equal scores go to the ordinally smaller item key, so the choice does not depend
                // on the order of the weapons list.
                if (score > best || (score == best && weapon != null && StringComparer.Ordinal.Compare(candidate.Item, weapon.Item) < 0))
                {
                    best = score; weapon = candidate;
                }
            }
            // A weapon is suggested only with a positive score; a best score of zero or below
            // leaves Weapon unset and adds the no-weapon tip later.
            if (weapon != null && best > 0)
            {
                advice.Weapon = weapon.Item;
                advice.WeaponSource = weapon.Source;
            }
            // Held foods are de-duplicated by item and ranked by health plus stamina summed as
            // double, then by longer duration, then by item key; at most three are kept. For
            // example, foods at 30+20 and 25+25 tie at 50, and the longer-lasting one comes first.
            BossPlaybookFood[] foods = context.Foods.Where(f => Held(context, f.Item)).GroupBy(f => f.Item, StringComparer.Ordinal)
                .Select(g => g.First()).OrderByDescending(f => (double)f.Health + f.Stamina).ThenByDescending(f => f.Duration)
                .ThenBy(f => f.Item, StringComparer.Ordinal).Take(3).ToArray();
            // FoodItems and FoodSources are built from the same array, so index i in one matches
            // index i in the other.
            advice.FoodItems = Array.AsReadOnly(foods.Select(f => f.Item).ToArray());
            advice.FoodSources = Array.AsReadOnly(foods.Select(f => f.Source).ToArray());
            List<BossSummonStatus> statuses = new List<BossSummonStatus>();
            // Each altar gets one status, in profile order. Item-stand altars are
            // StandLayoutUnknown, and a blank offering or zero units is Unknown. Otherwise the
            // altar is Eligible when the inventory holds at least the required units, so 2 held
            // against 3 required gives Missing.
            foreach (BossPlaybookAltar altar in profile.Altars)
            {
                if (altar.UseItemStands) statuses.Add(BossSummonStatus.StandLayoutUnknown);
                else if (!Key(altar.Offering) || altar.OfferingUnits <= 0) statuses.Add(BossSummonStatus.Unknown);
                else statuses.Add(context.Inventory.TryGetValue(altar.Offering, out int units) && units >= altar.OfferingUnits
                    ? BossSummonStatus.Eligible : BossSummonStatus.Missing);
            }
            advice.Summons = statuses.AsReadOnly();
            // Elements are listed in this fixed order, and only when some animated attack has a
            // positive damage component under that exact lowercase key; physical types are never
            // listed.
            advice.IncomingElements = Array.AsReadOnly(new[] { "fire", "frost", "lightning", "poison", "spirit" }
                .Where(t => profile.Attacks.Any(a => a.Animation.Length > 0 && a.DamageComponents.TryGetValue(t, out float d) && d > 0)).ToArray());
            // These four tips are always present; the rest depend on tactics flags, flight,
            // incoming elements and whether a weapon was chosen.
            List<string> tips = new List<string>
            {
                "verify_arena_terrain_and_retreat",
                "use_available_food_health_stamina_policy",
                "verify_armor_durability_ammo_and_stamina",
                "distance_is_reference_not_safe_radius"
            };
            if (advice.Tactics.HasAreaAttack) tips.Add("leave_area_attack_zone_when_observed");
            if (advice.Tactics.HasProjectile) tips.Add("observe_projectile_and_cover_before_attack");
            if (profile.Flying) tips.Add("retain_ranged_option_if_target_is_flying");
            foreach (string type in advice.IncomingElements) tips.Add("verify_observed_resistance_to_" + type);
            // Weapon is only assigned when best is above zero, so this tip marks the case where no
            // held weapon scored positively.
            if (advice.Weapon.Length == 0) tips.Add("no_positive_available_weapon_reference");
            advice.Recommendations = tips.AsReadOnly();
            // The eight base unknowns are always reported; missing altars, rewards or spawn
            // sources and negative attack ranges add more.
            List<string> unknowns = new List<string> { "phase_order_and_triggers", "animation_timings_and_attack_windows", "projectile_colliders_and_extra_effects", "star_skill_and_world_scaling", "required_armor_food_and_weapon_tier", "arena_layout_and_weather", "world_availability", "guaranteed_victory" };
            if (profile.Altars.Count == 0) unknowns.Add("summon_route"); if (profile.Rewards.Count == 0) unknowns.Add("reward_route");
            if (profile.SpawnSources.Count == 0) unknowns.Add("direct_spawn_route");
            // Negative ranges pass validation through SignedRange and are flagged here instead of
            // being used.
            if (profile.Attacks.Any(a => a.Range < 0)) unknowns.Add("negative_exported_range_semantics");
            advice.Unknowns = unknowns.AsReadOnly();
            return advice;
        }
        /// <summary>Returns whether an item count is known to be positive source-backed evidence.</summary>
        /// <param name="item">Inventory item key.</param>
        /// <returns>Whether it is held.</returns>
        private static bool Held(BossPlaybookContext context, string item) { return context.Inventory.TryGetValue(item, out int units) && units > 0; }
        /// <summary>Checks all record types and all combat fields written by the extractor before reducing the model.</summary>
        /// <param name="p">Candidate boss profile.</param>
        /// <param name="c">Candidate player context.</param>
        /// <returns>Whether the record is complete and bounded.</returns>
        /// <remarks>The resistance inputs score the facts; this method does not perform or imitate combat.</remarks>
        private static bool Valid(BossPlaybookProfile p, BossPlaybookContext c)
        {
            // Every count limit and scalar field is checked before any element is visited, so the
            // loops below run over at most the capped sizes. The resistance map is capped at
            // MaximumAltars, which is 32 entries, and the distance margin at 100.
            if (p == null || !p.Boss || !Key(p.Id) || !Source(p.Source) || p.Name == null
                || p.Name.Length > MaximumCandidates || !Number(p.Health) || p.Health <= 0
                || !Number(p.WalkSpeed) || !Number(p.RunSpeed) || p.Attacks == null || p.Attacks.Count > MaximumAttacks
                || p.Resistance == null || p.Resistance.Count > MaximumAltars || p.Altars == null || p.Altars.Count > MaximumAltars
                || p.Rewards == null || p.Rewards.Count > MaximumRewards || p.SpawnSources == null || p.SpawnSources.Count > MaximumRewards
                || c.Inventory == null || c.Inventory.Count > MaximumInventory
                || c.Foods == null || c.Foods.Count > MaximumCandidates || c.Weapons == null || c.Weapons.Count > MaximumCandidates
                || !Number(c.Armor) || !Number(c.BlockPower) || !Number(c.DistanceMargin) || c.DistanceMargin > 100f) return false;
            // Every combat type must have a recognised modifier, which is what lets Recommend
            // index Resistance directly.
            foreach (string t in CombatTypes)
                if (!p.Resistance.TryGetValue(t, out string m) || m == null || !Modifier(m)) return false;
            // Counts may be zero but not negative; Held and the altar check treat zero as not
            // held.
            foreach (KeyValuePair<string, int> item in c.Inventory)
                if (!Key(item.Key) || item.Value < 0 || item.Value > 1000000000) return false;
            foreach (string source in p.SpawnSources) if (!Source(source)) return false;
            // Slot must be exactly primary or secondary, and Range alone may be negative. Each
            // attack carries at most 16 damage components, with key-shaped names and bounded
            // non-negative values.
            foreach (BossPlaybookAttack a in p.Attacks)
                if (a == null || !Key(a.Item) || !Source(a.Source) || (a.Slot != "primary" && a.Slot != "secondary")
                    || a.Animation == null || a.Animation.Length > 128
                    || a.Kind == null || a.Kind.Length > 64 || a.Projectile == null || a.Projectile.Length > 128
                    || !SignedRange(a.Range)
                    || !Number(a.AiRange) || !Number(a.MinimumRange) || !Number(a.AiInterval) || !Number(a.ProjectileVelocity) || !Number(a.PhysicalDamage)
                    || !Number(a.ElementalDamage) || !Number(a.TerrainDamage) || a.DamageComponents == null || a.DamageComponents.Count > 16
                    || a.DamageComponents.Any(d => !Key(d.Key) || !Number(d.Value))) return false;
            // Offering may be empty and OfferingUnits zero here, and Recommend reports such altars
            // as Unknown instead of rejecting the profile. The minimum distance may equal the
            // maximum but not exceed it.
            foreach (BossPlaybookAltar a in p.Altars)
                if (a == null || !Key(a.Id) || !Source(a.Source) || a.Offering == null
                    || a.Offering.Length > 128 || a.OfferingUnits < 0 || a.OfferingUnits > 1000000 || !Number(a.Delay)
                    || !Number(a.MinimumDistance) || !Number(a.MaximumDistance) || a.MinimumDistance > a.MaximumDistance
                    || a.Biomes == null || a.Biomes.Count > MaximumAltars) return false;
            // Reward counts need Minimum <= Maximum <= 1000000, and the chance must lie within
            // 0..1 inclusive.
            foreach (BossPlaybookReward r in p.Rewards)
                if (r == null || !Key(r.Item) || !Source(r.Source) || r.Minimum < 0
                    || r.Maximum < r.Minimum || r.Maximum > 1000000 || !Number(r.Chance) || r.Chance > 1) return false;
            // A duplicate food item rejects the whole context. Each food needs a positive duration
            // and a positive sum of health, stamina and eitr.
            HashSet<string> foodKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (BossPlaybookFood f in c.Foods)
                if (f == null || !Key(f.Item) || !Source(f.Source) || !foodKeys.Add(f.Item) || !Number(f.Health)
                    || !Number(f.Stamina) || !Number(f.Eitr) || !Number(f.Duration) || f.Duration <= 0
                    || f.Health + f.Stamina + f.Eitr <= 0) return false;
            // Weapons must also be unique by item and carry at most 8 distinct damage types, each
            // from CombatTypes. An empty type list passes here, but Recommend skips such weapons.
            HashSet<string> weaponKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (BossPlaybookWeapon w in c.Weapons) {
                if (w == null || !Key(w.Item) || !Source(w.Source) || !weaponKeys.Add(w.Item) || w.DamageTypes == null || w.DamageTypes.Count > 8) return false;
                HashSet<string> types = new HashSet<string>(StringComparer.Ordinal);
                foreach (string type in w.DamageTypes) if (!CombatTypes.Contains(type) || !types.Add(type)) return false;
            }
            return true;
        }
        /// <summary>
        /// These are the eight recognised lowercase damage type keys; Valid requires a resistance
        /// entry for each, and the elements Recommend lists are the last five.
        /// </summary>
        private static readonly string[] CombatTypes = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
    }
}
