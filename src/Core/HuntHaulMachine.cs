/*
 * Drives one trip that carries a hunt's drops from the hunter's pack to a chest at home, then
 * walks the hunter back to where the trip began. Begin checks the port, picks the cargo through
 * HuntHaulRules and sets out. The caller then calls Poll again and again, and each Poll advances
 * one step of the current phase: walking home, depositing one kind at a time through the port,
 * then walking back. Deadlines and a no-progress check end each walk, and time during which the
 * port is not free is added onto every running clock. Once any units have arrived, later trouble
 * ends the run as Done with a note rather than as Failed.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class HuntHaulMachine : IHuntHaul
    {
        /// <summary>
        /// Idle covers a haul that was never begun, was refused or was cancelled; Done and Failed
        /// stay until the next Begin, and Poll returns them without touching the port.
        /// </summary>
        private enum Phase : byte { Idle, ToHome, Deposit, Back, Done, Failed }

        private readonly IHuntHaulPort port;
        private readonly Func<HuntStatus> status;
        private readonly HuntHaulPolicy policy;
        /// <summary>
        /// Scratch copy of the carried items and their counts, refilled from the port at Begin and
        /// again before each deposit; ordinal keys, so item ids must match exactly.
        /// </summary>
        private readonly Dictionary<string, int> pack = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Item kinds still to deposit, in cargo order (largest stack first); every terminal path
        /// clears it.
        /// </summary>
        private readonly Queue<string> queue = new Queue<string>();
        private CampaignPoint home;
        /// <summary>
        /// Where the hunter stood when the haul set out; the way back aims here.
        /// </summary>
        private CampaignPoint start;
        private Phase phase = Phase.Idle;
        /// <summary>
        /// Clocks in the port's Now units: lastPoll is the previous step time, deadline ends the
        /// current walk, depositStarted times the open deposit, and bestAt is when the best
        /// distance was last set.
        /// </summary>
        private double lastPoll, deadline, depositStarted, bestAt;
        /// <summary>
        /// Closest distance reached on the current walk; bestSet stays false until the first finite
        /// distance is recorded.
        /// </summary>
        private float best;
        private bool bestSet;
        private bool killOrder;
        /// <summary>
        /// caveat holds a refused later deposit so that Finish can append it to Detail.
        /// </summary>
        private string creature = "", wanted = "", caveat = "";

        public string Detail { get; private set; } = "";
        public int Trips { get; private set; }
        public int Moved { get; private set; }
        public int Begins { get; private set; }
        /// <summary>
        /// True only in the three phases that may hold an open walk or deposit.
        /// </summary>
        public bool Running { get { return phase == Phase.ToHome || phase == Phase.Deposit || phase == Phase.Back; } }
        public string PhaseName { get { return phase.ToString(); } }

        public HuntHaulMachine(IHuntHaulPort port, Func<HuntStatus> status, HuntHaulPolicy policy = null)
        {
            this.port = port ?? throw new ArgumentNullException("port");
            this.status = status ?? throw new ArgumentNullException("status");
            this.policy = policy ?? new HuntHaulPolicy();
            // The policy is checked once here, and every step afterward relies on its ranges, such
            // as a positive WalkSpeed and MinWalkSeconds no larger than MaxWalkSeconds.
            if (!this.policy.Valid) throw new ArgumentException("Invalid hunt haul policy.", "policy");
        }

        public HuntHaulState Begin(string reason)
        {
            // Cancel runs first so a haul in progress releases its deposit and walk before the
            // counters are reset for this run.
            Cancel();
            Begins += 1;
            Trips = 0;
            Moved = 0;
            Detail = "";
            caveat = "";
            try
            {
                string why;
                if (!port.Available(out why))
                    return Refuse(HuntHaulState.Idle,
                        string.IsNullOrEmpty(why) ? "the haul module is not available" : why);
                if (!port.TryHome(out home) || !home.Known)
                    return Refuse(HuntHaulState.Unavailable, "no base is known to take the catch to");
                var st = status();
                creature = st.Subject ?? "";
                wanted = st.Item ?? "";
                // A kill goal means the wanted item itself may be hauled too; otherwise it stays
                // with the hunter (see Cargo).
                killOrder = st.KillGoal > 0;
                pack.Clear();
                port.ReadPack(pack);
                var drops = port.DropItems(creature) ?? Array.Empty<string>();
                var cargo = HuntHaulRules.Cargo(pack, drops, wanted, killOrder, policy.MaxKinds);
                if (cargo.Count == 0)
                    return Refuse(HuntHaulState.Idle, "nothing the hunt dropped can be taken home" +
                        (killOrder ? "" : " (the wanted " + wanted + " stays with the hunter)"));
                // Only the first, largest kind is probed. A Full answer refuses the run before any
                // walking; other answers are left to the deposits themselves.
                if (port.Probe(cargo[0].Item, cargo[0].Units, home) == HuntChestState.Full)
                    return Refuse(HuntHaulState.Failed, "the permitted chest at home has no room");
                queue.Clear();
                foreach (var c in cargo) queue.Enqueue(c.Item);
                start = port.Position;
                var now = port.Now;
                phase = Phase.ToHome;
                lastPoll = now;
                ResetStuck();
                var d = HuntHaulRules.Flat(start, home);
                // Example with the default policy: 180 m at 1.8 m/s is 100 s, plus 120 s grace, so
                // the walk home may take 220 s.
                deadline = now + HuntHaulRules.WalkSeconds(d, policy.ToHomeGraceSeconds, policy);
                Detail = "taking " + cargo.Count + " kinds home (" + reason + "), " + Meters(d) + " m";
                return HuntHaulState.Running;
            }
            catch (Exception ex)
            {
                // Any exception from the port or the status callback leaves the machine Idle, so a
                // later Cancel has nothing to release.
                phase = Phase.Idle;
                return Refuse(HuntHaulState.Failed, "the haul could not start: " + ex.GetType().Name);
            }
        }

        public HuntHaulState Poll()
        {
            if (phase == Phase.Done) return HuntHaulState.Done;
            if (phase == Phase.Failed) return HuntHaulState.Failed;
            // Polling before Begin, or after a refusal or Cancel, reports Failed.
            if (phase == Phase.Idle) return HuntHaulState.Failed;
            try { return Step(); }
            catch (Exception ex) { return Fail("the haul failed: " + ex.GetType().Name); }
        }

        public void Cancel()
        {
            if (phase == Phase.Deposit)
            {
                try { port.CancelDeposit(); } catch (Exception) { }
            }
            if (Running)
            {
                try { port.StopWalking(); } catch (Exception) { }
            }
            phase = Phase.Idle;
            queue.Clear();
        }

        private HuntHaulState Step()
        {
            var now = port.Now;
            var stepped = now - lastPoll;
            // A clock that stands still or runs backwards skips the step without moving lastPoll,
            // so the elapsed time is counted on the next forward step.
            if (double.IsNaN(stepped) || stepped <= 0) return HuntHaulState.Running;
            lastPoll = now;
            // Movement steps are capped at 0.5 s, so one long gap between polls cannot become one
            // long walk step; the clocks still use the full elapsed time.
            var dt = (float)Math.Min(0.5, stepped);
            // While the port is not free the phase is paused. Each clock is pushed forward by the
            // elapsed time, so pauses count against neither the deadline, the deposit limit nor
            // the stuck timer.
            if (!port.Free)
            {
                deadline += stepped;
                depositStarted += stepped;
                if (bestSet) bestAt += stepped;
                return HuntHaulState.Running;
            }
            switch (phase)
            {
                case Phase.ToHome: return ToHomeStep(now, dt);
                case Phase.Deposit: return DepositStep(now, dt);
                case Phase.Back: return BackStep(now, dt);
            }
            return HuntHaulState.Failed;
        }

        private HuntHaulState ToHomeStep(double now, float dt)
        {
            var d = HuntHaulRules.Flat(port.Position, home);
            // Arriving within HomeArriveMeters stops the walk and opens the first deposit in the
            // same step.
            if (d <= policy.HomeArriveMeters)
            {
                port.StopWalking();
                return NextLoad(now);
            }
            if (now > deadline) return Fail("the way home took too long (" + Meters(d) + " m left)");
            if (Stuck(now, d)) return Fail("no way home: stuck " + Meters(d) + " m from the base");
            // The walk aims at half the arrival radius so the hunter ends up inside it; running is
            // asked for only beyond RunDistanceMeters and only when the port allows it.
            port.Walk(dt, home, policy.HomeArriveMeters * 0.5f,
                port.MayRun && d > policy.RunDistanceMeters);
            return HuntHaulState.Running;
        }

        private HuntHaulState NextLoad(double now)
        {
            // Counts are read again because the pack may have changed since Begin; kinds no longer
            // held are skipped.
            pack.Clear();
            port.ReadPack(pack);
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                int units;
                if (!(pack.TryGetValue(item, out units) && units > 0)) continue;
                string reason;
                if (!port.StartDeposit(item, units, home, out reason))
                {
                    // A later kind failing must not throw away what already arrived.
                    if (Moved > 0)
                    {
                        caveat = "the deposit of " + item + " was refused (" + reason + ")";
                        queue.Clear();
                        break;
                    }
                    // With nothing delivered yet, a refusal ends the run as Failed.
                    return Fail("the chest at home refused " + item + ": " + reason);
                }
                // Each started deposit counts as one trip and runs until DepositStep sees it end.
                phase = Phase.Deposit;
                depositStarted = now;
                Trips += 1;
                return HuntHaulState.Running;
            }
            return BeginBack(now);
        }

        private HuntHaulState DepositStep(double now, float dt)
        {
            int delivered;
            string reason;
            var state = port.PollDeposit(dt, out delivered, out reason);
            if (state == HuntDepositState.Running)
            {
                // Example: with DepositSeconds at 300, a deposit still Running 301 s after it
                // started is cancelled.
                if (now - depositStarted <= policy.DepositSeconds) return HuntHaulState.Running;
                // The host's panel can stop without reporting; never wait on it forever.
                port.CancelDeposit();
                if (Moved > 0) { queue.Clear(); return BeginBack(now); }
                return Fail("the deposit took too long");
            }
            // Negative counts from the port add nothing. A Failed deposit after earlier units
            // arrived still moves on to the next kind.
            Moved += Math.Max(0, delivered);
            if (state == HuntDepositState.Failed && Moved <= 0)
                return Fail(string.IsNullOrEmpty(reason) ? "the deposit failed" : reason);
            return NextLoad(now);
        }

        private HuntHaulState BeginBack(double now)
        {
            // A run that delivered nothing is Failed, even when every queued kind was skipped
            // because the pack no longer held it.
            if (Moved <= 0) return Fail("nothing was delivered to the chest");
            var d = HuntHaulRules.Flat(port.Position, start);
            // An unknown distance, or a hunter already near the start, finishes without a walk
            // back.
            if (float.IsInfinity(d) || d <= policy.BackArriveMeters)
                return Finish("the catch is home (" + Moved + " units)");
            phase = Phase.Back;
            ResetStuck();
            deadline = now + HuntHaulRules.WalkSeconds(d, policy.BackGraceSeconds, policy);
            return HuntHaulState.Running;
        }

        private HuntHaulState BackStep(double now, float dt)
        {
            var d = HuntHaulRules.Flat(port.Position, start);
            if (d <= policy.BackArriveMeters)
            {
                port.StopWalking();
                return Finish("the catch is home (" + Moved + " units) and the hunter is back");
            }
            // Home already has the loot; a failed way back never fails the run.
            if (now > deadline)
            {
                port.StopWalking();
                return Finish("the catch is home (" + Moved + " units); the way back took too long,"
                    + " searching on from here");
            }
            if (Stuck(now, d))
            {
                port.StopWalking();
                return Finish("the catch is home (" + Moved + " units); the way back is blocked,"
                    + " searching on from here");
            }
            port.Walk(dt, start, policy.BackArriveMeters * 0.5f,
                port.MayRun && d > policy.RunDistanceMeters);
            return HuntHaulState.Running;
        }

        /// <summary>
        /// Clears the no-progress tracker at the start of each walk, so the first distance of the
        /// new walk becomes the best.
        /// </summary>
        private void ResetStuck() { best = float.PositiveInfinity; bestAt = 0; bestSet = false; }

        private bool Stuck(double now, float distance)
        {
            // Non-finite distances never count as stuck and leave the tracker unchanged.
            if (float.IsNaN(distance) || float.IsInfinity(distance)) return false;
            // Progress counts only when the distance drops more than StuckProgressMeters below the
            // best. Example with defaults: best 50 m set at t=10; 47 m does not reset it (it needs
            // under 46 m), and at t=41 more than 30 s have passed, so the walk is stuck.
            if (!bestSet || distance < best - policy.StuckProgressMeters)
            {
                best = distance;
                bestAt = now;
                bestSet = true;
                return false;
            }
            return now - bestAt > policy.StuckSeconds;
        }

        /// <summary>
        /// A refusal leaves no haul running and returns the caller's chosen state, with the reason
        /// in Detail.
        /// </summary>
        private HuntHaulState Refuse(HuntHaulState state, string why)
        {
            Detail = why;
            phase = Phase.Idle;
            return state;
        }

        /// <summary>
        /// Releases whatever the port may still hold, ignoring errors from it, and makes Failed
        /// terminal until the next Begin.
        /// </summary>
        private HuntHaulState Fail(string why)
        {
            Detail = why;
            if (phase == Phase.Deposit)
            {
                try { port.CancelDeposit(); } catch (Exception) { }
            }
            try { port.StopWalking(); } catch (Exception) { }
            queue.Clear();
            phase = Phase.Failed;
            return HuntHaulState.Failed;
        }

        private HuntHaulState Finish(string note)
        {
            // Any caveat from a refused later deposit is appended after a semicolon.
            Detail = caveat.Length > 0 ? note + "; " + caveat : note;
            queue.Clear();
            phase = Phase.Done;
            return HuntHaulState.Done;
        }

        private static string Meters(float value)
        {
            // Whole metres, truncated toward zero, with invariant formatting; NaN or infinity
            // print as "?".
            return !float.IsNaN(value) && !float.IsInfinity(value)
                ? ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "?";
        }
    }
}
