/*
 * Byte-sized reason a chain pauses; None is zero, and each other value names one separate cause.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChainPause : byte
    {
        None,
        Invalid,
        Interrupted,
        LimitReached,
        StepFailed,
        Unsupported,
        NoProgress,
        NeedHuman,
        NotAccepted,
        NeedHelp,
        NeedStation,
        NeedScout,
        NeedPresence
    }
}
