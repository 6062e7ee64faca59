using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// What one give of a player's item to the companion ended in: the status, the first reason,
    /// the units moved, and for a failed transfer the four inventory images (before and after,
    /// companion and player) kept as evidence.
    /// </summary>
    internal sealed class GiveOutcome
    {
        internal GiveStatus Status;
        internal GiveReason Reason;
        internal int Transferred;
        internal byte[] NpcBefore;
        internal byte[] PlayerBefore;
        internal byte[] NpcAfter;
        internal byte[] PlayerAfter;

        /// <summary>Nothing moved: a refusal carries no images.</summary>
        internal static GiveOutcome Refused(GiveReason reason)
            => new GiveOutcome { Status = GiveStatus.Refused, Reason = reason };
    }
}
