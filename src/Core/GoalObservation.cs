/*
 * Bundles what a goal loop observes: an interrupt cause, counts held and stocked, carry facts,
 * portion and trip progress, container state, distance to the anchor, and wind-down orders. A
 * zeroed observation has no interrupt, no portion stop, no trip outcome, an Unknown container, no
 * wind-down and no wind block, because each of those enums is zero at None or Unknown.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum GoalInterrupt : byte
    {
        None = 0,
        Combat = 1,
        Danger = 2,
        Death = 3,
        OwnerLost = 4,
        NewCommand = 5,
        CommanderAway = 6,
        Reload = 7,
        Cancel = 8,
    }

    public struct GoalObservation
    {
        public double Dt;
        public GoalInterrupt Interrupt;
        public int Held;
        public int ChestStock;
        public GoalCarryFacts Carry;
        public bool PortionActive;
        public bool PortionSuperseded;
        public int PortionCollected;
        public GoalPortionStop PortionStop;
        public bool TripRunning;
        public bool TripFinished;
        public int TripMoved;
        public GoalTripOutcome TripOutcome;
        public GoalContainerState Container;
        public float DistanceToAnchor;
        public bool ExecutorBusy;
        public bool StagingPending;
        public double ReturnAllowance;
        public bool DeferDelivery;
        public double PortionStallSeconds;
        public int TripLoad;
        public GoalWindDown WindDown;
        public GoalBlock WindBlock;
    }
}
