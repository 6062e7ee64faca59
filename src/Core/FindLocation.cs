/*
 * Location finding: a known-map check at x and z, and a world that observes with the elapsed and
 * current time, walks on a decision, keeps a byte-array record with a backup, and posts status and
 * hints.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IFindKnownMap
    {
        bool IsKnown(float x, float z);
    }

    public interface IFindLocationWorld
    {
        long WorldId { get; }
        string NpcId { get; }
        long Owner { get; }
        bool Ready { get; }
        void Observe(FindLocationObservation into, float dt, double now);
        void Walk(in FindLocationDecision decision, float dt);
        void Hold();
        void Look();
        void ResetNavigation();
        byte[] ReadRecord();
        bool WriteRecord(byte[] bytes);
        void BackupRecord(byte[] bytes);
        void Status(string text);
        void Hint(CampaignHint hint, string detail);
    }
}
