/*
 * Declares how a possible threat is read: its AI state, what is known of its harm, the reason
 * behind a threat call, and its combat role. Each is stored as a byte with its first member as
 * zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ThreatAi : byte
    {
        Unknown,
        Passive,
        Hunting,
        Other,
    }

    public enum ThreatKnowledge : byte
    {
        Unknown,
        Harmless,
        Harmful,
    }

    public enum ThreatReason : byte
    {
        None,
        Gone,
        Friendly,
        Harmless,
        Prey,
        Asleep,
        NotNoticed,
        OutOfRange,
        HurtUs,
        TargetsUs,
        Boss,
        Alerted,
        InRange,
        Unknown,
    }

    public enum ThreatRole : byte
    {
        Normal,
        Archer,
        Shaman,
        Brute,
        Boss,
    }
}
