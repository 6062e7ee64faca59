namespace Altarex.Valheim.LivingCompanion.Core
{
    // Late-campaign Yagluth rules. Yagluth is a stationary boss. The companion steps out of the
    // nova range, sidesteps meteors while inside the beam floor, and closes in to the beam band
    // when melee comes first.
    public static class BossYagluthRules
    {
        public const string Prefab = "GoblinKing";

        // The invisible safety room must stay wider than Yagluth's nova edge. 1.5 m covers
        // AI stopping distance and network/physics settling before it becomes damaging.
        public const float NovaMargin = 1.5f;
        // Keeps the approach edge inside the beam's minimum AI range.
        public const float BeamMargin = 1.5f;
        // Outward room for a meteor sidestep.
        public const float MeteorSidestep = 3f;
        /// <summary>
        /// NovaClear and BeamFloor are the inner and outer edges of the ring the companion stands
        /// in. RingMiddle is their average; for example, edges at 6 m and 12 m give a middle of 9
        /// m.
        /// </summary>
        public static float NovaClear { get { return Nova.Range + NovaMargin; } }
        public static float BeamFloor { get { return Beam.AiRangeMin - BeamMargin; } }
        public static float RingMiddle { get { return (NovaClear + BeamFloor) * 0.5f; } }
        /// <summary>
        /// The margins can close the ring. Once NovaClear reaches BeamFloor, no spot lies outside
        /// the nova and inside the beam floor, and Decide gives no call at all.
        /// </summary>
        public static bool RingExists { get { return NovaClear < BeamFloor; } }

        public static BossLateCall Decide(in BossFightFacts f, in BossFightOrder order)
        {
            // If there is no ring, or the boss is aimed at someone else, there is no late
            // movement.
            if (!RingExists || !f.BossTargetsNpc) return BossLateCall.None;
            float distance = f.BossDistance;
            // Reactions to a running attack apply only under an Engage order.
            if (f.BossInAttack && order.Mode == BossMode.Engage)
            {
                // Inside the nova edge plus its margin, run back to the ring middle and give up
                // the permit.
                if (distance < NovaClear)
                    return new BossLateCall
                    {
                        Step = BossLateStepKind.Ring, Distance = RingMiddle, Run = true,
                        KeepPermit = false, Why = "yagluth_nova_out"
                    };
                // From the nova clearance up to and including the beam floor, meteors are the
                // threat. Step aside by MeteorSidestep while holding the ring radius.
                if (distance <= BeamFloor)
                    return new BossLateCall
                    {
                        Step = BossLateStepKind.Sidestep, Distance = MeteorSidestep,
                        Radius = RingMiddle, Run = true, KeepPermit = false,
                        Why = "yagluth_meteor_sidestep"
                    };
                // Beyond the beam floor during an attack, this rule gives no call.
                return BossLateCall.None;
            }
            // Do not pull inside the ball outside an actual order: between the two attack ranges
            // the stock boss has no attack to answer with. Once inside, keeping the observed AI
            // target radius gives the beam/projectile choice a repeatable seat.
            if (!f.BossInAttack && f.MeleeFirst && distance > BeamFloor &&
                Beam.StartsAt(distance) && f.BossVisible)
                return new BossLateCall
                {
                    Step = BossLateStepKind.CloseIn, Distance = RingMiddle, Run = true,
                    KeepPermit = true, Why = "yagluth_beam_band"
                };
            // Every other case gives no call, including a close-in while the boss is out of sight.
            // CloseIn is the only call that keeps the permit.
            return BossLateCall.None;
        }

        public static readonly BossLateAttack Nova = new BossLateAttack(
            "GoblinKing_Nova", BossLateAttackKind.Area, 0, 0, 0, 65, 0, 65, 0, 0,
            4.51f, 10, 0, 20, "", float.NaN);
        public static readonly BossLateAttack Beam = new BossLateAttack(
            "GoblinKing_Beam", BossLateAttackKind.Projectile, 0, 0, 0, 40, 0, 20, 0, 0,
            0, 40, 10, 15, "projectile_beam", float.NaN);
        public static readonly BossLateAttack Meteors = new BossLateAttack(
            "GoblinKing_Meteors", BossLateAttackKind.Spawn, 0, 0, 0, 0, 0, 0, 0, 0,
            -30, 30, 0, 25, "spawn_meteors", float.NaN);
        public static readonly BossLateAttack Taunt = new BossLateAttack(
            "GoblinKing_Taunt", BossLateAttackKind.Taunt, 0, 0, 0, 0, 0, 0, 0, 0,
            2, 50, 10, 60, "", float.NaN);

        /// <summary>
        /// The melee block fires only while Resist[2] is at most 0.25 and the beam's AI range spans
        /// at least 15 to 30. Otherwise a missing melee weapon does not block.
        /// </summary>
        public static BossLateGateVerdict Gate(in BossLateArenaFacts facts)
        {
            // Without melee the beam band cannot be answered.
            if (!facts.HasMelee && Profile.Resist[2] <= 0.25f &&
                Beam.AiRangeMin <= 15 && Beam.AiRange >= 30)
                return new BossLateGateVerdict(false, CampaignBlock.MissingTool, false,
                    "yagluth_needs_melee", BossLateTexts.YagluthMelee,
                    (int)Beam.AiRangeMin, (int)Beam.AiRange);
            // A negative allowance counts as zero, so in that case any other threat blocks.
            if (facts.OtherThreats > System.Math.Max(0, facts.MaxOtherThreats))
                return new BossLateGateVerdict(false, CampaignBlock.Unsafe, true,
                    "yagluth_other_enemies", BossLateTexts.YagluthOthers, facts.OtherThreats);
            return BossLateGateVerdict.Pass;
        }

        public static readonly BossLateProfile Profile = new BossLateProfile
        {
            Kind = BossLateKind.Yagluth, Prefab = Prefab, Id = "yagluth", NameRu = "Яглут",
            Health = 10000, Flying = false,
            Attacks = System.Array.AsReadOnly(new[] { Beam, Meteors, Nova, Taunt }),
            Resist = new[] { 1f, 1f, 0.25f, 0.5f, 1f, 1f, 0f, 1f },
            Adds = System.Array.AsReadOnly(new[] { "Goblin", "GoblinArcher", "GoblinBrute", "GoblinShaman" }),
            AddsBasis = "no summon of his own; the fulings (PlainsMonsters) around the altar are allies of the Boss faction (BaseAI.IsEnemy, 1.0.17); killed first (owner, 12 Oct 2026)", AddsFirst = true,
            ResistMead = "BarleyWine",
            IntenseVariants = false
        };
    }
}
