using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The Unity-free half of one fight, so the thresholds can be tested without the game.
    // The binder supplies the opponent's attack profile and the companion's own state.
    //
    // Two read-out paths, in this order:
    //  * a body with a row in the creature playbook (CombatPlaybook): band, pack rank,
    //    support roles and close-in distance come from that row;
    //  * the generic read-out from the opponent's own attacks and resistance profile -
    //    weak-to, resist, reach, does it outrun me - plus the stock rules: do not trade
    //    hits you cannot survive; keep range.
    public sealed class EnemyTacticSelf
    {
        public float Health;
        public float MaxHealth;
        public float Armor;
        public float RunSpeed;               // move speed now
        public bool RangedReady;             // a bow is to hand
        public float ShotDamage;             // expected damage of one shot
        public int Shots;                    // arrows to hand
        // Read by DodgePunishViable: the companion's stamina, its roll cost and its melee
        // weapon's attack windup. The binder says 0 when it cannot read one of these, and
        // the rule then does not gate on that value.
        public float Stamina;
        public float MaxStamina;
        public float RollCost;
        public float WindupSeconds;
    }

    public sealed class EnemyTacticPlan
    {
        public bool DataComplete;
        public string Creature = "";
        public int Level = 1;
        public EnemyHitClass HitClass;
        public float WorstRawHit;            // the opponent's hardest single hit (scaled by level)
        public float WorstHit;               // after my armor
        public string WorstAttack = "";
        public IReadOnlyList<string> WeakTo = Array.Empty<string>();
        public IReadOnlyList<string> Resists = Array.Empty<string>();
        public float MeleeReach;
        public float KeepRangeMeters;        // what to keep the distance to
        public float EnemySpeed;
        public bool NeverTradeMelee;         // heavy / one-shot = not a single trade
        public bool KeepRange;               // open on the bow instead of closing in
        public bool CanOutrun;
        public bool SupportCaster;           // heals / buffs / summons
        public bool AreaAttack;
        public bool Projectile;
        public bool Flying;
        public bool DodgePunish;             // a readable, rollable melee swing to punish
        public bool WorstIsProjectile;       // the hardest hit is itself a projectile
        public float CloseInMeters;           // the row says the body's ranged attacks are off inside this distance: close in instead of kiting (0 = keep range as before)
        public PlaybookEntry Playbook;       // the per-creature row, when there is one
        public PlaybookBand Band;
        // a ranged or never-melee row, with a bow to hand and a body that is not invulnerable:
        // stand and shoot instead of kiting
        public bool RangedStand;
        public string Reason = "";
        public int PackRank = -1;            // priority ladder (-1 no preference)
    }

    public static class EnemyTacticsRules
    {
        // hit = fraction of my own health one hit takes
        public const float TradeShare = 0.12f;
        public const float HeavyShare = 0.35f;
        public const float OneShotShare = 0.9f;
        public const float KeepMargin = 2.5f;          // keep range = my reach + this
        public const float MinimumKeep = 5f;
        public const float OutrunFactor = 1.05f;       // a little faster = really faster
        public const float ReachMargin = 2f;           // a target further than my reach + this is out

        public const float DefaultShotRange = 12f;
        public const float ShotExtra = 4f;
        public const float MaximumShotRange = DefaultShotRange + 2f;
        public const float AmmoSafety = 1.5f;          // shots to keep over what the kill needs

        // the shortest own windup that still leaves a window to roll out and strike back
        public const float MinimumPunishWindup = 0.6f;
        public const int PunishRolls = 3;              // rolls a punish needs stamina for

        // an attack with no damage of its own that still fires a projectile: a summon, heal or buff
        public static bool IsSupportAttack(CreatureTacticsAttack attack)
        {
            // NaN or negative damage counts as no damage here. An attack with no projectile name
            // is never support.
            return attack != null && !(Positive(attack.PhysicalDamage) > 0f) && !(Positive(attack.ElementalDamage) > 0f) && !string.IsNullOrEmpty(attack.Projectile);
        }

        private static float Positive(float v)
        {
            return Finite(v) && v > 0f ? v : 0f;
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        public static EnemyHitClass Classify(float hit, float health, float maxHealth)
        {
            // A negative or non-finite hit, or a non-positive max health, gives Unknown. That
            // class is neither Trade nor Heavy, so it never allows a dodge-punish.
            if (!Finite(hit) || hit < 0f || !Finite(maxHealth) || maxHealth <= 0f)
            {
                return EnemyHitClass.Unknown;
            }
            // A non-positive or non-finite current health falls back to max health.
            float availableHealth = Finite(health) && health > 0f ? health : maxHealth;
            // Thresholds against max health 100: a hit of 12 is Trade, 35 is Heavy, 90 is OneShot.
            // A hit of 30 at 30 current health is also OneShot.
            if (hit >= availableHealth || hit >= maxHealth * OneShotShare)
            {
                return EnemyHitClass.OneShot;
            }
            if (hit >= maxHealth * HeavyShare)
            {
                return EnemyHitClass.Heavy;
            }
            if (hit >= maxHealth * TradeShare)
            {
                return EnemyHitClass.Trade;
            }
            return EnemyHitClass.Light;
        }

        /// <summary>
        /// Level is clamped to 1..100 before anything reads it, so 0 or 500 plan as level 1 or 100.
        /// On every early return the plan keeps its defaults, with KeepRange and NeverTradeMelee
        /// false and HitClass at its default value.
        /// </summary>
        public static EnemyTacticPlan Plan(CreatureTacticsProfile profile, int level, EnemyTacticSelf self)
        {
            EnemyTacticPlan plan = new EnemyTacticPlan { Level = Math.Max(1, Math.Min(100, level)) };
            if (profile == null)
            {
                plan.Reason = "no profile of the opponent";
                return plan;
            }
            plan.Creature = profile.Id ?? "";
            CreatureTacticsAdvice advice = CreatureTacticsRules.Recommend(profile, new CreatureTacticsEquipment { HasRangedWeapon = self != null && self.RangedReady });
            plan.DataComplete = advice.DataComplete;
            plan.WeakTo = advice.PreferredDamageTypes;
            plan.Resists = advice.AvoidDamageTypes;
            plan.MeleeReach = advice.MaximumMeleeReach;
            plan.AreaAttack = advice.HasAreaAttack;
            plan.Projectile = advice.HasProjectile;
            plan.Flying = profile.Flying;
            plan.EnemySpeed = advice.SpeedReference;
            float factor = CombatThreatEstimator.LevelFactor(plan.Level);
            IReadOnlyList<CreatureTacticsAttack> attacks = profile.Attacks ?? Array.Empty<CreatureTacticsAttack>();
            // Only the first 128 attacks are read. A null entry is skipped and does not count as a
            // support ability.
            for (int i = 0; i < attacks.Count && i < 128; i++)
            {
                CreatureTacticsAttack attack = attacks[i];
                if (attack == null)
                {
                    continue;
                }
                // a support ability is no damage source and must not become the hardest hit;
                // it only marks the opponent as a support caster
                if (IsSupportAttack(attack))
                {
                    plan.SupportCaster = true;
                    continue;
                }
                // Both damage parts are clamped to non-negative finite values before scaling. NaN
                // or negative damage therefore adds nothing, and an attack with only such damage
                // never becomes the worst hit.
                float raw = (Positive(attack.PhysicalDamage) + Positive(attack.ElementalDamage)) * factor;
                if (raw > plan.WorstRawHit)
                {
                    plan.WorstRawHit = raw;
                    plan.WorstAttack = attack.Id ?? "";
                    // A tie does not replace the earlier attack, so the first attack with the top
                    // damage names WorstAttack.
                    plan.WorstIsProjectile = !string.IsNullOrEmpty(attack.Projectile) || string.Equals(attack.Kind, "Projectile", StringComparison.Ordinal);
                }
            }
            // The playbook row is read before the data and self checks, so Playbook, Band,
            // PackRank and SupportCaster are filled even when the plan returns early.
            PlaybookEntry book = CombatPlaybook.Find(profile.Id);
            if (book != null)
            {
                plan.Playbook = book;
                plan.Band = book.Band;
                plan.PackRank = book.PackRank;
                // With a row, its flags replace the support-caster mark read from the attacks, in
                // either direction.
                plan.SupportCaster = book.HasAny(PlaybookFlags.Healer | PlaybookFlags.Buffer | PlaybookFlags.Summoner);
                // Ranged stand: a ranged or never-melee row, with the bow to hand and a body
                // that is not invulnerable; dropped again below when the plan keeps range.
                plan.RangedStand = self != null && self.RangedReady && !book.Has(PlaybookFlags.Invulnerable) && (book.Band == PlaybookBand.Ranged || book.Band == PlaybookBand.NeverMelee);
            }
            if (!plan.DataComplete)
            {
                plan.Reason = "the opponent's attack / resistance data is incomplete";
                return plan;
            }
            if (self == null || !Finite(self.MaxHealth) || self.MaxHealth <= 0f)
            {
                plan.Reason = "the companion's own state is unknown";
                return plan;
            }
            if (!(plan.WorstRawHit > 0f))
            {
                plan.Reason = plan.SupportCaster ? "no damaging attack, only a support ability" : "no damaging attack was read";
                return plan;
            }
            plan.WorstHit = CombatThreatEstimator.ArmorReduced(plan.WorstRawHit, Positive(self.Armor));
            // Classify needs the armor-reduced hit. DodgePunishViable below reads HitClass, so
            // this must come first.
            plan.HitClass = Classify(plan.WorstHit, self.Health, self.MaxHealth);
            plan.NeverTradeMelee = plan.HitClass == EnemyHitClass.Heavy || plan.HitClass == EnemyHitClass.OneShot;
            // Outrunning needs a positive run speed at least 5% above the opponent's. For example,
            // speed 5 needs 5.25. A flying opponent is never outrun.
            plan.CanOutrun = !plan.Flying && Positive(self.RunSpeed) > 0f && self.RunSpeed >= plan.EnemySpeed * OutrunFactor;
            // For example, reach 2 gives max(5, 4.5) = 5 m, and reach 4 gives 6.5 m.
            plan.KeepRangeMeters = Math.Max(MinimumKeep, plan.MeleeReach + KeepMargin);
            // computed before the keep-range decision, which a viable punish overrides
            plan.DodgePunish = DodgePunishViable(plan, self);
            bool keep = book != null && (book.Band == PlaybookBand.KeepRange || book.Band == PlaybookBand.NeverMelee);
            // Range is only wanted with a bow, a speed edge and a reason not to trade. A viable
            // dodge-punish always wins over kiting.
            bool wantsRange = self.RangedReady && plan.CanOutrun && (plan.NeverTradeMelee || plan.AreaAttack || keep) && !plan.DodgePunish;
            // a row that says the body's ranged attacks are off inside some distance closes in
            // instead of keeping range
            plan.CloseInMeters = wantsRange ? CloseInInstead(plan, book) : 0f;
            // A positive close-in distance turns a wanted kite into closing in. CloseInMeters is 0
            // whenever range was not wanted.
            plan.KeepRange = wantsRange && !(plan.CloseInMeters > 0f);
            if (plan.KeepRange)
            {
                // no ranged stand under the kite
                plan.RangedStand = false;
            }
            plan.Reason = Describe(plan);
            return plan;
        }

        // A readable, rollable melee swing to punish: only for a trade or heavy hit that is
        // neither flying, area nor projectile, with stamina for the rolls and a windup long
        // enough to roll out of.
        public static bool DodgePunishViable(EnemyTacticPlan plan, EnemyTacticSelf self)
        {
            if (plan == null || self == null || !plan.DataComplete)
            {
                return false;
            }
            // Unknown and Light hits never qualify, and OneShot hits never qualify either.
            if (plan.HitClass != EnemyHitClass.Trade && plan.HitClass != EnemyHitClass.Heavy)
            {
                return false;
            }
            if (plan.Flying || plan.AreaAttack || plan.WorstIsProjectile)
            {
                return false;
            }
            // resource-limited: a punish costs the rolls themselves
            if (Positive(self.RollCost) > 0f && Positive(self.MaxStamina) > 0f && !(self.Stamina >= PunishRolls * self.RollCost))
            {
                return false;
            }
            // telegraph-limited: a known almost-zero windup leaves no dodge-out window
            if (Positive(self.WindupSeconds) > 0f && self.WindupSeconds < MinimumPunishWindup)
            {
                return false;
            }
            return true;
        }

        // Returns the meters to close to instead of keeping range, or 0 when the row or the
        // reading does not call for it: the row denies range at a positive distance, the hit
        // is tradeable, the body neither flies nor is invulnerable nor is a ranged/never-melee
        // row, and the distance lies strictly inside the keep-range distance.
        public static float CloseInInstead(EnemyTacticPlan plan, PlaybookEntry book)
        {
            // This is called only when the plan already wants range. It returns 0 for every
            // refusal, so callers test for a positive value.
            if (plan == null || book == null || !plan.DataComplete || !CombatPlaybook.CloseInDenies(book))
            {
                return 0f;
            }
            if (plan.NeverTradeMelee || plan.Flying || book.Has(PlaybookFlags.Invulnerable) || book.Band == PlaybookBand.NeverMelee || book.Band == PlaybookBand.Ranged)
            {
                return 0f;
            }
            // a keep-range band that comes from an overlay has nothing to close to
            if (book.Band == PlaybookBand.KeepRange && book.BandOverlay)
            {
                return 0f;
            }
            float closeIn = CombatPlaybook.CloseInDistance(book);
            // NaN or a distance at or beyond the keep-range distance gives 0. For example, keep
            // range 5 accepts 4 but not 5.
            if (!(closeIn > 0f) || !(closeIn < plan.KeepRangeMeters))
            {
                return 0f;
            }
            return closeIn;
        }

        // how far away to hold the bow: a little outside the keep-range distance, between the
        // default and the maximum shot range
        public static float ShotRange(EnemyTacticPlan plan)
        {
            if (plan == null || !plan.KeepRange)
            {
                return DefaultShotRange;
            }
            // Always between 12 and 14 m. For example, keep range 5 gives max(12, 9) = 12, and
            // keep range 9.5 gives min(14, 13.5) = 13.5.
            return Math.Max(DefaultShotRange, Math.Min(MaximumShotRange, plan.KeepRangeMeters + ShotExtra));
        }

        // the opponent's remaining health is inside its own worst hit and the foe is in melee reach
        public static bool OneHitKillsHere(EnemyTacticPlan plan, float health, float distance)
        {
            // For example, reach 2 counts any distance from 0 to 4 m as in reach.
            return plan != null && plan.DataComplete && plan.WorstHit > 0f && Finite(health) && health > 0f && plan.WorstHit >= health && Finite(distance) && distance >= 0f && distance <= plan.MeleeReach + ReachMargin;
        }

        // can the bow alone kill it before the arrows run out?
        public static bool KiteFightFeasible(EnemyTacticPlan plan, EnemyTacticSelf self, float enemyHealth)
        {
            // Only meaningful for a kiting plan. Without KeepRange this is always false.
            if (plan == null || self == null || !plan.KeepRange || !(self.ShotDamage > 0f) || !Finite(self.ShotDamage) || !Finite(enemyHealth) || enemyHealth <= 0f)
            {
                return false;
            }
            // This keeps a 50% margin. For example, 100 health at 20 damage per shot needs ceil(5
            // × 1.5) = 8 arrows.
            double neededShots = Math.Ceiling(enemyHealth / self.ShotDamage * AmmoSafety);
            return self.Shots >= neededShots;
        }

        public static string Describe(EnemyTacticPlan plan)
        {
            if (plan == null)
            {
                return "no plan";
            }
            // Invariant culture keeps the decimal point fixed in the log line whatever the game's
            // locale.
            CultureInfo invariant = CultureInfo.InvariantCulture;
            return plan.Creature + " L" + plan.Level.ToString() + ": worst hit " + plan.WorstRawHit.ToString("0.#", invariant) + " (" + plan.WorstAttack + ") -> " + plan.WorstHit.ToString("0.#", invariant) + " after armor = " + plan.HitClass.ToString() + "; reach " + plan.MeleeReach.ToString("0.#", invariant) + " m, speed " + plan.EnemySpeed.ToString("0.#", invariant) + (plan.CanOutrun ? " (I am faster)" : " (I am not faster)") + (plan.NeverTradeMelee ? "; no melee trade" : "") + (plan.DodgePunish ? "; dodge-punish (roll at the impact, strike in the gap)" : "") + (plan.KeepRange ? "; keep range " + plan.KeepRangeMeters.ToString("0.#", invariant) + " m with the bow" : "") + (plan.CloseInMeters > 0f ? "; deny range: all its ranged attacks are off inside " + plan.CloseInMeters.ToString("0.#", invariant) + " m - close in instead of keeping range" : "") + (plan.SupportCaster ? "; support caster (kill first)" : "") + (plan.AreaAttack ? "; area attack" : "") + (plan.Projectile ? "; projectile" : "") + (plan.WeakTo.Count > 0 ? "; weak to " + string.Join("/", plan.WeakTo) : "") + (plan.Resists.Count > 0 ? "; resists " + string.Join("/", plan.Resists) : "") + (plan.Playbook != null ? "; playbook " + plan.Band.ToString() + (plan.RangedStand ? " (ranged stand)" : "") + ", answer " + plan.Playbook.Defence.ToString() + (plan.Playbook.Roll != PlaybookRoll.None ? "/" + plan.Playbook.Roll.ToString() : "") + (plan.Playbook.HasOverlay ? " (overlay)" : "") + ", rank " + plan.PackRank.ToString() : "");
        }
    }

    // The pack's priority ladder: support casters go first once there are at least two
    // opponents; a ranged companion gets the full bonus, a melee companion a bonus that
    // fades with distance between the full and the no-bonus distance.
    public static class PackPriorityRules
    {
        public const float HealerBonus = 20f;
        public const float MeleeFullDistance = 8f;
        public const float MeleeNoDistance = 14f;
        public const int SupportAttackClass = 4;

        public static float Scale(bool ownRanged, float distance)
        {
            if (ownRanged)
            {
                return 1f;
            }
            // A melee companion with an unreadable or negative distance gets no bonus.
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f)
            {
                return 0f;
            }
            if (distance <= MeleeFullDistance)
            {
                return 1f;
            }
            if (distance >= MeleeNoDistance)
            {
                return 0f;
            }
            // Linear fade between 8 and 14 m. For example, 11 m gives 3 / 6 = 0.5, so a bonus of
            // 10.
            return (MeleeNoDistance - distance) / (MeleeNoDistance - MeleeFullDistance);
        }

        public static float Bonus(bool supportCaster, int opponents, bool ownRanged, float distance)
        {
            if (supportCaster && opponents >= 2)
            {
                return HealerBonus * Scale(ownRanged, distance);
            }
            return 0f;
        }

        // a support caster in a pack raises the attack priority to at least the support class
        public static int AttackPriority(int priority, bool supportCaster, int opponents, bool ownRanged, float distance)
        {
            // Same gate as Bonus: a melee companion at 14 m or more keeps its own priority. An
            // existing priority above the support class is never lowered.
            if (!supportCaster || opponents < 2 || !(Scale(ownRanged, distance) > 0f))
            {
                return priority;
            }
            return Math.Max(priority, SupportAttackClass);
        }
    }
}
