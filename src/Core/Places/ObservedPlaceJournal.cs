/*
 * Keeps one world's ObservedPlaceBook in memory and moves it to and from an IPlaceJournalStore
 * under a fixed key. Load yields an empty book when nothing is stored. When the stored blob fails
 * to decode, Load starts over with an empty, dirty book and keeps one diagnostic copy of the
 * rejected bytes under a second key. Real changes set Dirty, while refreshes that only renew
 * observations set RefreshPending, which ShouldFlush lets through at most once per 60 seconds
 * after the last successful save. Flush encodes, writes, reads back and compares before clearing
 * either flag.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>Persistence журнала меток: загрузка с восстановлением после повреждения и сохранение с проверкой чтением.</summary>
    public sealed class ObservedPlaceJournal
    {
        public const string Key = "lc_places_v1";
        public const string BackupKey = "lc_places_v1_bad";
        /// <summary>
        /// At 256 KiB this is larger than the codec's 64 KiB MaximumBytes, so rejected blobs above
        /// the decode bound can still be copied as long as they stay under this size.
        /// </summary>
        public const int BackupLimitBytes = 256 * 1024;
        public const double RefreshWriteSeconds = 60d;
        public ObservedPlaceBook Book { get; private set; }
        public bool Recovered { get { return RecoveryNote.Length > 0; } }
        public bool Dirty { get; private set; }
        public bool RefreshPending { get; private set; }
        public bool NeedsFlush { get { return Dirty || RefreshPending; } }
        /// <summary>
        /// Joins the recovery note and the save error with a space, and yields an empty string when
        /// both are empty.
        /// </summary>
        public string Diagnostic { get { return (RecoveryNote.Length == 0 ? "" : RecoveryNote + " ") + SaveError; } }
        public string RecoveryNote { get; private set; }
        public string SaveError { get; private set; }
        /// <summary>
        /// Time of the last verified Flush. It starts at 0, so a refresh-only write first becomes
        /// due once nowSeconds reaches 60.
        /// </summary>
        private double lastSaveSeconds;

        private ObservedPlaceJournal(ObservedPlaceBook book)
        {
            Book = book; RecoveryNote = ""; SaveError = "";
        }
        /// <summary>
        /// Returns null, with error set, only when the store read throws. Every other path returns
        /// a journal and leaves error empty, including a rejected blob.
        /// </summary>
        public static ObservedPlaceJournal Load(IPlaceJournalStore store, long worldUid, out string error)
        {
            if (store == null) throw new ArgumentNullException("store");
            error = "";
            byte[] blob;
            try { blob = store.Read(Key); }
            catch (Exception exception) { error = "Журнал меток не прочитан: " + exception.Message; return null; }
            if (blob == null) return new ObservedPlaceJournal(new ObservedPlaceBook(worldUid));
            ObservedPlaceBook restored; string reason;
            if (ObservedPlaceCodec.TryDecode(blob, worldUid, out restored, out reason))
                return new ObservedPlaceJournal(restored);
            // Setting Dirty makes the next flush replace the rejected blob with the empty book.
            ObservedPlaceJournal journal = new ObservedPlaceJournal(new ObservedPlaceBook(worldUid)) { Dirty = true };
            string backupState = "копия сохранена для диагностики";
            try
            {
                // Only the first rejected blob is kept, so an existing backup is never
                // overwritten, and blobs over 256 KiB are not copied. A failure here only changes
                // the note, and recovery still proceeds.
                if (blob.Length > BackupLimitBytes) backupState = "копия слишком велика и не сохранена";
                else if (store.Read(BackupKey) == null) store.Write(BackupKey, blob);
                else backupState = "прежняя диагностическая копия сохранена";
            }
            catch (Exception exception) { backupState = "копию сохранить не удалось: " + exception.Message; }
            journal.RecoveryNote = "Журнал меток был повреждён или чужой и сброшен (" + reason + "); " + backupState + ".";
            return journal;
        }
        /// <summary>
        /// A material change takes priority. Refreshed counts matter only when nothing material
        /// changed.
        /// </summary>
        public void NoteScan(PlaceScanReport report)
        {
            if (report.MaterialChange) Dirty = true;
            else if (report.Refreshed > 0) RefreshPending = true;
        }
        public void MarkDirty() { Dirty = true; }
        /// <summary>
        /// Example: after a save at 100 s with only a refresh pending, this returns false at 150
        /// and true at 160. Dirty alone makes it true at any time.
        /// </summary>
        public bool ShouldFlush(double nowSeconds)
        {
            return Dirty || (RefreshPending && nowSeconds - lastSaveSeconds >= RefreshWriteSeconds);
        }
        /// <summary>
        /// This method does not look at the time, so calling it without ShouldFlush writes
        /// refresh-only changes at once. It returns true without touching the store when nothing is
        /// pending.
        /// </summary>
        public bool Flush(IPlaceJournalStore store, double nowSeconds)
        {
            if (store == null) throw new ArgumentNullException("store");
            if (!NeedsFlush) return true;
            try
            {
                byte[] blob = ObservedPlaceCodec.Encode(Book);
                store.Write(Key, blob);
                byte[] verification = store.Read(Key);
                // Reading the blob back and comparing every byte means a store that silently drops
                // or alters the write is reported as a failure.
                if (verification == null || !((ReadOnlySpan<byte>)(verification)).SequenceEqual((ReadOnlySpan<byte>)(blob)))
                    throw new InvalidOperationException("read-back differs from the saved journal");
                // The flags are cleared only here, after verification.
                Dirty = false; RefreshPending = false; lastSaveSeconds = nowSeconds; SaveError = "";
                return true;
            }
            catch (Exception exception)
            {
                // Any failure, including Encode's size bound, leaves Dirty and RefreshPending as
                // they were, so a later flush retries the save.
                SaveError = "Журнал меток не сохранён: " + exception.Message;
                return false;
            }
        }
        /// <summary>
        /// Records each sighting as player-given with confidence 60, which ConfidenceFor returns
        /// for that source whatever the distance. Counts every result other than Rejected, and
        /// treats a null list as nothing added.
        /// </summary>
        public int ReceivePlayerPlaces(IReadOnlyList<PlaceSighting> reported, long nowTicks)
        {
            if (reported == null) return 0;
            int added = 0;
            for (int i = 0; i < reported.Count; i++)
            {
                ObservedPlace saved;
                if (Book.Record(reported[i], ObservedPlaceSource.GivenByPlayer,
                    ObservedPlaceRules.ConfidenceFor(ObservedPlaceSource.GivenByPlayer, 0f), nowTicks, out saved) != ObservedPlaceChange.Rejected) added++;
            }
            if (added > 0) Dirty = true;
            return added;
        }
        /// <summary>
        /// The report is built from the pending list before those places are marked shared. shared
        /// is the number reported, and the journal becomes dirty only when that number is above
        /// zero.
        /// </summary>
        public string ShareNewPlaces(float originX, float originZ, long nowTicks, out int shared)
        {
            List<ObservedPlace> pending = Book.PendingShare();
            shared = pending.Count;
            string report = ObservedPlaceSummary.ShareReport(pending, originX, originZ, nowTicks);
            if (pending.Count > 0) { Book.MarkShared(pending, nowTicks); Dirty = true; }
            return report;
        }
    }
}
