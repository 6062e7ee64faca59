using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One reading of every right and switch the permissions view shows. Each *Present flag says
    /// whether the module behind a row exists at all; a missing module shows as unknown.
    /// </summary>
    public struct PermissionsFacts
    {
        // Presence of the companion and the commander.
        public bool Dead;
        public bool CommanderPresent;
        public bool NetworkSolo;
        public bool InteractReady;
        public bool ControlReady;
        /// <summary>Metres from the commander to the companion.</summary>
        public float DistanceMeters;

        public bool AutoEat;

        public bool RepairPresent;
        public RepairPermission Repair;

        public bool HaulPresent;
        public bool HaulFaulted;
        public bool HaulAllowed;

        public RoutinePermissions Routine;
        public bool HasHome;

        public bool TripsPresent;
        public bool TripsGranted;
        public ActiveWorldRightSource TripsSource;
        public bool TripsConfigEnabled;

        public bool CampaignPresent;
        public CampaignRights CampaignGranted;

        public bool ReportsPresent;
        public bool ReportsConfigEnabled;
        public bool ReportsPlayerAllows;

        public bool FarmPresent;
        public bool FarmReadable;
        public bool FarmGranted;
        public bool FarmFaulted;
        public int FarmPlants;
        public float FarmRadius;

        public bool TrustedReadable;
        public IReadOnlyList<string> TrustedNames;
        public bool Guests;

        public bool LanguageModuleEnabled;
    }
}
