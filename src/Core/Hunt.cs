/*
 * Breaks hunting into small contracts: loot movement and pickup shared with other worlds, death
 * sweeps, hauling loot home and depositing it, kill credit, habitat and drop expectations, loot
 * forecasts and searches, scout requests, ground and sensing queries, stealth, tracking, and the
 * main hunt world. Creatures are referred to by int sighting ids. Most observations fill a list or
 * dictionary the caller supplies.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IHuntDeathSweep
    {
        int TakeDeaths(List<HuntDeath> output, int exceptId);
    }

    public interface IHuntHaul
    {
        /// <summary>
        /// A haul is begun with a reason and then polled, both calls returning its state, and it
        /// can be cancelled.
        /// </summary>
        HuntHaulState Begin(string reason);
        HuntHaulState Poll();
        void Cancel();
    }

    public interface IHuntHaulPort
    {
        double Now { get; }
        CampaignPoint Position { get; }
        bool Free { get; }
        bool MayRun { get; }
        bool Available(out string why);
        bool TryHome(out CampaignPoint home);
        void ReadPack(Dictionary<string, int> into);
        IReadOnlyCollection<string> DropItems(string creature);
        HuntChestState Probe(string item, int units, CampaignPoint home);
        /// <summary>
        /// Deposits are probed and started against a home point, polled with the elapsed time for
        /// units moved and a detail string, and cancelled on their own.
        /// </summary>
        bool StartDeposit(string item, int units, CampaignPoint home, out string refusal);
        HuntDepositState PollDeposit(float dt, out int moved, out string detail);
        void CancelDeposit();
        void Walk(float dt, CampaignPoint to, float stop, bool run);
        void StopWalking();
    }

    public interface IHuntKillCredit
    {
        bool KilledBySelf(int sightingId);
    }

    public interface IHuntKnowledge
    {
        bool TryHabitat(string creaturePrefab, out HuntHabitat habitat);
        bool TryExpectedPerKill(string creaturePrefab, string item, out float perKill);
    }

    public interface IHuntLootForecast
    {
        HuntLootForecast ForecastLoot(CampaignPoint around, float radius);
    }

    public interface IHuntLootSearch
    {
        int ObserveWanted(CampaignPoint around, float radius, IReadOnlyCollection<string> wanted, bool thorough, List<HuntDropSighting> output);
        string LastSearchNote { get; }
    }

    /// <summary>
    /// The loot contract that IBossWorld, IFulingRaidWorld and IHuntWorld extend.
    /// </summary>
    public interface IHuntLootWorld
    {
        void MoveTo(CampaignPoint target, float stopDistance, bool run);
        void StopMoving();
        int ObserveDrops(CampaignPoint around, float radius, List<HuntDropSighting> output);
        HuntPickupResult Pickup(int dropId);
        int Count(string item);
    }

    public interface IHuntScoutSink
    {
        bool Request(HuntScoutRequest request);
    }

    public interface IHuntSearchWorld
    {
        bool Ground(float x, float z, out HuntGroundFacts facts);
        int Spot(List<HuntSighting> output, string subject, float radius);
        float SpawnIntervalSeconds(string creature);
        int TierOf(string biome);
        bool Simulated(float x, float z);
    }

    public interface IHuntSenseWorld
    {
        bool SenseEnabled { get; }
        /// <summary>
        /// Sense takes a max alongside the subject and the wanted item, with SenseEnabled exposed
        /// beside it; PathCost gives a float cost to a point.
        /// </summary>
        int Sense(List<HuntSighting> output, string subject, string wantedItem, int max);
        float PathCost(CampaignPoint to);
    }

    public interface IHuntStealth
    {
        void Sneak(bool crouch);
    }

    public interface IHuntTracking
    {
        void Track(int sightingId);
    }

    public interface IHuntWorld : IHuntLootWorld
    {
        HuntSelf Self();
        int Observe(List<HuntSighting> output, string wantedItem);
        int DropTable(int sightingId, List<HuntDropRow> output);
        bool Permit(int sightingId, double leaseSeconds);
        void RevokePermit();
        /// <summary>
        /// Killed reports through an out parameter where the sighting died.
        /// </summary>
        bool Killed(int sightingId, out CampaignPoint where);
    }
}
