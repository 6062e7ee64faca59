using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One planned piece of a running construction session.</summary>
    public sealed class BuildSessionPiece
    {
        public string Prefab = "";
        public ArchRole Role;
        public ArchStage Stage;
        public int Yaw;                    // 0..3 quarter turns
        public int X;
        public int Y;
        public int Z;
        public BuildPieceState State;

        /// <summary>
        /// A piece found already standing counts as done without being placed.
        /// </summary>
        public bool Done => State == BuildPieceState.Confirmed || State == BuildPieceState.Existing;
    }

    /// <summary>
    /// A confirmed commission: its placement, its planned pieces and their progress.
    /// </summary>
    public sealed class BuildSession
    {
        /// <summary>Current file schema.</summary>
        public const int Schema = 2;
        public const int LegacySchema = 1;
        /// <summary>
        /// Create rejects a blueprint with more pieces than this.
        /// </summary>
        public const int MaximumPieces = 420;
        public const int MaximumBlob = 16 * 1024;
        public const int ProposalMinutes = 30;
        /// <summary>
        /// Resume refuses once Rebuilds goes above this, so the 25th rebuild ends resuming.
        /// </summary>
        public const int MaximumRebuilds = 24;
        public const int MaximumFurnish = 16;

        /// <summary>no known floor</summary>
        public const int UnknownFloor = int.MinValue;

        public string Id = "";
        public string CompanionId = "";
        public string BlueprintId = "";
        public string CatalogFingerprint = "";
        public long WorldUid;
        public long Commander;
        public long CreatedUtcTicks;
        public long ApprovedUtcTicks;
        public long CompletedUtcTicks;
        public BuildSessionPhase Phase;
        public float OriginX;
        public float OriginY;
        public float OriginZ;
        public float YawDegrees;
        public int CenterXQ;
        public int CenterZQ;
        /// <summary>
        /// The floor the structure stands on (quarter metres), or
        /// <see cref="UnknownFloor"/>.
        /// </summary>
        public int FloorTopQ = UnknownFloor;
        public bool FloorKnown => FloorTopQ != UnknownFloor;

        internal ArchSeatPlan SeatPlan;
        /// <summary>The specification of the blueprint.</summary>
        public ArchSpec Spec = new ArchSpec();

        /// <summary>Material cost of the whole blueprint.</summary>
        public readonly Dictionary<string, int> Cost = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>The campaign this session belongs to.</summary>
        public string CampaignId = "";
        /// <summary>Consent granted through the owning campaign.</summary>
        public bool CampaignConsent;
        public readonly List<BuildSessionPiece> Pieces = new List<BuildSessionPiece>();

        public string Reason = "";                      // named blocking condition
        public int Batches;
        public int Rebuilds;
        public int SweepIndex;                          // verification resume point

        // Derived counts.
        public int Total => Pieces.Count;
        /// <summary>
        /// These counts are recomputed over all pieces on every read.
        /// </summary>
        public int Done => Pieces.Count(p => p.Done);
        public int Remaining => Pieces.Count(p => !p.Done);
        /// <summary>
        /// False for an empty session, so a session with no pieces never moves on to verification.
        /// </summary>
        public bool AllDone => Pieces.Count > 0 && Pieces.All(p => p.Done);
        /// <summary>
        /// With no pieces the fraction is 0 rather than a division by zero.
        /// </summary>
        public float Fraction => Pieces.Count == 0 ? 0f : (float)Done / Pieces.Count;

        public bool IsTerminal => Phase == BuildSessionPhase.Completed || Phase == BuildSessionPhase.Cancelled;
        public bool IsActive => Phase == BuildSessionPhase.Building || Phase == BuildSessionPhase.Verifying;

        /// <summary>The stage of the first unfinished piece.</summary>
        public ArchStage CurrentStage
        {
            get
            {
                var first = Pieces.FirstOrDefault(p => !p.Done);
                // Once every piece is done this reports Exterior.
                return first == null ? ArchStage.Exterior : first.Stage;
            }
        }

        /// <summary>Distance of the companion from the confirmed origin, in x/z.</summary>
        public float OriginDistanceTo(float x, float z)
        {
            var dx = x - OriginX;
            var dz = z - OriginZ;
            // Height is ignored; only horizontal distance counts.
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
