/*
 * The game side of dungeon runs: identity and readiness, observation, walking, crossing and taking
 * items under commands, a byte-array record with a backup, status and hints, remembered entrances,
 * and a separate diagnostic sink.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IDungeonDiagnosticWorld
    {
        void Diagnostic(string machineNote);
    }

    public interface IDungeonWorld
    {
        long WorldId { get; }
        string NpcId { get; }
        long Owner { get; }
        bool Ready { get; }
        /// <summary>
        /// Observe fills an observation the caller supplies, and the request and the commands are
        /// passed by in reference, which the world cannot reassign.
        /// </summary>
        void Observe(DungeonObservation into, in DungeonObserveRequest request);
        int Held(string item);
        void Walk(in DungeonCommand command, float dt);
        void Hold();
        void ResetNavigation();
        DungeonCrossAttempt Cross(in DungeonCommand command);
        DungeonTakeResult Take(in DungeonCommand command, string item);
        byte[] ReadRecord();
        bool WriteRecord(byte[] bytes);
        void BackupRecord(byte[] bytes);
        void Status(string text);
        void Hint(CampaignHint hint, string detail);
        bool TryRememberedEntrance(string location, IReadOnlyList<string> aliases, out DungeonPoint point);
    }
}
