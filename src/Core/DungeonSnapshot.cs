using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The saved inside of one dungeon errand: its stage, clocks, counters and ledger figures, and
    /// the visited cells and handled finds. Lists start empty, never null.
    /// </summary>
    public sealed class DungeonSnapshot
    {
        public DungeonStage Stage;
        public DungeonStop Stop;
        public double Elapsed;
        public double InteriorElapsed;
        public double HoldElapsed;
        public float InteriorMeters;
        public float OutsideMeters;
        public int StuckEvents;
        public int DamageEvents;
        public int ContainersOpened;
        public int TargetSwitches;
        public int DoorFailures;
        public int ExitAttempts;
        public int CrossAttempts;
        public int Discovered;
        public int Unverified;
        public float DamageTotal;
        public bool RetreatLatched;
        /// <summary>Where the companion came out inside; Unknown until she has entered.</summary>
        public DungeonPoint Entry = DungeonPoint.Unknown;
        /// <summary>Where she stood outside after leaving; Unknown until then.</summary>
        public DungeonPoint ExitOutside = DungeonPoint.Unknown;
        /// <summary>The wanted item held when the errand began.</summary>
        public int Baseline;
        public int Credited;
        public int Lost;
        public int Unexplained;
        /// <summary>Units the campaign phase had done before this errand.</summary>
        public int BaseDone;
        /// <summary>Units the campaign phase wants in all.</summary>
        public int Amount;
        public long CrossingToken;
        public List<long> Visited = new List<long>();
        public List<long> Handled = new List<long>();
    }
}
