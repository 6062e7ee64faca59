/*
 * Describes how a campaign reaches the game and its data: chest takes and deliveries, gate and
 * item knowledge, a guardian consulted per phase, phase executors, readiness rules, structure
 * lookup, trip gating, walking, and a work port for gathering and crafting. Long work has one
 * shape throughout. A start call hands out a token, a task id or a running flag. Later reads or
 * polls use that handle, and an abort, cancel or release call ends the work.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ICampaignChestPort
    {
        int ChestAvailable(string item, int units);
        /// <summary>
        /// A chest take is begun with a reason given on refusal, watched through ChestTakeRunning,
        /// and cancelled with a reason.
        /// </summary>
        bool BeginChestTake(string item, int units, out string reason);
        bool ChestTakeRunning { get; }
        void CancelChestTake(string reason);
    }

    public interface ICampaignDeliverPort
    {
        bool Ready(out string reason);
        bool ClearSightToCommander();
        bool StartChestTrip(string item, int units, out CampaignDeliverRefusal refusal);
        bool TripRunning { get; }
        bool TryTakeTripResult(out int moved, out bool aborted, out string reason);
        void AbortTrip();
        int ChestStock(string item);
        void Tell(string text);
    }

    public interface ICampaignGateKnowledge
    {
        string BossOfKey(string key);
    }

    public interface ICampaignGuardian
    {
        /// <summary>
        /// Guardian state round-trips through text: Save returns a string, and Restore takes one
        /// back and returns a bool.
        /// </summary>
        GuardianDecision Consult(CampaignContext context, CampaignPhase phase);
        GuardianMode Mode { get; }
        void Reset();
        void Depart();
        void NoteHomeUnreachable();
        void NoteDepositRefused();
        string Save();
        bool Restore(string text);
    }

    public interface ICampaignKnowledge
    {
        string Fingerprint { get; }
        IReadOnlyList<CkItem> Items { get; }
        CkItem Item(string id);
        IReadOnlyList<string> SetMembers(string setName);
        IReadOnlyList<CkRecipe> Recipes(string output);
        IReadOnlyList<CkConversion> Conversions(string output);
        CkDevice Device(string id);
        CkPiece Piece(string id);
        CkStation Station(string id);
        IReadOnlyList<CkSource> Sources(string item);
        CkCreature Creature(string id);
        CkAltar AltarOf(string boss);
        CkLocation Location(string id);
        CkBiome Biome(string id);
        IReadOnlyList<CampaignNameEntry> Names { get; }
    }

    public interface ICampaignPhaseExecutor
    {
        CampaignPhaseKind Kind { get; }
        /// <summary>
        /// Begin and Tick both return progress, and Tick takes the elapsed time; IsSafeToLeave is
        /// asked separately from Cancel.
        /// </summary>
        CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context);
        CampaignPhaseProgress Tick(float dt);
        void Cancel(string reason);
        bool IsSafeToLeave();
    }

    public interface ICampaignReadinessRules
    {
        CampaignReadiness Evaluate(CampaignPhaseKind kind, string subject, CampaignContext context);
    }

    public interface ICampaignSearchProgress
    {
        int SearchMark { get; }
    }

    public interface ICampaignStructureSource
    {
        bool TryGet(string id, out CkStructure structure);
    }

    public interface ICampaignTripGate
    {
        CampaignTripAnswer Begin(string taskId, CampaignPoint destination);
        bool ReadyToLeave();
        void End(string taskId);
    }

    public interface ICampaignWalkingExecutor
    {
        bool WantsWalk(out CampaignPoint destination, out float stopDistance, out bool run);
    }

    public interface ICampaignWorkPort
    {
        bool Ready(out string reason);
        bool CanGather(string item);
        int GatherPortion(string item, int wanted);
        /// <summary>
        /// ArmGather hands out a long token. ReadGather reports for that token whether it was
        /// superseded, whether it is still active and how many items were collected, and
        /// ReleaseGather frees it.
        /// </summary>
        CampaignPortResult ArmGather(string item, int limit, float radius, CampaignPoint anchor, out long token, out string reason);
        void ReadGather(long token, out bool superseded, out bool active, out int collected);
        CampaignGatherStop GatherStop();
        void ReleaseGather(long token);
        bool CanCraft(string item, out string reason);
        int CraftBatches(string item, int units);
        IReadOnlyList<KeyValuePair<string, int>> CraftInputs(string item);
        bool StationNear(string item, out CampaignPoint approach);
        /// <summary>
        /// A craft is sized with CraftBatches for a unit count and queued by batch count to get a
        /// task id. It is then polled by that id along with a reason and aborted by the same id.
        /// </summary>
        CampaignPortResult QueueCraft(string item, int batches, out string taskId, out string reason);
        CampaignCraftState PollCraft(string taskId, out string reason);
        void AbortCraft(string taskId, string reason);
        bool JournalHeld { get; }
    }
}
