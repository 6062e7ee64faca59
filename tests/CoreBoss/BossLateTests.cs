/*
 * Exercises the late-game boss director: the pre-fight arena gate, the fight overlay that rewrites
 * an order while the boss attacks, the rule that clears adds before the boss, the sorting of add
 * prefabs, and the bilingual boss text table. Each director test first calls Begin with a boss
 * name, and Gate, Overlay and Step are then checked against that boss. AddsFirst, IsClearFirstAdd
 * and IsSummonedAdd are static and need no director.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreBoss
{
    public class BossLateTests
    {
        /// <summary>
        /// Rows read boss, melee, other threats, altar distance and expected verdict, with
        /// MaxOtherThreats fixed at 2. For GoblinKing one other threat passes, while three threats
        /// or no melee are refused. For Fader 20 passes, and 40 or a NaN distance is refused.
        /// SeekerQueen is refused even with melee and no threats. For Eikthyr no melee, nine
        /// threats and NaN still pass.
        /// </summary>
        [Theory]
        [InlineData("Fader", true, 0, 20f, true)]
        [InlineData("Fader", true, 0, 40f, false)]
        [InlineData("Fader", true, 0, float.NaN, false)]
        [InlineData("GoblinKing", false, 0, 10f, false)]
        [InlineData("GoblinKing", true, 3, 10f, false)]
        [InlineData("GoblinKing", true, 1, 10f, true)]
        [InlineData("SeekerQueen", true, 0, 10f, false)]
        [InlineData("Eikthyr", false, 9, float.NaN, true)]
        public void LateGateJudgesTheArenaBeforeTheFight(string boss, bool melee, int others, float altar, bool allowed)
        {
            var late = new BossLateDirector();
            late.Begin(boss);
            var facts = new BossLateArenaFacts { HasMelee = melee, OtherThreats = others, MaxOtherThreats = 2, AltarDistance = altar };
            BossLateGateVerdict verdict = late.Gate(in facts);
            Assert.Equal(allowed, verdict.Allowed);
            // Every refusal must give a non-empty English line, so a refusal verdict that has no
            // text fails here.
            if (!allowed) Assert.NotEqual("", BossLateTexts.Say(HuntBossTexts.English, verdict));
        }

        [Fact]
        public void YagluthNovaSendsTheCompanionOutToTheRingWithoutThePermit()
        {
            var late = new BossLateDirector();
            late.Begin("GoblinKing");
            var facts = new BossFightFacts { BossTargetsNpc = true, BossInAttack = true, BossDistance = 3f, Now = 10 };
            var order = new BossFightOrder { Mode = BossMode.Engage, AllowAttack = true, Move = BossMove.TowardBoss };
            // The boss is at the origin and the companion 3 m out on X, matching BossDistance.
            // With the boss attacking the companion, Overlay drops the attack permit and sets a
            // known Step whose X is the ring middle.
            BossFightOrder laid = late.Overlay(in facts, in order, new CampaignPoint(3f, 0f, 0f), new CampaignPoint(0f, 0f, 0f));
            Assert.False(laid.AllowAttack);
            Assert.Equal("yagluth_nova_out", laid.Why);
            Assert.True(late.Step.Known);
            Assert.Equal(BossYagluthRules.RingMiddle, late.Step.X, 3);
        }

        [Fact]
        public void FaderBreathRetreatWaitsItsRearmBeforeStartingAgain()
        {
            var late = new BossLateDirector();
            late.Begin("Fader");
            // The companion stands exactly at the flamebreath range from the boss.
            float d = BossFaderRules.Flamebreath.Range;
            var order = new BossFightOrder { Mode = BossMode.Engage, AllowAttack = true };
            var self = new CampaignPoint(d, 0f, 0f);
            var boss = new CampaignPoint(0f, 0f, 0f);
            var breath = new BossFightFacts { BossTargetsNpc = true, BossInAttack = true, BossDistance = d, Now = 0 };
            var calm = new BossFightFacts { BossTargetsNpc = true, BossDistance = d, Now = 1, BowReady = true };
            Assert.Equal("fader_breath_out", late.Overlay(in breath, in order, self, boss).Why);
            // A calm tick at Now 1 with the bow ready comes between the first breath and the next
            // ones.
            late.Overlay(in calm, in order, self, boss);
            breath.Now = 5;
            // A breath at Now 5 sets no step, while one at 1 + AiInterval does, so this check
            // relies on AiInterval being longer than 4.
            late.Overlay(in breath, in order, self, boss);
            Assert.False(late.Step.Known);
            breath.Now = 1 + BossFaderRules.Flamebreath.AiInterval;
            late.Overlay(in breath, in order, self, boss);
            Assert.True(late.Step.Known);
        }

        [Fact]
        public void YagluthAddsAreClearedFirstButHealingStands()
        {
            var engage = new BossFightOrder { Mode = BossMode.Engage, Target = BossTarget.Boss };
            var heal = new BossFightOrder { Mode = BossMode.Heal };
            var facts = new BossFightFacts();
            // AddsFirst changes the order through ref and returns whether it took over. An Engage
            // order aimed at the boss is turned onto the summon with attacks allowed, while a Heal
            // order with the same 2 and 8f is kept and the call returns false.
            Assert.True(BossLateDirector.AddsFirst(BossYagluthRules.Profile, in facts, ref engage, 2, 8f));
            Assert.Equal(BossTarget.Summon, engage.Target);
            Assert.True(engage.AllowAttack);
            Assert.False(BossLateDirector.AddsFirst(BossYagluthRules.Profile, in facts, ref heal, 2, 8f));
            Assert.Equal(BossMode.Heal, heal.Mode);
        }

        [Theory]
        [InlineData("GoblinKing", "GoblinBrute", true, false)]
        [InlineData("Fader", "Charred_Melee_Fader", false, true)]
        [InlineData("Fader", "Goblin", false, false)]
        [InlineData("Eikthyr", "Goblin", false, false)]
        public void AddsAreSortedIntoClearFirstOrSummoned(string boss, string add, bool clearFirst, bool summoned)
        {
            // The two lists are separate: GoblinBrute is clear-first for GoblinKing but not
            // summoned, Charred_Melee_Fader is summoned for Fader but not clear-first, and Goblin
            // is in neither list for Fader or Eikthyr.
            Assert.Equal(clearFirst, BossLateDirector.IsClearFirstAdd(boss, add));
            Assert.Equal(summoned, BossLateDirector.IsSummonedAdd(boss, add));
        }

        [Fact]
        public void BossTextKeysAreUniqueAndBothLanguagesFormat()
        {
            var keys = new System.Collections.Generic.HashSet<string>();
            // The ten arguments, a string then ints, cover format items 0 through 9. string.Format
            // throws on a malformed placeholder or an index past 9, so each Russian and English
            // template must format cleanly.
            object[] args = { "a", 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            foreach (HuntBossText text in HuntBossTexts.All())
            {
                // HashSet.Add returns false on a repeated key, and the key itself is the failure
                // message.
                Assert.True(keys.Add(text.Key), text.Key);
                string.Format(System.Globalization.CultureInfo.InvariantCulture, text.Ru, args);
                string.Format(System.Globalization.CultureInfo.InvariantCulture, text.En, args);
            }
            Assert.Contains(BossLateTexts.FaderArena.Key, keys);
        }
    }
}
