/*
 * Loads and saves the soul record through an IDeathLedgerStore and reports store and codec
 * failures as status values. Load tells unavailable, missing and damaged data apart. Save
 * validates the record and compares it with what is stored, to skip identical writes and to
 * advance the revision. It then encodes, writes and reads the bytes back to confirm them. A stored
 * record that cannot be decoded is handed to WriteBackup and then replaced.
 */
using System;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    public struct SoulLoad
    {
        public SoulLoadStatus Status;
        public SoulRecord Record;
        public string Reason;
        /// <summary>
        /// Ok needs a record as well as the Ok status.
        /// </summary>
        public bool Ok { get { return Status == SoulLoadStatus.Ok && Record != null; } }
    }

    public static class SoulKeeper
    {
        public static SoulLoad Load(IDeathLedgerStore store, long world, long commander)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }
            if (!store.Available)
            {
                // Unavailable covers both a store that reports itself unavailable and a Read that
                // throws, whereas Missing means only that Read returned null.
                return new SoulLoad { Status = SoulLoadStatus.Unavailable, Reason = "commander character data unavailable" };
            }
            byte[] bytes;
            try
            {
                bytes = store.Read();
            }
            catch (Exception ex)
            {
                return new SoulLoad { Status = SoulLoadStatus.Unavailable, Reason = "unreadable: " + ex.GetType().Name };
            }
            if (bytes == null)
            {
                return new SoulLoad { Status = SoulLoadStatus.Missing, Reason = "absent" };
            }
            SoulRecord record;
            string reason;
            // The identity overload makes a record from another world or commander Damaged, with
            // identity as its reason.
            if (!SoulCodec.TryDecode(bytes, world, commander, out record, out reason))
            {
                return new SoulLoad { Status = SoulLoadStatus.Damaged, Reason = reason };
            }
            return new SoulLoad { Status = SoulLoadStatus.Ok, Record = record, Reason = "" };
        }

        public static SoulSaveStatus Save(IDeathLedgerStore store, SoulRecord record, out string reason)
        {
            reason = "";
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }
            string valid;
            // Validation comes before any store access, so an invalid record is Rejected even when
            // the store is down.
            if (!record.Validate(out valid))
            {
                reason = valid;
                return SoulSaveStatus.Rejected;
            }
            if (!store.Available)
            {
                reason = "commander character data unavailable";
                return SoulSaveStatus.Unavailable;
            }
            byte[] existing;
            try
            {
                existing = store.Read();
            }
            catch (Exception ex)
            {
                reason = "unreadable: " + ex.GetType().Name;
                return SoulSaveStatus.Unavailable;
            }
            SoulRecord existingRecord = null;
            string existingReason;
            // A stored record that fails to decode, including one for another identity, is backed
            // up, and a failed backup is ignored. The damaged reason stays set even if the save
            // then succeeds.
            if (existing != null && !SoulCodec.TryDecode(existing, record.WorldUid, record.Commander, out existingRecord, out existingReason))
            {
                existingRecord = null;
                try
                {
                    store.WriteBackup(existing);
                }
                catch (Exception)
                {
                    // A damaged previous record must not prevent replacing the current soul.
                }
                reason = "damaged: " + existingReason;
            }
            if (existingRecord != null)
            {
                // A write is skipped only when NpcId, Final, IncidentId and the content digest all
                // match.
                if (existingRecord.NpcId == record.NpcId && existingRecord.Final == record.Final &&
                    existingRecord.IncidentId == record.IncidentId &&
                    existingRecord.ContentDigest().SequenceEqual(record.ContentDigest()))
                {
                    reason = "";
                    return SoulSaveStatus.Unchanged;
                }
                // For the same NpcId the revision moves past the stored one: stored 4 with record
                // 2 gives 5, and record 7 keeps 7. A different NpcId keeps its own revision, but
                // never below 1.
                record.Revision = existingRecord.NpcId == record.NpcId
                    ? Math.Max(existingRecord.Revision + 1, record.Revision)
                    : Math.Max(1, record.Revision);
            }
            else
            {
                record.Revision = Math.Max(1, record.Revision);
            }
            byte[] encoded;
            try
            {
                // Encode can still throw InvalidDataException for the size cap, which becomes
                // Rejected with the exception's message.
                encoded = SoulCodec.Encode(record);
            }
            catch (System.IO.InvalidDataException ex)
            {
                reason = ex.Message;
                return SoulSaveStatus.Rejected;
            }
            try
            {
                store.Write(encoded);
                // The read-back must match byte for byte, and a store that loses or changes the
                // bytes gives WriteFailed instead of Saved.
                byte[] read = store.Read();
                if (read == null || !read.SequenceEqual(encoded))
                {
                    reason = "read-back differs";
                    return SoulSaveStatus.WriteFailed;
                }
            }
            catch (Exception ex)
            {
                reason = "write failed: " + ex.GetType().Name;
                return SoulSaveStatus.WriteFailed;
            }
            return SoulSaveStatus.Saved;
        }
    }
}
