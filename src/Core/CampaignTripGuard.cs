using System;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>An answer from the consent gate for one trip.</summary>
    public readonly struct CampaignTripAnswer
    {
        public CampaignTripAnswer(bool allowed, bool needsKeepAlive, string reason, string text, bool transient = false)
        {
            Allowed = allowed;
            NeedsKeepAlive = needsKeepAlive;
            Reason = reason ?? "";
            Text = text ?? "";
            // An allowed answer is never transient, so only a refusal can be waited out as a
            // deferral.
            Transient = transient && !allowed;
        }

        public bool Allowed { get; }

        /// <summary>When allowed, wait until the commander is ready before leaving.</summary>
        public bool NeedsKeepAlive { get; }

        /// <summary>Why the answer is what it is.</summary>
        public string Reason { get; }

        /// <summary>A report that is safe to inform the commander about.</summary>
        public string Text { get; }

        /// <summary>True when the refusal only describes the current situation and may change later.</summary>
        public bool Transient { get; }

        /// <summary>A closed gate with its answer.</summary>
        public static CampaignTripAnswer Denied(string reason, string text)
        {
            // A denial never needs a keep-alive and is never transient, so the guard closes on it
            // at once.
            return new CampaignTripAnswer(false, false, reason, text);
        }
    }

    /// <summary>What the trip rule is built on, with no game types in sight.</summary>
    public static class CampaignTripRules
    {
        /// <summary>How far there is to go before walking stops being a plan.</summary>
        public const float AskMeters = 45f;

        /// <summary>
        /// Whether the phase finishes on its own feet, so a trip to it is the whole point.
        /// Stations, crafting, smelting and deliveries stay near the company.
        /// </summary>
        public static bool SelfSteering(CampaignPhaseKind kind)
        {
            return kind == CampaignPhaseKind.HuntCreature
                || kind == CampaignPhaseKind.SummonBoss
                || kind == CampaignPhaseKind.FightBoss
                || kind == CampaignPhaseKind.Explore
                || kind == CampaignPhaseKind.FindLocation
                || kind == CampaignPhaseKind.Recover
                || kind == CampaignPhaseKind.DungeonExpedition
                || kind == CampaignPhaseKind.DefeatCreature;
        }

        /// <summary>Where the phase is, as far as the board knows.</summary>
        public static CampaignPoint Destination(CampaignPhase phase, CampaignContext context)
        {
            // The board's place is used only when the phase names one and the entry has a known
            // point. Otherwise the companion's own position stands in, or Unknown when there is no
            // context.
            if (phase != null && context != null && phase.Where.Length > 0
                && context.Board.TryGet(CampaignBoardKeys.Location(phase.Where), out CampaignBlackboard.Entry location)
                && location != null && location.Point.Known)
                return location.Point;

            return context?.Position ?? CampaignPoint.Unknown;
        }

        /// <summary>
        /// Whether covering the ground means leaving the company behind: a phase that
        /// steers itself or whose place lies far from the commander. While the commander
        /// is present and both ends are located, a trip is only needed when the place is
        /// far or the companion is beyond asking distance.
        /// </summary>
        public static bool NeedsTrip(CampaignPhase phase, CampaignContext context, out CampaignPoint destination)
        {
            destination = CampaignPoint.Unknown;
            if (phase == null || context == null)
                return false;

            destination = Destination(phase, context);
            // "Far" needs both the board place and the commander's position to be known. For
            // example, a place 60 m from the commander is far, and one 50 m away is not. The 55 m
            // threshold sits above AskMeters.
            bool far = BoardPoint(phase, context, out CampaignPoint target)
                      && context.CommanderPosition.Known
                      && target.DistanceTo(context.CommanderPosition) > 55f;
            // A phase that does not steer itself needs a trip only when its board place is far
            // from the commander.
            if (!SelfSteering(phase.Kind) && !far)
                return false;
            // Suppose the commander is present, both positions are known, and the place is not
            // far. A self-steering hunt with the companion 30 m from the commander then needs no
            // trip, but at 50 m it does.
            if (context.CommanderPresent && context.CommanderPosition.Known && context.Position.Known)
                return far || context.Position.DistanceTo(context.CommanderPosition) > AskMeters;

            // When the commander is absent or a position is unknown, any self-steering or far
            // phase counts as a trip.
            return true;
        }

        /// <summary>
        /// Unlike Destination, this has no fallback to the companion's position, so "far" is only
        /// ever measured from a real board place.
        /// </summary>
        private static bool BoardPoint(CampaignPhase phase, CampaignContext context, out CampaignPoint point)
        {
            point = CampaignPoint.Unknown;
            if (phase.Where.Length == 0
                || !context.Board.TryGet(CampaignBoardKeys.Location(phase.Where), out CampaignBlackboard.Entry entry)
                || entry == null
                || !entry.Point.Known)
                return false;

            point = entry.Point;
            return true;
        }
    }

    /// <summary>The game's half of the gate, everything the consent needs to know this frame.</summary>
    public sealed class CampaignTripInput
    {
        public bool Running;
        public bool Waiting;
        public bool HasActiveExecutor;
        public CampaignPhase Phase;
        public double Now;
        public string PlanId = "";
    }

    /// <summary>
    /// The whole question of leaving the company behind, decided in one place so
    /// every departure goes through the same gate. The guard owns the window,
    /// notices when the need for a trip vanishes, waits out transient refusals and
    /// keep-alives, and puts the gate down when it is done.
    /// </summary>
    public sealed class CampaignTripGuard
    {
        /// <summary>How long one answer is trusted before the gate is asked again.</summary>
        public const double AskSeconds = 1.0;

        /// <summary>How long a need may vanish before the window is called off.</summary>
        public const double GraceSeconds = 4.0;

        /// <summary>How long a ready companion waits for an absent commander.</summary>
        public const double WaitLimitSeconds = 20.0;

        /// <summary>How long a transiently refused trip may wait before it counts as closed.</summary>
        public const double TransientWaitSeconds = 90.0;

        /// <summary>The prefix of the ticket the window is opened under.</summary>
        public const string TaskPrefix = "campaign:";

        private readonly ICampaignTripGate gate;
        private bool open;
        private CampaignTripAnswer answer;
        private bool asked;
        private string taskId = "";
        private double lastAsk = double.NegativeInfinity;
        /// <summary>
        /// NaN marks a clock that is not running. It is tested with IsNaN because any comparison
        /// against NaN is false.
        /// </summary>
        private double waitingSince = double.NaN;
        private double graceSince = double.NaN;
        private double transientSince = double.NaN;

        public CampaignTripGuard(ICampaignTripGate gate)
        {
            this.gate = gate ?? throw new ArgumentNullException(nameof(gate));
        }

        /// <summary>Whether the window is open right now.</summary>
        public bool Open => open;

        /// <summary>The text of the last refusal, for the commander's eyes.</summary>
        public string Text { get; private set; } = "";

        /// <summary>The reason of the last refusal, for the run's history.</summary>
        public string Reason { get; private set; } = "";

        /// <summary>The ticket the window was opened under.</summary>
        public string TaskId => taskId;

        /// <summary>True when the window shut because the keep-alive ran out on its own.</summary>
        public bool TimedOut { get; private set; }

        /// <summary>True when the current refusal is transient and being waited out.</summary>
        public bool Deferred { get; private set; }

        /// <summary>The verdict of the frame that ran last.</summary>
        public CampaignTripVerdict Verdict { get; private set; }

        /// <summary>How often the gate was asked.</summary>
        public int BeginCalls { get; private set; }

        /// <summary>How often the window was put down.</summary>
        public int EndCalls { get; private set; }

        /// <summary>One frame of the gate.</summary>
        public CampaignTripVerdict Step(CampaignTripInput input, CampaignContext context)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // The outputs are cleared each frame, so a refusal's text only lasts for the frame
            // that produced it.
            Text = "";
            Reason = "";
            TimedOut = false;
            Deferred = false;

            // When the run stops or waits, the window is put down at once, with no grace period.
            if (!input.Running || input.Waiting)
            {
                End();
                return Verdict = CampaignTripVerdict.NotMine;
            }

            CampaignPhase phase = input.Phase;
            CampaignPoint destination = CampaignPoint.Unknown;
            // If any of these conditions fails, the frame belongs to something else. That includes
            // a missing far-travel right, which closes the window the same way as a vanished need.
            if (!input.HasActiveExecutor || phase == null || !context.Has(CampaignRights.FarTravel)
                || !CampaignTripRules.NeedsTrip(phase, context, out destination))
            {
                if (open)
                {   // The need for the trip is gone: give the window back after a grace period.
                    // The first frame without a need starts the grace clock, and End follows 4 s
                    // later. Nothing counts down while the window is closed.
                    if (double.IsNaN(graceSince))
                        graceSince = input.Now;
                    else if (input.Now - graceSince >= GraceSeconds)
                        End();
                }

                // The wait and transient clocks are dropped, so a need that returns starts them
                // fresh.
                waitingSince = double.NaN;
                transientSince = double.NaN;
                return Verdict = CampaignTripVerdict.NotMine;
            }
            // The need is back, so the grace clock is cancelled and an open window stays open.
            graceSince = double.NaN;

            // Each plan gets its own ticket. An empty PlanId maps to "campaign:plan".
            string id = TaskPrefix + (string.IsNullOrEmpty(input.PlanId) ? "plan" : input.PlanId);
            // A window opened under another plan's ticket is put down before asking under the new
            // one.
            if (open && id != taskId)
                End();

            // While the need lasts, the gate is asked at most once per AskSeconds: an ask at 10.0
            // s is repeated at 11.0 s. A changed ticket, or a reset of asked, forces an ask right
            // away.
            if (!asked || input.Now - lastAsk >= AskSeconds || id != taskId)
            {
                taskId = id;
                lastAsk = input.Now;
                asked = true;
                ++BeginCalls;
                // The answer is cached and reused on frames between asks.
                answer = gate.Begin(id, destination);
                // A refusal does not clear open here; the refusal branch below puts the window
                // down.
                if (answer.Allowed)
                    open = true;
            }

            if (!answer.Allowed)
            {
                Text = answer.Text;
                Reason = answer.Reason;
                if (answer.Transient)
                {   // The refusal only describes the current situation: wait it out for a while.
                    // The transient clock starts at the first transient refusal and only resets on
                    // an allowed answer, a closed refusal or a vanished need. Refused first at 100
                    // s, the trip defers until 190 s and then closes.
                    if (double.IsNaN(transientSince))
                        transientSince = input.Now;

                    if (input.Now - transientSince < TransientWaitSeconds)
                    {
                        waitingSince = double.NaN;
                        Deferred = true;
                        return Verdict = CampaignTripVerdict.WaitingForKeepAlive;
                    }
                }

                // An open window is handed back on a closed refusal.
                if (open)
                    End();
                waitingSince = double.NaN;
                transientSince = double.NaN;
                // This forces a fresh ask next frame even when End did not run because the window
                // was never open.
                asked = false;
                return Verdict = CampaignTripVerdict.Closed;
            }
            // An allowed answer ends any transient wait.
            transientSince = double.NaN;

            if (!answer.NeedsKeepAlive || gate.ReadyToLeave())
            {
                waitingSince = double.NaN;
                return Verdict = CampaignTripVerdict.Open;
            }

            // The keep-alive wait starts on the first frame that is not ready. If it starts at 50
            // s, the trip closes at 70 s.
            if (double.IsNaN(waitingSince))
                waitingSince = input.Now;

            if (input.Now - waitingSince >= WaitLimitSeconds)
            {
                TimedOut = true;
                End();
                waitingSince = double.NaN;
                asked = false;   // Build the need up again before another attempt.
                return Verdict = CampaignTripVerdict.Closed;
            }

            return Verdict = CampaignTripVerdict.WaitingForKeepAlive;
        }

        /// <summary>Put the window down. Safe twice, a no-op when it was never open.</summary>
        public void End()
        {
            // The timers and asked reset even when the window was never open, so the next Step
            // asks the gate anew.
            graceSince = double.NaN;
            waitingSince = double.NaN;
            transientSince = double.NaN;
            asked = false;

            if (!open)
                return;

            // The window counts as closed before gate.End runs. A gate that throws still leaves
            // the guard closed, and its exception is swallowed.
            open = false;
            ++EndCalls;
            try { gate.End(taskId); }
            catch (Exception) { }
        }
    }
}
