/*
 * Describes a saved location search and the result of loading one. FindLocationRecord bundles
 * world, owner, phase and plan identifiers with the search spec and an engine snapshot.
 * FindLocationLoad pairs a load status with the record and a reason.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Запись поиска места: мир, владелец, фаза, NPC, план, описание поиска и снимок движка.
    /// </summary>
    public sealed class FindLocationRecord
    {
        public long World;
        public long Owner;
        public int PhaseIndex;
        public int Generation;
        public string Npc = "";
        public string PlanId = "";
        /// <summary>
        /// Both objects start non-null, so a new record has a spec and snapshot unless they are
        /// replaced.
        /// </summary>
        public FindLocationSpec Spec = new FindLocationSpec();
        public FindLocationSnapshot Snapshot = new FindLocationSnapshot();
    }

    /// <summary>Итог загрузки записи поиска.</summary>
    public sealed class FindLocationLoad
    {
        public FindLoadStatus Status { get; }

        public FindLocationRecord Record { get; }

        public string Reason { get; }

        public FindLocationLoad(FindLoadStatus status, FindLocationRecord record, string reason)
        {
            Status = status;
            Record = record;
            Reason = reason;
        }

        public bool Usable
        {
            // Only the Ok status counts as usable.
            get { return Status == FindLoadStatus.Ok; }
        }
    }
}
