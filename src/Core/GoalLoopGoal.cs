/*
 * Holds the full mutable state of one resource goal: its identity, the requested resource,
 * quantity and mode, the anchor and radius, the phase with pause and block state, the harvest and
 * delivery ledger, portion and trip snapshots, and clocks. Create builds a goal from a request and
 * throws unless IsStructurallyValid passes. IsStructurallyValid can be rerun on any instance to
 * check the cross-field invariants that GoalLoopRules relies on. Copy and SameAs give a snapshot
 * and a field-by-field comparison, so a caller can clone a goal, change it and detect whether
 * anything moved.
 */
using System;
using System.Security.Cryptography;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class GoalLoopGoal
    {
        public string Id = "";
        public int Generation;
        public long World;
        public string Npc = "";
        public long Owner;
        public string Resource = "";
        public int Target;
        public GoalQuantityMode Mode = GoalQuantityMode.NewUnits;
        public float Radius = 32f;
        public float AnchorX;
        public float AnchorY;
        public float AnchorZ;
        public bool StagingConsent;
        public string DestinationKey = "";
        /// <summary>
        /// StockBaseline and StockSeen use -1 for a count not yet observed; KnownStock then treats
        /// the baseline as zero known stock and StockSeen as zero observed.
        /// </summary>
        public int StockBaseline = -1;
        public int StockSeen = -1;
        public GoalPhase Phase = GoalPhase.Planning;
        public bool Paused;
        public GoalInterrupt PauseReason = GoalInterrupt.None;
        public GoalBlock Block = GoalBlock.None;
        public GoalBlock LastBlock = GoalBlock.None;
        /// <summary>
        /// Harvested, Delivered and Lost form the ledger from which CreditedCarry derives the units
        /// still credited to the carrier.
        /// </summary>
        public int Harvested;
        public int Delivered;
        public int Lost;
        public int Portions;
        public int Trips;
        public int Extensions;
        public int NoProgress;
        public double ActiveSeconds;
        public double ReturnClock;
        public double ReconcileClock;
        public long OwnCommand;
        /// <summary>
        /// PortionToken zero means no portion is open; while it is nonzero, PortionCredited counts
        /// units of that portion already added to Harvested by CreditPortion.
        /// </summary>
        public long PortionToken;
        public int PortionLimit;
        public int PortionCredited;
        public bool TripActive;
        /// <summary>
        /// Trip snapshots record the held and chest counts at trip start so VerifiedTripMoved can
        /// compare them with current counts; -1 means not recorded.
        /// </summary>
        public int TripHeldBefore = -1;
        public int TripChestBefore = -1;
        public string TripChestKey = "";
        public long CreatedTicks;

        // Session facts.
        public bool StagingPlaced;
        /// <summary>
        /// PortionInterrupted is the one field SameAs does not compare, and IsStructurallyValid
        /// places no rule on it.
        /// </summary>
        public bool PortionInterrupted;

        public GoalExecutorKind Executor => GoalLoopRules.ExecutorFor(Resource);
        public bool Terminal => Phase == GoalPhase.Done || Phase == GoalPhase.Cancelled;
        /// <summary>
        /// Active is true only for an open goal that is neither paused nor in the Blocked phase;
        /// Open ignores pause and block.
        /// </summary>
        public bool Active => !Terminal && !Paused && Phase != GoalPhase.Blocked;
        public bool Open => !Terminal;

        /// <summary>
        /// MemberwiseClone yields an independent snapshot here because every field is a value type,
        /// an enum or an immutable string.
        /// </summary>
        public GoalLoopGoal Copy() => (GoalLoopGoal)MemberwiseClone();

        /// <summary>
        /// Floats and doubles are compared with Equals, so two NaN values count as equal.
        /// </summary>
        public bool SameAs(GoalLoopGoal o) => o != null
            && Id == o.Id && Generation == o.Generation && World == o.World && Owner == o.Owner
            && Npc == o.Npc && Resource == o.Resource && Target == o.Target && Mode == o.Mode
            && Radius.Equals(o.Radius) && AnchorX.Equals(o.AnchorX) && AnchorY.Equals(o.AnchorY)
            && AnchorZ.Equals(o.AnchorZ) && StagingConsent == o.StagingConsent && DestinationKey == o.DestinationKey
            && Phase == o.Phase && Paused == o.Paused && PauseReason == o.PauseReason
            && Block == o.Block && LastBlock == o.LastBlock && Harvested == o.Harvested
            && Delivered == o.Delivered && Lost == o.Lost && StockBaseline == o.StockBaseline
            && StockSeen == o.StockSeen && Portions == o.Portions && Trips == o.Trips
            && Extensions == o.Extensions
            && NoProgress == o.NoProgress && ActiveSeconds.Equals(o.ActiveSeconds)
            && ReturnClock.Equals(o.ReturnClock) && ReconcileClock.Equals(o.ReconcileClock)
            && OwnCommand == o.OwnCommand && PortionToken == o.PortionToken && PortionLimit == o.PortionLimit
            && PortionCredited == o.PortionCredited && TripActive == o.TripActive
            && TripHeldBefore == o.TripHeldBefore && TripChestBefore == o.TripChestBefore
            && TripChestKey == o.TripChestKey && CreatedTicks == o.CreatedTicks && StagingPlaced == o.StagingPlaced;

        public static GoalLoopGoal Create(string id, int generation, long world, string npc, long owner,
            GoalLoopRequest request, float x, float y, float z, long createdTicks)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var goal = new GoalLoopGoal
            {
                Id = id, Generation = generation, World = world, Npc = npc, Owner = owner,
                Resource = request.Resource, Target = request.Quantity, Mode = request.Mode,
                Radius = request.EffectiveRadius, AnchorX = x, AnchorY = y, AnchorZ = z,
                StagingConsent = request.StagingConsent, CreatedTicks = createdTicks
            };
            // The new goal faces the same checks as any other instance, and the name of the first
            // failing rule is appended to the exception message.
            if (!goal.IsStructurallyValid(out var reason))
                throw new ArgumentException("Invalid goal: " + reason);
            return goal;
        }

        /// <summary>
        /// Rules are checked in a fixed order and why receives the name of the first one that
        /// fails, such as "radius" or "ledger"; an empty why means every check passed.
        /// </summary>
        public bool IsStructurallyValid(out string why)
        {
            // Ranges: Target 1 to 200, Radius 12 to 64, counters 0 to 1,000,000, observations and
            // trip snapshots -1 to 1,000,000, clocks finite from 0 to 1e9, at most 3 extensions
            // and 160 portions or trips, and both keys empty or valid.
            why = "";
            // Paired rules: outside Deliver mode, Delivered plus Lost may not exceed Harvested;
            // with no portion token, limit and credit are zero, otherwise the limit is 1 to 20 and
            // credit at most the limit; an inactive trip keeps snapshots at -1 and an empty chest
            // key, while an active one needs TripHeldBefore of 0 or more; Block is set exactly in
            // the Blocked phase; PauseReason is set exactly when Paused; a Done or Cancelled goal
            // cannot be paused.
            if (!GoalLoopRules.ValidId(Id)) why = "id";
            else if (Generation < 1 || Generation > 1000000) why = "generation";
            else if (World == 0 || Owner == 0 || Npc == null || Npc.Length == 0 || Npc.Length > 64)
                why = "identity";
            else if (!GoalLoopRules.SupportedResource(Resource)) why = "resource";
            else if (Target < 1 || Target > 200) why = "target";
            else if (!Enum.IsDefined(typeof(GoalQuantityMode), Mode) || !Enum.IsDefined(typeof(GoalPhase), Phase)
                || !Enum.IsDefined(typeof(GoalBlock), Block) || !Enum.IsDefined(typeof(GoalBlock), LastBlock)
                || !Enum.IsDefined(typeof(GoalInterrupt), PauseReason)) why = "enum";
            else if (!GoalLoopRules.FinitePoint(AnchorX, AnchorY, AnchorZ)) why = "anchor";
            else if (float.IsNaN(Radius) || float.IsInfinity(Radius) || Radius < 12f
                || Radius > 64f) why = "radius";
            else if (Bad(Harvested) || Bad(Delivered) || Bad(Lost) || Bad(Portions) || Bad(Trips)
                || Bad(Extensions) || Bad(NoProgress) || Bad(PortionCredited) || Bad(PortionLimit)) why = "counter";
            else if (StockBaseline < -1 || StockBaseline > 1000000 || StockSeen < -1 || StockSeen > 1000000
                || TripHeldBefore < -1 || TripHeldBefore > 1000000 || TripChestBefore < -1
                || TripChestBefore > 1000000) why = "observation";
            else if (!GoodSeconds(ActiveSeconds) || !GoodSeconds(ReturnClock) || !GoodSeconds(ReconcileClock))
                why = "clock";
            else if (OwnCommand < 0 || PortionToken < 0 || CreatedTicks < 0) why = "token";
            else if (Extensions > 3 || Portions > 160 || Trips > 160) why = "budget";
            else if (!GoalLoopRules.ValidKey(DestinationKey, true) || !GoalLoopRules.ValidKey(TripChestKey, true))
                why = "key";
            else if (Mode != GoalQuantityMode.Deliver
                && (long)Delivered + Lost > Harvested) why = "ledger";
            else if ((PortionToken == 0 && (PortionLimit != 0 || PortionCredited != 0))
                || (PortionToken != 0 && (PortionLimit < 1
                    || PortionLimit > 20 || PortionCredited > PortionLimit))) why = "portion";
            else if (!TripActive && (TripHeldBefore != -1 || TripChestBefore != -1 || TripChestKey.Length != 0))
                why = "trip";
            else if (TripActive && TripHeldBefore < 0) why = "trip";
            else if ((Phase == GoalPhase.Blocked && Block == GoalBlock.None)
                || (Phase != GoalPhase.Blocked && Block != GoalBlock.None)) why = "block";
            else if ((Paused && PauseReason == GoalInterrupt.None)
                || (!Paused && PauseReason != GoalInterrupt.None)) why = "pause";
            else if (Paused && Terminal) why = "pause";
            else if (Phase == GoalPhase.Cancelled && Paused) why = "pause";
            return why.Length == 0;
        }

        private static bool Bad(int value) => value < 0 || value > 1000000;
        private static bool GoodSeconds(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= 1e9;
    }
}
