/*
 * Fixed fight rules and data for the SeekerQueen boss. Decide turns per-tick fight facts into a
 * late-fight step: a running sidestep when the queen is attacking the NPC from inside the distance
 * band of its Rush and Spit attacks in Engage mode, or a closing step when it is not attacking in
 * that band and the bow is not ready. The parameterless Gate always refuses because
 * DungeonRouteModelled is false, and passes the key count on as a text argument. The attack table
 * feeds both Profile and the band edges.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BossQueenRules
    {
        public const string Prefab = "SeekerQueen";
        public const string KeyItem = "DvergrKey";
        public const string KeyFragment = "DvergrKeyFragment";
        public const string Door = "dungeon_queen_door";
        public const string Room = "dvergr_new_bossroom_ENTRANCE02";
        public const int KeyFragmentsPerKey = 9;

        public const float ChargeSidestep = 4f;

        /// <summary>
        /// The band edges are read from the Rush and Spit entries on each call, not cached; the
        /// lower edge is the larger minimum and the upper edge the larger maximum of the two.
        /// </summary>
        public static float BandMin => System.Math.Max(Rush.AiRangeMin, Spit.AiRangeMin);

        public static float BandMax => System.Math.Max(Rush.AiRange, Spit.AiRange);

        /// <summary>
        /// Constant false, so the single-argument Gate always returns the sealed-dungeon block.
        /// </summary>
        public static bool DungeonRouteModelled => false;

        public static BossLateCall Decide(in BossFightFacts f, in BossFightOrder order)
        {
            // Nothing is done unless the boss's current target is the NPC.
            if (!f.BossTargetsNpc)
            {
                return BossLateCall.None;
            }
            float distance = f.BossDistance;
            bool inBand = distance >= BandMin && distance <= BandMax;
            // The sidestep is checked first, so it wins over closing in. It runs 4 units and gives
            // up the permit, and applies only in Engage mode.
            if (f.BossInAttack && inBand && order.Mode == BossMode.Engage)
            {
                return new BossLateCall
                {
                    Step = BossLateStepKind.Sidestep,
                    Distance = ChargeSidestep,
                    Run = true,
                    KeepPermit = false,
                    Why = "queen_charge_sidestep",
                };
            }
            // Closing in also needs BossLateDirector.WalksIn to accept this distance for the
            // order. A ready bow returns None here instead, and this step keeps the permit.
            if (!f.BossInAttack && inBand && !f.BowReady && BossLateDirector.WalksIn(in order, distance))
            {
                return new BossLateCall
                {
                    Step = BossLateStepKind.CloseIn,
                    Distance = 3.5f,
                    Run = true,
                    KeepPermit = true,
                    Why = "queen_band_close",
                };
            }
            return BossLateCall.None;
        }

        public static BossLateGateVerdict Gate(in BossLateArenaFacts facts) => Gate(in facts, DungeonRouteModelled);

        public static BossLateGateVerdict Gate(in BossLateArenaFacts facts, bool routeModelled)
        {
            if (!routeModelled)
            {
                // Math.Max stops a negative key count from reaching the text below zero.
                return new BossLateGateVerdict(false, CampaignBlock.Unsupported, false, "queen_sealed_dungeon", BossLateTexts.QueenSealed,
                    new object[] { System.Math.Max(0, facts.QueenKeys) });
            }
            return BossLateGateVerdict.Pass;
        }

        /// <summary>
        /// Arguments follow the BossLateAttack constructor's order. Rush and Spit feed BandMin and
        /// BandMax, so changing their range arguments moves the band.
        /// </summary>
        public static readonly BossLateAttack Warp = new BossLateAttack("SeekerQueen_Teleport", BossLateAttackKind.Warp, 0f, 80f, 0f, 0f, 0f, 0f, 0f, 0f, 3.56f, 400f, 0f, 60f, "SeekerQueen_projectile_teleport", float.NaN);
        public static readonly BossLateAttack Rush = new BossLateAttack("SeekerQueen_Rush", BossLateAttackKind.Melee, 0f, 100f, 0f, 0f, 0f, 0f, 0f, 0f, 8f, 25f, 5f, 25f, "", float.NaN);
        public static readonly BossLateAttack Bite = new BossLateAttack("SeekerQueen_Bite", BossLateAttackKind.Melee, 0f, 0f, 140f, 0f, 0f, 0f, 100f, 0f, 10f, 10f, 0f, 10f, "", float.NaN);
        public static readonly BossLateAttack Call = new BossLateAttack("SeekerQueen_Call", BossLateAttackKind.Summon, 0f, 80f, 0f, 0f, 0f, 0f, 0f, 0f, 3.56f, 25f, 0f, 60f, "SeekerQueen_triggerspawn_ability", float.NaN);
        public static readonly BossLateAttack Spit = new BossLateAttack("SeekerQueen_Spit", BossLateAttackKind.Projectile, 40f, 0f, 0f, 0f, 0f, 0f, 40f, 0f, 0f, 25f, 5f, 20f, "SeekerQueen_projectile_spit", float.NaN);
        public static readonly BossLateAttack Slap = new BossLateAttack("SeekerQueen_Slap", BossLateAttackKind.Melee, 0f, 130f, 0f, 0f, 0f, 0f, 0f, 0f, 10f, 9f, 0f, 4f, "", float.NaN);
        public static readonly BossLateAttack PierceAoe = new BossLateAttack("SeekerQueen_PierceAOE", BossLateAttackKind.Area, 0f, 0f, 150f, 0f, 0f, 0f, 0f, 0f, 0f, 4f, 0f, 4f, "", float.NaN);

        /// <summary>
        /// This must stay below the attack fields: static field initialisers run in textual order,
        /// and placing it above them would store null entries in Attacks.
        /// </summary>
        public static readonly BossLateProfile Profile = new BossLateProfile
        {
            Kind = BossLateKind.Queen,
            Prefab = Prefab,
            Id = "queen",
            NameRu = "Королева",
            Health = 12500f,
            Flying = false,
            Attacks = System.Array.AsReadOnly(new BossLateAttack[] { Warp, Rush, Bite, Call, Spit, Slap, PierceAoe }),
            Resist = new float[] { 1f, 1f, 0.5f, 1f, 1f, 1f, 1f, 0f },
            Adds = System.Array.AsReadOnly(new string[] { "Seeker", "SeekerBrood" }),
            AddsBasis = "unverified: the call's SpawnAbility prefabs are not in the dump; Seeker / SeekerBrood are the Mistlands creatures it can be (allies of the Boss faction)",
            ResistMead = "MeadPoisonResist",
            IntenseVariants = false,
        };
    }
}
