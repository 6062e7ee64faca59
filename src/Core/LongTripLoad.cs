/*
 * Result of loading a long-trip record: a status, the record and a reason text; only the Ok status
 * counts as usable.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class LongTripLoad
    {
        public FarLoadStatus Status { get; private set; }
        public LongTripRecord Record { get; private set; }
        public string Reason { get; private set; }
        public LongTripLoad(FarLoadStatus status,LongTripRecord record,string reason){Status=status;Record=record;Reason=reason;}
        public bool Usable { get { return Status==FarLoadStatus.Ok; } }
    }
}
