using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The bounded session of breaking one rock in the way, part by part, with the pickaxe. The
    /// host feeds one <see cref="RockTick"/> a frame and does what the returned step says: walk to
    /// the stand, swing, wait, pick another stand, credit the part (Done) or give up (Fail).
    /// Swings are counted from the body's accepted harvest triggers, so only swings that landed
    /// count. Every part gets its own time budget; the swing budget covers the whole rock.
    /// </summary>
    public sealed class RockSession
    {
        /// <summary>Metres from the stand within which the body counts as arrived.</summary>
        public const float ArriveMeters = 0.6f;
        /// <summary>Moving less than this in a half-second window counts as not moving.</summary>
        public const float StuckMeters = 0.05f;
        /// <summary>Seconds of walking without moving before another stand is tried.</summary>
        public const float StuckSeconds = 4f;
        /// <summary>Seconds a swing may be refused by the geometry before another stand is tried.</summary>
        public const float DeniedSeconds = 2f;
        /// <summary>Seconds a creature may stand in the swing's way before another stand is tried.</summary>
        public const float CharacterSeconds = 3f;
        /// <summary>Stands a creature may spoil before the break gives up on it.</summary>
        public const int MaxCharacterStands = 3;
        /// <summary>Parts of one rock broken in one session at most.</summary>
        public const int MaxParts = 12;
        /// <summary>Swing budget used when the estimate is not a usable number.</summary>
        public const int DefaultSwings = 20;
        public const int MinSwings = 4;
        public const int MaxSwingsCap = 80;

        private int baseTriggers;
        private float partStartedAt;
        private float timeBudget;
        private float stuckSince = -1f;
        private float deniedSince = -1f;
        private float characterSince = -1f;
        private int characterStands;
        private float lastNow;

        public bool Active { get; private set; }
        /// <summary>Swings that landed since Start, over all parts.</summary>
        public int Landed { get; private set; }
        public int MaxSwings { get; private set; }
        /// <summary>The part being broken, from 1.</summary>
        public int SubRound { get; private set; }
        /// <summary>Stands given up for another one since Start.</summary>
        public int RefusedStands { get; private set; }

        /// <summary>
        /// The swing budget: half again the estimate plus two, between 4 and 80. A missing or
        /// non-finite estimate gives 20.
        /// </summary>
        public static int SwingBudget(float estimatedSwings)
        {
            if (float.IsNaN(estimatedSwings) || float.IsInfinity(estimatedSwings) || estimatedSwings <= 0f)
                return DefaultSwings;
            double budget = Math.Ceiling(estimatedSwings * 1.5) + 2.0;
            return (int)Math.Max(MinSwings, Math.Min(MaxSwingsCap, budget));
        }

        /// <summary>Seconds one part may take: 30 s plus 3 s a budgeted swing.</summary>
        public static float PartSeconds(int maxSwings) => 30f + 3f * maxSwings;

        public void Start(float now, float estimatedSwings, int triggersAccepted)
        {
            Active = true;
            baseTriggers = triggersAccepted;
            Landed = 0;
            MaxSwings = SwingBudget(estimatedSwings);
            timeBudget = PartSeconds(MaxSwings);
            SubRound = 1;
            RefusedStands = 0;
            characterStands = 0;
            lastNow = now;
            BeginPart(now);
        }

        private void BeginPart(float now)
        {
            partStartedAt = now;
            stuckSince = deniedSince = characterSince = -1f;
        }

        public RockDecision Tick(in RockTick t)
        {
            if (!Active) return RockDecision.Failed(RockFail.NewOrder);
            lastNow = t.Now;
            if (t.NewOrder) return End(RockFail.NewOrder);
            if (t.Threat) return End(RockFail.Threat);
            // The triggers only grow; a smaller count (a new body) never takes swings back.
            Landed = Math.Max(Landed, t.TriggersAccepted - baseTriggers);
            if (t.SourceGone) return RockDecision.Of(RockStep.Done);
            if (Landed >= MaxSwings) return End(RockFail.Swings);
            if (t.Now - partStartedAt > timeBudget) return End(RockFail.Time);
            if (!float.IsNaN(t.ToolDurability) && t.ToolDurability <= 0f) return End(RockFail.Tool);
            // A swing already running is let finish.
            if (t.InAttack) return RockDecision.Of(RockStep.Wait);
            if (!t.StandKnown) return RockDecision.Of(RockStep.Reposition);

            if (t.DistanceToStand > ArriveMeters)
            {
                deniedSince = characterSince = -1f;
                if (t.MovedMeters < StuckMeters)
                {
                    if (stuckSince < 0f) stuckSince = t.Now;
                    if (t.Now - stuckSince >= StuckSeconds) return Reposition();
                }
                else stuckSince = -1f;
                return RockDecision.Of(RockStep.Walk);
            }
            stuckSince = -1f;

            if (t.SwingBlockedByCharacter)
            {
                if (characterSince < 0f) characterSince = t.Now;
                if (t.Now - characterSince >= CharacterSeconds)
                {
                    characterStands++;
                    if (characterStands >= MaxCharacterStands) return End(RockFail.Character);
                    return Reposition();
                }
                return RockDecision.Of(RockStep.Wait);
            }
            characterSince = -1f;

            if (t.SwingDenied)
            {
                if (deniedSince < 0f) deniedSince = t.Now;
                if (t.Now - deniedSince >= DeniedSeconds) return Reposition();
            }
            else deniedSince = -1f;

            // Out of stamina the body waits in place for it to come back.
            if (t.StaminaRest) return RockDecision.Of(RockStep.Wait);
            return RockDecision.Of(RockStep.Swing);
        }

        /// <summary>The host gave up the current stand for another one.</summary>
        public void StandChanged()
        {
            RefusedStands++;
            stuckSince = deniedSince = characterSince = -1f;
        }

        /// <summary>
        /// Goes on to the next part of the same rock, with a fresh time budget. False once the
        /// session is over, the part cap is reached or the swing budget is spent.
        /// </summary>
        public bool NextPart()
        {
            if (!Active || SubRound >= MaxParts || Landed >= MaxSwings) { Active = false; return false; }
            SubRound++;
            BeginPart(lastNow);
            return true;
        }

        /// <summary>Another stand is wanted; the timers of this one start over.</summary>
        private RockDecision Reposition()
        {
            stuckSince = deniedSince = characterSince = -1f;
            return RockDecision.Of(RockStep.Reposition);
        }

        private RockDecision End(RockFail fail)
        {
            Active = false;
            return RockDecision.Failed(fail);
        }
    }
}
