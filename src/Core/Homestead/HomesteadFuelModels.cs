/*
 * Immutable data models for homestead fuel planning. A request describes one planning call: the
 * companion, the base point and time, which parts of the world state were observed, and tuning
 * such as radius, units per station and horizon. Stations and sources are observed inputs. A take
 * records a planned withdrawal copied from a storage snapshot. Entries hold per-station steps with
 * their unit accounting, and a plan bundles the entries and takes under one reason.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Homestead
{
    /// <summary>
    /// All flags default to false, so a request built from only the four required arguments has
    /// Enabled false and no observation marked as seen.
    /// </summary>
    public sealed class HomesteadFuelRequest
    {
        public long WorldUid { get; private set; }
        public string NpcId { get; private set; }
        public HaulPoint BasePoint { get; private set; }
        public double Now { get; private set; }
        public bool Enabled { get; private set; }
        public bool BaseObserved { get; private set; }
        public bool InventoryObserved { get; private set; }
        public bool StorageObserved { get; private set; }
        public bool PendingRecovery { get; private set; }
        public bool Danger { get; private set; }
        public double BaseRadius { get; private set; }
        public int UnitsPerStation { get; private set; }
        public double HorizonSeconds { get; private set; }

        public HomesteadFuelRequest(long worldUid, string npcId, HaulPoint basePoint, double now,
            bool enabled = false, bool baseObserved = false, bool inventoryObserved = false, bool storageObserved = false,
            bool pendingRecovery = false, bool danger = false, double baseRadius = 32d, int unitsPerStation = 1, double horizonSeconds = 600d)
        {
            // A null npcId is stored as an empty string, so NpcId is never null afterwards.
            WorldUid=worldUid; NpcId=npcId??""; BasePoint=basePoint; Now=now; Enabled=enabled;
            BaseObserved=baseObserved; InventoryObserved=inventoryObserved; StorageObserved=storageObserved; PendingRecovery=pendingRecovery;
            Danger=danger; BaseRadius=baseRadius; UnitsPerStation=unitsPerStation; HorizonSeconds=horizonSeconds;
        }
    }

    /// <summary>
    /// One station as seen in the world; Loaded and CorridorProven stay false unless the caller
    /// passes them.
    /// </summary>
    public sealed class HomesteadFuelStation
    {
        public BaseKeepingStation Station { get; private set; }
        public HaulPoint Point { get; private set; }
        public long WorldUid { get; private set; }
        public string NpcId { get; private set; }
        public bool Loaded { get; private set; }
        public bool CorridorProven { get; private set; }

        public HomesteadFuelStation(BaseKeepingStation station,HaulPoint point,long worldUid,string npcId,
            bool loaded=false,bool corridorProven=false)
        {Station=station;Point=point;WorldUid=worldUid;NpcId=npcId??"";Loaded=loaded;CorridorProven=corridorProven;}
    }

    public sealed class HomesteadFuelSource
    {
        public string Key { get; private set; }
        public long WorldUid { get; private set; }
        public string NpcId { get; private set; }
        public double ObservedAt { get; private set; }
        public bool Loaded { get; private set; }
        public bool Owned { get; private set; }
        public bool Visible { get; private set; }
        public bool GameAccess { get; private set; }
        public bool Busy { get; private set; }
        public bool CorridorProven { get; private set; }

        /// <summary>
        /// Busy defaults to true while every other flag defaults to false, so a source built
        /// without flags counts as busy, unloaded and not accessible.
        /// </summary>
        public HomesteadFuelSource(string key,long worldUid,string npcId,double observedAt,
            bool loaded=false,bool owned=false,bool visible=false,bool gameAccess=false,bool busy=true,bool corridorProven=false)
        {Key=key??"";WorldUid=worldUid;NpcId=npcId??"";ObservedAt=observedAt;Loaded=loaded;Owned=owned;Visible=visible;GameAccess=gameAccess;Busy=busy;CorridorProven=corridorProven;}
    }

    public sealed class HomesteadFuelTake
    {
        public string ChestKey { get; private set; }
        public string FuelItem { get; private set; }
        public int Units { get; private set; }
        public int ObservedUnits { get; private set; }
        public int Reserve { get; private set; }
        public long Sequence { get; private set; }
        public double ObservedAt { get; private set; }
        public HaulPoint Point { get; private set; }
        /// <summary>
        /// Every field except Units is read from the snapshot and its grant when the take is built,
        /// so ObservedUnits is the snapshot's fuel count at that moment and can differ from the
        /// planned Units.
        /// </summary>
        internal HomesteadFuelTake(StorageSnapshot snapshot,string fuel,int units)
        {ChestKey=snapshot.Grant.Key;FuelItem=fuel;Units=units;ObservedUnits=snapshot.Count(fuel);Reserve=snapshot.Grant.Reserve;Sequence=snapshot.Sequence;ObservedAt=snapshot.ObservedAt;Point=snapshot.Grant.Point;}
    }

    public sealed class HomesteadFuelEntry
    {
        public string Key { get; private set; }
        public string FuelItem { get; private set; }
        public HaulPoint Point { get; private set; }
        public HomesteadFuelStepKind Kind { get; private set; }
        public HomesteadFuelEntryReason Reason { get; private set; }
        public BaseKeepingQuote Quote { get; private set; }
        public int DemandUnits { get; private set; }
        public int ObservedHeld { get; private set; }
        public int Reserve { get; private set; }
        public int HeldUnits { get; private set; }
        public int FetchUnits { get; private set; }
        public int ReserveTopUpUnits { get; private set; }

        /// <summary>
        /// This is the part of the fetch meant for the station rather than for the reserve; for
        /// example, fetch 5 with a top-up of 2 gives 3.
        /// </summary>
        public int FetchedFuelUnits { get { return FetchUnits-ReserveTopUpUnits; } }
        public int RequiredFetchUnits { get; private set; }
        public int KnownTakeUnits { get; private set; }
        public bool StockCoverageKnown { get; private set; }

        /// <summary>
        /// Returns -1 when stock coverage is unknown, otherwise the known gap. A known gap of -1
        /// also reads as -1, so only StockCoverageKnown tells the two apart.
        /// </summary>
        public int MissingUnits { get { return !StockCoverageKnown?-1:KnownSupplyGap; } }

        // Недоставленный разрыв (может быть отрицательным).
        public int KnownSupplyGap { get { return RequiredFetchUnits-FetchUnits; } }
        /// <summary>
        /// This needs all three conditions: the RefuelNow kind, a non-null quote, and that quote
        /// reporting Ready.
        /// </summary>
        public bool CanRefuelNow { get { return Kind==HomesteadFuelStepKind.RefuelNow && Quote!=null && Quote.Ready; } }
        public double DueAt { get; private set; }
        public int Priority { get; private set; }

        /// <summary>
        /// Unit counts default to zero and stockKnown defaults to true, so an entry is treated as
        /// fully covered unless the caller says otherwise.
        /// </summary>
        internal HomesteadFuelEntry(string key,string fuel,HomesteadFuelStepKind kind,HomesteadFuelEntryReason reason,
            BaseKeepingQuote quote,double dueAt,int priority,int demand=0,int held=0,
            int fetch=0,int reserveTopUp=0,int requiredFetch=0,int knownTake=0,bool stockKnown=true,
            int observedHeld=0,int reserve=0,HaulPoint point=default(HaulPoint))
        {Key=key;FuelItem=fuel;Kind=kind;Reason=reason;Quote=quote;DueAt=dueAt;Priority=priority;DemandUnits=demand;HeldUnits=held;FetchUnits=fetch;ReserveTopUpUnits=reserveTopUp;RequiredFetchUnits=requiredFetch;KnownTakeUnits=knownTake;StockCoverageKnown=stockKnown;ObservedHeld=observedHeld;Reserve=reserve;Point=point;}
    }

    public sealed class HomesteadFuelPlan
    {
        public HomesteadFuelPlanReason Reason { get; private set; }
        public HomesteadFuelRequest Request { get; private set; }
        public IReadOnlyList<HomesteadFuelEntry> Entries { get; private set; }
        public IReadOnlyList<HomesteadFuelTake> Fetches { get; private set; }
        /// <summary>
        /// These three values are fixed: a plan is always advice, never grants rights and reports
        /// no native completions.
        /// </summary>
        public bool AdviceOnly { get { return true; } }
        public bool GrantsRights { get { return false; } }
        public int NativeCompletions { get { return 0; } }
        public bool HasWorkAdvice { get; private set; }

        internal HomesteadFuelPlan(HomesteadFuelPlanReason reason,HomesteadFuelEntry[] entries,HomesteadFuelTake[] fetches,HomesteadFuelRequest request=null)
        {
            // Array.AsReadOnly wraps the caller's arrays without copying them, and it throws if
            // either array is null.
            Reason=reason; Entries=Array.AsReadOnly(entries); Fetches=Array.AsReadOnly(fetches); Request=request;
            // HasWorkAdvice becomes true if at least one entry is RefuelNow, FetchThenRecheck or
            // ApproachThenRecheck. Other kinds and an empty entry list leave it false.
            foreach(HomesteadFuelEntry entry in entries) if(entry.Kind==HomesteadFuelStepKind.RefuelNow || entry.Kind==HomesteadFuelStepKind.FetchThenRecheck || entry.Kind==HomesteadFuelStepKind.ApproachThenRecheck) HasWorkAdvice=true;
        }
    }
}
