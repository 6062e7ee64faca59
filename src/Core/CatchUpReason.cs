/*
 * Byte-sized reason returned from a catch-up check; None is zero and the default. PortalRule
 * follows Go and has the highest value, so adding a member after it keeps existing numbers.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CatchUpReason : byte
    {
        None,
        Disabled,
        NotFollow,
        NotExecutor,
        Dead,
        NoCommander,
        CommanderDead,
        CommanderTeleporting,
        Danger,
        Ship,
        Interior,
        Swimming,
        NotStuckLong,
        TooClose,
        TooFar,
        SeesCommander,
        Cooldown,
        Unloaded,
        NoSafePoint,
        Go,
        PortalRule
    }
}
