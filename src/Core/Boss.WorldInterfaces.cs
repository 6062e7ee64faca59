/*
 * Splits what a boss fight needs from the game into narrow contracts: air threats, camp and rest,
 * bow timing, hazards, altar and drop lookups, meads, walking, offering stands, summons and leg
 * checks. IBossWorld is the central one. Permissions and windows are granted for a lease in
 * seconds. Camp and rest work return poll values from their start and drive calls, and each has a
 * cancel call that takes a reason.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IBossAirWorld
    {
        bool ReadAir(int bossId, out BossAirFacts air);
        bool ReadModerSelf(out ModerSelf self);
        /// <summary>
        /// Harassers come back in a list the caller supplies, and PermitHarasser then names one by
        /// its int id with its own lease.
        /// </summary>
        int ObserveHarassers(List<BossHarasserSighting> output);
        bool PermitHarasser(int harasserId, double leaseSeconds);
        void SetAirLease(BossAirWeapon weapon, ModerCone cone, double leaseSeconds);
        BossProfile FeltProfile(string bossPrefab);
    }

    public interface IBossCampWorld
    {
        bool TryFindFire(CampaignPoint near, float radius, out BossCampFireFacts fire);
        /// <summary>
        /// Camp work starts at an anchor point and is advanced by DriveCamp with the elapsed frame
        /// time; both calls return the same poll type.
        /// </summary>
        BossCampJobPoll BeginCamp(CampaignPoint anchor);
        BossCampJobPoll DriveCamp(float dt);
        void CancelCamp(string reason);
        BossCampVitals Vitals();
        /// <summary>
        /// RestFloors derives a health floor and a stamina floor from context and risk, the same
        /// two floors that Rest takes.
        /// </summary>
        void RestFloors(CampaignContext context, CampaignRisk risk, out float health, out float stamina);
        BossStepPoll Rest(float healthFloor, float staminaFloor);
        void CancelRest(string reason);
        void Tell(string text);
    }

    public interface IBossGearWorld
    {
        void SetBowWindow(bool open, double leaseSeconds);
    }

    public interface IBossHazardWorld
    {
        BossHazardProfile Hazards(string bossPrefab);
    }

    public interface IBossKnowledge
    {
        bool TryAltar(string bossId, out string offeringItem, out int offeringAmount);
        bool TryDropItem(string bossId, out string item);
    }

    public interface IBossMeadNeedWorld
    {
        bool PlaybookRequires(string boss, BossMeadKind kind);
    }

    public interface IBossMeadStrengthWorld
    {
        int StrongReadyMeads(BossMeadKind kind);
    }

    public interface IBossMeadWorld
    {
        int ReadyMeads(BossMeadKind kind);
        bool TryDrinkMead(BossMeadKind kind, bool strongFirst, out string detail);
    }

    public interface IBossPlaceWorld
    {
        void MoveToPlace(CampaignPoint place, float stopDistance, bool run);
        string WalkNote();
    }

    public interface IBossRestSiteWorld
    {
        bool CanMakeRestFire(out string why);
        void SetRestFireGuard(CampaignPoint keepOut, float radius, CampaignPoint site, bool buildFirst);
    }

    public interface IBossRestWorld
    {
        bool RestBlocked(out string why);
    }

    public interface IBossStandWorld
    {
        /// <summary>
        /// An altar's stands are read into a list, items are placed or taken back one stand id at a
        /// time, and OfferOnStands acts on the whole altar.
        /// </summary>
        int ReadStands(int altarId, List<BossStandFacts> output);
        BossStandPlaceResult Place(int standId, string item);
        float UnitWeight(string item);
        BossStandPlaceResult TakeBack(int standId, string item);
        BossOfferResult OfferOnStands(int altarId);
    }

    public interface IBossSummonWorld
    {
        int ObserveSummons(List<BossSummonSighting> output);
        bool PermitSummon(int summonId, double leaseSeconds);
    }

    public interface IBossWalkCheckWorld
    {
        bool LegUsable(CampaignPoint from, CampaignPoint to, out CampaignPoint ground);
        CampaignPoint Ground(CampaignPoint point);
    }

    /// <summary>
    /// Movement, drop observation, pickup and item counts come from IHuntLootWorld.
    /// </summary>
    public interface IBossWorld : IHuntLootWorld
    {
        BossSelf Self();
        BossCommander Commander();
        bool TryFindAltar(CampaignPoint near, float radius, out BossAltarFacts altar);
        BossOfferResult Offer(int altarId);
        int ObserveBosses(string bossPrefab, List<BossSighting> output);
        int DropRows(string bossPrefab, List<HuntDropRow> output);
        bool ConsumeDeath(string bossPrefab, out BossDeathReport report);
        bool GlobalKey(string key);
        /// <summary>
        /// Permit and RequestRetreat each take a lease in seconds and are paired with the
        /// parameterless RevokePermit or ClearRetreat.
        /// </summary>
        bool Permit(int bossId, double leaseSeconds);
        void RevokePermit();
        void RequestRetreat(double leaseSeconds);
        void ClearRetreat();
        BossProfile Profile(string bossPrefab);
        bool TryEat();
        void Watch(int bossId);
    }
}
