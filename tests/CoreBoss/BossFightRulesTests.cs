using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreBoss
{
    public class BossFightRulesTests
    {
        [Fact]
        public void DirectorEngagesASeenBossAndBreaksOffWhenHealthFalls()
        {
            var director = new BossFightDirector(new BossFightPolicy());
            director.Reset();
            BossFightOrder order = default;
            for (int i = 0; i < 12; i++)
            {
                var f = new BossFightFacts
                {
                    Now = i * 0.5, Hp = i < 10 ? 1f : 0.2f, Sp = 1f, MaxHealth = 200f, FoodUnits = 3, CanEat = true,
                    BossSeen = true, BossVisible = true, BossHp = 1f - i * 0.01f, BossDistance = 5f, BossTargetsNpc = true,
                    CommanderDistance = float.PositiveInfinity, CommanderBossDistance = float.PositiveInfinity,
                    SummonNearest = float.PositiveInfinity, CloudDistance = float.PositiveInfinity, CloudBossDistance = float.PositiveInfinity,
                };
                order = director.Update(in f);
                if (i == 9) { Assert.Equal(BossMode.Engage, order.Mode); Assert.True(order.AllowAttack); }
            }
            Assert.Equal(BossMode.Disengage, order.Mode);
            Assert.False(order.AllowAttack);
        }

        [Fact]
        public void WalkToTheFireStartsAgainAfterATimedOutWalkHasWaitedItsBlock()
        {
            var director = new BossFightDirector(new BossFightPolicy());
            director.Reset();
            BossFightOrder order = default;
            foreach (double now in new[] { 0d, 60d, 81d })
            {
                var f = new BossFightFacts
                {
                    Now = now, Hp = 0.3f, Sp = 1f, MaxHealth = 200f, FoodUnits = 3, CanEat = true, RestFire = true,
                    BossSeen = true, BossVisible = true, BossHp = 1f, BossDistance = 60f,
                    CommanderDistance = float.PositiveInfinity, CommanderBossDistance = float.PositiveInfinity,
                    SummonNearest = float.PositiveInfinity, CloudDistance = float.PositiveInfinity, CloudBossDistance = float.PositiveInfinity,
                };
                order = director.Update(in f);
            }
            Assert.Equal(BossMove.ToRestFire, order.Move);
        }

        [Theory]
        [InlineData(0.25f, true, false, true, BossMeadKind.Health, true)]
        [InlineData(0.40f, false, false, true, BossMeadKind.Health, false)]
        [InlineData(0.40f, false, true, true, BossMeadKind.PoisonResist, false)]
        [InlineData(0.90f, false, false, true, BossMeadKind.PoisonResist, false)]
        public void MeadRulesPickTheDrink(float hp, bool underFire, bool restPlanned, bool drink, BossMeadKind kind, bool strong)
        {
            var f = new BossMeadFacts
            {
                Now = 100, LastAttemptAt = double.NegativeInfinity, Hp = hp, RetreatAt = 0.3f, InFight = true,
                BossSeen = true, UnderFire = underFire, RestPlanned = restPlanned, HealthReady = 2,
                WantsPoisonResist = true, PoisonReady = 1,
            };
            BossMeadDecision d = BossMeadRules.Decide(in f);
            Assert.Equal(drink, d.Drink);
            if (drink) { Assert.Equal(kind, d.Kind); Assert.Equal(strong, d.StrongFirst); }
        }

        [Fact]
        public void MeadRulesWaitTheGapAfterAnAttempt()
        {
            var f = new BossMeadFacts { Now = 100, LastAttemptAt = 99.5, Hp = 0.1f, RetreatAt = 0.3f, InFight = true, HealthReady = 1 };
            Assert.False(BossMeadRules.Decide(in f).Drink);
        }

        [Theory]
        [InlineData("busy", true)]
        [InlineData("too soon after the last potion", true)]
        [InlineData("no ready Health potion", false)]
        [InlineData(null, false)]
        public void TransientRefusalsAreRetried(string detail, bool transient)
            => Assert.Equal(transient, BossMeadRules.IsTransientRefusal(detail));

        [Theory]
        [InlineData(0.5f, 10f, 0.2f, true)]
        [InlineData(0.9f, 10f, 0.2f, false)]
        [InlineData(0.5f, 0f, 0.2f, false)]
        public void VolleyBlocksACostlyWalkToTheFire(float hp, float bandMeters, float burst, bool blocked)
        {
            var f = new BossFightFacts
            {
                Hp = hp, BossSeen = true, BossVisible = true, BossTargetsNpc = true, BossRangedMin = 5f, BossRangedMax = 30f,
                RestWalkBandMeters = bandMeters, BossVolleyBurst = burst, BossVolleyInterval = 1f,
            };
            Assert.Equal(blocked, BossVolley.RestWalkBlocked(new BossFightPolicy(), in f));
        }

        [Fact]
        public void HazardBuilderFindsCloudHeavyMeleeAndSummon()
        {
            var attacks = new List<BossHazardAttack>
            {
                new BossHazardAttack { Item = "aoe", Projectile = "cloud_proj", IsProjectile = true, Poison = 130f, Multiplier = 1f },
                new BossHazardAttack { Item = "punch", IsMelee = true, Slash = 80f, AttackRange = 8.5f },
                new BossHazardAttack { Item = "spawn", Projectile = "spawn_proj", IsProjectile = true, AiRange = 20f },
            };
            BossHazardProfile p = BossHazardBuilder.Build("Boss", false, null, attacks, new List<BossEscortKind> { new BossEscortKind { Prefab = "Blob" } }, 7f, 10f);
            Assert.True(p.HasCloud);
            Assert.Equal("cloud_proj", p.CloudProjectile);
            Assert.True(p.HasHeavyMelee);
            Assert.Equal(8.5f, p.HeavyReach);
            Assert.True(p.HasSummon);
            Assert.Equal(20f, p.SummonRange);
            Assert.Equal(0.5f, BossHazardBuilder.Multiplier((byte)AtlasModifier.Resistant));
            Assert.False(BossHazardBuilder.Build("Boss", false, null, attacks, null, 7f, 10f).HasSummon);
        }

        [Fact]
        public void AtlasGivesBonemassHisCloudAndBlobs()
        {
            BossHazardProfile p = BossHazardAtlas.For("bonemass");
            Assert.True(p.HasCloud);
            Assert.Equal(BossHazardAtlas.CloudRadiusHint, p.CloudRadius);
            Assert.NotNull(p.Escort("Blob"));
            Assert.Null(BossHazardAtlas.For("no_such_boss"));
        }

        [Fact]
        public void CloudTrackerCountsOneCloudPerAttackUntilItFades()
        {
            var hazards = BossHazardBuilder.Build("Boss", false, null, new List<BossHazardAttack>
            {
                new BossHazardAttack { Item = "aoe", Projectile = "cloud_proj", Poison = 100f },
            }, null, 6f, 10f);
            var clouds = new BossCloudTracker();
            var boss = new BossSighting { Id = 1, Prefab = "Boss", X = 0f, Z = 0f, InAttack = true, AttackItem = "aoe" };
            clouds.Observe(0, in boss, hazards);
            clouds.Observe(0.5, in boss, hazards);
            Assert.Equal(1, clouds.Registered);
            Assert.True(clouds.Nearest(5, new CampaignPoint(4f, 0f, 0f), out float d, out float r, out _, out _));
            Assert.Equal(4f, d);
            Assert.Equal(6f, r);
            Assert.False(clouds.Nearest(11, new CampaignPoint(4f, 0f, 0f), out _, out _, out _, out _));
        }

        [Theory]
        [InlineData(true, false, 0, 1f, false, true, CampaignBlock.None)]
        [InlineData(false, false, 0, 1f, false, false, CampaignBlock.NoGear)]
        [InlineData(false, true, 5, 1f, false, false, CampaignBlock.NoAmmo)]
        [InlineData(true, false, 0, 0.5f, true, false, CampaignBlock.NotReady)]
        [InlineData(true, false, 0, 0.5f, false, true, CampaignBlock.None)]
        public void ReadinessNeedsAWeaponAndTheStartingHealth(bool melee, bool bow, int ammo, float hp, bool fightStart,
            bool ready, CampaignBlock block)
        {
            var self = new BossSelf { HealthRatio = hp, StaminaRatio = 1f, MaxHealth = 100f, HasMelee = melee, HasBow = bow, Ammo = ammo };
            BossReadinessVerdict v = BossReadiness.Check(in self, null, null, new BossPolicy(), false, fightStart);
            Assert.Equal(ready, v.Ready);
            Assert.Equal(block, v.Block);
        }

        [Theory]
        [InlineData(3f, 6f)]
        [InlineData(9f, 0f)]
        [InlineData(float.NaN, 9f)]
        public void MeleeFirstRetreatWalksOutToTheStandoffThenHolds(float distance, float walk)
        {
            var posture = new BossPosture { MeleeFirst = true, Standoff = 9f };
            Assert.Equal(walk, BossTactics.RetreatDistance(null, BossTactics.Default, 20f, posture, distance));
        }
    }
}
