using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The late bosses' layer over the fight director (Yagluth, the Queen, the Fader): gates the
    /// fight before it starts, lets the boss's own rule answer his attacks with a step (close in,
    /// sidestep, run out to a ring) laid over the director's order, and puts the adds a boss must
    /// lose first ahead of him. Other bosses pass through untouched.
    /// </summary>
    public sealed class BossLateDirector
    {
        /// <summary>How close to a step's point counts as there.</summary>
        public const float StepStop = 1f;

        private readonly Dictionary<string, double> rearmAt = new Dictionary<string, double>(StringComparer.Ordinal);
        private string currentWhy;

        /// <summary>The profile of the boss begun, or null when he has no late rules.</summary>
        public BossLateProfile Profile { get; private set; }

        /// <summary>Where the late step goes this tick; Unknown when there is none.</summary>
        public CampaignPoint Step { get; private set; }
        public float StepStopDistance { get; private set; }
        public bool StepRun { get; private set; }

        public void Begin(string bossId)
        {
            Reset();
            Profile = BossLateProfiles.For(bossId);
        }

        public void Reset()
        {
            Profile = null;
            Step = CampaignPoint.Unknown;
            StepStopDistance = 0f;
            StepRun = false;
            currentWhy = null;
            rearmAt.Clear();
        }

        public BossLateGateVerdict Gate(in BossLateArenaFacts facts)
        {
            switch (Profile?.Kind ?? BossLateKind.None)
            {
                case BossLateKind.Yagluth: return BossYagluthRules.Gate(in facts);
                case BossLateKind.Queen: return BossQueenRules.Gate(in facts);
                case BossLateKind.Fader: return BossFaderRules.Gate(in facts);
                default: return BossLateGateVerdict.Pass;
            }
        }

        public BossLateCall Decide(in BossFightFacts facts, in BossFightOrder order)
        {
            switch (Profile?.Kind ?? BossLateKind.None)
            {
                case BossLateKind.Yagluth: return BossYagluthRules.Decide(in facts, in order);
                case BossLateKind.Queen: return BossQueenRules.Decide(in facts, in order);
                case BossLateKind.Fader: return BossFaderRules.Decide(in facts, in order);
                default: return BossLateCall.None;
            }
        }

        /// <summary>
        /// Lays the boss rule's call over the director's order. A call sets the step point from the
        /// boss's place, drops the attack unless it keeps the permit, and names the reason. A call
        /// with a rearm time may start again only once that time has passed; while it repeats tick
        /// after tick it is the same step and goes on.
        /// </summary>
        public BossFightOrder Overlay(in BossFightFacts facts, in BossFightOrder order, CampaignPoint self, CampaignPoint boss)
        {
            Step = CampaignPoint.Unknown;
            BossLateCall call = Decide(in facts, in order);
            if (!call.Known || !self.Known || !boss.Known || order.Mode == BossMode.Abort)
            {
                currentWhy = null;
                return order;
            }
            string why = call.Why ?? "";
            if (why != currentWhy)
            {
                if (rearmAt.TryGetValue(why, out double at) && facts.Now < at)
                {
                    currentWhy = null;
                    return order;
                }
                currentWhy = why;
                if (call.Rearm > 0f) rearmAt[why] = facts.Now + call.Rearm;
            }
            Step = StepPoint(in call, self, boss);
            StepStopDistance = StepStop;
            StepRun = call.Run;
            BossFightOrder late = order;
            if (!call.KeepPermit) late.AllowAttack = false;
            late.Move = BossMove.None;
            late.Run = call.Run;
            late.Why = why;
            return late;
        }

        /// <summary>
        /// The point a call walks to: close in and ring lie on the line from the boss through the
        /// companion at the call's distance from him; a sidestep goes the call's distance to the
        /// side, held at the call's radius from the boss when it gives one.
        /// </summary>
        public static CampaignPoint StepPoint(in BossLateCall call, CampaignPoint self, CampaignPoint boss)
        {
            float dx = self.X - boss.X, dz = self.Z - boss.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d < 0.01f) { dx = 1f; dz = 0f; d = 1f; }
            float ux = dx / d, uz = dz / d;
            switch (call.Step)
            {
                case BossLateStepKind.CloseIn:
                case BossLateStepKind.Ring:
                    return new CampaignPoint(boss.X + ux * call.Distance, self.Y, boss.Z + uz * call.Distance);
                case BossLateStepKind.Sidestep:
                {
                    float sx = self.X - uz * call.Distance, sz = self.Z + ux * call.Distance;
                    if (call.Radius <= 0f) return new CampaignPoint(sx, self.Y, sz);
                    float rx = sx - boss.X, rz = sz - boss.Z;
                    float r = (float)Math.Sqrt(rx * rx + rz * rz);
                    if (r < 0.01f) return new CampaignPoint(sx, self.Y, sz);
                    return new CampaignPoint(boss.X + rx / r * call.Radius, self.Y, boss.Z + rz / r * call.Radius);
                }
                default:
                    return CampaignPoint.Unknown;
            }
        }

        /// <summary>The director's own order walks toward the boss at a real distance.</summary>
        public static bool WalksIn(in BossFightOrder order, float distance)
            => Finite(distance) && order.Mode == BossMode.Engage
               && (order.Move == BossMove.TowardBoss || order.Move == BossMove.CloseIn || order.Move == BossMove.PressIn);

        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// With a boss whose adds go first and adds alive, an engaging or approaching order turns
        /// on the adds: the attack is allowed on them. Healing, withdrawing and giving up stand.
        /// </summary>
        public static bool AddsFirst(BossLateProfile profile, in BossFightFacts facts, ref BossFightOrder order,
            int addCount, float addNearest)
        {
            if (profile == null || !profile.AddsFirst || addCount <= 0 || !Finite(addNearest)) return false;
            if (order.Mode != BossMode.Engage && order.Mode != BossMode.Approach) return false;
            order.Mode = BossMode.Engage;
            order.Target = BossTarget.Summon;
            order.AllowAttack = true;
            order.Why = "late_adds_first";
            return true;
        }

        /// <summary>The boss's adds are cleared before him.</summary>
        public static bool ClearsAddsFirst(string boss) => BossLateProfiles.For(boss)?.AddsFirst == true;

        /// <summary>The creature is one of the adds this boss has cleared first.</summary>
        public static bool IsClearFirstAdd(string boss, string prefab)
        {
            BossLateProfile profile = BossLateProfiles.For(boss);
            return profile != null && profile.AddsFirst && profile.IsAdd(prefab);
        }

        /// <summary>
        /// The creature is one the boss summons: an add of his that is not cleared first, so it
        /// does not count as another threat.
        /// </summary>
        public static bool IsSummonedAdd(string boss, string prefab)
        {
            BossLateProfile profile = BossLateProfiles.For(boss);
            return profile != null && !profile.AddsFirst && profile.IsAdd(prefab);
        }
    }
}
