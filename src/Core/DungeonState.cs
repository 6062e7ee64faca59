/*
 * Holds the data used to resume an interrupted dungeon entry. DungeonRecord groups its ids, phase
 * index, generation, spec and snapshot. DungeonLoad wraps the status, record and reason of a load
 * attempt, and is usable only when the status is Ok.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>Interrupted dungeon entry record.</summary>
	public sealed class DungeonRecord
	{
		public long World;
		public long Owner;
		public int PhaseIndex;
		public int Generation;
		public string Npc = "";
		public string PlanId = "";
		public DungeonSpec Spec = new DungeonSpec();
		public DungeonSnapshot Snapshot = new DungeonSnapshot();
	}

	public sealed class DungeonLoad
	{
		public DungeonLoad(DungeonLoadStatus status, DungeonRecord record, string reason)
		{
			Status = status;
			Record = record;
			Reason = reason;
		}

		public DungeonLoadStatus Status { get; private set; }
		public DungeonRecord Record { get; private set; }
		public string Reason { get; private set; }
		public bool Usable { get { return Status == DungeonLoadStatus.Ok; } }
	}
}
