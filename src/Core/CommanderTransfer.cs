/*
 * Runs one handover of the owner role at a time. The current owner proposes a named recipient and
 * then confirms, and the recipient accepts, which commits the change through the registry. An
 * offer lives 60 seconds from creation and ends as Expired, Cancelled or Completed. Each ending
 * records its nonce in a ring of the last eight, so a retired nonce is reported as reused instead
 * of being honoured again. Every action first expires a stale offer. The registry generation
 * captured at proposal must still match at confirm and accept, or the offer is cancelled.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class CommanderTransfer
    {
        public const double LifetimeSeconds = 60d;
        public const int RememberedNonces = 8;
        /// <summary>
        /// Ring buffer: usedNext is the slot to overwrite next, and usedCount grows up to eight.
        /// </summary>
        private readonly long[] used = new long[RememberedNonces];
        private int usedCount;
        private int usedNext;

        /// <summary>
        /// Stage and Nonce persist after an offer ends, so Gone can still recognise the last
        /// offer's nonce.
        /// </summary>
        public OwnershipTransferStage Stage { get; private set; } = OwnershipTransferStage.Absent;
        public long Nonce { get; private set; }
        public long From { get; private set; }
        public long To { get; private set; }
        public string ToName { get; private set; } = "";
        public long Generation { get; private set; }
        public double CreatedAt { get; private set; }
        public bool Pending => Stage == OwnershipTransferStage.Proposed || Stage == OwnershipTransferStage.OwnerConfirmed;
        /// <summary>
        /// Created at 100 and asked at 130 gives 30; the result is never negative.
        /// </summary>
        public double Remaining(double now) => Pending ? System.Math.Max(0d, CreatedAt + LifetimeSeconds - now) : 0d;

        private bool Finite(double now) => !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0d;
        private bool NonceUsed(long nonce)
        {
            for (int i = 0; i < usedCount; i++) if (used[i] == nonce) return true;
            return false;
        }
        private void Retire(OwnershipTransferStage terminal)
        {
            // A zero nonce is never recorded and duplicates are skipped; a ninth distinct
            // retirement overwrites the oldest entry.
            if (Nonce != 0L && !NonceUsed(Nonce))
            {
                used[usedNext] = Nonce;
                usedNext = (usedNext + 1) % RememberedNonces;
                if (usedCount < RememberedNonces) usedCount++;
            }
            Stage = terminal;
        }
        private OwnershipTransferStatus Gone(long nonce)
        {
            // Expired is reported only for the last offer's own nonce. A cancelled or completed
            // nonce sits in the ring and is reported as reused.
            if (nonce == Nonce && Stage == OwnershipTransferStage.Expired) return OwnershipTransferStatus.Expired;
            return NonceUsed(nonce) ? OwnershipTransferStatus.NonceReused : OwnershipTransferStatus.NoOffer;
        }
        private bool ExpireIfNeeded(double now)
        {
            if (!Pending) return false;
            // Also expires when the clock reads earlier than creation; exactly 60 seconds old is
            // still live.
            if (now < CreatedAt || now - CreatedAt > LifetimeSeconds)
            { Retire(OwnershipTransferStage.Expired); return true; }
            return false;
        }
        /// <summary>Expires a stale offer even when no action has arrived.</summary>
        public void Tick(double now) { if (Finite(now)) ExpireIfNeeded(now); }

        /// <summary>
        /// Checks run in order, so a zero nonce reports InvalidTime, and safety is judged only
        /// after the offer is otherwise valid. A reused nonce is rejected before any stale offer is
        /// expired.
        /// </summary>
        public OwnershipTransferStatus Propose(CommanderRegistry registry, long by, long to, string toName,
            long nonce, double now, bool safeNow)
        {
            if (!Finite(now) || nonce == 0L) return OwnershipTransferStatus.InvalidTime;
            if (by == 0L || registry.RoleOf(by) != CommanderRole.Owner) return OwnershipTransferStatus.NotOwner;
            if (to == 0L) return OwnershipTransferStatus.InvalidTarget;
            // Transferring to the current owner is refused.
            if (to == registry.Owner) return OwnershipTransferStatus.SelfTransfer;
            if (CommanderRegistry.CleanName(toName).Length == 0) return OwnershipTransferStatus.InvalidTarget;
            if (NonceUsed(nonce)) return OwnershipTransferStatus.NonceReused;
            ExpireIfNeeded(now);
            if (Pending) return OwnershipTransferStatus.AlreadyPending;
            if (!safeNow) return OwnershipTransferStatus.Unsafe;
            Stage = OwnershipTransferStage.Proposed;
            Nonce = nonce; From = by; To = to; ToName = CommanderRegistry.CleanName(toName);
            Generation = registry.Generation; CreatedAt = now;
            return OwnershipTransferStatus.Ok;
        }
        /// <summary>
        /// Only the original proposer, still holding the owner role, may confirm; a second
        /// confirmation returns AlreadyConfirmed without changing anything.
        /// </summary>
        public OwnershipTransferStatus OwnerConfirm(CommanderRegistry registry, long by, long nonce, double now)
        {
            if (!Finite(now)) return OwnershipTransferStatus.InvalidTime;
            ExpireIfNeeded(now);
            if (!Pending) return Gone(nonce);
            if (by == 0L || registry.RoleOf(by) != CommanderRole.Owner || by != From)
                return OwnershipTransferStatus.NotOwner;
            if (nonce != Nonce) return OwnershipTransferStatus.WrongNonce;
            if (registry.Generation != Generation || registry.Owner != From)
            { Retire(OwnershipTransferStage.Cancelled); return OwnershipTransferStatus.StaleGeneration; }
            if (Stage == OwnershipTransferStage.OwnerConfirmed) return OwnershipTransferStatus.AlreadyConfirmed;
            Stage = OwnershipTransferStage.OwnerConfirmed;
            return OwnershipTransferStatus.Ok;
        }
        /// <summary>
        /// Only the named recipient may accept, and only after owner confirmation. An unsafe moment
        /// leaves the offer pending for a retry. A registry failure cancels it, mapped to
        /// StaleGeneration or InvalidTarget.
        /// </summary>
        public OwnershipTransferResult Accept(CommanderRegistry registry, long by, long nonce, double now,
            string previousOwnerName, bool safeNow)
        {
            if (!Finite(now)) return new OwnershipTransferResult(OwnershipTransferStatus.InvalidTime, null);
            ExpireIfNeeded(now);
            if (!Pending) return new OwnershipTransferResult(Gone(nonce), null);
            if (by == 0L || by != To) return new OwnershipTransferResult(OwnershipTransferStatus.NotRecipient, null);
            if (nonce != Nonce) return new OwnershipTransferResult(OwnershipTransferStatus.WrongNonce, null);
            if (Stage != OwnershipTransferStage.OwnerConfirmed)
                return new OwnershipTransferResult(OwnershipTransferStatus.OwnerNotConfirmed, null);
            if (registry.Generation != Generation || registry.Owner != From)
            { Retire(OwnershipTransferStage.Cancelled); return new OwnershipTransferResult(OwnershipTransferStatus.StaleGeneration, null); }
            if (!safeNow) return new OwnershipTransferResult(OwnershipTransferStatus.Unsafe, null);
            var committed = registry.TransferOwnership(From, To, previousOwnerName, Generation);
            if (!committed.Ok)
            {
                Retire(OwnershipTransferStage.Cancelled);
                return new OwnershipTransferResult(committed.Status == RegistryStatus.StaleGeneration ? OwnershipTransferStatus.StaleGeneration : OwnershipTransferStatus.InvalidTarget, null);
            }
            Retire(OwnershipTransferStage.Completed);
            return new OwnershipTransferResult(OwnershipTransferStatus.Ok, committed.Registry);
        }
        /// <summary>The proposing owner or the named target may cancel before commitment.</summary>
        public OwnershipTransferStatus Cancel(CommanderRegistry registry, long by, long nonce, double now)
        {
            if (!Finite(now)) return OwnershipTransferStatus.InvalidTime;
            ExpireIfNeeded(now);
            if (!Pending) return Gone(nonce);
            if (by == 0L || (by != To && registry.RoleOf(by) != CommanderRole.Owner)) return OwnershipTransferStatus.NotOwner;
            if (nonce != Nonce) return OwnershipTransferStatus.WrongNonce;
            Retire(OwnershipTransferStage.Cancelled);
            return OwnershipTransferStatus.Ok;
        }
        /// <summary>
        /// Cancels a pending offer without any checks and retires its nonce.
        /// </summary>
        public void Invalidate()
        { if (Pending) Retire(OwnershipTransferStage.Cancelled); }
    }
}
