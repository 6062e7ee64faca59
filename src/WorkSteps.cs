/*
 * Declares four small internal enums for step, poll, submit and admission results. The first three
 * are byte-backed, StructureAdmission is int-backed, and each defaults to its first member.
 */
namespace Altarex.Valheim.LivingCompanion
{
    internal enum ProvisionStep : byte
    {
        Working,
        Walking,
        Done,
        Blocked
    }
    internal enum RecoveryFirePoll : byte
    {
        Running,
        Done,
        Failed
    }
    internal enum RemoteTalkSubmit : byte
    {
        Sent,
        Queued,
        Refused
    }
    internal enum StructureAdmission
    {
        Allowed,
        EstimateUnavailable,
        Refused
    }
}
