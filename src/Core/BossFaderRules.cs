/*
 * Holds the data for the Fader fight, including its attack entries and profile, and two decisions
 * built on it. Decide returns a late-fight movement call for the companion, and Gate blocks the
 * fight when the altar is not within ArenaRadius. The derived distances ClawReach, BreathBandMax,
 * BreathOut and FarBand are recomputed from the attack entries on each read. Profile lists the
 * attack fields, and static initializers run in textual order, so those fields must stay declared
 * above Profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Правила боя с Fader: профиль, атаки, уход от огненного дыхания и ворота арены у алтаря.
    /// </summary>
    public static class BossFaderRules
    {
        public const string Prefab = "Fader";

        public const float ArenaRadius = 32f;
        /// <summary>
        /// BreathBandMax is the breath's range plus BreathMargin, and BreathOut adds BreathClear on
        /// top. A range R gives a band edge of R + 1 and a retreat ring of R + 2.5.
        /// </summary>
        public const float BreathMargin = 1f;
        public const float BreathClear = 1.5f;

        /// <summary>Наибольшая дальность укуса и когтей.</summary>
        public static float ClawReach => Math.Max(Bite.Range, Math.Max(ClawLeft.Range, ClawRight.Range));

        public static float BreathBandMax => Flamebreath.Range + BreathMargin;

        public static float BreathOut => BreathBandMax + BreathClear;

        /// <summary>Наибольшая дистанция, с которой ИИ начинает наносящую урон атаку.</summary>
        public static float FarBand
        {
            get
            {
                // Scans Profile.Attacks on every read and takes the largest AiRange among damaging
                // attacks, or 0 if none are damaging.
                float far = 0f;
                foreach (var attack in Profile.Attacks)
                {
                    if (attack.Damaging)
                        far = Math.Max(far, attack.AiRange);
                }
                return far;
            }
        }

        public static BossLateCall Decide(in BossFightFacts f, in BossFightOrder order)
        {
            // Nothing is ordered unless the boss is targeting the companion.
            if (!f.BossTargetsNpc) return BossLateCall.None;
            float d = f.BossDistance;
            // The breath escape is checked first and so takes priority over closing in. It fires
            // only while engaging and only between melee reach and the breath band edge. It runs
            // to the BreathOut ring, gives up the permit and rearms after the breath's AiInterval.
            if (f.BossInAttack && order.Mode == BossMode.Engage && d > ClawReach && d <= BreathBandMax && Flamebreath.StartsAt(d))
            {
                return new BossLateCall
                {
                    Step = BossLateStepKind.Ring, Distance = BreathOut, Run = true, KeepPermit = false,
                    Rearm = Flamebreath.AiInterval, Why = "fader_breath_out",
                };
            }
            // Closing in needs the boss idle, no bow ready, a distance past claw reach but within
            // FarBand, and BossLateDirector.WalksIn to agree. The companion then runs to 3.5 and
            // keeps its permit.
            if (!f.BossInAttack && !f.BowReady && d > ClawReach && d <= FarBand && BossLateDirector.WalksIn(in order, d))
            {
                return new BossLateCall
                {
                    Step = BossLateStepKind.CloseIn, Distance = 3.5f, Run = true, KeepPermit = true, Why = "fader_band_close",
                };
            }
            return BossLateCall.None;
        }

        public static BossLateGateVerdict Gate(in BossLateArenaFacts facts)
        {
            float d = facts.AltarDistance;
            // Blocks when Finite rejects the altar distance or the distance exceeds 32. The
            // message arguments are the radius as an int and the distance rounded to a whole
            // number in invariant culture, or "?" when it is not finite.
            if (!BossLateDirector.Finite(d) || d > ArenaRadius)
            {
                return new BossLateGateVerdict(false, CampaignBlock.BossArena, false, "fader_arena_route", BossLateTexts.FaderArena,
                    new object[]
                    {
                        (int)ArenaRadius,
                        BossLateDirector.Finite(d) ? ((int)Math.Round(d)).ToString(CultureInfo.InvariantCulture) : "?",
                    });
            }
            // An altar within the radius passes the gate.
            return BossLateGateVerdict.Pass;
        }

        public static readonly BossLateAttack Fissure = new BossLateAttack("Fader_Fissure", BossLateAttackKind.Spawn, 0f, 0f, 120f, 0f, 0f, 0f, 0f, 0f, 0f, 40f, 0f, 30f, "Fader_Fissure_Spawn", float.NaN);
        public static readonly BossLateAttack Bite = new BossLateAttack("Fader_Bite", BossLateAttackKind.Melee, 0f, 0f, 210f, 0f, 0f, 0f, 0f, 0f, 10f, 9f, 0f, 3f, "", float.NaN);
        public static readonly BossLateAttack ClawLeft = new BossLateAttack("Fader_Claw_Left", BossLateAttackKind.Melee, 0f, 0f, 200f, 0f, 0f, 0f, 0f, 0f, 10f, 9f, 0f, 3f, "", float.NaN);
        public static readonly BossLateAttack ClawRight = new BossLateAttack("Fader_Claw_Right", BossLateAttackKind.Melee, 0f, 0f, 200f, 0f, 0f, 0f, 0f, 0f, 10f, 9f, 0f, 3f, "", float.NaN);
        public static readonly BossLateAttack Spin = new BossLateAttack("Fader_Spin", BossLateAttackKind.Area, 0f, 0f, 140f, 0f, 0f, 0f, 0f, 0f, 0f, 8f, 0f, 20f, "", float.NaN);
        /// <summary>
        /// Flamebreath is the entry that ClawReach's neighbours, BreathBandMax and Decide all read.
        /// </summary>
        public static readonly BossLateAttack Flamebreath = new BossLateAttack("Fader_Flamebreath", BossLateAttackKind.Projectile, 0f, 0f, 0f, 60f, 0f, 0f, 0f, 60f, 17f, 20f, 2f, 25f, "Fader_Flamebreath_AOE", float.NaN);
        public static readonly BossLateAttack Meteors = new BossLateAttack("Fader_Meteors", BossLateAttackKind.Spawn, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, -60f, 30f, 0f, 25f, "spawn_fader_meteors", float.NaN);
        public static readonly BossLateAttack Roar = new BossLateAttack("Fader_Roar", BossLateAttackKind.Effect, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 4f, 100f, 0f, 45f, "Fader_Roar_Projectile", float.NaN);
        public static readonly BossLateAttack WallOfFire = new BossLateAttack("Fader_WallOfFire", BossLateAttackKind.Spawn, 0f, 0f, 120f, 0f, 0f, 0f, 0f, 0f, 10f, 40f, 0f, 60f, "Fader_WallOfFire_Spawn", float.NaN);
        /// <summary>
        /// The intense entries reuse their base attack's spawn or projectile name and differ from
        /// it in one numeric argument only.
        /// </summary>
        public static readonly BossLateAttack MeteorsIntense = new BossLateAttack("Fader_Meteors_Intense", BossLateAttackKind.Spawn, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, -60f, 30f, 0f, 18f, "spawn_fader_meteors", float.NaN);
        public static readonly BossLateAttack FissureIntense = new BossLateAttack("Fader_Fissure_Intense", BossLateAttackKind.Spawn, 0f, 0f, 120f, 0f, 0f, 0f, 0f, 0f, 0f, 40f, 0f, 20f, "Fader_Fissure_Spawn", float.NaN);
        public static readonly BossLateAttack RoarIntense = new BossLateAttack("Fader_Roar_Intense", BossLateAttackKind.Effect, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 4f, 100f, 0f, 26f, "Fader_Roar_Projectile", float.NaN);

        /// <summary>Атаки, не учтённые в профиле.</summary>
        public static readonly string[] NotCarried = { "Fader_Jump", "Fader_Jump_Left", "Fader_Jump_Right", "Fader_Taunt" };

        /// <summary>
        /// The order of Attacks sets the iteration order for FarBand. ResistMead names BarleyWine,
        /// which BossChainProgression gates at 4.
        /// </summary>
        public static readonly BossLateProfile Profile = new BossLateProfile
        {
            Kind = BossLateKind.Fader,
            Prefab = Prefab,
            Id = "fader",
            NameRu = "Прародитель",
            Health = 25000f,
            Flying = false,
            Attacks = Array.AsReadOnly(new[]
            {
                Fissure, Bite, ClawLeft, ClawRight, Spin, Flamebreath,
                Meteors, Roar, WallOfFire, MeteorsIntense, FissureIntense, RoarIntense,
            }),
            Resist = new[] { 1f, 1f, 0.5f, 0f, 1f, 1f, 1f, 0f },
            Adds = Array.AsReadOnly(new[] { "Charred_Melee_Fader", "Charred_Archer_Fader" }),
            AddsBasis = "atlas: 'summoned' charred warriors with no spawn row (Demon faction, allies of the Boss faction); which attack spawns them is not in the dump",
            ResistMead = "BarleyWine",
            IntenseVariants = true,
        };
    }
}
