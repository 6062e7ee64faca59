using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Tallies wear outcomes for one wearer and queues up to eight damage figures for a later roll.
    /// The wear total only counts durability lost, never gained.
    /// </summary>
    public sealed class ArmorWearLedger
    {
        private readonly float[] pending = new float[8];
        private object lastHit;
        private int pendingCount;

        public int Worn { get; private set; }
        public int Breaks { get; private set; }
        public int Duplicates { get; private set; }
        public int Deferred { get; private set; }
        public int Refused { get; private set; }
        public float TotalWear { get; private set; }
        public int PendingCount { get { return pendingCount; } }

        public void Clear()
        {
            lastHit = null;
            pendingCount = 0;
            Worn = Breaks = Duplicates = Deferred = Refused = 0;
            TotalWear = 0f;
        }

        // Claims a hit object for payment. Returns false when the same object is already
        // paid, so a handler that fires twice cannot wear the same loadout twice.
        public bool TryClaim(object hit)
        {
            if (hit == null) return false;
            // Only the latest claimed hit is remembered, so an older hit seen again after a
            // different one is claimed a second time.
            if (ReferenceEquals(lastHit, hit)) { Duplicates++; return false; }
            lastHit = hit;
            return true;
        }

        // Stores a damage amount to be rolled again later.
        public void Defer(float damage)
        {
            // Refuses whatever ArmorWearRules.Finite rejects, zero, negatives and anything above a
            // million. Refused amounts are counted but never queued.
            if (!ArmorWearRules.Finite(damage) || damage <= 0f || damage > 1000000f)
            {
                Refused++;
                return;
            }

            Deferred++;
            if (pendingCount < pending.Length)
            {
                pending[pendingCount++] = damage;
                return;
            }

            // Full: fold into the newest entry rather than growing or shifting. The result is
            // clamped, so a frame that never pays cannot grow one figure without bound.
            pending[pending.Length - 1] =
                Math.Min(1000000f, pending[pending.Length - 1] + damage);
        }

        /// <summary>
        /// Hands amounts back oldest first. The shift costs at most seven moves, and the slot past
        /// the new end keeps a stale value that is never read.
        /// </summary>
        public bool TryTakePending(out float damage)
        {
            damage = 0f;
            if (pendingCount == 0) return false;
            damage = pending[0];
            for (int i = 1; i < pendingCount; i++) pending[i - 1] = pending[i];
            pendingCount--;
            return true;
        }

        public void Record(in ArmorWearOutcome outcome)
        {
            if (outcome.Applied)
            {
                Worn++;
                // A piece whose durability rose adds nothing, rather than pulling the total down.
                TotalWear += Math.Max(0f, outcome.Before - outcome.After);
                if (outcome.Broke) Breaks++;
                return;
            }

            // Only these three reasons count as refusals; any other unapplied outcome is dropped
            // without a count.
            if (outcome.Reason == ArmorWearReason.InvalidDamage ||
                outcome.Reason == ArmorWearReason.InvalidRoll ||
                outcome.Reason == ArmorWearReason.InvalidPiece) Refused++;
        }
    }
}
