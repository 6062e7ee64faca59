/*
 * Holds the tuning constants for judging a raid on a fuling village, a snapshot of the combatant's
 * own state, and the record a judgement is written into. FulingRaidSelf.From copies a
 * CampaignContext into plain fields, clamping counts to zero or above and working out whether the
 * combatant stands near its base. The derived properties on FulingRaidSelf turn those fields into
 * a health pool and a damage rate using the policy constants. FulingRaidAssessment only stores a
 * verdict, its reasons and warnings, the damage figures, the kill and loot orders, and the village
 * counts.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Tuning for judging a raid on a fuling village.
    public static class FulingRaidPolicy
    {
        public const float HitRate = 0.35f;
        public const float ShieldFactor = 0.6f;
        public const float OneHitShare = 0.40f;
        public const float PullShare = 0.60f;
        public const float OrderedPullShare = 0.85f;
        public const float StartHealth = 0.80f;
        public const float SwingSeconds = 1.2f;
        public const float BowSeconds = 2.5f;
        public const int MinimumArrows = 20;
        public const float HomeMeters = 60f;
        public const int MaximumDeaths = 2;

        /// <summary>
        /// Math.Max(1, 3) always evaluates to 3.
        /// </summary>
        public static int PullSize => Math.Max(1, 3);
    }

    // Everything a verdict is made from, and nothing else: no store, no player, no preference.
    public sealed class FulingRaidSelf
    {
        public float MaxHealth;
        public float HealthRatio = 1f;
        public float Armor;
        public int WeaponTier;
        public int BowTier;
        public int Arrows;
        public int Deaths;
        public int SafetyLevel;
        public bool HasShield;
        public bool Fed;
        public bool Night;
        public bool AtHome;

        /// <summary>
        /// A NaN, infinite, zero or negative MaxHealth gives an empty pool instead of passing a bad
        /// value on.
        /// </summary>
        public float FullPool => PlainsCombatMath.Finite(MaxHealth) && MaxHealth > 0f ? MaxHealth : 0f;

        /// <summary>
        /// The ratio is clamped to 0..1, and a NaN or infinite ratio counts as 0. For example,
        /// MaxHealth 200 with ratio 0.5 gives 100, and with ratio 1.5 it gives 200.
        /// </summary>
        public float Pool => FullPool *
            Math.Max(0f, Math.Min(1f, PlainsCombatMath.Finite(HealthRatio) ? HealthRatio : 0f));

        /// <summary>
        /// A bow alone is not enough: with 19 arrows HasRanged is false and RangedDps drops to 0.
        /// </summary>
        public bool HasRanged => BowTier > 0 && Arrows >= FulingRaidPolicy.MinimumArrows;
        /// <summary>
        /// Typical weapon damage is spread over one swing; a typical 60 would give 50 per second.
        /// </summary>
        public float MeleeDps => WeaponTier > 0 ? ReadinessTiers.WeaponDamageTypical(WeaponTier) / FulingRaidPolicy.SwingSeconds : 0f;
        public float RangedDps => HasRanged ? ReadinessTiers.WeaponDamageTypical(BowTier) / FulingRaidPolicy.BowSeconds : 0f;
        /// <summary>
        /// Takes the better of melee and ranged rather than their sum, since only one is used at a
        /// time.
        /// </summary>
        public float Dps => Math.Max(MeleeDps, RangedDps);

        /// <summary>
        /// A null context returns defaults: MaxHealth 0, so Pool is 0 even though HealthRatio stays
        /// 1. AtHome needs both the base and the position to be known, and the distance check is
        /// inclusive.
        /// </summary>
        public static FulingRaidSelf From(CampaignContext c, float homeMeters = FulingRaidPolicy.HomeMeters)
        {
            var s = new FulingRaidSelf();
            if (c == null) return s;

            s.MaxHealth = c.MaxHealth;
            s.HealthRatio = c.HealthRatio;
            s.Armor = c.ArmorValue;
            s.WeaponTier = Math.Max(0, c.WeaponTier);
            s.BowTier = Math.Max(0, c.BowTier);
            s.Arrows = Math.Max(0, c.AmmoUnits);
            s.HasShield = c.HasShield;
            s.Fed = c.Fed;
            s.Night = c.IsNight;
            s.Deaths = Math.Max(0, c.DeathCount);
            s.SafetyLevel = Math.Max(0, c.SafetyLevel);
            s.AtHome = c.Base.Known && c.Position.Known && c.Position.DistanceTo(c.Base) <= homeMeters;
            return s;
        }
    }

    public sealed class FulingRaidAssessment
    {
        public FulingRaidVerdict Verdict;
        public FulingRaidReason Reason;
        public readonly List<FulingRaidReason> Warnings = new List<FulingRaidReason>();

        // The worst single hit.
        public float HeaviestHit;
        public string Heaviest = "";

        public float Pool;
        public float Armor;
        public float TrashPullDamage;
        public float BerserkerPullDamage;
        public float BerserkerSeconds;
        public int PullSize;

        // The order to kill them in, and the order to collect loot.
        public readonly List<FulingRole> KillOrder = new List<FulingRole>();
        public readonly List<VillageLoot> LootOrder = new List<VillageLoot>();

        public int Fighters, Archers, Berserkers, Shamans, Chests, Deaths;
        /// <summary>
        /// Derived only from Verdict, so it changes whenever Verdict is set.
        /// </summary>
        public bool Engage => Verdict == FulingRaidVerdict.Engage;
    }
}
