/*
 * Plain data carriers for recovery planning: DeathRecoveryFacts collects what a decision reads,
 * and DeathRecoveryPlan holds the decision. Neither type has logic beyond ViaEntrance mirroring
 * ViaInterior.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    // The facts a recovery decision reads.
    public sealed class DeathRecoveryFacts
    {
        public DeathIncident Incident;
        public float StartX, StartZ;
        public bool SiteLoaded;
        public double WorldSeconds;
        public int SamePlaceDeaths;
        public bool Automatic;
        public float MaxSoloDistance;
        public float SwimSpeed;
        public float SwimDrainPerSecond;
        public float MaxStamina;
        public bool CommanderEscorts;
        public bool InteriorEntranceKnown;
        /// <summary>
        /// Defaults to an empty list, so readers can iterate it without a null check unless null is
        /// assigned.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<DeathIncident> Others = Array.Empty<DeathIncident>();
        public int ThreatsNow = -1;          // -1 unknown
        /// <summary>
        /// NaN marks an unknown value here and on the entrance coordinates, so readers must test
        /// for it before using the value in arithmetic.
        /// </summary>
        public float StartY = float.NaN;
        public float SwimMeters = float.NaN;
        // A hostile near the remembered ground right now; -1 unknown.
        public int KillerNearGraveNow = -1;
        public float EntranceX = float.NaN;
        public float EntranceY = float.NaN;
        public float EntranceZ = float.NaN;
    }

    public sealed class DeathRecoveryPlan
    {
        public bool Allowed;
        public bool NeedsEscort;
        public bool Suspended;
        public DeathRecoveryStrategy Strategy;
        public int Attempt;
        public int FailedAttempts;
        public DeathRisk Risk;
        public bool RequiresConfirmation;
        public float MinHealthFraction;
        public float MinStaminaFraction;
        public int SideDegrees;
        public bool HasWaypoint;
        public float WaypointX, WaypointZ;
        public float Distance;
        public bool KillerGuard;
        public bool KillerBoss;
        public bool AvoidedHotspot;
        public bool ThroughHotspot;
        public int HotspotDeaths;
        public bool ViaInterior;
        /// <summary>
        /// A read-only alias: setting ViaInterior changes both.
        /// </summary>
        public bool ViaEntrance { get { return ViaInterior; } }
        public string RefusalKey = "";
        public string KillerName = "";
        public float EntranceX = float.NaN;
        public float EntranceY = float.NaN;
        public float EntranceZ = float.NaN;
    }
}
