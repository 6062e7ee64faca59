/*
 * Raid contracts: a loot world extended with time, self facts, known sites, nearby foes and
 * chests, permits, kills, retreats, chest takes and status; and a village raid that is a phase
 * executor able to pick a village location.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IFulingRaidWorld : IHuntLootWorld
    {
        double Now { get; }
        RaidSelf Self();
        int KnownSites(List<RaidSite> into);
        int ObserveFoes(CampaignPoint center, float radius, List<RaidFoe> into);
        int ObserveChests(CampaignPoint center, float radius, IReadOnlyCollection<string> prefabs, List<RaidChest> into);
        bool Permit(int foeId, double leaseSeconds);
        void RevokePermit();
        bool Killed(int foeId, out CampaignPoint where);
        void RequestRetreat(double leaseSeconds);
        void ClearRetreat();
        /// <summary>
        /// TakeFromChest names a chest by id, a main item and extra items, and returns the same
        /// result type as a dungeon take.
        /// </summary>
        DungeonTakeResult TakeFromChest(int chestId, string item, IReadOnlyList<string> extras);
        void Status(string text);
    }

    public interface IFulingVillageRaid : ICampaignPhaseExecutor
    {
        bool TryVillage(CampaignPhase phase, CampaignContext context, out string location);
    }
}
