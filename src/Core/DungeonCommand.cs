namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One step's order to the body. Target-like fields are requests only; the runtime checks them
    /// before acting.
    /// </summary>
    public struct DungeonCommand
    {
        public DungeonCommandKind Kind;
        public DungeonStatus Status;
        public DungeonPoint Target;
        /// <summary>How close a walk halts to its target.</summary>
        public float Stop;
        public bool Run;
        /// <summary>The walk is long and outside, where a faster travel mode may be used.</summary>
        public bool Far;
        public bool ResetNav;
        public DungeonCrossDirection Direction;
        /// <summary>The sensed object to act on: the sensor's id of it (SensedLoot.Id).</summary>
        public int ObjectId;
        /// <summary>The errand's key for the find, echoed back in the result.</summary>
        public long ObjectKey;
        /// <summary>A secondary item to take instead of the wanted one; empty for the wanted one.</summary>
        public string Item;

        /// <summary>Stand still showing the given status.</summary>
        public static DungeonCommand Idle(DungeonStatus status)
        {
            return new DungeonCommand { Kind = DungeonCommandKind.Hold, Status = status, Target = DungeonPoint.Unknown, Item = "" };
        }
    }
}
